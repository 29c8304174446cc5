/*
 * Shares a VPN adapter's connection with the Windows hotspot adapter through Internet Connection
 * Sharing, and turns that sharing off or checks it, by making late-bound dynamic calls on the
 * HNetCfg.HNetShare COM object. ConfigureSharing polls for both adapters and asks COM to make the
 * VPN the public source (mode 0) and the hotspot private (mode 1). If the public step fails, it
 * writes PublicIndex/PrivateIndex under SharedAccess and increments Epoch, then does both again
 * 2.5 s later. The disable, block and query methods each create their own COM instance and walk
 * every connection. All public methods swallow exceptions, so callers get no error back.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Platform.WindowsInterop.Networking
{
    /// <summary>
    /// Configures Windows Internet Connection Sharing (ICS) via the HNetCfg.HNetShare COM interface.
    ///
    /// Modern Windows ignores the SharingConnectionType registry value for shares created via the
    /// INetSharingConfigurationForINetConnection COM interface. The only reliable way to change
    /// ICS mode without a reboot is to call the COM interface directly.
    ///
    /// Mode values:
    ///    0 = PUBLIC   (internet source)
    ///    1 = PRIVATE  (local network)
    /// </summary>
    public static class IcsConfigurator
    {
        /// <summary>
        /// Resolved with Type.GetTypeFromProgID, which gives null when the ProgID is not
        /// registered; every entry point then returns quietly, or returns false in the query
        /// method.
        /// </summary>
        private const string ProgId = "HNetCfg.HNetShare";
        /// <summary>
        /// Relative to HKLM. Writes open the key writable, so without write access the open or the
        /// SetValue throws, and the surrounding catch hides it.
        /// </summary>
        private const string SharedAccessRegPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedAccess";

        /// <summary>
        /// Enable ICS for the active VPN adapter.
        /// The VPN adapter is the Mode=0 (public internet source), and the hotspot adapter
        /// is Mode=1 (private/LAN).
        /// </summary>
        public static void ConfigureSharing(string? internetAdapterNameHint)
        {
            // Everything, including polling and sleeps, runs on the caller's thread. The worst
            // case blocks for about 3 s per polling loop, plus 1.5 s, plus 2.5 s in the fallback.
            try
            {
                var type = Type.GetTypeFromProgID(ProgId);
                if (type == null)
                    return;

                // Wait for VPN adapter to be up and carrying traffic.
                string? vpnAdapter = null;
                // Six attempts with a 500 ms sleep after each miss, including the last, so a VPN
                // that never appears costs 3 s before the method returns.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    // The hint is tried first and must name an up adapter with an IPv4 address. If
                    // it doesn't, the first up VPN-like adapter is taken instead, so a stale hint
                    // still lets the method proceed.
                    vpnAdapter = (internetAdapterNameHint is not null
                        ? FindAdapterByName(internetAdapterNameHint)
                        : null)
                        ?? FindActiveVpnAdapterName();
                    if (vpnAdapter != null) break;
                    Thread.Sleep(500);
                }

                if (vpnAdapter == null)
                    return;

                // Wait for hotspot virtual adapter (192.168.137.x) to appear.
                string? hotspotAdapter = null;
                // Same polling as above: up to six tries, 500 ms apart, for an adapter holding a
                // 192.168.137.x address.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    hotspotAdapter = FindHotspotAdapter();
                    if (hotspotAdapter != null) break;
                    Thread.Sleep(500);
                }

                if (hotspotAdapter == null)
                    return;

                // Brief settle so the kernel NAT stack is ready to accept the share.
                Thread.Sleep(1500);

                // Both indices are looked up only for the registry writes. A null VPN index skips
                // the registry steps entirely, and a null hotspot index leaves PrivateIndex
                // untouched.
                int? vpnIdx = GetInterfaceIndex(vpnAdapter);
                int? hotspotIdx = GetInterfaceIndex(hotspotAdapter);

                bool comSuccess = false;
                try
                {
                    // The COM object is bound at runtime through dynamic, so member-name mistakes
                    // show up only as exceptions, and the catch below absorbs them. Only
                    // PublicConfigured is kept: a failed private step alone does not trigger the
                    // registry fallback.
                    dynamic mgr = Activator.CreateInstance(type)!;
                    (comSuccess, _) = ConfigureHNetSharing(
                        (adapterName, mode) => SetMode(mgr, adapterName, mode),
                        () => DisableCurrentPublicAdapter(mgr),
                        vpnAdapter,
                        hotspotAdapter!,
                        ShouldPreserveCurrentPublicSharing(vpnAdapter));
                }
                catch { }

                // Fallback: write registry and bump the epoch so the kernel NAT picks it up.
                if (!comSuccess && vpnIdx.HasValue)
                {
                    // Fallback sequence: write indices, bump Epoch, wait 2.5 s, then repeat the
                    // same write and bump. For example, with Epoch at 4 it ends at 6.
                    WriteSharedAccessRegistry(vpnIdx.Value, hotspotIdx);
                    BumpSharedAccessEpoch();
                    Thread.Sleep(2500);
                    WriteSharedAccessRegistry(vpnIdx.Value, hotspotIdx);
                    BumpSharedAccessEpoch();
                }
                else if (vpnIdx.HasValue)
                {
                    // COM call succeeded: Mode 0 is the WAN public source — write PublicIndex
                    // for tooling/diagnostics, but do NOT restart SharedAccess.
                    WriteSharedAccessRegistry(vpnIdx.Value, hotspotIdx);
                }
            }
            catch { }
        }

        /// <summary>
        /// Disable all ICS connection sharing through the COM interface.
        /// </summary>
        public static void DisableSharing()
        {
            try
            {
                // Clears every enabled share, public and private alike, unlike BlockForwarding,
                // which leaves private shares in place.
                var type = Type.GetTypeFromProgID(ProgId);
                if (type == null)
                    return;

                dynamic mgr = Activator.CreateInstance(type)!;
                DisableAll(mgr);
            }
            catch { }
        }

        /// <summary>
        /// Disable public adapter sharing which blocks IP forwarding through the hotspot.
        /// </summary>
        public static void BlockForwarding()
        {
            // Only public shares are disabled, so the hotspot's private share stays enabled.
            try
            {
                var type = Type.GetTypeFromProgID(ProgId);
                if (type != null)
                {
                    dynamic mgr = Activator.CreateInstance(type)!;
                    DisablePublicAdapters(mgr);
                }
            }
            catch { }

            // These two calls sit outside the try, so PublicIndex is removed and Epoch bumped even
            // when the COM object is missing or throws.
            ClearSharedAccessPublicIndex();
            BumpSharedAccessEpoch();
        }

        /// <summary>
        /// True when the hotspot's local adapter is up and Windows reports private ICS sharing on it.
        /// </summary>
        public static bool IsHotspotPrivateSharingEnabled()
        {
            try
            {
                // Checked first so that a missing hotspot returns false without creating the COM
                // object.
                string? hotspotAdapter = FindHotspotAdapter();
                if (hotspotAdapter == null) return false;

                var type = Type.GetTypeFromProgID(ProgId);
                if (type == null) return false;

                dynamic mgr = Activator.CreateInstance(type)!;
                // Each connection has its own try, so one failing connection does not end the
                // scan. The first name match decides the result, and any later connections are not
                // examined.
                foreach (dynamic conn in mgr.EnumEveryConnection)
                {
                    try
                    {
                        dynamic props = mgr.NetConnectionProps(conn);
                        if (!string.Equals((string)props.Name, hotspotAdapter,
                                StringComparison.OrdinalIgnoreCase))
                            continue;

                        dynamic cfg = mgr.INetSharingConfigurationForINetConnection(conn);
                        // SharingConnectionType 1 is the private mode, so a hotspot that is
                        // enabled as a public share also reports false.
                        return (bool)cfg.SharingEnabled &&
                            (int)cfg.SharingConnectionType == 1;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Stops after disabling the first enabled public share it finds, where
        /// DisablePublicAdapters goes on to clear all of them.
        /// </summary>
        private static void DisableCurrentPublicAdapter(dynamic mgr)
        {
            foreach (dynamic conn in mgr.EnumEveryConnection)
            {
                try
                {
                    dynamic cfg = mgr.INetSharingConfigurationForINetConnection(conn);
                    if ((bool)cfg.SharingEnabled && (int)cfg.SharingConnectionType == 0)
                    {
                        cfg.DisableSharing();
                        break;
                    }
                }
                catch { }
            }
        }

        // ---- COM helpers ----

        private static void DisableAll(dynamic mgr)
        {
            // Errors on one connection are swallowed and the loop continues, so as many shares as
            // possible get disabled.
            foreach (dynamic conn in mgr.EnumEveryConnection)
            {
                try
                {
                    dynamic cfg = mgr.INetSharingConfigurationForINetConnection(conn);
                    if ((bool)cfg.SharingEnabled)
                        cfg.DisableSharing();
                }
                catch { }
            }
        }

        /// <summary>
        /// No break here: every enabled mode-0 share is disabled, not only the first.
        /// </summary>
        private static void DisablePublicAdapters(dynamic mgr)
        {
            foreach (dynamic conn in mgr.EnumEveryConnection)
            {
                try
                {
                    dynamic cfg = mgr.INetSharingConfigurationForINetConnection(conn);
                    if ((bool)cfg.SharingEnabled && (int)cfg.SharingConnectionType == 0)
                        cfg.DisableSharing();
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true after the first name match whose EnableSharing call does not throw. If that
        /// call throws, the loop moves on and usually ends at false unless another connection has
        /// the same name.
        /// </summary>
        private static bool SetMode(dynamic mgr, string adapterName, int mode)
        {
            foreach (dynamic conn in mgr.EnumEveryConnection)
            {
                try
                {
                    dynamic props = mgr.NetConnectionProps(conn);
                    if (!string.Equals((string)props.Name, adapterName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    dynamic cfg = mgr.INetSharingConfigurationForINetConnection(conn);
                    cfg.EnableSharing(mode);
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Takes the COM operations as delegates, so the order of steps is expressed without
        /// touching COM directly. Clearing runs before setMode, so any earlier public share is gone
        /// by the time mode 0 is requested.
        /// </summary>
        private static (bool PublicConfigured, bool PrivateConfigured) ConfigureHNetSharing(
            Func<string, int, bool> setMode,
            Action disableCurrentPublicAdapter,
            string publicAdapterName,
            string privateAdapterName,
            bool preserveCurrentPublicSharing)
        {
            if (!preserveCurrentPublicSharing)
                disableCurrentPublicAdapter();

            return ConfigureSharingModes(setMode, publicAdapterName, privateAdapterName);
        }

        private static (bool PublicConfigured, bool PrivateConfigured) ConfigureSharingModes(
            Func<string, int, bool> setMode,
            string publicAdapterName,
            string privateAdapterName)
        {
            // Public is set before private, and the private step runs even when the public one
            // failed. Both results are returned for the caller to inspect.
            bool publicConfigured = setMode(publicAdapterName, 0);
            bool privateConfigured = setMode(privateAdapterName, 1);
            return (publicConfigured, privateConfigured);
        }

        private static bool ShouldPreserveCurrentPublicSharing(string adapterName)
        {
            try
            {
                // The existing public share is kept only when the named adapter is itself a VPN
                // adapter that already is the recorded public source: Windows allows one public
                // share, so any other holder (such as the physical adapter) is cleared first. Any
                // lookup failure also returns false, which means the share is cleared.
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));
                // Example: the recorded PublicIndex is 12 and the VPN adapter's IPv4 index is 12,
                // so the result is true and its share is kept. A missing or non-DWORD PublicIndex
                // makes the pattern fail, and the result is false.
                return adapter != null && IsVpnAdapter(adapter)
                    && ReadPublicIndex() is int publicIndex
                    && publicIndex == adapter.GetIPProperties().GetIPv4Properties()?.Index;
            }
            catch
            {
                return false;
            }
        }

        // ---- Registry fallback ----

        private static void WriteSharedAccessRegistry(int vpnIndex, int? hotspotIndex)
        {
            try
            {
                // A missing key gives null and the method returns without creating the key.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SharedAccessRegPath, true);
                if (key == null) return;
                key.SetValue("PublicIndex", vpnIndex, Microsoft.Win32.RegistryValueKind.DWord);
                // When the hotspot index is unknown, any existing PrivateIndex value is left as it
                // was.
                if (hotspotIndex.HasValue)
                    key.SetValue("PrivateIndex", hotspotIndex.Value, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }

        private static int? ReadPublicIndex()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SharedAccessRegPath);
                // Only a DWORD value unboxes as int. A missing key, a missing value or another
                // value kind all give null.
                return key?.GetValue("PublicIndex") is int idx ? idx : null;
            }
            catch { return null; }
        }

        private static void ClearSharedAccessPublicIndex()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SharedAccessRegPath, true);
                // The false argument makes an absent value a no-op instead of an exception.
                key?.DeleteValue("PublicIndex", false);
            }
            catch { }
        }

        /// <summary>
        /// Runs "net stop" with /y, which answers yes to stopping dependent services. It waits at
        /// most 5 s, then 300 ms more, and ignores failures to launch.
        /// </summary>
        private static void StopSharedAccess()
        {
            try
            {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "net",
                    Arguments = "stop SharedAccess /y",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                });
                p?.WaitForExit(5000);
                Thread.Sleep(300);
            }
            catch { }
        }

        /// <summary>
        /// Waits at most 5 s for "net start"; an exit code or a timeout is not checked.
        /// </summary>
        private static void StartSharedAccess()
        {
            try
            {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "net",
                    Arguments = "start SharedAccess",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                });
                p?.WaitForExit(5000);
            }
            catch { }
        }

        private static void BumpSharedAccessEpoch()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\SharedAccess\Epoch", true);
                if (key == null) return;
                // A missing or non-DWORD Epoch restarts at 1, and 7 becomes 8. At int.MaxValue,
                // default unchecked arithmetic wraps to int.MinValue.
                int epoch = key.GetValue("Epoch") is int e ? e + 1 : 1;
                key.SetValue("Epoch", epoch, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }

        // ---- Adapter discovery ----

        /// <summary>Finds an up adapter with the given name that has an IPv4 address.</summary>
        private static string? FindAdapterByName(string name)
        {
            // Name matching ignores case. Among same-named adapters, the first up one with an IPv4
            // address wins.
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase) &&
                    n.GetIPProperties().UnicastAddresses.Any(a =>
                        a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                ?.Name;
        }

        /// <summary>
        /// Finds the active VPN adapter — NIC type PPP or Tunnel (WireGuard uses Tunnel type),
        /// OR matches a known VPN description keyword.
        /// </summary>
        private static string? FindActiveVpnAdapterName()
        {
            // Takes the first matching adapter in enumeration order, so with two active VPN
            // adapters the choice depends on that order.
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    IsVpnAdapter(n) &&
                    n.GetIPProperties().UnicastAddresses.Any(a =>
                        a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                ?.Name;
        }

        /// <summary>
        /// Matches by interface type (PPP or Tunnel) or by a case-insensitive keyword in the
        /// description, so some non-VPN tunnel interfaces also count.
        /// </summary>
        private static bool IsVpnAdapter(NetworkInterface n)
            => n.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
               || n.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase)
               || n.Description.Contains("Wintun", StringComparison.OrdinalIgnoreCase)
               || n.Description.Contains("Mysterium", StringComparison.OrdinalIgnoreCase)
               || n.Description.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase)
               || n.Description.Contains("Data Channel Offload", StringComparison.OrdinalIgnoreCase)
               || n.Description.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase);

        /// <summary>Finds the up adapter with an IP in 192.168.137.x (the hotspot adapter).</summary>
        private static string? FindHotspotAdapter()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.GetIPProperties().UnicastAddresses.Any(a =>
                        a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        a.Address.ToString().StartsWith("192.168.137.")))
                ?.Name;
        }

        private static int? GetInterfaceIndex(string? adapterName)
        {
            // A null name gives null at once. A missing adapter, missing IPv4 properties or any
            // exception also gives null.
            if (adapterName == null) return null;
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase))
                    ?.GetIPProperties()
                    ?.GetIPv4Properties()
                    ?.Index;
            }
            catch { return null; }
        }
    }
}
