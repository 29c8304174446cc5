using System.ComponentModel;
using Shared.Contracts.Billing;

namespace UI.Desktop.ViewModels;

/// <summary>
/// One plan in the plans list. Selection and the current-plan mark change after the card is
/// bound, so both raise change notifications.
/// </summary>
public sealed class PlanCardViewModel : INotifyPropertyChanged
{
    private readonly PlanDefinition plan;
    private bool isSelected;
    private bool isCurrent;

    public PlanCardViewModel(PlanDefinition plan) => this.plan = plan;

    public event PropertyChangedEventHandler PropertyChanged;

    public PlanCode Code => plan.Code;
    public string Name => plan.Name;
    public string PriceLabel => plan.PriceLabel;
    public decimal? MonthlyPriceUsd => plan.MonthlyPriceUsd;
    public bool IsRecommended => plan.IsRecommended;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public bool IsCurrent
    {
        get => isCurrent;
        set
        {
            isCurrent = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrent)));
        }
    }
}
