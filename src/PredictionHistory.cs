namespace BeetleballRocketCars;

/// <summary>
/// The driver's record of its own inputs: resent to the host in every Input packet and replayed
/// after each correction rewinds the car to the host's state.
/// </summary>
internal sealed class PredictionHistory
{
    // 128 inputs of 1 to 12 ticks cover at least a second, longer than a snapshot may be missing
    // before the car is dropped.
    const int Capacity = 128;
    readonly List<PredictedInput> inputs = [];

    internal void Add(uint sequence, Controls controls, int ticks)
    {
        inputs.Add(new(sequence, controls, ticks));
        if (inputs.Count > Capacity)
            inputs.RemoveAt(0);
    }

    /// <summary>
    /// Forgets the inputs the host has fully applied and returns the rest, oldest first. The
    /// stored entry of a partly applied input keeps its full Ticks, since a later snapshot may
    /// acknowledge it again with more ticks applied.
    /// </summary>
    internal PredictedInput[] After(uint acknowledged, byte appliedTicks)
    {
        inputs.RemoveAll(input => Protocol.Newer(acknowledged, input.Sequence) ||
            input.Sequence == acknowledged && input.Ticks <= appliedTicks);
        return inputs.Select(input => input.Sequence == acknowledged ? input with { Ticks = input.Ticks - appliedTicks } : input)
            .ToArray();
    }

    internal PredictedInput[] Recent(int count) => inputs.TakeLast(count).ToArray();

    internal void Clear() => inputs.Clear();
}
