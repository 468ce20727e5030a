/*
 * Small per-frame behaviours that animate their own transform or material, plus a point-light
 * factory.
 */
using UnityEngine;

namespace AGDKit
{
    /// <summary>Continuous rotation.</summary>
    public class Spin : MonoBehaviour
    {
        public Vector3 Axis = Vector3.up;
        public float Speed = 360f;

        private void Update()
        {
            // Turns Speed degrees per second about the local Axis; at 360 that is one full turn
            // each second.
            transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self);
        }
    }

    /// <summary>Sine-wave hover.</summary>
    public class Bob : MonoBehaviour
    {
        public Vector3 Direction = Vector3.up;
        public float Amplitude = 0.05f;
        public float Frequency = 1.5f;
        private Vector3 _start;

        private void Awake()
        {
            // The rest position is captured once, and Update overwrites localPosition every frame,
            // so other moves of this local position are lost.
            _start = transform.localPosition;
        }

        private void Update()
        {
            // Frequency is in cycles per second, so 1.5 gives a period of about 0.67 s with a
            // swing of plus or minus Amplitude.
            transform.localPosition = _start + Direction * Mathf.Sin(Time.time * Frequency * Mathf.PI * 2f) * Amplitude;
        }
    }

    /// <summary>Pulsing emission on the renderer's own material.</summary>
    public class Glow : MonoBehaviour
    {
        public Color Color = Color.cyan;
        public float Min = 0.5f;
        public float Max = 2f;
        public float Frequency = 1f;
        private Material _m;

        private void Awake()
        {
            Renderer r = GetComponent<Renderer>();
            if (r != null)
            {
                // Renderer.material gives this renderer its own material instance, so other
                // objects sharing the material do not pulse. OnDestroy frees it.
                _m = r.material;
                // The emission keyword is enabled so the shader uses the emission colour set each
                // frame.
                _m.EnableKeyword("_EMISSION");
            }
        }

        private void OnDestroy()
        {
            if (_m != null) { Destroy(_m); }
        }

        private void Update()
        {
            if (_m == null) { return; }
            // The sine is mapped to 0..1, so k runs from Min to Max. With the defaults it goes 0.5
            // to 2 and sits at 1.25 midway.
            float k = Mathf.Lerp(Min, Max, 0.5f + 0.5f * Mathf.Sin(Time.time * Frequency * Mathf.PI * 2f));
            _m.SetColor("_EmissionColor", Color * k);
        }
    }

    /// <summary>Small point-light factories.</summary>
    public static class Lights
    {
        public static Light Point(Transform parent, Color color, float intensity = 1.5f, float range = 3f)
        {
            GameObject go = new GameObject("Light");
            // With worldPositionStays false, the light sits at the parent's local origin.
            go.transform.SetParent(parent, false);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            return l;
        }
    }
}
