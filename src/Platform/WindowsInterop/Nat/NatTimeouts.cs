namespace Platform.WindowsInterop.Nat;

/// <summary>
/// Association lifetimes of the NAT table.
/// </summary>
/// <remarks>
/// Established TCP is measured in hours, the rest from seconds to minutes.
/// </remarks>
public sealed record NatTimeouts
{
    /// <summary>
    /// An established TCP flow lasts far longer than the other states, so an idle but open
    /// connection keeps its mapping.
    /// </summary>
    public TimeSpan TcpEstablished { get; init; } = TimeSpan.FromMinutes(124);
    public TimeSpan TcpOpening { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan TcpClosing { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan TcpReset { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan Udp { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// DNS exchanges are a single request and reply, so they are reclaimed well before general UDP.
    /// </summary>
    public TimeSpan Dns { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan Icmp { get; init; } = TimeSpan.FromSeconds(30);

    public static NatTimeouts Default { get; } = new();
}
