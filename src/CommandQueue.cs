namespace BeetleballRocketCars;

/// <summary>
/// The host's queue of one driver's inputs, applied one tick at a time in FixedUpdate. Sequence
/// and AppliedTicks tell the driver, through each snapshot, how far the host has got, so it can
/// replay only what is left.
/// </summary>
internal sealed class CommandQueue
{
    readonly Queue<PredictedInput> queued = [];
    uint? newest;
    int queuedTicks;
    PredictedInput? current;
    Controls held;

    internal uint Sequence { get; private set; }
    internal byte AppliedTicks { get; private set; }

    /// <summary>
    /// Each Input packet resends the last six inputs, so most entries are repeats; only those
    /// newer than every input seen so far are queued.
    /// </summary>
    internal bool Accept(PredictedInput[] inputs)
    {
        var accepted = false;
        foreach (var input in inputs)
        {
            if (newest is { } last && !Protocol.Newer(input.Sequence, last))
                continue;
            newest = input.Sequence;
            queued.Enqueue(input);
            queuedTicks += input.Ticks;
            accepted = true;
            // A driver running ahead of the host would otherwise add latency without bound.
            while (queuedTicks > 120)
                queuedTicks -= queued.Dequeue().Ticks;
        }
        return accepted;
    }

    internal Controls Step(bool fresh)
    {
        // Stale input is released rather than held, so a silent driver's car coasts.
        if (!fresh)
            return default;
        if (current is not { } input || AppliedTicks >= input.Ticks)
        {
            // Starved: the last controls are held, and the finished input stays acknowledged.
            if (!queued.TryDequeue(out var next))
                return held;
            queuedTicks -= next.Ticks;
            current = input = next;
            Sequence = next.Sequence;
            AppliedTicks = 0;
        }
        AppliedTicks++;
        return held = input.Controls;
    }

    /// <summary>A reset starts a new generation whose sequences restart, so nothing old may
    /// count as newer or be replayed.</summary>
    internal void Clear()
    {
        queued.Clear();
        newest = null;
        queuedTicks = 0;
        current = null;
        held = default;
        Sequence = 0;
        AppliedTicks = 0;
    }
}
