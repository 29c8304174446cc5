namespace Platform.WindowsInterop.Networking;

using Platform.WindowsInterop.Clients;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The fallback path for when ICS cannot be started. Windows NAT masquerades traffic from
/// <c>192.168.137.0/24</c> towards the internet, and this class's own DHCP server hands out leases on
/// that subnet to devices on the hotspot.
/// </summary>
/// <remarks>
/// Leases are kept in the in-memory <see cref="Clients.DhcpLeaseBook"/> and cleared when the server stops,
/// so they do not survive a restart.
/// </remarks>
internal sealed class HotspotConnectivityFallback
	{
	private readonly IWinNatGateway winNat;
	private readonly IHotspotFallbackDhcpServer dhcpServer;

	public HotspotConnectivityFallback() : this(new WinNatGateway(), new HotspotFallbackDhcpServer())
		{
		}

	internal HotspotConnectivityFallback(IWinNatGateway winNat, IHotspotFallbackDhcpServer dhcpServer)
		{
		this.winNat = winNat;
		this.dhcpServer = dhcpServer;
		}

	/// <summary>Whether the DHCP server is actually listening and answering (not whether it was last started).</summary>
	public bool IsRunning => this.dhcpServer.IsRunning;

	/// <summary>Starts Windows NAT and then the DHCP server, in that order. Returns false if either failed.</summary>
	public bool Start()
		{
		// NAT first, so the moment a device gets a lease it already has a working gateway. If the DHCP server
		// then refuses, stop its retrying and tear NAT back down rather than leave it running with nothing to
		// serve, or leave a later bind handing out a gateway without NAT.
		if (!this.winNat.EnsureStarted())
			{
			return false;
			}

		// Even on this path NAT has just been recreated; a server that is already running is left
		// as it is.
		if (this.dhcpServer.IsRunning)
			{
			return true;
			}

		if (this.dhcpServer.Start())
			{
			return true;
			}

		this.dhcpServer.Stop();
		this.winNat.Stop();
		return false;
		}

	/// <summary>
	/// Starts the DHCP server WITHOUT also turning on Windows NAT. Returns true at once if it is already running.
	/// </summary>
	/// <param name="log">When given, becomes the server's log and receives a one-line start message.</param>
	/// <param name="dnsProvider">
	/// When given, supplies the DNS servers handed out as option 6; <see langword="null"/> keeps the current provider.
	/// </param>
	public bool StartDhcpOnly(Action<string>? log = null, Func<IPAddress[]>? dnsProvider = null)
		{
		if (log != null)
			{
			// Both are applied even when the server is already running, so a caller can swap the
			// log or the DNS source of a live server.
			this.dhcpServer.Log = log;
			}

		if (dnsProvider != null)
			{
			this.dhcpServer.DnsProvider = dnsProvider;
			}

		if (this.dhcpServer.IsRunning)
			{
			return true;
			}

		if (log != null)
			{
			// Logged only when a start is actually attempted.
			log($"starting built-in DHCP: gateway {HotspotFallbackDhcpServer.ServerAddressText}, " +
				$"leases from {HotspotFallbackDhcpServer.FirstLeaseAddressText}");
			}

		return this.dhcpServer.Start();
		}

	/// <summary>Silences Windows' own DHCP replies — see <see cref="IcsDhcpReplyBlocker"/>.</summary>
	/// <param name="log">When given, becomes the server's log.</param>
	public bool SilenceWindowsDhcp(Action<string>? log = null)
		{
		if (log != null)
			{
			this.dhcpServer.Log = log;
			}

		return this.dhcpServer.SilenceWindowsDhcp();
		}

	/// <summary>Removes Windows NAT but leaves the DHCP server running.</summary>
	public void BlockForwarding()
		{
		// Devices keep their leases and gateway, but their traffic is no longer masqueraded.
		this.winNat.Stop();
		}

	public void Stop()
		{
		// DHCP stops before NAT, the reverse of the order in Start.
		this.dhcpServer.Stop();
		this.winNat.Stop();
		}
	}

