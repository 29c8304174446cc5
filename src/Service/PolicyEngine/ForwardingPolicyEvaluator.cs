using Shared.Contracts.Runtime;

namespace Service.PolicyEngine;

/// <summary>
/// The one rule the hotspot keeps: private traffic is forwarded only over a healthy VPN path, for
/// an app that may be used. Only a hotspot that is up is Blocked, since only then is there
/// forwarding to stop; with it off the state says what sharing still waits for.
/// </summary>
public sealed class ForwardingPolicyEvaluator
{
    public ForwardingPolicyEvaluation Evaluate(RuntimeSnapshot snapshot)
    {
        var (state, reason) = !snapshot.Entitlement.CanUseApp
            ? (ProtectionState.Blocked, snapshot.Entitlement.Reason)
            : snapshot.SelectedUpstream is not { IsHealthy: true }
                ? (ProtectionState.WaitingForUpstream, "No healthy upstream is selected.")
                : snapshot.ShareMode == ShareMode.Direct
                    ? (ProtectionState.WaitingForVpn, "Direct sharing is never protected; connect a VPN to share.")
                    : snapshot.PathHealth != PathHealthState.Healthy
                        ? (ProtectionState.WaitingForVpn, $"The VPN path is {snapshot.PathHealth.ToString().ToLowerInvariant()}, so nothing is forwarded.")
                        : (ProtectionState.Ready, "Traffic is forwarded through a healthy VPN path.");

        if (state == ProtectionState.Ready)
        {
            return new ForwardingPolicyEvaluation(true, state, reason);
        }

        var hotspotUp = snapshot.HotspotState is HotspotOperationalState.Starting or HotspotOperationalState.On;
        return new ForwardingPolicyEvaluation(false, hotspotUp ? ProtectionState.Blocked : state, reason);
    }
}

public sealed record ForwardingPolicyEvaluation(bool CanForwardTraffic, ProtectionState ProtectionState, string Reason);
