/*
 * Holds the per-device controls applied to hotspot clients: blocks, stored in BlockedDeviceStore
 * and keyed by MAC, and disconnects, held in memory and keyed by the tracker key from
 * HotspotClientTracker.KeyFor. Hand-made changes arrive through Disconnect, Block and Unblock.
 * Owner rules arrive through ApplyOwnerRules, which marks its blocks as the owner's so hand
 * unblocks cannot lift them. Each scan is passed to Observe, which retires disconnects for devices
 * that have left and returns the addresses still to hold. Decorate and Signature expose the same
 * state, and the in-memory maps are guarded by gate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Service.Billing;
using Shared.Contracts.Interop;
using Shared.Licensing.Api;

namespace Service.ClientTracking
{
    public sealed class DeviceControls
    {
        public static readonly TimeSpan GoneFor = TimeSpan.FromSeconds(5);
        private readonly BlockedDeviceStore blocks;
        private readonly Func<DateTimeOffset> clock;
        private readonly object gate = new object();
        /// <summary>
        /// Tracker key to the time the device was first seen absent; null means it was online at
        /// the last scan or has not been observed since the disconnect was set.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset?> disconnected
            = new Dictionary<string, DateTimeOffset?>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Owner device key to when an owner disconnect was last applied, so a rule repeated on
        /// every sync does not disconnect the device again too soon.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> ownerDisconnectsDone
            = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        private static readonly TimeSpan OwnerDisconnectMemory = TimeSpan.FromMinutes(10);

        public DeviceControls(BlockedDeviceStore blocks, Func<DateTimeOffset> clock = null)
        {
            this.blocks = blocks;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public void Disconnect(string key)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);

            lock (gate)
                disconnected[key] = null;
        }

        public void Reconnect(string key)
        {
            lock (gate)
                disconnected.Remove(key);
        }

        public void Block(string macAddress, string name)
        {
            blocks.Block(macAddress, name, null, false);
            // A client with a MAC uses it as its tracker key, so this drops a pending disconnect
            // that the block now supersedes.
            lock (gate)
                disconnected.Remove(macAddress);
        }

        // A block set by the owner is theirs to lift and is not undone here;
        // a block set here by hand is.
        public bool Unblock(string macAddress)
        {
            var existing = blocks.Find(macAddress);
            if (existing is not null && existing.ByOwner)
                return false;

            // Returns true even when no block was stored for the address.
            blocks.Unblock(macAddress);
            return true;
        }

        // Rules come down from the owner side. A block is recorded as the
        // owner's; a disconnect is applied once per device within
        // OwnerDisconnectMemory; an unblock lifts only a block set by hand.
        public void ApplyOwnerRules(IReadOnlyList<ResolvedDeviceRule> rules)
        {
            var now = clock();
            var blockedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rule in rules)
            {
                switch (rule.Kind)
                {
                    case DeviceControlKinds.Block:
                        // The key is recorded even when the rule has no MAC, so an owner block
                        // stored under that device key survives the release pass below.
                        blockedKeys.Add(rule.DeviceKey);
                        if (rule.MacAddress is not null)
                        {
                            blocks.Block(rule.MacAddress, rule.Name, rule.DeviceKey, byOwner: true);
                            lock (gate)
                                disconnected.Remove(rule.MacAddress);
                        }
                        break;

                    case DeviceControlKinds.Disconnect:
                        if (rule.TrackerKey is null)
                            break;
                        lock (gate)
                        {
                            // Example: applied at minute 0, a repeat at minute 5 is skipped while
                            // one at minute 10 disconnects again; break leaves the switch and
                            // releases the lock.
                            if (ownerDisconnectsDone.TryGetValue(rule.DeviceKey, out var done)
                                && now - done < OwnerDisconnectMemory)
                                break;
                            ownerDisconnectsDone[rule.DeviceKey] = now;
                            disconnected[rule.TrackerKey] = null;
                        }
                        break;

                    case DeviceControlKinds.Unblock:
                        if (rule.MacAddress is not null)
                        {
                            var existing = blocks.Find(rule.MacAddress);
                            if (existing is not null && !existing.ByOwner)
                                blocks.Unblock(rule.MacAddress);
                        }
                        break;
                }
            }

            // An owner block that the rules no longer name is released; a
            // block set by hand is left alone.
            foreach (var block in blocks.GetBlocked())
            {
                if (block.ByOwner && (block.DeviceKey is null || !blockedKeys.Contains(block.DeviceKey)))
                    blocks.Unblock(block.MacAddress);
            }

            lock (gate)
            {
                // Entries aged past OwnerDisconnectMemory are dropped, which bounds the map and
                // matches the age check above.
                foreach (var stale in ownerDisconnectsDone
                    .Where(pair => now - pair.Value >= OwnerDisconnectMemory)
                    .Select(pair => pair.Key)
                    .ToArray())
                    ownerDisconnectsDone.Remove(stale);
            }
        }

        public IReadOnlyList<BlockedDevice> GetBlocked() => blocks.GetBlocked();

        // What the live list is computed from: the blocked set and the
        // disconnects.
        public string Signature()
        {
            // Includes ByOwner so a block changing hands alters the signature, and leaves out
            // absence timestamps so a device merely being timed does not; e.g.
            // 'AABBCCDDEEFF:True|112233445566'.
            var blocked = string.Join(';', blocks.GetBlocked()
                .Select(b => $"{b.MacAddress}:{b.ByOwner}").Order(StringComparer.OrdinalIgnoreCase));
            lock (gate)
                return blocked + "|" + string.Join(';', disconnected.Keys.Order(StringComparer.OrdinalIgnoreCase));
        }

        public void ClearDisconnects()
        {
            lock (gate)
                disconnected.Clear();
        }

        public ClientControl ControlFor(HotspotClient client)
        {
            // A block takes precedence over a disconnect; a client without a MAC can only be
            // disconnected.
            if (!string.IsNullOrWhiteSpace(client.MacAddress)
                && blocks.IsBlocked(client.MacAddress))
                return ClientControl.Blocked;

            lock (gate)
                return disconnected.ContainsKey(HotspotClientTracker.KeyFor(client))
                    ? ClientControl.Disconnected
                    : ClientControl.None;
        }

        /// <summary>
        /// Returns copies of the records with Control and ControlByOwner filled in, leaving the
        /// inputs unchanged.
        /// </summary>
        public IReadOnlyList<HotspotClient> Decorate(IReadOnlyList<HotspotClient> clients)
            => clients
                .Select(client => client with
                {
                    Control = ControlFor(client),
                    ControlByOwner = !string.IsNullOrWhiteSpace(client.MacAddress)
                        && blocks.Find(client.MacAddress) is { ByOwner: true }
                })
                .ToArray();

        // Every scan is also the clock: a disconnected device that has been
        // gone for GoneFor has left, and its disconnect is retired.
        public IReadOnlyCollection<IPAddress> Observe(IReadOnlyList<HotspotClient> clients)
        {
            var now = clock();
            var connected = clients
                .Where(client => client.IsOnline)
                .Select(HotspotClientTracker.KeyFor)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            lock (gate)
            {
                // Keys are copied first because entries change inside the loop. Example with
                // GoneFor of 5 seconds: absent at t=0 stamps 0 and is removed at t=5, while being
                // online at t=3 resets it to null. Timing starts at the first scan that finds the
                // device absent.
                foreach (var key in disconnected.Keys.ToArray())
                {
                    if (connected.Contains(key))
                    {
                        // Still connected: the absence is timed again from
                        // the next time it goes.
                        disconnected[key] = null;
                        continue;
                    }

                    if (disconnected[key] is not { } since)
                    {
                        disconnected[key] = now;
                        continue;
                    }

                    if (now - since >= GoneFor)
                        disconnected.Remove(key);
                }
            }

            // The IPv4 addresses of online clients that are blocked or
            // disconnected.
            var held = new List<IPAddress>();
            // ControlFor takes the lock itself after it is released above, so a disconnect retired
            // in this call no longer holds its client; only IPv4 addresses are returned.
            foreach (var client in clients)
            {
                if (client.IsOnline
                    && ControlFor(client) != ClientControl.None
                    && IPAddress.TryParse(client.IpAddress, out var ip)
                    && ip.AddressFamily == AddressFamily.InterNetwork)
                    held.Add(ip);
            }

            return held;
        }
    }
}
