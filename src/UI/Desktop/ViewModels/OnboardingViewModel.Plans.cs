namespace UI.Desktop.ViewModels;

public sealed partial class OnboardingViewModel
{
    /// <summary>
    /// An account that already has a plan is changing it rather than buying one.
    /// </summary>
    public bool IsChangingPlan => currentPlan is not null;

    public bool HasSelectedPlan => selectedPlan is not null;
}
