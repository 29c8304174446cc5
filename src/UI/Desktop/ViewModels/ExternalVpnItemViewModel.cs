using System.ComponentModel;
using Shared.Contracts.Interop;

namespace UI.Desktop.ViewModels;

/// <summary>
/// One adapter another VPN app brought up, or any other adapter when all are listed. The card
/// is kept by its adapter id and updated in place.
/// </summary>
public sealed class ExternalVpnItemViewModel : INotifyPropertyChanged
{
    private ExternalVpnCandidate candidate;

    public ExternalVpnItemViewModel(ExternalVpnCandidate candidate) => this.candidate = candidate;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string AdapterId => candidate.AdapterId;

    public string Name => string.IsNullOrWhiteSpace(candidate.ProviderName)
        ? candidate.Name
        : $"{candidate.ProviderName} · {candidate.Name}";

    public string AddressText => string.IsNullOrWhiteSpace(candidate.IPv4Address)
        ? "no IPv4 address"
        : candidate.IPv4Address;

    public bool CanShare => candidate.CanShare;

    /// <summary>Why the adapter can or cannot be shared, in the classifier's words.</summary>
    public string Reason => candidate.Reason;

    public void Update(ExternalVpnCandidate latest)
    {
        candidate = latest;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// A VPN that is connected right now: these are listed first, the other adapters apart.
    /// </summary>
    public static bool IsConnectedVpnCandidate(ExternalVpnCandidate candidate) =>
        candidate.IsLikelyVpn && candidate.IsUp;
}
