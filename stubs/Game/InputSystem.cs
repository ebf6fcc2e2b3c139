// Stand-in for Unity's Input System package (UnityEngine.InputSystem: Key, Keyboard, Mouse, Gamepad; .Controls: the
// controls): not the Input System; written from the mod's calls. The host creates the devices (Keyboard.current = new(),
// likewise Mouse and Gamepad; null means no such device), sets control values with Set, and calls each device's
// Update() once a frame before the mod's OnUpdate, so that wasPressedThisFrame is true only on the frame a control went
// down. Stick directions are derived from the stick's axes; d-pad axes from its buttons.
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

    public class KeyControl : ButtonControl
    {
        public KeyControl(Func<float>? derived = null) : base(derived) { }
    }

    public class Vector2Control
    {
        public Vector2Control(AxisControl x, AxisControl y) => (this.x, this.y) = (x, y);

        public AxisControl x { get; }

        public AxisControl y { get; }

        public Vector2 ReadValue() => new(x.ReadValue(), y.ReadValue());

        public void Set(Vector2 value)
        {
            x.Set(value.x);
            y.Set(value.y);
        }
    }

    public class StickControl : Vector2Control
    {
        public StickControl() : base(new(), new())
        {
            up = new(() => Math.Clamp(y.ReadValue(), 0, 1));
            down = new(() => Math.Clamp(-y.ReadValue(), 0, 1));
            left = new(() => Math.Clamp(-x.ReadValue(), 0, 1));
            right = new(() => Math.Clamp(x.ReadValue(), 0, 1));
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }

    public class DpadControl : Vector2Control
    {
        public DpadControl(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right)
            : base(new(() => right.ReadValue() - left.ReadValue()), new(() => up.ReadValue() - down.ReadValue())) =>
            (this.up, this.down, this.left, this.right) = (up, down, left, right);

        public DpadControl() : this(new(), new(), new(), new()) { }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }
}

namespace UnityEngine.InputSystem
{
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

        protected T Add<T>(T button) where T : ButtonControl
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
        readonly Dictionary<Key, KeyControl> keys = [];

        public Keyboard()
        {
            foreach (var key in Enum.GetValues<Key>().Where(k => k != Key.None))
                keys[key] = Add(new KeyControl());
            KeyControl Either(Key a, Key b) => Add(new KeyControl(() => MathF.Max(keys[a].ReadValue(), keys[b].ReadValue())));
            ctrlKey = Either(Key.LeftCtrl, Key.RightCtrl);
            shiftKey = Either(Key.LeftShift, Key.RightShift);
            altKey = Either(Key.LeftAlt, Key.RightAlt);
        }

        public static Keyboard? current { get; set; }

        public KeyControl this[Key key] => keys[key];

        public KeyControl ctrlKey { get; }
        public KeyControl shiftKey { get; }
        public KeyControl altKey { get; }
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
        public Vector2Control scroll { get; } = new(new(), new());
        public Vector2Control delta { get; } = new(new(), new());
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            (buttonSouth, buttonEast, buttonWest, buttonNorth) = (Button(), Button(), Button(), Button());
            (leftShoulder, rightShoulder, leftTrigger, rightTrigger) = (Button(), Button(), Button(), Button());
            (leftStickButton, rightStickButton, startButton, selectButton) = (Button(), Button(), Button(), Button());
            dpad = new(Button(), Button(), Button(), Button());
            foreach (var stick in new[] { leftStick, rightStick })
                foreach (var direction in new[] { stick.up, stick.down, stick.left, stick.right })
                    Add(direction);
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
        public StickControl leftStick { get; } = new();
        public StickControl rightStick { get; } = new();
        public DpadControl dpad { get; }
    }
}
