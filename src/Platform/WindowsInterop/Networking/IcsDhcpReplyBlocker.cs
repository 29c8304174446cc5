using System.Net;
using Platform.WindowsInterop.Clients;
using Platform.WindowsInterop.Nat;
using DivertHandle = Platform.WindowsInterop.Nat.WinDivert.DivertHandle;

namespace Platform.WindowsInterop.Networking;

/// Keeps Windows' own DHCP server from answering the hotspot's clients.
///
/// Every UDP datagram the server address sends from port 67 to port 68 is
/// intercepted as it leaves the machine. Only the replies carrying TetherNode's
/// marker (option 224) go out, with the marker removed; all others are dropped.
internal sealed class IcsDhcpReplyBlocker : IDisposable
{
    /// Above HostLeakGuard's 900.
    private const short Priority = 910;

    /// <summary>
    /// Set only while a filter is open. Start publishes it and Release clears it, which is why
    /// IsActive and Release read and swap it atomically.
    /// </summary>
    private DivertHandle? handle;
    private Thread? worker;
    private volatile bool stopping;
    private Action<string> log = _ => { };
    private long dropped;
    private long sendFailed;

    public bool IsActive => Volatile.Read(ref handle) is not null && !stopping;
    public long Dropped => Interlocked.Read(ref dropped);

    internal static string BuildFilter(IPAddress serverAddress) =>
        $"outbound and udp and ip.SrcAddr == {serverAddress} and udp.SrcPort == 67 and udp.DstPort == 68";

    /// True when a captured packet is one of TetherNode's own replies: an IPv4 UDP
    /// datagram whose DHCP options carry the marker. The captured buffer starts on
    /// its IPv4 header.
    internal static bool IsOurReply(byte[] packet, int length)
    {
        if (length < 20 || length > packet.Length || (packet[0] >> 4) != 4)
            return false;

        // This skips the IPv4 header (IHL words of 4 bytes) and the 8-byte UDP header to reach the
        // DHCP payload. With IHL 5: 20 + 8 = 28.
        var udpOffset = (packet[0] & 0x0F) * 4 + 8;
        // 240 is the fixed DHCP header plus the 4-byte magic cookie. Anything shorter has no
        // options and so cannot carry the marker.
        if (length < udpOffset + 240)
            return false;

        var options = DhcpIdentity.ReadOption(packet.AsSpan(udpOffset, length - udpOffset).ToArray(), HotspotFallbackDhcpServer.MarkerOption);
        return options is not null && options.AsSpan().SequenceEqual(HotspotFallbackDhcpServer.Marker);
    }

    /// Removes the marker option in place, turning it into pad bytes, so the reply
    /// that leaves does not carry it.
    ///
    /// Only DHCP options are walked, never the fixed header. The checksums are
    /// recomputed by the caller.
    internal static bool StripMarker(byte[] packet, int length)
    {
        if (length < 20 || length > packet.Length || (packet[0] >> 4) != 4)
            return false;

        // This is the same offset as in IsOurReply, plus the 240 fixed bytes, so offset starts on the
        // first option. With IHL 5: 28 + 240 = 268.
        var offset = (packet[0] & 0x0F) * 4 + 8 + 240;
        while (offset < length)
        {
            var code = packet[offset];
            if (code == 255)
                break;
            // Option 0 is a pad. It is a single byte with no length field.
            if (code == 0)
            {
                offset++;
                continue;
            }
            // The length byte must lie inside the captured bytes, or the walk stops.
            if (offset + 1 >= length)
                break;
            var len = packet[offset + 1];
            // An option that would run past the captured length ends the walk, so nothing beyond
            // length is read or cleared.
            if (offset + 2 + len > length)
                break;
            if (code == HotspotFallbackDhcpServer.MarkerOption)
            {
                // Zeroing the code, length and data turns every byte into pad. The packet keeps
                // its size and the later options keep their offsets. Only the first marker is
                // cleared.
                Array.Clear(packet, offset, 2 + len);
                return true;
            }
            offset += 2 + len;
        }
        return false;
    }

