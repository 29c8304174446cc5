namespace Service.Host.Orchestration;

/// <summary>The app may not be used for the action; the message is the entitlement's reason.</summary>
public sealed class EntitlementRequiredException(string message) : Exception(message);

/// <summary>The hotspot was asked to start without a healthy VPN path.</summary>
public sealed class VpnRequiredException(string message) : Exception(message);

/// <summary>Another tunnel is connected or attached.</summary>
public sealed class TunnelBusyException(string message) : Exception(message);

/// <summary>The chosen VPN app's adapter cannot be shared.</summary>
public sealed class ExternalVpnUnavailableException(string message) : Exception(message);
