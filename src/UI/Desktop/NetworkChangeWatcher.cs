using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Service.Host.Recovery;

namespace UI.Desktop;

/// <summary>
/// Reports when the machine's uplink may have changed identity, so a session can reconsider
/// whether it trusts the network it is on. An uplink is identified by its gateway's MAC, read
/// from the ARP cache, rather than by its address, so a reordering of addresses or routes is
/// not reported as a change.
///
/// The OS address-change event only marks that readings are owed; the readings themselves are
/// taken on a fixed timer, and a backup reading is taken every few ticks even without an event.
/// </summary>
public sealed class NetworkChangeWatcher : IDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(3);

    // Readings owed after an address-change event, so a gateway whose ARP entry has not yet
    // turned over is looked at again on the following ticks.
    private const int LooksAfterAChange = 10;

    // Without any event, every this many ticks a reading is taken anyway.
    private const int BackupEveryNTicks = 10;

    private readonly UplinkChangeTracker tracker = new();
    private Timer? timer;
    private int ticks;

    // The first readings after start are owed without waiting for an event.
    private int looksOwed = 2;

    /// <summary>
    /// Raised, on no particular thread, when the tracker judges that the uplink identity changed.
    /// </summary>
    public event EventHandler? NetworkChanged;

    public void Start()
    {
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        // Due time zero takes the first reading at once. That uses one of the two readings owed
        // from start, so the readings come at 0 s and 3 s.
        timer = new Timer(_ => Tick(), null, TimeSpan.Zero, TickInterval);
    }

    private void OnAddressChanged(object? sender, EventArgs e)
    {
        // An event resets the count rather than adding to it. However many events arrive in a
        // burst, ten readings are owed, about 30 seconds at one per 3-second tick.
        Volatile.Write(ref looksOwed, LooksAfterAChange);
    }

    private void Tick()
    {
        // With 3-second ticks, a backup reading comes about every 30 seconds.
        var backupLook = Interlocked.Increment(ref ticks) % BackupEveryNTicks == 0;
        var lookOwed = Volatile.Read(in looksOwed) > 0;

        if (!lookOwed && !backupLook)
        {
            return;
        }

        if (lookOwed)
        {
            Interlocked.Decrement(ref looksOwed);
        }

        // One reading at a time: a tick arriving while a slow reading is still running is dropped.
        if (Interlocked.Exchange(ref looking, 1) == 1)
        {
            return;
        }

        try
        {
            if (tracker.Observe(ReadUplinks()))
            {
                // Raised on the timer's thread, not the UI thread.
                NetworkChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch
        {
            // A reading that fails is simply skipped; the next tick tries again.
        }
        finally
        {
            Interlocked.Exchange(ref looking, 0);
        }
    }

    private int looking;

    /// <summary>
    /// Whether any physical uplink with a reachable gateway is present right now.
    /// </summary>
    public static bool HasUplink()
    {
        try
        {
            // A full reading, with one ARP lookup per candidate NIC, runs on the caller's thread.
            return ReadUplinks().Count > 0;
        }
        catch
        {
            // The interfaces could not be read: treated as no uplink.
            return false;
        }
    }

    /// <summary>
    /// SendARP takes IPv4 addresses as 32-bit values in network byte order and returns zero on
    /// success. The length is in/out.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destination, uint source, byte[] macAddress, ref int length);

    /// <summary>
    /// One identity per physical uplink that is up and whose IPv4 gateway has a MAC in the ARP cache.
    /// </summary>
    private static List<UplinkIdentity> ReadUplinks()
    {
        var uplinks = new List<UplinkIdentity>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || !UplinkFilter.LooksPhysical(nic.NetworkInterfaceType, nic.Name, nic.Description))
            {
                continue;
            }

            var props = nic.GetIPProperties();
            // Takes the first IPv4 gateway that isn't 0.0.0.0. IPv6 gateways play no part in the
            // ARP lookup.
            var gateway = props.GatewayAddresses.Select(entry => entry.Address).FirstOrDefault(
                address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any));
            // The local IPv4 address is the source of the ARP request.
            var address = props.UnicastAddresses.Select(entry => entry.Address).FirstOrDefault(
                address => address.AddressFamily == AddressFamily.InterNetwork);
            if (gateway is null || address is null)
            {
                continue;
            }

            // A NIC whose gateway MAC cannot be resolved is skipped for this reading and
            // judged again on the next.
            var mac = ResolveMac(gateway, address);
            if (mac is not null)
            {
                uplinks.Add(new UplinkIdentity(nic.Id, gateway.ToString(), mac));
            }
        }

        return uplinks;
    }

    /// <summary>
    /// The MAC behind the gateway address, as hex, or null when it cannot be resolved.
    /// </summary>
    private static string? ResolveMac(IPAddress gateway, IPAddress local)
    {
        var mac = new byte[6];
        var length = mac.Length;
        // ToUInt32 takes the four network-order bytes as they lie, so the value's memory keeps the
        // order SendARP expects. A reply of any length other than six bytes is rejected.
        if (SendARP(BitConverter.ToUInt32(gateway.GetAddressBytes(), 0), BitConverter.ToUInt32(local.GetAddressBytes(), 0), mac, ref length) != 0
            || length != mac.Length)
        {
            return null;
        }

        // Uppercase hex with no separators, twelve characters for six bytes, which the comparison
        // below relies on.
        var hex = Convert.ToHexString(mac);

        // Zeroed and broadcast cannot name a router.
        return hex is "000000000000" or "FFFFFFFFFFFF" ? null : hex;
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        // Disposing the timer doesn't wait for a tick already running, so NetworkChanged can still
        // be raised after Dispose returns.
        timer?.Dispose();
        timer = null;
    }
}