    public bool Start(IPAddress serverAddress, Action<string>? log)
    {
        if (IsActive)
            return true;

        this.log = log ?? (_ => { });
        DivertHandle opened;
        try
        {
            opened = WinDivert.Open(BuildFilter(serverAddress), WinDivertAddress.LayerNetwork, Priority, 0);
        }
        catch (Exception ex)
        {
            this.log("could not filter Windows' own DHCP replies (" + ex.Message +
                "); its answers and TetherNode's may both reach devices");
            return false;
        }

        // Counters and the stop flag are reset before the handle is published and the worker
        // starts, so the new run never sees the old run's values.
        stopping = false;
        Interlocked.Exchange(ref dropped, 0);
        Interlocked.Exchange(ref sendFailed, 0);
        Volatile.Write(ref handle, opened);

        worker = new Thread(() => Run(opened)) { IsBackground = true, Name = "dhcp-ics-blocker" };
        worker.Start();
        this.log("only TetherNode's DHCP answers the hotspot (Windows' own replies are dropped)");
        return true;
    }

    private void Run(DivertHandle source)
    {
        var buffer = new byte[1600];
        var address = new byte[WinDivertAddress.Bytes];
        var reported = false;

        try
        {
            while (!stopping)
            {
                // A false return ends the loop. The finally below decides whether that came from
                // Stop or happened on its own.
                if (!source.TryReceive(buffer, address, out var length))
                    break;

                // A captured packet is only delivered if it is sent back out. Anything that is not
                // our reply, including a malformed one, is dropped simply by skipping TrySend.
                var ours = IsOurReply(buffer, length);
                if (!ours)
                {
                    Interlocked.Increment(ref dropped);
                    if (!reported)
                    {
                        reported = true;
                        log("Windows' own DHCP answered a hotspot device; its reply was dropped " +
                            "so TetherNode's is the only answer");
                    }
                    continue;
                }

                // The marker is stripped before the reply leaves, so a client is not
                // handed our identification.
                if (StripMarker(buffer, length))
                    source.CalcChecksums(buffer, length, address);

                // A failed send loses our reply too. It is only counted, and reported when Stop
                // runs.
                if (!source.TrySend(buffer, length, address))
                    Interlocked.Increment(ref sendFailed);
            }
        }
        catch (Exception ex) when (!stopping)
        {
            log("DHCP reply filter failed: " + ex.Message);
        }
        finally
        {
            // If the loop ended on its own rather than through Stop, the filter must
            // not stay armed with no worker behind it: that would silently drop
            // Windows' own DHCP replies. Release the handle; Start re-arms it.
            if (!stopping)
            {
                log("DHCP reply filter stopped unexpectedly; Windows' own DHCP " +
                    "replies will reach devices again");
                Release(source);
            }
        }
    }

    /// Closes the handle only if it is still the live one, so a handle that Start
    /// has since replaced is never torn down.
    private void Release(DivertHandle source)
    {
        // Run's finally and Stop can both get here. The compare-exchange lets exactly one of them
        // shut down and dispose this handle.
        if (Interlocked.CompareExchange(ref handle, null, source) != source)
            return; // already released

        try { source.Shutdown(); } catch { }
        try { source.Dispose(); } catch { }
    }

    public void Stop()
    {
        // This must be set before Shutdown. Otherwise Run's finally would treat the end of its
        // loop as unexpected and log it.
        stopping = true;

        var source = Volatile.Read(ref handle);
        if (source is null)
            return;

        try { source.Shutdown(); } catch { }
        // The wait is bounded. Release goes ahead even if the worker has not finished within a
        // second.
        worker?.Join(1000);
        Release(source);
        worker = null;

        var droppedReplies = Interlocked.Read(ref dropped);
        var failedSends = Interlocked.Read(ref sendFailed);
        if (droppedReplies > 0 || failedSends > 0)
            log($"DHCP reply filter stopped: dropped {droppedReplies} reply(s) from Windows' own DHCP" +
                (failedSends > 0 ? $", {failedSends} of ours could not be re-sent" : string.Empty));
    }

    public void Dispose() => Stop();
}
