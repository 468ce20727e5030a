// Stand-in for the Unity engine's overlay UI: RectTransform geometry (pivot at the centre), a
// screen-space overlay Canvas with its CanvasScaler, CanvasGroup, RectTransformUtility, UI Image,
// TextMesh Pro text and LocalizedString. Nothing is drawn; the geometry is computed as the engine
// lays it out. Written from what the mod calls; not Unity's code.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        internal Vector2 Size { get { return Vector2.Scale(anchorMax - anchorMin, ParentSize()) + sizeDelta; } }

        // The pivot's place in the parent: the anchors' middle, moved by anchoredPosition.
        internal override Vector3 Offset()
        {
            Vector2 p = ParentSize(), mid = (anchorMin + anchorMax) * 0.5f - new Vector2(0.5f, 0.5f);
            return new Vector3(mid.x * p.x + anchoredPosition.x, mid.y * p.y + anchoredPosition.y, localPosition.z);
        }

        private Vector2 ParentSize()
        {
            if (parent is RectTransform r) { return r.Size; }
            Canvas c = parent?.GetComponent<Canvas>();
            return c != null ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : Vector2.zero;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        public float scaleFactor
        {
            get
            {
                CanvasScaler s = GetComponent<CanvasScaler>();
                return s != null ? s.Scale() : 1f;
            }
        }

        // An overlay canvas covers the screen, its centre at the screen's.
        internal Vector3 ToScreen(Vector3 p)
        {
            return new Vector3(Screen.width / 2f + p.x * scaleFactor, Screen.height / 2f + p.y * scaleFactor, p.z);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>Whether the screen point falls inside the rect as it is placed on the screen,
        /// tilted and scaled by it and its parents.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Vector2 half = rect.Size / 2f;
            Vector2 a = rect.TransformPoint(new Vector3(-half.x, -half.y, 0f));
            Vector2 u = (Vector2)rect.TransformPoint(new Vector3(half.x, -half.y, 0f)) - a;
            Vector2 v = (Vector2)rect.TransformPoint(new Vector3(-half.x, half.y, 0f)) - a;
            Vector2 w = screenPoint - a;
            float det = u.x * v.y - u.y * v.x;
            if (det == 0f) { return false; }
            float s = (w.x * v.y - w.y * v.x) / det, t = (u.x * w.y - u.y * w.x) / det;
            return s >= 0f && s <= 1f && t >= 0f && t <= 1f;
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        // Scaling with the screen: between the width's and the height's ratio, in log space.
        internal float Scale()
        {
            double w = Math.Log(Screen.width / referenceResolution.x, 2), h = Math.Log(Screen.height / referenceResolution.y, 2);
            return (float)Math.Pow(2, w + (h - w) * matchWidthOrHeight);
        }
    }

    public sealed class Image : Behaviour
    {
        public enum Type { Sliced }

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center }
    public enum TextOverflowModes { Ellipsis }

    public sealed class TMP_FontAsset : Object { }

    public sealed class TextMeshProUGUI : Behaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }
}

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        private readonly string _entry;

        /// <summary>Stand-in only: a string whose table entry, in the player's language, is this.</summary>
        public LocalizedString(string entry) { _entry = entry; }

        public bool IsEmpty { get { return string.IsNullOrEmpty(_entry); } }

        public string GetLocalizedString() { return _entry; }
    }
}
