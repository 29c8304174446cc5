using System.Net;
using System.Net.Sockets;
using Shared.Contracts.Runtime;

namespace Platform.WindowsInterop.Networking;

/// <summary>
/// Only server-to-client DHCP replies; discover, request and release come from clients and are not
/// listed.
/// </summary>
internal enum DhcpMessageType
{
    Offer,
    Ack,
    Nak
}

/// <summary>	
/// Abstraction over the DHCP listener used by <see cref="HotspotConnectivityFallback"/> when it needs
/// its own fallback address allocations.
/// </summary>
internal interface IHotspotFallbackDhcpServer
{
    bool IsRunning { get; }

    /// <summary>Callback invoked with a human-readable line of log output.</summary>
    Action<string>? Log { get; set; }

    /// <summary>
    /// Optional provider for the current upstream DNS servers.
    /// </summary>
    Func<IPAddress[]>? DnsProvider { get; set; }

    bool Start();
    void Stop();

    /// <summary>(Re)installs the silencing of Windows' own DHCP replies.</summary>
    bool SilenceWindowsDhcp();
}
