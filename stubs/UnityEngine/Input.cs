// Stand-in for Unity's Input System: the keyboard, mouse and gamepad that the mod reads. Press
// (stand-in only) presses a control for the next frame run; the mouse position can be set.
// Written from what the mod calls; not Unity's code.
namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        private int _pressedFrame = -1;

        public bool wasPressedThisFrame { get { return _pressedFrame == Time.frameCount; } }

        /// <summary>Stand-in only: pressed on the next frame.</summary>
        public void Press() { _pressedFrame = Time.frameCount + 1; }
    }

    public sealed class DpadControl
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
    }

    public sealed class Vector2Control
    {
        private Vector2 _value;

        public Vector2 ReadValue() { return _value; }

        /// <summary>Stand-in only: the device reports this value.</summary>
        public void Set(Vector2 value) { _value = value; }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public ButtonControl digit1Key { get; } = new ButtonControl();
        public ButtonControl digit2Key { get; } = new ButtonControl();
        public ButtonControl digit3Key { get; } = new ButtonControl();
        public ButtonControl digit4Key { get; } = new ButtonControl();
        public ButtonControl numpad1Key { get; } = new ButtonControl();
        public ButtonControl numpad2Key { get; } = new ButtonControl();
        public ButtonControl numpad3Key { get; } = new ButtonControl();
        public ButtonControl numpad4Key { get; } = new ButtonControl();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public sealed class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();

        public DpadControl dpad { get; } = new DpadControl();
    }
}
