/*
 * Wraps one UpstreamSelection record for data binding. The list keeps the same item and passes
 * each newer record to Update, which raises change notifications for DisplayName and DetailText.
 * IsSelected is held apart from the record, so an update leaves the selection as it was.
 */
using System.ComponentModel;
using Shared.Contracts.Runtime;

namespace UI.Desktop.ViewModels;

/// <summary>
/// One internet source in the upstream list, updated in place while its adapter stays listed.
/// </summary>
public sealed class UpstreamItemViewModel : INotifyPropertyChanged
{
    private UpstreamSelection upstream;
    private bool isSelected;

    public UpstreamItemViewModel(UpstreamSelection upstream) => this.upstream = upstream;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string AdapterId => upstream.AdapterId;

    public string DisplayName => upstream.DisplayName;

    /// <summary>
    /// Joins the kind and health, plus the diagnostic summary when it holds more than whitespace.
    /// For example, an unhealthy source with a blank summary reads "Kind · unavailable".
    /// </summary>
    public string DetailText => $"{upstream.Kind} · {(upstream.IsHealthy ? "healthy" : "unavailable")}"
        + (string.IsNullOrWhiteSpace(upstream.DiagnosticSummary) ? string.Empty : $" · {upstream.DiagnosticSummary}");

    /// <summary>Whether the coordinator is using this source.</summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Setting the same value raises no notification, so re-applying a selection causes no
            // binding churn.
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public void Update(UpstreamSelection latest)
    {
        // Only the record is replaced; the isSelected field stays untouched.
        upstream = latest;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DetailText)));
    }
}
