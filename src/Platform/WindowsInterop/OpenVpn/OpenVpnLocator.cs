using Microsoft.Win32;

namespace Platform.WindowsInterop.OpenVpn;

/// <summary>
/// Finds openvpn.exe: a copy shipped beside the app first, then the one the OpenVPN installer
/// records in the registry, then its default install folder.
/// </summary>
public static class OpenVpnLocator
{
    public sealed record Result(bool Found, string ExecutablePath, string Error);

    public static Result Locate()
    {
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "openvpn", "openvpn.exe"),
            Path.Combine(AppContext.BaseDirectory, "openvpn.exe"),
        };

        try
        {
            // The installer writes the full path of openvpn.exe as "exe_path".
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN");
            if (key?.GetValue("exe_path") is string registered && registered.Length > 0)
            {
                candidates.Add(registered);
            }
        }
        catch (Exception)
        {
            // An unreadable key only leaves the folders to try.
        }

        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "openvpn.exe"));

        var found = candidates.FirstOrDefault(File.Exists);
        return found is not null
            ? new Result(true, found, string.Empty)
            : new Result(false, string.Empty,
                "OpenVPN is not installed on this PC. Install OpenVPN from your VPN provider or the OpenVPN website, then click Connect again.");
    }
}
