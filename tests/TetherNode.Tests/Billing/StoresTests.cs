/*
 * Checks that ReportQueue and DeviceKeyHasher keep their state in the file at the given path, so a
 * new instance over the same file sees what an earlier one wrote.
 */
using Service.Billing;
using Shared.Contracts.Interop;
using Shared.Licensing.Api;

namespace TetherNode.Tests.Billing;

public class StoresTests
{
    [Fact]
    public void The_report_queue_survives_a_new_instance()
    {
        var path = new FakeLicensingServer().FilePath("report-queue.json");
        var events = new[] { new ComputerEvent(Guid.NewGuid(), "hotspot_on", DateTimeOffset.UtcNow), new ComputerEvent(Guid.NewGuid(), "tunnel_up", DateTimeOffset.UtcNow) };
        new ReportQueue(path).Enqueue(" Fan@Example.com", events);

        // Enqueued under a padded, mixed-case address and read under the plain lower-case one, so
        // the queue matches the two addresses.
        var reloaded = new ReportQueue(path).Peek("fan@example.com", 10);

        Assert.Equal(events.Select(e => e.Id), reloaded.Select(e => e.Id));
    }

    [Fact]
    public void The_device_key_secret_survives_a_new_instance()
    {
        var path = new FakeLicensingServer().FilePath("device-keys.dat");
        var client = new HotspotClient("Phone", "192.168.137.20", "AA-BB-CC-DD-EE-01", DateTimeOffset.UtcNow, true);

        Assert.Equal(new DeviceKeyHasher(path).KeyFor(client), new DeviceKeyHasher(path).KeyFor(client));
        // A different file gives a different key for the same client, so the key depends on what
        // each file holds.
        Assert.NotEqual(new DeviceKeyHasher(path).KeyFor(client), new DeviceKeyHasher(new FakeLicensingServer().FilePath("other.dat")).KeyFor(client));
    }
}
