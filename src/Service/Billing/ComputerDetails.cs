using System.Linq;
using Microsoft.Win32;
using Shared.Contracts.Runtime;
using Shared.Licensing.Api;

namespace Service.Billing;

/// <summary>
/// Describes the machine running the service — every value here degrades to null on
/// failure rather than throwing.
/// </summary>
public static class ComputerDetails
{
    /// <summary>Proper product name plus edition (Pro, Enterprise, Education…).</summary>
    public static string? WindowsName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var name = key?.GetValue("ProductName") as string;
            if (name is null)
            {
                return null;
            }

            // Build 22000 onwards is Windows 11; ProductName still says 10.
            if (int.TryParse(key!.GetValue("CurrentBuildNumber") as string, out var build) && build >= 22000)
            {
                // Ordinal and exact-case, so only the literal "Windows 10" text is swapped; for
                // example "Windows 10 Pro" on build 22631 becomes "Windows 11 Pro".
                name = name.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
            }

            // Both spellings of the value name are tried, EditionID first.
            var edition = key.GetValue("EditionID") as string ?? key.GetValue("EditionId") as string;
            return string.IsNullOrWhiteSpace(edition) ? name : $"{name} {edition}";
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Any other architecture is reported as null rather than being guessed.
    /// </summary>
    public static string? Architecture() =>
        System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "ARM64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            _ => null,
        };

    /// <summary>The VPN protocol the computer reports routing through, derived from the reported
    /// tunnel. Null when the computer does not route through a VPN at all.</summary>
    public static string? VpnProtocol(RuntimeSnapshot snapshot, TunnelReport tunnel)
    {
        switch (tunnel.Kind)
        {
            case ReportedVpnKind.WireGuard:
                return "WireGuard";
            case ReportedVpnKind.OpenVpn:
                return "OpenVPN (SoftEther)";
            case ReportedVpnKind.External:
                // The external provider's own tunnel — the protocol is inferred from the adapter's
                // name and vendor. The cases are checked in order and the first hit wins.
                var text = (snapshot.External.AdapterName + " " + snapshot.External.ProviderName).ToLowerInvariant();

                // NordLynx is checked before the WireGuard test, which would match it too.
                if (text.Contains("nordlynx", StringComparison.Ordinal))
                {
                    return "NordLynx";
                }
                // "wg" is a bare substring, so any name containing those two letters counts as
                // WireGuard.
                if (text.Contains("wireguard", StringComparison.Ordinal) || text.Contains("wg", StringComparison.Ordinal))
                {
                    return "WireGuard";
                }
                if (text.Contains("openvpn", StringComparison.Ordinal) || text.Contains("astrill", StringComparison.Ordinal) || text.Contains("surfshark", StringComparison.Ordinal))
                {
                    return "OpenVPN (SoftEther)";
                }
                if (text.Contains("anyconnect", StringComparison.Ordinal))
                {
                    return "Cisco AnyConnect";
                }
                if (text.Contains("pulse", StringComparison.Ordinal))
                {
                    return "Pulse Secure";
                }

                return null;
            default:
                // No VPN at all.
                return null;
        }
    }

    /// <summary>The specific server/node the computer reports being connected to, read straight
    /// off its own snapshot. Null when there is no VPN connection.</summary>
    public static string? VpnServer(RuntimeSnapshot snapshot, TunnelReport tunnel) => tunnel.Kind switch
    {
        ReportedVpnKind.WireGuard => snapshot.WireGuard.ActiveProfileId,
        ReportedVpnKind.OpenVpn => snapshot.OpenVpn.ActiveProfileId,
        ReportedVpnKind.External => snapshot.External.AssignedAddress,
        _ => null,
    };

    /// <summary>The vendor behind a MAC address — its first three octets (the OUI), IEEE. Null when
    /// the address is unusable (not 12 hex digits) or locally administered: such an address is one the
    /// OS generated rather than one burned into hardware by a vendor.</summary>
    public static string? MacVendor(string? mac)
    {
        // Separators of any kind are dropped, so "00:1A:2B:3C:4D:5E" and "001a.2b3c.4d5e" both
        // become "001A2B3C4D5E".
        var hex = new string((mac ?? string.Empty).Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();
        if (hex.Length != 12)
        {
            return null;
        }

        // Bit 1 of the first octet marks a locally administered address — no vendor, by definition.
        if ((Convert.ToInt32(hex[..2], 16) & 0b10) != 0)
        {
            return null;
        }

        // Returns only the first three octets: "001A2B3C4D5E" gives "00-1A-2B".
        return $"{hex[..2]}-{hex[2..4]}-{hex[4..6]}";
    }

    /// <summary>Infers the device type this computer reports from its display name, by matching the
    /// name against known phrases. Null when the name says nothing.</summary>
    public static string? DeviceType(string? name)
    {
        // Spaces and underscores become hyphens so that "pc" token matching applies; for example
        // "Gaming_PC" becomes "gaming-pc".
        var n = (name ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '-').Replace('_', '-');
        if (n.Length == 0)
        {
            return null;
        }

        // Checked in order and the first hit wins, so "ipad" names fall under Mobile before
        // Tablet, and names with "win" or "mac" count as Desktop.
        if (Matches(n, Desktop))
        {
            return DeviceTypes.Desktop;
        }

        if (Matches(n, Mobile))
        {
            return DeviceTypes.Mobile;
        }

        if (Matches(n, Tablet))
        {
            return DeviceTypes.Tablet;
        }

        if (Matches(n, Console))
        {
            return DeviceTypes.Console;
        }

        return null;

        // Every phrase other than "pc" matches as a plain substring, so short ones like "tab" or
        // "win" also hit longer words.
        static bool Matches(string name, string[] phrases) =>
            phrases.Any(p => p == "pc"
                ? name == "pc" || name.StartsWith("pc-", StringComparison.Ordinal)
                    || name.EndsWith("-pc", StringComparison.Ordinal) || name.Contains("-pc-", StringComparison.Ordinal)
                : name.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// Phrases of several words are written with hyphens, such as "office-computer", because spaces
    /// in the name are turned into hyphens.
    /// </summary>
    private static readonly string[] Desktop =
    [
        // "pc" is matched as a whole hyphen-separated token rather than a substring — see DeviceType.
        "pc",
        // Models and OS-generated computer names.
        "desktop", "thinkcentre", "optiplex", "ideacentre", "pavilion", "imac",
        "mac", "windows", "win", "macbook", "thinkpad", "latitude",
        // Nondescriptive names.
        "personal", "workstation", "workpc", "office-computer",
    ];

    // Phrasing styles that actually show up in names people give machines: a proper model name
    // ("Galaxy S24"), the bare OS ("iPhone", "Android"), and a deliberately descriptive label
    // ("Personal Phone").
    private static readonly string[] Mobile =
    [
        // Models and OSes.
        "phone", "iphone", "android", "ipad", "galaxy", "pixel", "oneplus", "xperia", "smartphone",
        // Nondescriptive names.
        "mobile", "pocket",
    ];

    private static readonly string[] Tablet =
    [
        "tab", "ipad", "tablet", "surface", "kindle",
    ];

    private static readonly string[] Console =
    [
        "console", "playstation", "xbox", "switch", "steam-deck", "ps5", "ps4",
    ];
}