/// <summary>
/// Windows NAT (<c>Get-NetNat</c>/<c>New-NetNat</c>): masquerades traffic sourced from <c>192.168.137.0/24</c>.
/// </summary>
internal sealed class WinNatGateway : IWinNatGateway
	{
	private const string NatName = "WireShareNat";
	private const string InternalPrefix = "192.168.137.0/24";

	/// <summary>
	/// Any NAT of this name is removed first, so every start recreates it with the current prefix.
	/// </summary>
	public bool EnsureStarted() =>
		RunPowerShell(
			$"if (Get-NetNat -Name {NatName} -ErrorAction SilentlyContinue) " +
			$"{{ Remove-NetNat -Name {NatName} -Confirm:$false; }} " +
			$"New-NetNat -Name {NatName} -InternalIPInterfaceAddressPrefix '{InternalPrefix}' | Out-Null");

	public void Stop() =>
		RunPowerShell(
			$"if (Get-NetNat -Name {NatName} -ErrorAction SilentlyContinue) " +
			$"{{ Remove-NetNat -Name {NatName} -Confirm:$false; }}");

	private static bool RunPowerShell(string command)
		{
		try
			{
			// The command is wrapped in double quotes, so it may contain only single quotes, as
			// the commands above do.
			ProcessStartInfo startInfo = new("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + command + "\"")
				{
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				UseShellExecute = false,
				};

			using Process? process = Process.Start(startInfo);
			if (process == null)
				{
				return false;
				}
			process.WaitForExit(TimeSpan.FromSeconds(15));
			// If the 15-second wait ends before the process exits, reading ExitCode throws and the
			// catch below reports failure.
			return process.ExitCode == 0;
			}
		catch
			{
			return false;
			}
		}
	}

/// <summary>
/// For a NAK, LeaseAddress holds the address that was refused, not a granted one.
/// </summary>
internal sealed record DhcpResponse(byte[] Packet, DhcpMessageType MessageType, IPAddress LeaseAddress);

