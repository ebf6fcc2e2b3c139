/*
 * Drives the scene's player camera as a chase camera behind an avatar's car, taking it over from
 * the game's own camera control. Update records the current PlayerCamera, its Camera, and any
 * Cinemachine brain and virtual camera, along with their enabled flags and field of view. It then
 * disables those controllers every frame and places the camera itself. Dispose puts the recorded
 * values back, and Update calls it whenever the PlayerCamera instance disappears or changes.
 * Heading, swivel and position ease with frame-rate independent exponential smoothing, and snap on
 * the first frame after a capture.
 */
namespace BeetleballRocketCars;

using Il2Cpp;
using MelonLoader;
using System;
using UnityEngine;

/// <summary>
/// Chase camera with Cinemachine isolation. Everything here reverts through
/// RestoreBatch.
/// </summary>
internal sealed class ChaseCamera : IDisposable
{
    /// <summary>
    /// Values captured from the current source for Dispose to restore; yaw is the smoothed car
    /// heading in degrees, and init stays false until the first placement after a capture.
    /// </summary>
    PlayerCamera? source; Camera? camera; bool enabled; float fieldOfView, yaw; bool init;

    internal void Update(AvatarLease avatar, float distance, float height,
        float fov, bool ballCamera, MappedControls controls)
    {
        var control = PlayerCamera.Instance;
        if (control == null || control.Cam == null) { Dispose(); return; }
        // A different instance counts as a new source, so the old one is restored before the new
        // one's flags and field of view are recorded.
        if (source != control)
        {
            Dispose();
            source = control; camera = control.Cam; enabled = control.enabled;
            fieldOfView = camera.fieldOfView;
            brain = camera.GetComponent<Unity.Cinemachine.CinemachineBrain>();
            brainEnabled = brain != null && brain.enabled;
            virtualCamera = control.CinemachineCam;
            virtualEnabled = virtualCamera != null && virtualCamera.enabled;
        }
        // Re-applied every frame, so neither the game's camera script nor Cinemachine can move the
        // camera between frames.
        control.enabled = false;
        if (brain != null) brain.enabled = false;
        if (virtualCamera != null) virtualCamera.enabled = false;

        var forward = Units.ToUnity(avatar.Last.Body.Forward, 1f);
        forward.y = 0;
        // A nearly vertical forward vector has no usable heading, so yaw keeps its last value;
        // otherwise at 60 fps yaw closes about 1 - e^-0.1 ≈ 9.5% of the gap per frame.
        if (forward.sqrMagnitude > 0.01f)
        {
            float heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            yaw = init ? Mathf.LerpAngle(yaw, heading, 1 - Mathf.Exp(-6 * Time.unscaledDeltaTime)) : heading;
        }
        var anchor = Units.ToUnity(avatar.Last.Body.Position, 100f);
        var look = anchor + (Vector3.up * height);

        // Ball camera: the ball must be visible without the driver's own body
        // occluding it. Pick the spawned ball nearest the car and aim the
        // chase direction at it; the stick swivel still layers on top.
        DungBall? ball = null;
        if (ballCamera)
        {
            float best = float.PositiveInfinity;
            // Compares squared distances and skips destroyed or unspawned balls; with none found,
            // the chase follows the car heading.
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<DungBall>())
            {
                if (candidate == null || !candidate.IsSpawned)
                    continue;
                var delta = candidate.transform.position - anchor;
                float distanceSquared = delta.sqrMagnitude;
                if (distanceSquared < best) { best = distanceSquared; ball = candidate; }
            }
        }
        float baseYaw = yaw;
        if (ball != null)
        {
            var toBall = ball.transform.position - anchor;
            if (toBall.x * toBall.x + toBall.z * toBall.z > 0.001f)
                baseYaw = Mathf.Atan2(toBall.x, toBall.z) * Mathf.Rad2Deg;
        }

        // Host-local-only swivel: changes only this camera's target direction,
        // never the driver's movement basis or the car's authority.
        float smooth = 1 - Mathf.Exp(-12 * Time.unscaledDeltaTime);
        swivelYaw = Mathf.Lerp(swivelYaw, controls.CameraX * 90, smooth);
        swivelPitch = Mathf.Lerp(swivelPitch, -controls.CameraY * 55, smooth);
        // Full stick deflection adds 90° of yaw or 55° of pitch on a 12° base pitch, clamped to
        // ±70°; rear view adds 180°, and rotating -forward gives the direction from the look point
        // out to the camera.
        var chase = Quaternion.Euler(
            Mathf.Clamp(12 + swivelPitch, -70, 70),
            baseYaw + swivelYaw + (controls.RearView ? 180 : 0), 0) * -Vector3.forward;

        // Cheap occlusion: pull the chase camera toward the anchor rather than let
        // it clip through the pit walls.
        float pull = distance;
        // Example: with distance 6 and a wall hit 2 units out, pull becomes 1.85; the 0.5 floor
        // keeps the camera off the anchor.
        if (Physics.Raycast(look, chase, out var hit, distance,
                control.CollisionLayers.value, QueryTriggerInteraction.Ignore))
            pull = Mathf.Max(0.5f, hit.distance - 0.15f);

        // Ease the position the same way the heading eases.
        var target = look + (chase * pull);
        // At 60 fps about 26% of the remaining gap closes per frame, faster than the heading
        // eases.
        camera.transform.position = init
            ? Vector3.Lerp(camera.transform.position, target, 1 - Mathf.Exp(-18 * Time.unscaledDeltaTime))
            : target;
        // Aims at the ball only with rear view off and both swivel offsets under 1°; otherwise it
        // aims at the point above the car.
        if (ball != null && !controls.RearView && Mathf.Abs(swivelYaw) < 1f && Mathf.Abs(swivelPitch) < 1f)
            look = ball.transform.position;
        var direction = look - camera.transform.position;
        if (direction.sqrMagnitude > 0.01f)
            camera.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        camera.fieldOfView = fov; init = true;
    }

    /// <summary>
    /// References move to locals and fields are cleared before any restore runs, so the next Update
    /// captures afresh even if a restore step fails; null checks make a call with nothing captured
    /// harmless.
    /// </summary>
    public void Dispose() { var restore = new RestoreBatch(); var oldSource = source; var oldCamera = camera; var oldBrain = brain; var oldVirtualCamera = virtualCamera; brain = null; virtualCamera = null; source = null; camera = null; init = false; swivelYaw = 0; swivelPitch = 0;
        restore.Run(() => { if (oldSource != null) oldSource.enabled = enabled; }); restore.Run(() => { if (oldCamera != null) oldCamera.fieldOfView = fieldOfView; }); restore.Run(() => { if (oldBrain != null) oldBrain.enabled = brainEnabled; }); restore.Run(() => { if (oldVirtualCamera != null) oldVirtualCamera.enabled = virtualEnabled; }); restore.ThrowIfFailed(); }
    /// <summary>
    /// Cinemachine parts disabled during the takeover; the flags below hold their prior enabled
    /// state, and the swivel fields are smoothed stick offsets in degrees.
    /// </summary>
    Unity.Cinemachine.CinemachineBrain? brain; Unity.Cinemachine.CinemachineCamera? virtualCamera;
    bool brainEnabled, virtualEnabled; float swivelYaw, swivelPitch;
}
