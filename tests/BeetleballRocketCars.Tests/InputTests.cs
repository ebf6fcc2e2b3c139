/*
 * Tests for turning raw input into car controls. ControlMixer.Mix maps per-action levels to
 * physics controls, camera axes and view flags, and ControlEdges reports fresh presses.
 * InputBinding parses binding text against DrivingInput.CanonicalKeyboard, and DrivingInput reads
 * the live devices. Levels builds the level function that the mixer and the edge tracker poll.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BeetleballRocketCars.Tests;

public class InputTests
{
    /// <summary>
    /// FirstOrDefault yields a default tuple for an unlisted action, so every action not given
    /// reads 0.
    /// </summary>
    static Func<CarAction, float> Levels(params (CarAction Action, float Level)[] levels) =>
        action => levels.FirstOrDefault(l => l.Action == action).Level;

    [Fact]
    public void MixTurnsYawIntoRollWhileAirRollIsHeldAndClampsTheAxes()
    {
        var mixed = ControlMixer.Mix(Levels((CarAction.Forward, 1), (CarAction.Reverse, 0.25f), (CarAction.AirRoll, 1),
            (CarAction.YawRight, 1), (CarAction.AirRollRight, 1), (CarAction.PitchUp, 1), (CarAction.CameraLeft, 0.5f)), false);
        // Throttle is forward minus reverse: 1 - 0.25 = 0.75.
        Assert.Equal(0.75f, mixed.Physics.Throttle);
        // While AirRoll is held, YawRight 1 becomes roll instead of yaw. Added to AirRollRight 1
        // that makes 2, which is clamped to 1.
        Assert.Equal((1f, 0f, 1f), (mixed.Physics.Roll, mixed.Physics.Yaw, mixed.Physics.Pitch));
        Assert.Equal(-0.5f, mixed.CameraX);
        var steering = ControlMixer.Mix(Levels((CarAction.YawLeft, 1), (CarAction.Left, 1)), false);
        // Without AirRoll, YawLeft stays yaw and Left steers.
        Assert.Equal((-1f, -1f, 0f), (steering.Physics.Yaw, steering.Physics.Steer, steering.Physics.Roll));
    }

    [Fact]
    public void MixPressesButtonsAtHalfAndReleasesEverythingWhenBlocked()
    {
        var buttons = ControlMixer.Mix(Levels((CarAction.Jump, 0.5f), (CarAction.Boost, 0.49f), (CarAction.Powerslide, 1),
            (CarAction.Scoreboard, 0.6f), (CarAction.LookBack, 0.2f)), false);
        // Buttons press from 0.5 up, so Jump at 0.5 presses and Boost at 0.49 does not.
        Assert.Equal((1, 0, 1), (buttons.Physics.Jump, buttons.Physics.Boost, buttons.Physics.Handbrake));
        Assert.Equal((true, false), (buttons.Scoreboard, buttons.RearView));
        // When blocked, even every level at 1 gives the default result.
        Assert.Equal(default, ControlMixer.Mix(_ => 1, true));
    }

    [Fact]
    public void EdgesFireOncePerPressAndNotAfterASuppressedHold()
    {
        ControlEdges edges = new();
        float jump = 1;
        Func<CarAction, float> level = action => action == CarAction.Jump ? jump : 0;
        Assert.Equal(new[] { CarAction.Jump }, edges.Update(level, false));
        Assert.Empty(edges.Update(level, false));
        jump = 0;
        edges.Update(level, false);
        jump = 1;
        // A press made while suppressed gives no edge, and none comes when suppression lifts,
        // because the key must first be released.
        Assert.Empty(edges.Update(level, true));
        Assert.Empty(edges.Update(level, false));
    }

    [Fact]
    public void BindingsParseAlternativesAndChordsWithinTheirLimits()
    {
        var binding = InputBinding.Parse(" w | ctrl+k | MouseLeft ", DrivingInput.CanonicalKeyboard);
        // Names come back canonical and trimmed, joined with " | ".
        Assert.Equal("W | Ctrl+K | MouseLeft", binding.Text);
        Assert.Equal("W", binding.PrimaryKeyboard);
        Assert.Equal("None", InputBinding.Parse("none", DrivingInput.CanonicalKeyboard).Text);
        // In order: five alternatives, a five-key chord, a key repeated in another case, an
        // unknown name, an empty chord part, and 129 characters of raw text. The last is refused
        // even though trimming would leave a single key.
        foreach (var text in new[] { "A|B|C|D|E", "A+B+C+D+E", "A+a", "Nope", "A+", new string(' ', 128) + "A" })
            Assert.Throws<ArgumentException>(() => InputBinding.Parse(text, DrivingInput.CanonicalKeyboard));
        Assert.Equal("T | Ctrl+K | MouseLeft", binding.ReplaceKeyboard("t", DrivingInput.CanonicalKeyboard).Text);
        // A mouse token cannot take the keyboard slot.
        Assert.Throws<ArgumentException>(() => binding.ReplaceKeyboard("MouseRight", DrivingInput.CanonicalKeyboard));
        // The primary keyboard key skips mouse alternatives.
        Assert.Equal("B", InputBinding.Parse("MouseLeft | B", DrivingInput.CanonicalKeyboard).PrimaryKeyboard);
    }

    [Fact]
    public void CanonicalKeyboardNamesKeysMouseTokensAndModifiersOnly()
    {
        Assert.Equal("LeftShift", DrivingInput.CanonicalKeyboard("leftshift"));
        Assert.Null(DrivingInput.CanonicalKeyboard("None"));
        // Gamepad names are not keyboard names.
        Assert.Null(DrivingInput.CanonicalKeyboard("ButtonSouth"));
    }

    [Fact]
    public void DevicesAreReadWithTheDeadzoneRescaled()
    {
        Gamepad.current = new();
        Keyboard.current = new();
        Mouse.current = new();
        try
        {
            Gamepad.current.leftStick.Set(new Vector2(-0.05f, 0.55f));
            Gamepad.current.rightTrigger.Set(0.3f);
            // The stick's 0.55 is rescaled past the 0.1 deadzone: (0.55 - 0.1) / 0.9 = 0.5. Its
            // -0.05 on x lies inside the deadzone and reads 0.
            Assert.Equal(0.5f, DrivingInput.PadValue("LeftStickUp", 0.1f), 4);
            Assert.Equal(0, DrivingInput.PadValue("LeftStickLeft", 0.1f));
            // The trigger's 0.3 comes back unchanged, so this rescale does not touch it.
            Assert.Equal(0.3f, DrivingInput.PadValue("RightTrigger", 0.1f), 4);
            Keyboard.current[Key.RightCtrl].Set(1);
            Mouse.current.delta.Set(new Vector2(5, -3));
            // The generic "Ctrl" is met by the right control key.
            Assert.Equal((1f, 0f), (DrivingInput.KeyboardValue("Ctrl"), DrivingInput.KeyboardValue("Shift")));
            // Mouse motion reads a tenth of the delta in each direction: 5 to the right gives 0.5,
            // -3 on y gives 0.3 down, and left gives 0.
            Assert.Equal(0.5f, DrivingInput.KeyboardValue("MouseMoveRight"), 4);
            Assert.Equal(0, DrivingInput.KeyboardValue("MouseMoveLeft"));
            Assert.Equal(0.3f, DrivingInput.KeyboardValue("MouseMoveDown"), 4);
        }
        finally
        {
            // Cleared so that no later test reads these devices.
            Gamepad.current = null;
            Keyboard.current = null;
            Mouse.current = null;
        }
        // With no gamepad present, a pad value reads 0.
        Assert.Equal(0, DrivingInput.PadValue("ButtonSouth", 0.1f));
    }
}
