/*
 * Runs restore actions one at a time and collects each thrown exception so later actions still
 * run, then raises all failures together as one AggregateException.
 */
namespace BeetleballRocketCars;

internal sealed class RestoreBatch
{
    private readonly List<Exception> failures = [];

    internal void Run(Action restore)
    {
        try { restore(); }
        catch (Exception error) { failures.Add(error); }
    }

    internal void ThrowIfFailed()
    {
        if (failures.Count > 0)
            throw new AggregateException("One or more car resources could not be restored.", failures);
    }
}