/// <summary>
/// A minimal DHCP server for one adapter. It answers DHCP discovery/request, hands each device a distinct <c>.50</c>–
/// <c>.149</c> address from its own <c>/24</c>, and removes the lease on release. It is deliberately small: no options
/// beyond gateway, netmask, DNS and lease times, no persistence across restarts, and it never writes anything to disk.
/// </summary>
internal sealed class HotspotFallbackDhcpServer : IHotspotFallbackDhcpServer, IDisposable
	{
	private static readonly IPAddress ServerAddress = IPAddress.Parse("192.168.137.1");
	private static readonly IPAddress FirstLeaseAddress = IPAddress.Parse("192.168.137.50");
	private const byte DeclineType = 4;
	private const byte ReleaseType = 7;

	// A private-use option (RFC 3942) carried in authoritative replies, so they can be told apart from
	// Windows' own DHCP replies, which carry no such option.
	internal const byte MarkerOption = 224;
	internal static ReadOnlySpan<byte> Marker => "TetherNode"u8;

	/// <summary>Replies shorter than the fixed BOOTP frame are padded to this length.</summary>
	private const int MinimumReplyBytes = 300;

	private CancellationTokenSource? cancellation;
	private UdpClient? udp;
	private Task? receiveTask;
	private bool wanted;
	private System.Threading.Timer? supervisor;

	/// <summary>The last reason a bind failed, so the same failure is logged only once.</summary>
	private string? lastStartFailure;

	/// <summary>
	/// The DNS server(s) handed to clients as option 6, asked once per handled request rather than sampled
	/// on a timer, so a change is reflected in the very next lease.
	/// </summary>
	public Func<IPAddress[]>? DnsProvider { get; set; }

	/// <summary>The provider's servers; falls back to the public servers rather than handing out nothing.</summary>
	private IPAddress[] CurrentDnsServers()
		{
		try
			{
			IPAddress[]? servers = this.DnsProvider?.Invoke();
			// A null or empty result also falls back.
			return servers is { Length: > 0 } ? servers : TunnelDnsServers.PublicFallback;
			}
		catch
			{
			return TunnelDnsServers.PublicFallback;
			}
		}

	/// <summary>Each address's bytes, in order.</summary>
	private static byte[] ToOptionBytes(IPAddress[] servers) => servers.SelectMany(address => address.GetAddressBytes()).ToArray();

	internal static string ServerAddressText => ServerAddress.ToString();

	internal static string FirstLeaseAddressText => FirstLeaseAddress.ToString();

	private readonly IcsDhcpReplyBlocker icsBlocker = new();

	// Taken by Start, Stop, SilenceWindowsDhcp and the supervisor, so two of them cannot interleave over port 67.
	private readonly object gate = new();

	/// <summary>Where to write messages a user needs to see; null = nowhere.</summary>
	public Action<string>? Log { get; set; }

	/// <summary>Whether this server is actually listening and answering (not just whether it was last started).</summary>
	public bool IsRunning
		{
		get
			{
			// Monitor locks are re-entrant, so TryStartLocked and Supervise can read this while
			// already holding gate.
			lock (this.gate)
				{
				return this.udp != null && this.cancellation != null && !this.cancellation.IsCancellationRequested;
				}
			}
		}

	/// <summary>(Re)installs the silencing of Windows' own DHCP replies.</summary>
	public bool SilenceWindowsDhcp()
		{
		lock (this.gate)
			{
			return this.icsBlocker.Start(ServerAddress, this.Log);
			}
		}

	/// <returns>False if port 67 could not be claimed; the supervisor keeps retrying until <see cref="Stop"/>.</returns>
	public bool Start()
		{
		lock (this.gate)
			{
			// Set before the first bind attempt, so the supervisor keeps retrying if it fails.
			this.wanted = true;
			// ??= keeps repeated starts from creating a second timer. The first tick comes one
			// interval after the first start.
			this.supervisor ??= new System.Threading.Timer(_ => this.Supervise(), null, SuperviseEvery, SuperviseEvery);
			// A false result still leaves wanted set, so the timer keeps retrying the bind.
			return this.TryStartLocked();
			}
		}

	/// <summary>Creates and binds the listening socket, doing nothing if one already exists. Callers hold <see cref="gate"/>.</summary>
	private bool TryStartLocked()
		{
		if (this.IsRunning)
			{
			return true;
			}

		try
			{
			// If CreateUdpClient throws, the catch below disposes this token, so IsRunning stays
			// false.
			this.cancellation = new CancellationTokenSource();
			this.udp = CreateUdpClient();
			// A failure here is tolerated: the supervisor tries again while the server runs.
			this.icsBlocker.Start(ServerAddress, this.Log);
			this.receiveTask = Task.Run(() => this.RunAsync(this.udp, this.cancellation.Token));
			return true;
			}
		catch (Exception exception)
			{
			this.udp?.Dispose();
			this.udp = null;
			this.cancellation?.Dispose();
			this.cancellation = null;
			this.icsBlocker.Stop();
			// Logged once per distinct reason: every supervision retry would otherwise repeat the same line.
			if (exception.Message != this.lastStartFailure)
				{
				this.lastStartFailure = exception.Message;
				this.Log?.Invoke($"built-in DHCP server could not open port 67 ({exception.Message}); Windows' own DHCP answers devices until it can, retrying every " +
					$"{SuperviseEvery.TotalSeconds:0}s");
				}
			return false;
			}
		}

	/// <summary>
	/// Keeps the server up on its own, re-binding if it was lost and restoring the silencing of Windows' own
	/// DHCP replies if it has lapsed.
	/// </summary>
	private void Supervise()
		{
		// An exception escaping a timer callback would end the process, so everything here is
		// swallowed.
		try
			{
			lock (this.gate)
				{
				if (!this.wanted)
					{
					return;
					}

				// A lost socket is rebound first; the blocker is checked only once the server is
				// up.
				if (!this.IsRunning)
					{
					if (this.TryStartLocked())
						{
						// Cleared so that a later bind failure with the same reason is logged
						// again.
						this.lastStartFailure = null;
						this.Log?.Invoke("built-in DHCP server started on retry; it now answers the hotspot");
						}
					return;
					}

				if (!this.icsBlocker.IsActive
					&& this.icsBlocker.Start(ServerAddress, this.Log))
					{
					this.Log?.Invoke("Windows' own DHCP replies are being dropped again");
					}
				}
			}
		catch
			{
			}
		}

	public void Stop()
		{
		CancellationTokenSource? tokenToCancel;
		UdpClient? clientToDispose;
		Task? receiveTaskToWait;
		System.Threading.Timer? timerToDispose;
		// Fields are detached under the lock but torn down outside it. This keeps IsRunning and
		// supervise ticks from being held up during the one-second wait.
		lock (this.gate)
			{
			// Before the teardown rather than after it: a supervise tick already queued on the timer must not be
			// able to re-create the server we are about to destroy.
			this.wanted = false;
			timerToDispose = this.supervisor;
			this.supervisor = null;
			tokenToCancel = this.cancellation;
			clientToDispose = this.udp;
			receiveTaskToWait = this.receiveTask;
			this.cancellation = null;
			this.udp = null;
			this.receiveTask = null;
			}

		try
			{
			// The timer goes first, so no further tick fires during teardown.
			timerToDispose?.Dispose();
			}
		catch
			{
			}
		try
			{
			tokenToCancel?.Cancel();
			}
		catch
			{
			}
		// Disposing is what releases port 67; cancelling alone leaves the socket bound until the loop wakes.
		try
			{
			clientToDispose?.Dispose();
			}
		catch
			{
			}

		try
			{
			// The wait is bounded. The loop ends on cancellation or on the disposed socket, and
			// Stop goes on after one second regardless.
			receiveTaskToWait?.Wait(TimeSpan.FromMilliseconds(1000));
			}
		catch
			{
			}
		// Disposed only after the wait, since the receive loop may still be observing the token.
		tokenToCancel?.Dispose();
		this.icsBlocker.Stop();
		// Leases are forgotten here, so devices are assigned afresh after a restart.
		DhcpLeaseBook.Shared.Clear();
		}

	public void Dispose() => this.Stop();

	internal static DhcpResponse? TryCreateResponse(
		byte[] request,
		IPAddress serverAddress,
		IPAddress firstLeaseAddress,
		IPAddress[] dnsServers,
		DhcpLeaseBook? leases = null,
		bool authoritative = true)
		{
		// 240 bytes is the 236-byte BOOTP header plus the magic cookie. Op 1 marks a BOOTREQUEST,
		// so replies from servers and short frames are dropped.
		if (request.Length < 240 || request[0] != 1)
			{
			return null;
			}

		byte messageType = ReadDhcpMessageType(request);
		string? mac = DhcpIdentity.ReadClientMac(request);
		if (messageType == ReleaseType)
			{
			leases?.Release(mac);
			return null;
			}

		// A client that finds its offered address already in use sends DHCPDECLINE and expects no reply. The
		// address is marked unusable if it is the one recorded for that client.
		if (messageType == DeclineType)
			{
			if (leases != null)
				{
				byte[]? declined = DhcpIdentity.ReadOption(request, 50);
				// Only the address recorded for this same MAC can be declined, so one client
				// cannot mark another client's address unusable.
				if (declined != null && declined.Length == 4 && leases.AddressFor(mac) == new IPAddress(declined).ToString())
					{
					leases.MarkUnusable(new IPAddress(declined));
					}
				}
			return null;
			}

		//   DHCPDISCOVER → OFFER,
		//   DHCPREQUEST  → ACK, or NAK for an address this server cannot lease.
		string? existingLease = leases?.AddressFor(mac);
		// A client with a recorded lease gets the same address back on every DISCOVER and REQUEST.
		IPAddress assignedAddress = existingLease != null && IPAddress.TryParse(existingLease, out IPAddress? held)
			? held
			: ChooseLeaseAddress(request, firstLeaseAddress, mac, leases);

		if (messageType == 1) // DHCP discover
			{
			return new DhcpResponse(BuildResponse(request, 2, assignedAddress, serverAddress, dnsServers, authoritative), DhcpMessageType.Offer, assignedAddress);
			}

		if (messageType != 3) // DHCP request
			{
			return null;
			}

		// A request naming another server as its server identifier is meant for that server.
		byte[]? addressedServer = DhcpIdentity.ReadOption(request, 54);
		// Option 54 is the server identifier.
		if (addressedServer != null && addressedServer.Length == 4 && !new IPAddress(addressedServer).Equals(serverAddress))
			{
			return null;
			}

		IPAddress leasedAddress = assignedAddress;
		IPAddress? requestedAddress = ReadRequestedAddress(request);
		// When no address is requested, or the requested one equals the assigned one, the request
		// goes straight to the ACK.
		if (requestedAddress != null && !requestedAddress.Equals(assignedAddress))
			{
			if (!IsLeasable(requestedAddress, serverAddress))
				{
				// This NAK is sent whatever authoritative is; only its marker depends on it.
				return new DhcpResponse(BuildNak(request, serverAddress, authoritative), DhcpMessageType.Nak, requestedAddress);
				}
			if (leases?.IsHeldByAnother(requestedAddress, mac) == true || leases?.IsUnusable(requestedAddress) == true)
				{
				// Only an authoritative server refuses an address it cannot grant; otherwise it stays silent.
				if (!authoritative)
					{
					return null;
					}
				return new DhcpResponse(BuildNak(request, serverAddress, authoritative), DhcpMessageType.Nak, requestedAddress);
				}

			// A free address in this pool that the client chose for itself is granted and recorded.
			leasedAddress = requestedAddress;
			}
		leases?.Record(mac, leasedAddress);
		return new DhcpResponse(BuildResponse(request, 5, leasedAddress, serverAddress, dnsServers, authoritative), DhcpMessageType.Ack, leasedAddress);
		}

	/// <summary>
	/// The address a DHCPREQUEST is asking for, from option 50 if present and else from ciaddr.
	/// Returns <c>null</c> when neither is set, i.e. the client is asking "whatever you give me".
	/// </summary>
	internal static IPAddress? ReadRequestedAddress(byte[] request)
		{
		byte[]? option50 = DhcpIdentity.ReadOption(request, 50);
		if (option50 is { Length: 4 })
			{
			return new IPAddress(option50);
			}

		if (request.Length < 16)
			{
			return null;
			}

		ReadOnlySpan<byte> ciaddr = request.AsSpan(12, 4);
		return ciaddr.SequenceEqual(stackalloc byte[] { 0, 0, 0, 0 }) ? null : new IPAddress(ciaddr);
		}

	/// <summary>Within this server's own /24, host numbers 0, 1, 255 and the server's own excluded.</summary>
	private static bool IsLeasable(IPAddress address, IPAddress serverAddress)
		{
		byte[] candidate = address.GetAddressBytes();
		byte[] server = serverAddress.GetAddressBytes();
		// With the server at .1, hosts .2 to .254 pass. That is wider than the .50–.149 pool, so a
		// free address such as .20 that a client asks for is granted below.
		return candidate[0] == server[0]
			&& candidate[1] == server[1]
			&& candidate[2] == server[2]
			&& candidate[3] is > 1 and < 255
			&& candidate[3] != server[3];
		}

	private async Task RunAsync(UdpClient client, CancellationToken token)
		{
		byte[] buffer = new byte[1500];
		// Receiving with packet information is what surfaces the interface a broadcast arrived on.
		IPEndPoint anySender = new(IPAddress.Any, 0);
		while (!token.IsCancellationRequested)
			{
			try
				{
				Socket socket = client.Client;
				// The endpoint only sets the address family for the call; the sender it reports is
				// not used.
				SocketReceiveMessageFromResult received = await socket.ReceiveMessageFromAsync(buffer, SocketFlags.None, anySender, token);
				byte[] packet = buffer.AsSpan(0, received.ReceivedBytes).ToArray();

				string? ignore = this.IgnoreReason(packet, received.PacketInformation.Interface);
				if (ignore != null)
					{
					this.LogIgnored(packet, ignore);
					continue;
					}

				RememberDeviceName(packet);
				IPAddress[] dnsServers = this.CurrentDnsServers();
				DhcpResponse? response = TryCreateResponse(
					packet, ServerAddress, FirstLeaseAddress, dnsServers, DhcpLeaseBook.Shared, this.icsBlocker.IsActive);
				if (response is null)
					{
					continue;
					}
				this.Log?.Invoke($"DHCP {response.MessageType} -> {response.LeaseAddress} " +
					$"for {DhcpIdentity.ReadClientMac(packet) ?? "?"} " +
					$"(asked {ReadRequestedAddress(packet)?.ToString() ?? "any"}; " +
					$"gateway {ServerAddress}, " +
					$"dns {TunnelDnsServers.Describe(dnsServers)})");
				// Sent to the limited broadcast and to the hotspot subnet's broadcast.
				await client.SendAsync(response.Packet, response.Packet.Length, new IPEndPoint(IPAddress.Broadcast, 68));
				await client.SendAsync(response.Packet, response.Packet.Length, new IPEndPoint(IPAddress.Parse("192.168.137.255"), 68));
				}
			catch (OperationCanceledException)
				{
				break;
				}
			catch (ObjectDisposedException)
				{
				// Stop() disposed the socket while a receive was in flight.
				break;
				}
			catch
				{
				// One malformed packet must not kill the DHCP responder for the whole hotspot.
				}
			}
		}

	/// <summary>
	/// Why this server must not answer a request, or <c>null</c> to answer it. A rejection is checked again
	/// against a fresher view of the adapters before it stands.
	/// </summary>
	private string? IgnoreReason(byte[] request, int arrivalInterface)
		{
		this.RefreshAdapters(force: false);
		string mac = ArpTable.NormaliseMac(DhcpIdentity.ReadClientMac(request));
		string? reason = DescribeIgnore(mac, arrivalInterface, this.hotspotInterfaceIndex, this.ownMacs);
		if (reason != null)
			{
			this.RefreshAdapters(force: true);
			reason = DescribeIgnore(mac, arrivalInterface, this.hotspotInterfaceIndex, this.ownMacs);
			}
		return reason;
		}

	/// <summary>The decision of <see cref="IgnoreReason"/>, separated out so a test can drive it without sockets or live adapters.</summary>
	internal static string? DescribeIgnore(
		string mac,
		int arrivalInterface,
		int? hotspotInterface,
		IReadOnlySet<string> ownMacs)
		{
		// Only a full 12-character MAC is compared; anything shorter skips this check.
		if (mac.Length == 12 && ownMacs.Contains(mac))
			{
			return "it is one of this PC's own adapters";
			}

		if (hotspotInterface is int hotspot)
			{
			// An index of 0 or less counts as unknown and never causes a rejection. With no
			// hotspot adapter found, the arrival interface is not checked at all.
			if (arrivalInterface > 0 && arrivalInterface != hotspot)
				{
				return $"it arrived on interface {arrivalInterface}, not the hotspot ({hotspot})";
				}
			}

		return null;
		}

	/// <summary>Reads this machine's own adapters and the hotspot's index, at most every few seconds.</summary>
	/// <param name="force">Reads again sooner.</param>
	private void RefreshAdapters(bool force)
		{
		DateTimeOffset now = DateTimeOffset.UtcNow;
		// adaptersReadAt starts at its default value, so the first call always reads.
		if (now - this.adaptersReadAt < (force ? AdapterForcedRefreshGap : AdapterCacheLife))
			{
			return;
			}

		// Before reading, so a failure backs off on the same schedule as a success.
		this.adaptersReadAt = now;
		try
			{
			int? index = null;
			HashSet<string> macs = new(StringComparer.Ordinal);
			foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
				{
				string mac = ArpTable.NormaliseMac(adapter.GetPhysicalAddress().ToString());
				// The loopback adapter reports an empty address; an empty entry would match any MAC this machine
				// failed to read.
				if (mac.Length == 12 && mac != "000000000000")
					{
					macs.Add(mac);
					}

				System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
				// The hotspot adapter is the one holding the server address. If several hold it,
				// the last one read wins.
				if (properties.UnicastAddresses.Any(address => address.Address.Equals(ServerAddress)))
					{
					index = properties.GetIPv4Properties()?.Index;
					}
				}
			// Assigned only after a full read; on failure the previous values stay in use.
			this.hotspotInterfaceIndex = index;
			this.ownMacs = macs;
			}
		catch
			{
			}
		}

	/// <summary>One line per device per session, however often it asks.</summary>
	private void LogIgnored(byte[] request, string reason)
		{
		string mac = DhcpIdentity.ReadClientMac(request) ?? "?";
		// Capped as well as deduplicated: a device that randomises its MAC is a new key every DHCP cycle.
		if (this.ignoredLogged.Count < IgnoredLogCap && this.ignoredLogged.Add(mac))
			{
			this.Log?.Invoke($"DHCP request from {mac} not answered: {reason}");
			}
		}

	/// <summary>Passes the host name a device sent on to the device-name resolver, keyed by its MAC.</summary>
	private static void RememberDeviceName(byte[] request)
		{
		try
			{
			// Checked again here because this runs before TryCreateResponse does its own check.
			if (request.Length < 240 || request[0] != 1)
				{
				return;
				}

			string? mac = DhcpIdentity.ReadClientMac(request);
			string? hostName = DhcpIdentity.ReadHostName(request);
			if (mac != null && hostName != null)
				{
				DeviceNameResolver.Remember(mac, hostName);
				}
			}
		catch
			{
			}
		}

	/// <summary>A broadcast-capable socket on port 67 that reports the arrival interface of each datagram.</summary>
	private static UdpClient CreateUdpClient()
		{
		UdpClient client = new(AddressFamily.InterNetwork);
		client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
		client.Client.EnableBroadcast = true;
		// Bound on every interface. Requests from other adapters are filtered out by IgnoreReason,
		// not by the socket.
		client.Client.Bind(new IPEndPoint(IPAddress.Any, 67));
		return client;
		}

	/// <summary>
	/// Picks a free address from the 100-address pool, starting at a slot taken from the last byte of the client's
	/// hardware address; if every slot is taken, the starting slot is returned anyway.
	/// </summary>
	private static IPAddress ChooseLeaseAddress(byte[] request, IPAddress firstLeaseAddress, string? mac, DhcpLeaseBook? leases)
		{
		// Byte 33 is the sixth byte of chaddr, which starts at 28, so it is the last byte of an
		// Ethernet MAC. A MAC ending 0xAF (175) starts at slot 75, so the first candidate is .125.
		int startSlot = (request.Length > 33 ? request[33] : 0) % 100;
		byte[] bytes = firstLeaseAddress.GetAddressBytes();
		byte firstHost = bytes[3];
		for (int step = 0; step < 100; step++)
			{
			// The slot wraps within the pool, so hosts stay in .50–.149. From slot 75, step 30
			// gives (75 + 30) % 100 = 5, which is .55.
			bytes[3] = (byte)(firstHost + (startSlot + step) % 100);
			IPAddress candidate = new(bytes);
			if (leases == null || (!leases.IsHeldByAnother(candidate, mac) && !leases.IsUnusable(candidate)))
				{
				return candidate;
				}
			}

		// Reached only when every slot is held by another client or marked unusable.
		bytes[3] = (byte)(firstHost + startSlot);
		return new IPAddress(bytes);
		}

	/// <summary>An OFFER or ACK for <paramref name="leaseAddress"/>; <paramref name="marked"/> adds the marker option.</summary>
	private static byte[] BuildResponse(
		byte[] request,
		byte messageType,
		IPAddress leaseAddress,
		IPAddress serverAddress,
		IPAddress[] dnsServers,
		bool marked)
		{
		// With the marker, the options end at byte 294 plus 4 per DNS server. Two servers end at
		// 302. One server ends at 298, which is padded to 300. 576 bytes is the size every DHCP
		// client must accept.
		byte[] response = new byte[576];
		response[0] = 2;
		// These copy htype, hlen and hops, then xid (4–7), flags (10–11) and chaddr (28, 16
		// bytes), and fill yiaddr (16) and siaddr (20).
		response[1] = request[1];
		response[2] = request[2];
		response[3] = request[3];
		Array.Copy(request, 4, response, 4, 4);
		Array.Copy(request, 10, response, 10, 2);
		Array.Copy(leaseAddress.GetAddressBytes(), 0, response, 16, 4);
		Array.Copy(serverAddress.GetAddressBytes(), 0, response, 20, 4);
		Array.Copy(request, 28, response, 28, Math.Min(16, request.Length - 28));

		// These four bytes are the DHCP magic cookie; options start right after it, at 240.
		response[236] = 99;
		response[237] = 130;
		response[238] = 83;
		response[239] = 99;

		int offset = 240;
		WriteOption(response, ref offset, 53, new byte[] { messageType });
		WriteOption(response, ref offset, 54, serverAddress.GetAddressBytes());
		// The lease lasts 3600 s. Renewal (T1, option 58) at 1800 s is half of it, and rebinding
		// (T2, option 59) at 3150 s is 87.5% of it.
		WriteOption(response, ref offset, 51, ToBigEndian(3600));
		WriteOption(response, ref offset, 1, new byte[] { 255, 255, 255, 0 });
		WriteOption(response, ref offset, 3, serverAddress.GetAddressBytes());
		WriteOption(response, ref offset, 6, ToOptionBytes(dnsServers));
		WriteOption(response, ref offset, 58, ToBigEndian(1800));
		WriteOption(response, ref offset, 59, ToBigEndian(3150));
		// Last, so no option added above can end up after it.
		if (marked)
			{
			WriteOption(response, ref offset, MarkerOption, Marker.ToArray());
			}

		response[offset++] = 255;
		// The fixed BOOTP frame is 300 bytes; shorter replies are padded to it.
		return response.AsSpan(0, Math.Max(offset, MinimumReplyBytes)).ToArray();
		}

	private static byte[] BuildNak(byte[] request, IPAddress serverAddress, bool marked)
		{
		byte[] response = new byte[MinimumReplyBytes];
		response[0] = 2;
		response[1] = request[1];
		response[2] = request[2];
		Array.Copy(request, 4, response, 4, 4);
		response[10] = 0x80; // broadcast flag: the client that asked has no valid address to listen on for a unicast reply
		Array.Copy(request, 28, response, 28, Math.Min(16, request.Length - 28));

		response[236] = 99;
		response[237] = 130;
		response[238] = 83;
		response[239] = 99;

		int offset = 240;
		WriteOption(response, ref offset, 53, new byte[] { DhcpNakType });
		WriteOption(response, ref offset, 54, serverAddress.GetAddressBytes());
		if (marked)
			{
			WriteOption(response, ref offset, MarkerOption, Marker.ToArray());
			}
		// A NAK ends well short of 300 bytes (262 with the marker) and is padded to 300.
		response[offset++] = 255;
		return response.AsSpan(0, Math.Max(offset, MinimumReplyBytes)).ToArray();
		}

	private static byte ReadDhcpMessageType(byte[] packet)
		{
		int offset = 240;
		// Walks the options as type-length-value. Pad (0) has no length byte. A missing option 53,
		// or a length running past the end, yields 0, which TryCreateResponse answers with
		// nothing.
		while (offset < packet.Length)
			{
			byte option = packet[offset++];
			if (option == 255)
				{
				break;
				}
			if (option == 0)
				{
				continue;
				}
			if (offset >= packet.Length)
				{
				break;
				}
			byte length = packet[offset++];
			if (offset + length > packet.Length)
				{
				break;
				}
			if (option == 53 && length > 0)
				{
				return packet[offset];
				}
			offset += length;
			}

		return 0;
		}

	/// <summary>DHCP message type 6 = DHCPNAK.</summary>
	private const byte DhcpNakType = 6;

	private static void WriteOption(byte[] response, ref int offset, byte option, byte[] value)
		{
		response[offset++] = option;
		response[offset++] = (byte)value.Length;
		Array.Copy(value, 0, response, offset, value.Length);
		offset += value.Length;
		}

	private static byte[] ToBigEndian(uint value) =>
		[
			(byte)(value >> 24),
			(byte)(value >> 16),
			(byte)(value >> 8),
			(byte)value
		];

	/// <summary>This machine's own MACs: a request carrying one is its own doing, never a device's.</summary>
	private HashSet<string> ownMacs = [];

	/// <summary>The index of the adapter holding the hotspot address, if any.</summary>
	private int? hotspotInterfaceIndex;

	private DateTimeOffset adaptersReadAt;

	/// <summary>MACs already reported, so a device asking every few seconds costs one log line.</summary>
	private readonly HashSet<string> ignoredLogged = [];

	/// <summary>
	/// How often a stopped listener is retried. Fast enough to be invisible and slow enough that a genuine
	/// conflict (another DHCP server) is not fought twice a second indefinitely.
	/// </summary>
	private static readonly TimeSpan SuperviseEvery = TimeSpan.FromSeconds(5);

	/// <summary>The adapters are re-read at most this often.</summary>
	private static readonly TimeSpan AdapterCacheLife = TimeSpan.FromSeconds(5);

	/// <summary>The shorter gap used when a rejection is checked again.</summary>
	private static readonly TimeSpan AdapterForcedRefreshGap = TimeSpan.FromSeconds(1);

	/// <summary>The upper bound on <see cref="ignoredLogged"/>.</summary>
	private const int IgnoredLogCap = 64;
	}
