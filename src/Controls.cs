/*
 * Defines the mod's logical car actions with default bindings and turns binding text into chords
 * that read an analog value. ControlCatalog holds the default text per action and the accepted
 * gamepad and mouse token names. CanonicalPad maps common controller labels onto the gamepad
 * names. InputBinding.Parse splits text on '|' into alternatives and '+' into chord members,
 * naming each through a caller-supplied function. Read folds per-control samples into one 0..1
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeetleballRocketCars;

/// <summary>One logical action with its label and default keyboard and gamepad
/// bindings.</summary>
internal sealed record ControlDefinition(CarAction Action, string Label, string Keyboard, string Gamepad);

internal static class ControlCatalog
{
    /// <summary>
    /// Default text in the format Parse accepts; one key may serve several actions, as LeftShift
    /// does for Powerslide and AirRoll, and "None" leaves a device unbound.
    /// </summary>
    internal static readonly ControlDefinition[] All =
    {
        new(CarAction.Forward, "Drive forward", "W", "RightTrigger"),
        new(CarAction.Reverse, "Brake / reverse", "S", "LeftTrigger"),
        new(CarAction.Left, "Steer left", "A", "LeftStickLeft"),
        new(CarAction.Right, "Steer right", "D", "LeftStickRight"),
        new(CarAction.Jump, "Jump / double jump / dodge", "Space", "ButtonSouth"),
        new(CarAction.Boost, "Boost", "B | MouseLeft", "ButtonEast"),
        new(CarAction.Powerslide, "Powerslide", "LeftShift", "ButtonWest"),
        new(CarAction.AirRoll, "Air roll (hold with air steer)", "LeftShift", "LeftShoulder"),
        new(CarAction.AirRollLeft, "Air roll left", "Q", "None"),
        new(CarAction.AirRollRight, "Air roll right", "E", "None"),
        new(CarAction.PitchUp, "Air pitch up", "S", "LeftStickDown"),
        new(CarAction.PitchDown, "Air pitch down", "W", "LeftStickUp"),
        new(CarAction.YawLeft, "Air steer left", "A", "LeftStickLeft"),
        new(CarAction.YawRight, "Air steer right", "D", "LeftStickRight"),
        new(CarAction.BallCamera, "Toggle ball camera", "C", "ButtonNorth"),
        new(CarAction.LookBack, "Rear view (hold)", "MouseMiddle", "RightStickPress"),
        new(CarAction.CameraUp, "Camera swivel up", "None", "RightStickUp"),
        new(CarAction.CameraDown, "Camera swivel down", "None", "RightStickDown"),
        new(CarAction.CameraLeft, "Camera swivel left", "None", "RightStickLeft"),
        new(CarAction.CameraRight, "Camera swivel right", "None", "RightStickRight"),
        new(CarAction.Scoreboard, "Scoreboard (hold)", "Tab", "Select"),
        new(CarAction.Pause, "Pause / game menu", "Escape", "Start"),
        new(CarAction.ResetCar, "Reset car upright (host permission)", "Backspace", "None"),
        new(CarAction.RefillBoost, "Refill boost (host permission)", "None", "None")
    };

    internal static readonly string[] PadTokens =
    {
        "ButtonSouth", "ButtonEast", "ButtonWest", "ButtonNorth",
        "LeftShoulder", "RightShoulder", "LeftTrigger", "RightTrigger",
        "LeftStickPress", "RightStickPress", "Start", "Select",
        "DpadUp", "DpadDown", "DpadLeft", "DpadRight",
        "LeftStickUp", "LeftStickDown", "LeftStickLeft", "LeftStickRight",
        "RightStickUp", "RightStickDown", "RightStickLeft", "RightStickRight"
    };

    /// <summary>
    /// Every mouse name starts with "Mouse", the prefix PrimaryKeyboard and ReplaceKeyboard use to
    /// tell mouse chords apart.
    /// </summary>
    internal static readonly string[] MouseTokens =
    {
        "MouseLeft", "MouseRight", "MouseMiddle", "MouseBack", "MouseForward",
        "MouseWheelUp", "MouseWheelDown", "MouseMoveUp", "MouseMoveDown", "MouseMoveLeft", "MouseMoveRight"
    };

    internal static string CanonicalPad(string token)
    {
        // Example: "rb" and "R1" both become RightShoulder; other text passes through and is
        // looked up case-insensitively, so "dpadup" returns DpadUp and an unknown name returns
        // null.
        token = token.ToUpperInvariant() switch
        {
            "A" or "CROSS" => "ButtonSouth",
            "B" or "CIRCLE" => "ButtonEast",
            "X" or "SQUARE" => "ButtonWest",
            "Y" or "TRIANGLE" => "ButtonNorth",
            "LB" or "L1" => "LeftShoulder",
            "RB" or "R1" => "RightShoulder",
            "LT" or "L2" => "LeftTrigger",
            "RT" or "R2" => "RightTrigger",
            _ => token
        };
        return PadTokens.FirstOrDefault(t => t.Equals(token, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Alternative chords. A chord is active only when all physical controls in it are
/// held. Multiple chords on one action are alternatives, so A, Space and a right
/// mouse button can all drive one logical input.
/// </summary>
internal sealed class InputBinding
{
    internal string Text { get; }
    internal string[][] Chords { get; }
    private InputBinding(string[][] chords)
    {
        Chords = chords;
        // Text is rebuilt from canonical names, so "a | lb+x" parsed with CanonicalPad reads back
        // as "ButtonSouth | LeftShoulder+ButtonWest".
        Text = chords.Length == 0 ? "None" : string.Join(" | ", chords.Select(c => string.Join("+", c)));
    }

    internal static InputBinding Parse(string text, Func<string, string> canonical)
    {
        // The limit applies before trimming; empty text or "None" yields no chords, which Read
        // reports as 0.
        if (text.Length > 128) throw new ArgumentException("A binding may contain at most 128 characters.");
        text = text.Trim();
        if (text.Length == 0 || text.Equals("None", StringComparison.OrdinalIgnoreCase)) return new([]);
        var alternatives = text.Split('|');
        if (alternatives.Length > 4) throw new ArgumentException("Use at most four alternative bindings.");
        var chords = new List<string[]>();
        foreach (var alternative in alternatives)
        {
            var parts = alternative.Split('+');
            if (parts.Length > 4) throw new ArgumentException("Use at most four controls in a chord.");
            // A member throws when canonical returns null; with CanonicalPad that includes the
            // empty part of text such as "A |".
            var chord = parts.Select(p => canonical(p.Trim()) ?? throw new ArgumentException($"Unknown input control: {p.Trim()}"))
                .ToArray();
            if (chord.Distinct(StringComparer.OrdinalIgnoreCase).Count() != chord.Length)
                throw new ArgumentException("A chord cannot repeat the same control.");
            // Identical canonical chords are kept once, so "A | cross" stores one ButtonSouth
            // chord, while chords differing only in member order stay separate.
            if (!chords.Any(c => c.SequenceEqual(chord))) chords.Add(chord);
        }
        return new(chords.ToArray());
    }

    internal float Read(Func<string, float> sample)
    {
        float best = 0;
        foreach (var chord in Chords)
        {
            // A chord reads as its weakest control, so a partially held chord
            // reads 0; the strongest chord wins.
            float lowest = 1;
            foreach (var token in chord)
            {
                float value = sample(token);
                // Non-finite samples count as 0, others clamp to 0..1; example: LeftShift at 1
                // with W at 0.4 reads 0.4, and a second chord Space at 1 lifts the result to 1.
                lowest = Math.Min(lowest, float.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0);
            }
            best = Math.Max(best, lowest);
        }
        return best;
    }

    /// <summary>
    /// For the default Boost text "B | MouseLeft" this is "B"; with no mouse-free chord it is
    /// "None".
    /// </summary>
    internal string PrimaryKeyboard => Chords.FirstOrDefault(c => c.All(t => !t.StartsWith("Mouse", StringComparison.Ordinal)))
        is { } chord ? string.Join("+", chord) : "None";

    internal InputBinding ReplaceKeyboard(string value, Func<string, string> canonical)
    {
        // Example: replacing "B | MouseLeft" with "Space" gives "Space | MouseLeft"; new chords
        // come first and become the next primary, and "None" just drops the old primary.
        var parsed = Parse(value, canonical);
        if (parsed.Chords.Any(c => c.Any(t => t.StartsWith("Mouse", StringComparison.Ordinal))))
            throw new ArgumentException("Use the Rocket Cars controls page to change mouse bindings.");
        // Only the primary keyboard chord is replaced: keyboard alternatives and mouse chords are
        // kept after the new chords, so the result may hold more than four alternatives.
        return new(parsed.Chords.Concat(Chords.Where(c => string.Join("+", c) != PrimaryKeyboard)).ToArray());
    }
}
