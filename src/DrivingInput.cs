using BeetleballMenus;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace BeetleballRocketCars;

/// <summary>One member per ControlCatalog.All entry, in the same order.</summary>
internal enum CarAction
{
    Forward, Reverse, Left, Right, Jump, Boost, Powerslide, AirRoll, AirRollLeft, AirRollRight,
    PitchUp, PitchDown, YawLeft, YawRight, BallCamera, LookBack, CameraUp, CameraDown, CameraLeft,
    CameraRight, Scoreboard, Pause, ResetCar, RefillBoost
}

/// <summary>One frame of mixed input: the car's controls and what only the local view uses.</summary>
internal readonly record struct MappedControls(Controls Physics, bool Scoreboard, bool RearView, float CameraX, float CameraY);

internal static class ControlMixer
{
    internal static MappedControls Mix(Func<CarAction, float> level, bool blocked)
    {
        // Released controls, so the car coasts while a menu or a text field has the input.
        if (blocked)
            return default;
        float Axis(CarAction positive, CarAction negative) => Math.Clamp(level(positive) - level(negative), -1, 1);
        bool Held(CarAction action) => level(action) >= 0.5f;
        byte Button(CarAction action) => Held(action) ? (byte)1 : (byte)0;
        var yaw = Axis(CarAction.YawRight, CarAction.YawLeft);
        // Air roll turns the air steer into roll, as in the game it imitates.
        var airRoll = Held(CarAction.AirRoll);
        var roll = Axis(CarAction.AirRollRight, CarAction.AirRollLeft);
        return new(new Controls
        {
            Throttle = Axis(CarAction.Forward, CarAction.Reverse),
            Steer = Axis(CarAction.Right, CarAction.Left),
            Pitch = Axis(CarAction.PitchUp, CarAction.PitchDown),
            Yaw = airRoll ? 0 : yaw,
            Roll = airRoll ? Math.Clamp(roll + yaw, -1, 1) : roll,
            Jump = Button(CarAction.Jump),
            Boost = Button(CarAction.Boost),
            Handbrake = Button(CarAction.Powerslide)
        }, Held(CarAction.Scoreboard), Held(CarAction.LookBack),
            Axis(CarAction.CameraRight, CarAction.CameraLeft), Axis(CarAction.CameraUp, CarAction.CameraDown));
    }
}

/// <summary>Turns held levels into presses, for the actions that act once per press.</summary>
internal sealed class ControlEdges
{
    readonly HashSet<CarAction> held = [];

    /// <summary>
    /// Levels are recorded even while suppressed, so a key held through typing or a menu does not
    /// fire when it ends.
    /// </summary>
    internal HashSet<CarAction> Update(Func<CarAction, float> level, bool suppressed)
    {
        HashSet<CarAction> pressed = [];
        foreach (var action in Enum.GetValues<CarAction>())
        {
            if (level(action) < 0.5f)
                held.Remove(action);
            else if (held.Add(action) && !suppressed)
                pressed.Add(action);
        }
        return pressed;
    }

    internal void Clear() => held.Clear();
}

/// <summary>Reads binding tokens from the devices the Input System reports.</summary>
internal static class DrivingInput
{
    // Names only, never numbers, so "5" is not taken for a Key value. The modifiers stand for
    // either side's key, as in the menu's help "Ctrl+K".
    static readonly Dictionary<string, string> Names = new[] { "Ctrl", "Shift", "Alt" }
        .Concat(ControlCatalog.MouseTokens)
        .Concat(Enum.GetNames<Key>().Where(name => name != nameof(Key.None)))
        .ToDictionary(name => name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Null makes InputBinding.Parse report the token as unknown.</summary>
    internal static string? CanonicalKeyboard(string token) => Names.GetValueOrDefault(token);

    internal static float KeyboardValue(string token)
    {
        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        return CanonicalKeyboard(token) switch
        {
            null => 0,
            "Ctrl" => Button(keyboard?.ctrlKey),
            "Shift" => Button(keyboard?.shiftKey),
            "Alt" => Button(keyboard?.altKey),
            "MouseLeft" => Button(mouse?.leftButton),
            "MouseRight" => Button(mouse?.rightButton),
            "MouseMiddle" => Button(mouse?.middleButton),
            "MouseBack" => Button(mouse?.backButton),
            "MouseForward" => Button(mouse?.forwardButton),
            "MouseWheelUp" => mouse?.scroll.ReadValue().y > 0 ? 1 : 0,
            "MouseWheelDown" => mouse?.scroll.ReadValue().y < 0 ? 1 : 0,
            // A tenth of the frame's movement, so a quick flick reads as fully held.
            "MouseMoveUp" => Math.Max(0, mouse?.delta.ReadValue().y ?? 0) / 10,
            "MouseMoveDown" => Math.Max(0, -(mouse?.delta.ReadValue().y ?? 0)) / 10,
            "MouseMoveLeft" => Math.Max(0, -(mouse?.delta.ReadValue().x ?? 0)) / 10,
            "MouseMoveRight" => Math.Max(0, mouse?.delta.ReadValue().x ?? 0) / 10,
            var name => Button(keyboard?[Enum.Parse<Key>(name)])
        };
    }

    internal static float PadValue(string token, float deadzone)
    {
        if (Gamepad.current is not { } pad)
            return 0;
        var left = pad.leftStick.ReadValue();
        var right = pad.rightStick.ReadValue();
        return token switch
        {
            "ButtonSouth" => Button(pad.buttonSouth),
            "ButtonEast" => Button(pad.buttonEast),
            "ButtonWest" => Button(pad.buttonWest),
            "ButtonNorth" => Button(pad.buttonNorth),
            "LeftShoulder" => Button(pad.leftShoulder),
            "RightShoulder" => Button(pad.rightShoulder),
            "LeftTrigger" => pad.leftTrigger.ReadValue(),
            "RightTrigger" => pad.rightTrigger.ReadValue(),
            "LeftStickPress" => Button(pad.leftStickButton),
            "RightStickPress" => Button(pad.rightStickButton),
            "Start" => Button(pad.startButton),
            "Select" => Button(pad.selectButton),
            "DpadUp" => Button(pad.dpad.up),
            "DpadDown" => Button(pad.dpad.down),
            "DpadLeft" => Button(pad.dpad.left),
            "DpadRight" => Button(pad.dpad.right),
            "LeftStickUp" => Stick(left.y, deadzone),
            "LeftStickDown" => Stick(-left.y, deadzone),
            "LeftStickLeft" => Stick(-left.x, deadzone),
            "LeftStickRight" => Stick(left.x, deadzone),
            "RightStickUp" => Stick(right.y, deadzone),
            "RightStickDown" => Stick(-right.y, deadzone),
            "RightStickLeft" => Stick(-right.x, deadzone),
            "RightStickRight" => Stick(right.x, deadzone),
            _ => 0
        };
    }

    internal static bool TextEntryBlocked() => GUIUtility.keyboardControl != 0;

    internal static bool Blocked() => TextEntryBlocked() || MenuHub.IsOpen;

    static float Button(ButtonControl? control) => control?.isPressed == true ? 1 : 0;

    /// <summary>
    /// Rescaled so the stick reads 0 at the deadzone's edge and 1 at full deflection, with no
    /// jump where the deadzone ends.
    /// </summary>
    static float Stick(float axis, float deadzone) =>
        axis > deadzone ? Math.Min(1, (axis - deadzone) / (1 - deadzone)) : 0;
}
