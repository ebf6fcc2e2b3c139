// Stand-in for Unity's Input System package (UnityEngine.InputSystem: Key, Keyboard, Mouse, Gamepad; .Controls: the
// controls): not the Input System; written from the mod's calls. The host creates the devices (Keyboard.current = new(),
// likewise Mouse and Gamepad; null means no such device), sets control values with Set, and calls each device's
// Update() once a frame before the mod's OnUpdate, so that wasPressedThisFrame is true only on the frame a control went
// down. The keyboard's Ctrl, Shift and Alt are derived from either side's key.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl
    {
        readonly Func<float>? derived;
        float value;

        public AxisControl(Func<float>? derived = null) => this.derived = derived;

        public float ReadValue() => derived?.Invoke() ?? value;

        /// <summary>Sets the control's value (ignored on a control derived from others).</summary>
        public void Set(float value) => this.value = value;
    }

    public class ButtonControl : AxisControl
    {
        bool wasDown;

        public ButtonControl(Func<float>? derived = null) : base(derived) { }

        public bool isPressed => ReadValue() >= 0.5f;

        public bool wasPressedThisFrame { get; private set; }

        internal void Update()
        {
            var down = isPressed;
            (wasPressedThisFrame, wasDown) = (down && !wasDown, down);
        }
    }

    public class Vector2Control
    {
        public AxisControl x { get; } = new();

        public AxisControl y { get; } = new();

        public Vector2 ReadValue() => new(x.ReadValue(), y.ReadValue());

        public void Set(Vector2 value)
        {
            x.Set(value.x);
            y.Set(value.y);
        }
    }

    /// <summary>
    /// Unity's DpadControl is also a Vector2Control that reads the four buttons as one vector; this
    /// one only holds the four buttons.
    /// </summary>
    public class DpadControl(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right)
    {
        public ButtonControl up { get; } = up;
        public ButtonControl down { get; } = down;
        public ButtonControl left { get; } = left;
        public ButtonControl right { get; } = right;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's Key enum goes on past F12 with OEM1 to OEM5 and has aliases such as LeftWindows and
    /// LeftCommand for LeftMeta; none of those names exist here, so the host's key command rejects
    /// them.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputDevice
    {
        readonly List<ButtonControl> buttons = [];

        protected ButtonControl Add(ButtonControl button)
        {
            buttons.Add(button);
            return button;
        }

        protected ButtonControl Button() => Add(new ButtonControl());

        /// <summary>Called by the host once a frame: latches which buttons went down or up since the last call.</summary>
        public void Update()
        {
            foreach (var button in buttons)
                button.Update();
        }
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, ButtonControl> keys = [];

        public Keyboard()
        {
            foreach (var key in Enum.GetValues<Key>().Where(k => k != Key.None))
                keys[key] = Button();
            ButtonControl Either(Key a, Key b) => Add(new ButtonControl(() => MathF.Max(keys[a].ReadValue(), keys[b].ReadValue())));
            ctrlKey = Either(Key.LeftCtrl, Key.RightCtrl);
            shiftKey = Either(Key.LeftShift, Key.RightShift);
            altKey = Either(Key.LeftAlt, Key.RightAlt);
        }

        /// <summary>
        /// The host assigns current here; in Unity it has no public setter and the Input System
        /// sets it itself. The same holds for Mouse.current and Gamepad.current.
        /// </summary>
        public static Keyboard? current { get; set; }

        public ButtonControl this[Key key] => keys[key];

        public ButtonControl ctrlKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl altKey { get; }
    }

    public class Mouse : InputDevice
    {
        public Mouse() => (leftButton, rightButton, middleButton, backButton, forwardButton) = (Button(), Button(), Button(), Button(), Button());

        public static Mouse? current { get; set; }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }
        public Vector2Control scroll { get; } = new();
        public Vector2Control delta { get; } = new();
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            (buttonSouth, buttonEast, buttonWest, buttonNorth) = (Button(), Button(), Button(), Button());
            (leftShoulder, rightShoulder, leftTrigger, rightTrigger) = (Button(), Button(), Button(), Button());
            (leftStickButton, rightStickButton, startButton, selectButton) = (Button(), Button(), Button(), Button());
            dpad = new(Button(), Button(), Button(), Button());
        }

        public static Gamepad? current { get; set; }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        /// <summary>
        /// Unity's sticks are StickControls that add up, down, left and right buttons; here they
        /// are plain Vector2Controls with only x and y.
        /// </summary>
        public Vector2Control leftStick { get; } = new();
        public Vector2Control rightStick { get; } = new();
        public DpadControl dpad { get; }
    }
}
