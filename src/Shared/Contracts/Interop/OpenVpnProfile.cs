namespace Shared.Contracts.Interop;

/// <summary>
/// Parsed OpenVPN client profile (.ovpn), with the directory it was imported from and the files it references.
/// </summary>
public sealed record OpenVpnProfile(
    string Id,
    string Name,
    string ConfigText,
    bool RequiresCredentials,
    string SourceDirectory,
    IReadOnlyList<string> ReferencedFiles);

/// <summary>
/// Login passed alongside an OpenVpnProfile; only meaningful when that profile's
/// RequiresCredentials is true.
/// </summary>
public sealed record OpenVpnCredentials(string Username, string Password);
