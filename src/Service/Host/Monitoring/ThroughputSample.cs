/*
 * Holds one measured download and upload rate, both in bits per second.
 */
using System.Net.NetworkInformation;

namespace Service.Host.Monitoring;

public readonly record struct ThroughputSample(
    double DownBitsPerSecond,
    double UpBitsPerSecond);
