using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Shared.Contracts;

namespace Service.ClientTracking
{
    /// <summary>
    /// A blocked device, by MAC address. ByOwner marks a block the team owner set, which only the
    /// owner's rules lift.
    /// </summary>
    public sealed record BlockedDevice(string MacAddress, string? Name, string? DeviceKey, bool ByOwner)
    {
        /// <summary>
        /// When the block was made, which the computer report sends with it; blocks saved before
        /// it was kept read as MinValue.
        /// </summary>
        public DateTimeOffset BlockedAt { get; init; }
    }

    /// <summary>
    /// The MAC block list, saved to the data folder on every change so a block survives a restart.
    /// MAC addresses compare ignoring case.
    /// </summary>
    public sealed class BlockedDeviceStore
    {
        private readonly object gate = new object();
        private readonly string path = AppPaths.File("blocked-devices.json");
        private readonly List<BlockedDevice> blocked;

        /// <summary>
        /// A missing or unreadable file starts an empty list.
        /// </summary>
        public BlockedDeviceStore()
        {
            try
            {
                blocked = JsonSerializer.Deserialize<List<BlockedDevice>>(File.ReadAllText(path)) ?? new List<BlockedDevice>();
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                blocked = new List<BlockedDevice>();
            }
        }

        /// <summary>
        /// A second block of the same MAC replaces the first, and keeps when the first was made.
        /// </summary>
        public void Block(string macAddress, string? name, string? deviceKey, bool byOwner)
        {
            lock (gate)
            {
                var blockedAt = blocked.FirstOrDefault(device => Matches(device, macAddress))?.BlockedAt ?? DateTimeOffset.UtcNow;
                blocked.RemoveAll(device => Matches(device, macAddress));
                blocked.Add(new BlockedDevice(macAddress, name, deviceKey, byOwner) { BlockedAt = blockedAt });
                Save();
            }
        }

        public bool Unblock(string macAddress)
        {
            lock (gate)
            {
                var removed = blocked.RemoveAll(device => Matches(device, macAddress)) > 0;
                if (removed)
                    Save();
                return removed;
            }
        }

        public BlockedDevice? Find(string macAddress)
        {
            lock (gate)
                return blocked.FirstOrDefault(device => Matches(device, macAddress));
        }

        public bool IsBlocked(string macAddress) => Find(macAddress) is not null;

        public IReadOnlyList<BlockedDevice> GetBlocked()
        {
            lock (gate)
                return blocked.ToArray();
        }

        private static bool Matches(BlockedDevice device, string macAddress)
            => string.Equals(device.MacAddress, macAddress, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Written to a temporary file and moved over the old one, so a reader never sees half a list.
        /// </summary>
        private void Save()
        {
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(blocked));
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }
}
