using System.ComponentModel;
using Shared.Licensing;

namespace UI.Desktop.ViewModels;

/// <summary>
/// The live checklist under a new-password box. The view feeds it what is typed; the rules are
/// CredentialPolicy's, so the form and the server judge a password alike.
/// </summary>
public sealed class PasswordCheck : INotifyPropertyChanged
{
    private string? problem = CredentialPolicy.DescribePasswordProblem(string.Empty);

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Write-only: the password stays in the box, only the verdict is kept.
    /// </summary>
    public string Password
    {
        set
        {
            problem = CredentialPolicy.DescribePasswordProblem(value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Problem)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
        }
    }

    /// <summary>
    /// What is still wrong with the password, or null when it is acceptable.
    /// </summary>
    public string? Problem => problem;

    public bool IsValid => problem is null;
}
