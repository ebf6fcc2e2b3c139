/*
 * End-to-end tests that run the mod inside a Player and drive it with text commands. Do and Run
 * send a command and Wait lets time pass. State, "menu" and "gui" return text that the tests
 * search for lines such as "car name=", "beetle owner=", "pad pos=", "camera" and "status:".
 * Driving gives a player whose car is already out, and Vector and Number pull values out of that
 * text. Several tests start a second Player with "--join" to compare what the host and the driver
 * each see.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static BeetleballRocketCars.Tests.Player;

namespace BeetleballRocketCars.Tests;

/// <summary>Each job of the mod, run the way its players run it: through BeetleballHost.</summary>
public class JobTests
{
    /// <summary>
    /// Line prefixes for the default car and the host's own beetle as they appear in State text.
    /// </summary>
    const string Octane = "car name=Rocket Cars Octane", Beetle = "beetle owner=0 id=100";

    static float Boost(string state) => Number(state, "boost ");

    /// <summary>
    /// Multiline makes ^ match at every line start, so each car line counts once.
    /// </summary>
    static int Cars(string state) => Regex.Matches(state, "^car name=", RegexOptions.Multiline).Count;

    static void Near(Vector3 expected, Vector3 actual, float tolerance) =>
        Assert.True((expected - actual).magnitude < tolerance, $"{actual} is not within {tolerance} of {expected}");

    [Fact]
    public void StartRegistersPagesBindingsAndModEntryAndShowsANativeFault()
    {
        using (var player = new Player())
        {
            Assert.Contains("RocketSim bridge loaded", player.Wait(0.2));
            var menu = player.Do("menu");
            Assert.Contains("page landavan.rocketcars title=\"Rocket Cars\"", menu);
            Assert.Contains("page landavan.rocketcars.controls title=\"Car Controls\"", menu);
            Assert.Contains("mod landavan.rocketcars menu=landavan.rocketcars", menu);
            // There is one hub binding for each control in ControlCatalog.All.
            Assert.Equal(ControlCatalog.All.Length, Regex.Matches(player.Do("bindings"), "^binding landavan.rocketcars.", RegexOptions.Multiline).Count);
        }
        // Without the native library the mod reports a stopped car mode, yet it still offers the
        // drive toggle.
        using var broken = new Player(null, "--no-native");
        broken.Wait(0.2);
        Assert.Contains("status: Car mode stopped:", broken.State());
        Assert.Contains("item drive kind=toggle", broken.Do("menu"));
    }

    [Fact]
    public void SettingsAreSavedShortlyAfterAChangeAndReadBackInRange()
    {
        string userData;
        using (var host = Driving())
        {
            userData = host.UserData;
            host.Do("set distance 5");
            host.Do("set ballCamera on");
            // Saving follows a change after a short delay, so the file is read only after waiting.
            host.Wait(0.5);
            var saved = File.ReadAllText(host.Preferences);
            Assert.Equal(5, Number(saved, "CameraDistance = "));
            // DriveCar is true because the player was started driving.
            Assert.Contains("DriveCar = true", saved);
            host.Quit();
        }
        var file = Path.Combine(userData, "UserData", "MelonPreferences.cfg");
        // Replaces the saved field of view with nan and the height with 9.0 to see how values out
        // of range are read back.
        File.WriteAllText(file, Regex.Replace(Regex.Replace(File.ReadAllText(file), "CameraFov = .*", "CameraFov = nan"), "CameraHeight = .*", "CameraHeight = 9.0"));
        using var again = new Player(userData);
        var menu = again.Do("menu");
        // A nan field of view reads back as 110 and height 9.0 reads back as 3. Driving starts off
        // even though it was saved on. The appended newline lets the menu's last item match as
        // well.
        foreach (var item in new[] { "distance .* value=5", "ballCamera .* value=on", "lobby .* value=off", "drive .* value=off", "fov .* value=110", "height .* value=3" })
            Assert.Matches("item " + item + "\n", menu + "\n");
    }

    [Fact]
    public void DrivingOnTheHostMovesTheCarAndItsBeetleAndShowsTheHud()
    {
        using (var offline = new Player())
        {
            offline.Wait(0.2);
            // While offline, the lobby setting gives an error and its toggle is disabled.
            Assert.StartsWith("error:", offline.Run("set lobby on"));
            Assert.Contains("item lobby kind=toggle enabled=false", offline.Do("menu"));
        }
        using var host = Driving();
        var parked = Vector(host.State(), Octane);
        host.Do("key W down");
        host.Wait(1.5);
        var state = host.State();
        var car = Vector(state, Octane);
        // Holding W for 1.5 s moves the car more than 4 along +z, while x and y stay within 0.1.
        Assert.True(car.z > parked.z + 4, state);
        Near(parked, new(car.x, car.y, parked.z), 0.1f);
        // The hidden beetle sits exactly at the car, to two decimal places, with physics,
        // renderers and colliders turned off.
        Assert.Contains(Beetle + $" pos=({car.x:F2}, {car.y:F2}, {car.z:F2}) kinematic=true renderers=off colliders=off", state);
        var hud = host.Do("gui");
        Assert.Contains("Label \"Octane\"", hud);
        Assert.Contains("Label \"BOOST\"", hud);
        // The pattern admits no leading 0, so the speed must be nonzero.
        Assert.Matches("Label \"[1-9][0-9]* km/h\"", hud);
    }

    [Fact]
    public void SwitchingTheCarKeepsItsState()
    {
        using var host = Driving();
        host.Do("key B down");
        host.Wait(0.5);
        host.Do("key B up");
        // Boost is held for 0.5 s so it drops below its start, then the car is left to settle
        // before the switch.
        host.Wait(2.5);
        var before = host.State();
        host.Do("set model Dominus");
        host.Wait(0.3);
        var after = host.State();
        Assert.DoesNotContain(Octane, after);
        Near(Vector(before, Octane), Vector(after, "car name=Rocket Cars Dominus"), 0.5f);
        // Position within 0.5 and boost within 1.5 carry over to the new model.
        Assert.Equal(Boost(before), Boost(after), 1.5f);
    }

    [Fact]
    public void BoostBurnsUnlessUnlimitedAndPadsRefillIt()
    {
        using var host = Driving();
        host.Do("key B down");
        host.Wait(0.5);
        var burnt = Boost(host.State());
        // Half a second of boost from the start leaves between 10 and 25.
        Assert.InRange(burnt, 10, 25);
        host.Do("set unlimited on");
        host.Wait(0.5);
        host.Do("key B up");
        // With unlimited on, the boost still held no longer burns.
        Assert.Equal(burnt, Boost(host.State()), 1.5f);
        host.Wait(1);
        host.Do("press smallPad");
        host.Wait(0.3);
        var state = host.State();
        // A small pad adds 12.
        Assert.Equal(burnt + 12, Boost(state), 1.5f);
        // On the floor (y 0), not on the hidden beetle.
        Assert.InRange(Vector(state, "pad").y, -0.05f, 0.05f);
        // The pad marker is flattened and unlit.
        Assert.Contains("scale=(0.35, 0.01, 0.35) light=off", state);
        host.Do("press largePad");
        host.Wait(0.3);
        // A large pad fills boost to 100.
        Assert.Equal(100, Boost(host.State()));
        host.Do("press clearPads");
        host.Wait(0.1);
        Assert.DoesNotContain("pad pos=", host.State());
    }

    [Fact]
    public void RefillAndResetWorkOnTheHostAndForADriverOnlyWhenAllowed()
    {
        using var host = Driving();
        // A jump with an air roll leaves the car on its side or roof.
        host.Do("key Space down");
        host.Do("key E down");
        host.Wait(0.15);
        host.Do("key Space up");
        host.Wait(0.6);
        host.Do("key E up");
        host.Wait(2);
        // A roll between 20 and 340 degrees means the car is at least 20 degrees off upright in
        // either direction.
        Assert.InRange(Vector(host.State(), Octane, "rot").z, 20, 340);
        host.Do("press refill");
        host.Wait(0.1);
        var state = host.State();
        Assert.Equal(100, Boost(state));
        // Refill restores boost but leaves the car lying where it is.
        Assert.InRange(Vector(state, Octane, "rot").z, 20, 340);
        host.Do("key Backspace down");
        host.Wait(0.1);
        // Backspace sets the car upright.
        Assert.Equal(Vector3.zero, Vector(host.State(), Octane, "rot"));

        // Arguments[1] is what --join takes, in the same place as the port in the two-player test.
        using var driver = new Player(null, "--join", host.Arguments[1]);
        driver.Wait(1);
        driver.Do("set drive on");
        driver.Wait(1.5);
        // Boosting drains the driver's boost so that the refill can show.
        driver.Do("key B down");
        driver.Wait(0.3);
        driver.Do("key B up");
        // A driver's refill is refused until the host turns on allowReset.
        Assert.StartsWith("error:", driver.Run("press refill"));
        host.Do("set allowReset on");
        // Gives the host's change time to reach the driver.
        driver.Wait(0.5);
        driver.Do("press refill");
        driver.Wait(0.5);
        Assert.Equal(100, Boost(driver.State()));
    }

    [Fact]
    public void TheChaseCameraFollowsTheMenusSettingsAndTheGameCameraComesBack()
    {
        using var host = Driving();
        host.Do("set distance 4");
        host.Do("set height 2");
        host.Do("set fov 90");
        host.Wait(1);
        var state = host.State();
        // With distance 4 and height 2, the expected offset is (0, 2 + 4 sin 12° ≈ 2.83, -4 cos
        // 12° ≈ -3.91).
        var car = Vector(state, Octane);
        // Behind the car, along its heading (+z), and raised 12 degrees above the point at its height.
        Near(car + new Vector3(0, 2 + 4 * MathF.Sin(12 * Mathf.Deg2Rad), -4 * MathF.Cos(12 * Mathf.Deg2Rad)), Vector(state, "camera"), 0.1f);
        // game=false means the chase camera has replaced the game camera, here at fov 90.
        Assert.Contains("fov=90.00 game=false", state);
        host.Do("set ballCamera on");
        host.Wait(1);
        state = host.State();
        var camera = Vector(state, "camera");
        var look = Quaternion.Euler(Vector(state, "camera", "rot")) * Vector3.forward;
        // With the ball camera on, the camera looks along the direction to the ball, within 0.02.
        Near((Vector(state, "ball") - camera).normalized, look, 0.02f);
        host.Do("set drive off");
        host.Wait(0.2);
        // Turning driving off gives back the game camera at fov 60.
        Assert.Contains("fov=60.00 game=true", host.State());
        // C held while the car comes back is no fresh press of the ball camera toggle.
        host.Do("key C down");
        host.Wait(0.2);
        host.Do("set drive on");
        host.Wait(0.5);
        Assert.Contains("label=\"Look at nearest ball\" value=on", host.Do("menu"));
    }

    [Fact]
    public void ControlBindingsDriveTheCarAndRefuseInvalidText()
    {
        using var host = Driving();
        host.Do("set editControl Drive forward");
        host.Do("set keyboardControl I");
        // Invalid text is an error and leaves the previous binding in place.
        Assert.StartsWith("error:", host.Run("set keyboardControl Nope+"));
        Assert.Contains("item keyboardControl kind=text enabled=true label=\"Keyboard / mouse\" value=I", host.Do("menu"));
        host.Do("key I down");
        host.Wait(1);
        host.Do("key I up");
        Assert.True(Vector(host.State(), Octane).z > 2);
        // restoreControl brings back the default W.
        host.Do("press restoreControl");
        Assert.Contains("value=W\n", host.Do("menu"));
        host.Do("set keyboardControl W | UpArrow");
        // The hub replaces only the primary key; the alternative stays.
        host.Do("bind landavan.rocketcars.Forward T");
        Assert.Contains("label=\"Keyboard / mouse\" value=T | UpArrow\n", host.Do("menu"));
        // Waits for the save, so that the text replaced below is already in the file.
        host.Wait(0.5);
        File.WriteAllText(host.Preferences, File.ReadAllText(host.Preferences).Replace("ControlForwardKeyboard = \"T | UpArrow\"", "ControlForwardKeyboard = \"U\""));
        // An edit made to the preferences file on disk is picked up while the mod runs.
        host.Wait(0.3);
        var parked = Vector(host.State(), Octane);
        host.Do("key U down");
        host.Wait(1);
        Assert.True(Vector(host.State(), Octane).z > parked.z + 2);
    }

    [Fact]
    public void DrivingIntoTheBallGivesItSpeedAndMakesTheCarItsToucher()
    {
        using var host = Driving();
        // The ball starts at rest with no toucher.
        Assert.Contains("vel=(0.00, 0.00, 0.00) owner=0 toucher=none", host.State());
        host.Do("key W down");
        host.Wait(2);
        var state = host.State();
        Assert.True(Vector(state, "ball", "vel").z > 5, state);
        // toucher=0 names the host's car.
        Assert.Contains("owner=0 toucher=0", state);
    }

    [Fact]
    public void DrivingIntoAnotherBeetlePushesIt()
    {
        using var host = Driving(null, "--bots", "1");
        var bot = Vector(host.State(), "beetle owner=0 id=200");
        host.Do("key S down");
        host.Wait(2);
        // Reversing into the bot's beetle pushes it more than 1 toward -z.
        Assert.True(Vector(host.State(), "beetle owner=0 id=200").z < bot.z - 1);
    }

    [Fact]
    public void ASecondPlayerDrivesACarThatBothSidesSee()
    {
        var port = Port().ToString();
        using var host = new Player(null, "--host", port);
        using var driver = new Player(null, "--join", port);
        host.Wait(1);
        driver.Do("set drive on");
        driver.Wait(1);
        var refused = driver.State();
        // Before the host enables the lobby, the driver is refused and its beetle stays physical
        // and visible at its spawn.
        Assert.Contains("status: The host has not enabled Rocket Cars", refused);
        Assert.Contains("beetle owner=1 id=101 pos=(4.00, 0.30, 0.00) kinematic=false renderers=on", refused);

        host.Do("set lobby on");
        host.Do("set drive on");
        host.Wait(0.5);
        // The 65th pad is refused: a roster carries at most 64, and one more faulted the host.
        for (var i = 0; i < 65; i++) host.Do("press smallPad");
        driver.Wait(2);
        driver.Do("key W down");
        driver.Wait(1.5);
        driver.Do("key W up");
        driver.Wait(2);
        var seen = driver.State();
        // Both players see both cars.
        Assert.Equal(2, Cars(seen));
        Assert.Contains("pad pos=", seen);
        var played = host.State();
        Assert.Equal(2, Cars(played));
        // Of the 65 presses, only 64 pads exist on the host.
        Assert.Equal(64, Regex.Matches(played, "^pad pos=", RegexOptions.Multiline).Count);
        // The host sees the driver's beetle past z 4, within 0.5 of where the driver sees it.
        Assert.True(Vector(played, "beetle owner=1").z > 4, played);
        Near(Vector(seen, "beetle owner=1"), Vector(played, "beetle owner=1"), 0.5f);

        // While the host is stopped for 1.5 s, the driver gives up its car state and hands its
        // beetle back to physics and rendering. CONT is sent before the asserts, so a failure does
        // not leave the host stopped.
        host.Signal("STOP");
        Thread.Sleep(1500);
        var abandoned = driver.State();
        host.Signal("CONT");
        Assert.Contains("status: The host stopped sending my car state.", abandoned);
        Assert.Contains("kinematic=false renderers=on", abandoned.Split('\n').Single(line => line.StartsWith("beetle owner=1")));

        driver.Signal("STOP");
        // A driver stopped for 7 s is dropped, which leaves only the host's car.
        Thread.Sleep(7000);
        var dropped = host.State();
        driver.Signal("CONT");
        Assert.Equal(1, Cars(dropped));
    }

    [Fact]
    public void ACarDrivenOffTheFloorComesBackAtItsRecoveryPose()
    {
        using var host = Driving();
        host.Do("set unlimited on");
        host.Do("key W down");
        host.Do("key B down");
        // Unlimited boost and throttle for 3.5 s take the car off the floor. 2.5 s later it must
        // be back within 1 of (0, 0.17, 0).
        host.Wait(3.5);
        host.Do("key W up");
        host.Do("key B up");
        host.Wait(2.5);
        Near(new(0, 0.17f, 0), Vector(host.State(), Octane), 1);
    }

    [Fact]
    public void TheGamesActorResetPutsTheCarUprightAtTheSpawnWith33Boost()
    {
        using var host = Driving();
        host.Do("key W down");
        host.Do("key B down");
        host.Wait(0.7);
        host.Do("key W up");
        host.Do("key B up");
        // actor-reset is the game's own reset. It puts the car at (0, 0.17, 0), upright, with 33
        // boost.
        host.Do("actor-reset");
        host.Wait(0.5);
        var state = host.State();
        Near(new(0, 0.17f, 0), Vector(state, Octane), 0.1f);
        Assert.Equal(Vector3.zero, Vector(state, Octane, "rot"));
        Assert.Equal(33, Boost(state));
    }

    [Fact]
    public void HoldingTabDrawsTheCarScoreboard()
    {
        using var host = Driving(null, "--name", "Alice");
        host.Do("key Tab down");
        host.Wait(0.2);
        var gui = host.Do("gui");
        Assert.Contains("Label \"Blue 0   —   Red 0\"", gui);
        // The scoreboard lists the name passed with --name together with its team.
        Assert.Contains("Label \"Alice (Blue)\"", gui);
    }

    [Fact]
    public void TheControllersStartTogglesPauseAndEscapeTogglesItOnlyOnce()
    {
        using var host = Driving();
        host.Do("pad Start 1");
        host.Wait(0.2);
        Assert.Contains("pause open=true", host.State());
        // Start is released before Escape. A single Escape press must close the pause, so toggling
        // twice would leave it open.
        host.Do("pad Start 0");
        host.Do("key Escape down");
        host.Wait(0.2);
        Assert.Contains("pause open=false", host.State());
    }

    [Fact]
    public void LeavingUnloadingAndQuittingGiveTheBeetlesAndCameraBack()
    {
        using (var unloaded = Driving())
        {
            var given = unloaded.Do("unload");
            // unload gives the beetles back their physics, rendering and colliders, and restores
            // the game camera at fov 60.
            Assert.Contains("kinematic=false renderers=on colliders=on", given);
            Assert.Contains("fov=60.00 game=true", given);
        }
        using var host = Driving();
        host.Do("leave");
        host.Wait(0.2);
        var left = host.State();
        // Leaving removes every car.
        Assert.Equal(0, Cars(left));
        Assert.Contains("kinematic=false renderers=on colliders=on", left);
        Assert.Contains("game=true", left);
        // A setting changed after leaving is still saved at quit, and quitting reports no patches
        // left.
        host.Do("set distance 6");
        Assert.Contains("patches=0", host.Quit());
        Assert.Equal(6, Number(File.ReadAllText(host.Preferences), "CameraDistance = "));
    }
}
