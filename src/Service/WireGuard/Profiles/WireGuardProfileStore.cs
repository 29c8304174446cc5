using System.Text.Json;
using Shared.Contracts;
using Shared.Contracts.Interop;

namespace Service.WireGuard.Profiles;

/// <summary>
/// One JSON file per profile under the data folder. The private key is kept with the profile,
/// as the startup record keeps the hotspot password.
/// </summary>
public sealed class WireGuardProfileStore
{
    private readonly string _directory = Path.Combine(AppPaths.DataDirectory, "profiles", "wireguard");

    public void Save(WireGuardProfile profile)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathFor(profile.Id), JsonSerializer.Serialize(profile));
    }

    public WireGuardProfile? Find(string profileId)
    {
        var path = PathFor(profileId);
        return File.Exists(path) ? JsonSerializer.Deserialize<WireGuardProfile>(File.ReadAllText(path)) : null;
    }

    private string PathFor(string profileId) => Path.Combine(_directory, profileId + ".json");
}
