/*
 * Stores each OpenVPN profile as JSON in a file named by its id; Save overwrites any file with the
 * same id, and Find returns null when no such file exists.
 */
using System.Text.Json;
using Shared.Contracts;
using Shared.Contracts.Interop;

namespace Service.OpenVpn.Profiles;

/// <summary>
/// One JSON file per profile under the data folder, beside the WireGuard ones.
/// </summary>
public sealed class OpenVpnProfileStore
{
    private readonly string _directory = Path.Combine(AppPaths.DataDirectory, "profiles", "openvpn");

    public void Save(OpenVpnProfile profile)
    {
        // DataDirectory creates only the data folder itself, not this subfolder.
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathFor(profile.Id), JsonSerializer.Serialize(profile));
    }

    public OpenVpnProfile? Find(string profileId)
    {
        var path = PathFor(profileId);
        return File.Exists(path) ? JsonSerializer.Deserialize<OpenVpnProfile>(File.ReadAllText(path)) : null;
    }

    private string PathFor(string profileId) => Path.Combine(_directory, profileId + ".json");
}
