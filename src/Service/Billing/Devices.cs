using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Shared.Contracts.Interop;
using Shared.Licensing.Api;

namespace Service.Billing;

// A block that could not yet be applied.
public sealed record LocalBlock(string MacAddress, string Name, DateTimeOffset BlockedAt);

// A confirmed device rule, shaped for block application and matching.
public sealed record ResolvedDeviceRule(
    string DeviceKey,
    string Kind,
    string Name,
    string MacAddress,
    string TrackerKey);
