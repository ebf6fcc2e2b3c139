namespace BeetleballRocketCars;

/// <summary>Pure identity stamp for one network connection state.</summary>
internal readonly record struct ConnectionStamp(
    bool Listening, bool Host, ulong LocalClientId, nint Messaging)
{
    /// <summary>
    /// Every non-listening state collapses to default, so losing the connection compares equal
    /// whatever the id or messaging handle was.
    /// </summary>
    internal static ConnectionStamp Capture(bool listening, bool host, ulong clientId, nint messaging) =>
        listening ? new ConnectionStamp(true, host, clientId, messaging) : default;
}

/// <summary>
/// Monotonic attachment epoch. Any observable connection-state change invalidates
/// watchers from the prior epoch; fresh hook attempts create a new current epoch.
/// </summary>
internal sealed class ConnectionLifetime
{
    ConnectionStamp? bound;
    internal ulong Generation { get; private set; }

    /// <summary>
    /// A null binding always needs a rebind, even for the default stamp.
    /// </summary>
    internal bool NeedsRebind(ConnectionStamp state) =>
        bound is not { } previous || previous != state;

    internal void Begin(ConnectionStamp state)
    {
        bound = state;
        Generation++;
    }

    internal void End()
    {
        bound = null;
        // Ending also advances the generation, so watchers from the last Begin stop being current
        // even if the same state is bound again later.
        Generation++;
    }

    /// <summary>
    /// A generation counts as current only while the bound state is listening.
    /// </summary>
    internal bool IsCurrent(ulong generation) =>
        Generation == generation && bound is { Listening: true };
}
