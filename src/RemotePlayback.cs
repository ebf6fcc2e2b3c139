/*
 * Turns a remote car's received poses into a view that advances steadily. Add keeps up to eight
 * poses in rising tick order and clears them after a jump in time or position. Sample aims 12
 * ticks behind the newest pose, pushed forward by the time since that pose arrived, and never lets
 * its target move backward. At blends the two poses around a target, holds the oldest pose before
 * the buffer starts, and extrapolates a bounded amount past the newest.
 */
using System.Numerics;
namespace BeetleballRocketCars;

internal sealed class RemotePlayback
{
    private readonly List<(ulong Tick, CarState State)> frames = [];
    /// <summary>
    /// receivedAt is when the newest pose arrived. lastTarget is the last sampled tick, and it
    /// resets to the first tick whenever the buffer restarts.
    /// </summary>
    private double receivedAt, lastTarget;
    internal const double DelayTicks = 12;
    internal const double MaximumExtrapolationTicks = 12;
    internal bool Add(ulong tick, CarState state, double now)
    {
        if (!state.Valid || !double.IsFinite(now)) return false;
        if (frames.Count > 0)
        {
            var newest = frames[^1];
            if (tick <= newest.Tick) return false;
            var delta = (tick - newest.Tick) / 120d;
            // delta is the tick gap divided by 120. A gap of more than 120 ticks, or a move
            // farther than 2300 times delta plus 500, discards the history; for example, a 12-tick
            // gap allows 730 units.
            if (delta > 1 || (state.Body.Position - newest.State.Body.Position).LengthSquared >
                Math.Pow(2300 * delta + 500, 2)) frames.Clear();
        }
        if (frames.Count == 0) lastTarget = tick;
        frames.Add((tick, state));
        // At most eight poses are kept, and the oldest is dropped first.
        if (frames.Count > 8) frames.RemoveAt(0);
        receivedAt = now;
        return true;
    }
    internal CarState Sample(double now)
    {
        if (frames.Count == 0) throw new InvalidOperationException("No remote car pose.");
        // Remote targets advance monotonically from the last local view frame
        // so the fixed-step renderer never moves backward on a jittery update.
        var (tick, _) = frames[^1];
        // For example, newest tick 1000 received 0.05 earlier gives 1000 + 6 - 12 = 994. If tick
        // 1001 then arrives, its target of 989 is held at 994.
        var target = Math.Max(lastTarget, tick + Math.Max(0, now - receivedAt) * 120d - DelayTicks);
        lastTarget = target;
        return At(target);
    }

    internal CarState Predict(ulong tick) => At(tick);

    private CarState At(double target)
    {
        if (frames.Count == 0) throw new InvalidOperationException("No remote car pose.");
        var newest = frames[^1];
        // There is intentionally no older buffered pose to copy. The earliest
        // available pose is held until the follower reaches the configured delay.
        if (target <= frames[0].Tick)
            return frames[0].State;
        for (var i = 1; i < frames.Count; i++)
        {
            if (target <= frames[i].Tick)
            {
                var (t0, a) = frames[i - 1];
                var (t1, b) = frames[i];
                // This is the fraction between the bracketing ticks: target 994 between ticks 990
                // and 996 gives 0.667. Fields not blended below, such as flags, wheels and
                // dynamics, come from the later pose.
                var t = (float)((target - t0) / (t1 - t0));
                var state = b;
                var body = state.Body;
                body.Position = Lerp(a.Body.Position, b.Body.Position, t);
                body.Velocity = Lerp(a.Body.Velocity, b.Body.Velocity, t);
                body.AngularVelocity = Lerp(a.Body.AngularVelocity, b.Body.AngularVelocity, t);
                Basis(ref body, Quaternion.Slerp(Rotation(a.Body), Rotation(b.Body), t));
                state.Body = body;
                state.Boost = a.Boost + (b.Boost - a.Boost) * t;
                state.Suspension = Lerp(a.Suspension, b.Suspension, t);
                state.Steering = Lerp(a.Steering, b.Steering, t);
                return state;
            }
        }
        var latest = newest.State;
        var extrapolated = latest.Body;
        // Bounded constant-velocity prediction covers a late frame.
        var seconds = (float)Math.Min(MaximumExtrapolationTicks, Math.Max(0, target - newest.Tick)) / 120f;
        extrapolated.Position = new(extrapolated.Position.X + extrapolated.Velocity.X * seconds,
            extrapolated.Position.Y + extrapolated.Velocity.Y * seconds,
            extrapolated.Position.Z + extrapolated.Velocity.Z * seconds);
        // Predict the car's tumble with the same bounded cadence as position.
        var angular = new Vector3(extrapolated.AngularVelocity.X, extrapolated.AngularVelocity.Y, extrapolated.AngularVelocity.Z);
        // A near-zero spin is skipped so that Normalize never receives a zero vector.
        if (angular.LengthSquared() > 1e-6f)
            Basis(ref extrapolated, Quaternion.CreateFromAxisAngle(Vector3.Normalize(angular), angular.Length() * seconds) * Rotation(extrapolated));
        latest.Body = extrapolated;
        return latest;
    }
    private static F3 Lerp(F3 a, F3 b, float t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
    private static F4 Lerp(F4 a, F4 b, float t)
        => new() { X = a.X + (b.X - a.X) * t, Y = a.Y + (b.Y - a.Y) * t,
            Z = a.Z + (b.Z - a.Z) * t, W = a.W + (b.W - a.W) * t };
    /// <summary>
    /// Forward, Right and Up become the matrix rows for X, Y and Z. Basis reverses this, so the
    /// axes round-trip.
    /// </summary>
    private static Quaternion Rotation(Body b) => Quaternion.Normalize(
        Quaternion.CreateFromRotationMatrix(new(b.Forward.X, b.Forward.Y, b.Forward.Z, 0,
            b.Right.X, b.Right.Y, b.Right.Z, 0, b.Up.X, b.Up.Y, b.Up.Z, 0, 0, 0, 0, 1)));
    private static void Basis(ref Body body, Quaternion q)
    {
        q = Quaternion.Normalize(q);
        var x = Vector3.Transform(Vector3.UnitX, q);
        var y = Vector3.Transform(Vector3.UnitY, q);
        var z = Vector3.Transform(Vector3.UnitZ, q);
        body.Forward = new(x.X, x.Y, x.Z);
        body.Right = new(y.X, y.Y, y.Z);
        body.Up = new(z.X, z.Y, z.Z);
    }
}
