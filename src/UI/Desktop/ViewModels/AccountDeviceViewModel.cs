using Shared.Contracts.Billing;

namespace UI.Desktop.ViewModels;

/// <summary>
/// One computer on the account, as the account area lists it.
/// </summary>
public sealed class AccountDeviceViewModel
{
    private readonly AccountDevice device;

    public AccountDeviceViewModel(AccountDevice device) => this.device = device;

    public string Id => device.Id;
    public string Name => device.Name;
    public DateTimeOffset LastSeenAtUtc => device.LastSeenAtUtc;

    /// <summary>
    /// The computer this runs on: removing it signs this app out.
    /// </summary>
    public bool IsCurrent => device.IsCurrent;
}
