/*
 * Keeps the list of hotspot clients across scans, keyed by KeyFor, and derives per-client transfer
 * rates from successive byte counters. Each ReplaceClients call marks the scanned clients as seen
 * and keeps ConnectedAt for clients already online. It computes rates through WithRates and a
 * per-key Sample. Clients missing from a scan go offline with zeroed rates and are dropped once
 * unseen for OfflineGrace. GetClients, Forget and Clear take the same lock, so a reader never sees
 * a scan half applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Contracts.Interop;

namespace Service.ClientTracking
{
    public sealed class HotspotClientTracker
    {
        // The weight a new measurement gets in the running rate.
        private const double RateSmoothing = 0.5;
        private readonly object gate = new object();
        private readonly Dictionary<string, HotspotClient> clients = new Dictionary<string, HotspotClient>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Sample> samples = new Dictionary<string, Sample>(StringComparer.OrdinalIgnoreCase);
        private readonly Func<DateTimeOffset> clock;
        private static readonly TimeSpan OfflineGrace = TimeSpan.FromMinutes(2);

        public HotspotClientTracker()
            : this(() => DateTimeOffset.UtcNow)
        {
        }

        public HotspotClientTracker(Func<DateTimeOffset> clock)
        {
            this.clock = clock;
        }

        public IReadOnlyList<HotspotClient> GetClients()
        {
            lock (gate)
            {
                // Online clients come first, then by display name ignoring case.
                return clients.Values
                    .OrderByDescending(client => client.IsOnline)
                    .ThenBy(client => client.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        public void ReplaceClients(IEnumerable<HotspotClient> updatedClients)
        {
            ArgumentNullException.ThrowIfNull(updatedClients);
            var now = clock();
            // The sequence is materialised before the lock is taken, so enumerating it does not
            // run while the lock is held.
            var connected = updatedClients.ToArray();

            lock (gate)
            {
                var connectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var client in connected)
                {
                    var key = KeyFor(client);
                    connectedKeys.Add(key);
                    // If a scan lists the same key twice, the second pass sees zero elapsed time,
                    // resets the smoothing and replaces the first entry.
                    var withRates = WithRates(client, key, now);

                    // A client that is still online keeps its own start of
                    // stay; one that is new or was offline takes the hotspot's.
                    if (clients.TryGetValue(key, out var existing) && existing.IsOnline)
                        withRates = withRates with { ConnectedAt = existing.ConnectedAt };

                    clients[key] = withRates;
                }

                foreach (var key in clients.Keys.ToArray())
                {
                    if (connectedKeys.Contains(key))
                        continue;

                    var client = clients[key];
                    // Example: last seen at 0 s, a scan at 60 s keeps it offline, while one at 121
                    // s removes it along with its sample.
                    if (now - client.LastSeenAt > OfflineGrace)
                    {
                        clients.Remove(key);
                        samples.Remove(key);
                        continue;
                    }

                    // A gap restarts the rate rather than averaging the
                    // transfer over the time the device was away: its
                    // next scan only seeds a fresh sample.
                    samples.Remove(key);

                    clients[key] = client with
                    {
                        IsOnline = false,
                        DownBitsPerSecond = 0,
                        UpBitsPerSecond = 0,
                        RoundTripMs = null
                    };
                }
            }
        }

        // The rate is not the adapter's counters divided by how long they have
        // been climbing but the change since the previous scan divided by the
        // time between them, run through a running average. A first scan has
        // no interval to give and only seeds the sample. Back steps are
        // counter resets rather than negative transfer.
        private HotspotClient WithRates(HotspotClient client, string key, DateTimeOffset now)
        {
            if (!samples.TryGetValue(key, out var sample))
            {
                samples[key] = new Sample
                {
                    Down = client.BytesDown,
                    Up = client.BytesUp,
                    At = now
                };
                return client with { LastSeenAt = now };
            }

            double elapsed = (now - sample.At).TotalSeconds;
            var deltaDown = client.BytesDown - sample.Down;
            var deltaUp = client.BytesUp - sample.Up;

            sample.Down = client.BytesDown;
            sample.Up = client.BytesUp;
            sample.At = now;

            // A reset still stores the new counters, so the next scan measures from them. It
            // clears Seeded, so the next rate replaces the average instead of blending with it.
            // The returned record keeps its incoming rate fields.
            if (elapsed <= 0 || deltaDown < 0 || deltaUp < 0)
            {
                sample.Seeded = false;
                return client with { LastSeenAt = now };
            }

            // Example: 1,000,000 bytes down at t=0 and 1,250,000 at t=2 give 250,000 × 8 / 2 =
            // 1,000,000 bit/s; with a running 600,000 the result is 600,000 + 0.5 × 400,000 =
            // 800,000.
            sample.SmoothedDown = Smooth(sample.SmoothedDown, deltaDown * 8 / elapsed, sample.Seeded);
            sample.SmoothedUp = Smooth(sample.SmoothedUp, deltaUp * 8 / elapsed, sample.Seeded);
            sample.Seeded = true;

            return client with
            {
                LastSeenAt = now,
                DownBitsPerSecond = sample.SmoothedDown,
                UpBitsPerSecond = sample.SmoothedUp
            };
        }

        private static double Smooth(double running, double measured, bool seeded)
            => seeded ? running + RateSmoothing * (measured - running) : measured;

        /// <summary>
        /// Returns whether a client entry was removed; a blank key returns false without touching
        /// either map.
        /// </summary>
        public bool Forget(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            lock (gate)
            {
                samples.Remove(key);
                return clients.Remove(key);
            }
        }

        public void Clear()
        {
            lock (gate)
            {
                clients.Clear();
                samples.Clear();
            }
        }

        /// <summary>
        /// A class rather than a struct, so the field updates in WithRates change the instance
        /// stored in samples.
        /// </summary>
        private sealed class Sample
        {
            public long Down;
            public long Up;
            public DateTimeOffset At;
            public double SmoothedDown;
            public double SmoothedUp;
            public bool Seeded;
        }

        /// <summary>
        /// Falls back from MAC to IP to display name. The tracker's maps compare keys ignoring
        /// case, so MACs that differ only in case map to the same client.
        /// </summary>
        public static string KeyFor(HotspotClient client)
        {
            if (!string.IsNullOrWhiteSpace(client.MacAddress))
                return client.MacAddress;
            return string.IsNullOrWhiteSpace(client.IpAddress) ? client.DisplayName : client.IpAddress;
        }
    }
}
