using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Shared.Contracts.Billing;
using Service.Host.Orchestration;
using Shared.Licensing;

namespace UI.Desktop.ViewModels;

public sealed partial class OnboardingViewModel : INotifyPropertyChanged
{
    private readonly RuntimeCoordinator coordinator;
    private readonly IAccountService accounts;
    private readonly IBillingService billing;
    private readonly Action<Uri> openInBrowser;
    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer secondTimer;

    private bool isVisible;
    private string step = "Welcome";
    private bool isWorking;
    private string errorText;
    private string infoText;

    private string emailInput = string.Empty;
    private string nameInput = string.Empty;
    private string codeInput = string.Empty;
    private bool acceptTermsInput;

    private PlanCode? selectedPlan;
    private PlanCode? currentPlan;
    private PlanCode? switchingTo;
    private DateTimeOffset? codeSentAt;
    private DateTimeOffset? checkoutStartedAt;
    private Uri checkoutUrl;
    private DateTimeOffset nextCheckoutPoll;
    private bool devicesLoaded;
    /// <summary>
    /// int.MaxValue means no limit; zero or less means no plan.
    /// </summary>
    private int deviceLimit;
    private bool signInPasswordEntered;
    private bool changeCurrentEntered;
    private bool deletePasswordEntered;
    private bool deleteConfirmInput;
    private bool isCheckoutLinkShown;

    private static readonly TimeSpan ResendCooldown = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan CheckoutPollInterval = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan CheckoutPollLimit = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Compared exactly against SignedOutBecause in OnAccountChanged.
    /// </summary>
    private const string GenericSessionEnded = "Your session has ended. Sign in again.";
    private string pendingGreeting = "Welcome back.";
    private bool planChangeAllowed = true;
    private string successText = string.Empty;
    private string devicesMessage = string.Empty;
    private string workingText = "Working…";

    public PasswordCheck SignUpPasswordCheck { get; } = new();
    public PasswordCheck ResetPasswordCheck { get; } = new();
    public PasswordCheck ChangePasswordCheck { get; } = new();

    public IReadOnlyList<PlanCardViewModel> Plans { get; } = PlanDefinition.CreateDefaults()
        .Select(plan => new PlanCardViewModel(plan)).ToArray();

    public ObservableCollection<AccountDeviceViewModel> Devices { get; } = new();

    public OnboardingViewModel(RuntimeCoordinator coordinator, IAccountService accounts, IBillingService billing, Action<Uri> openInBrowser)
    {
        this.coordinator = coordinator;
        this.accounts = accounts;
        this.billing = billing;
        this.openInBrowser = openInBrowser;
        // Captured from the constructing thread, which has to be the UI thread: the timer below
        // and every queued update run on it.
        dispatcher = Dispatcher.CurrentDispatcher;

        // The window opens at start only when nobody is signed in. A restored session stays hidden
        // unless the terms check below opens the window.
        isVisible = accounts.CurrentAccount is null;
        step = isVisible ? "Welcome" : step;

        // Queued onto the dispatcher captured above, so OnAccountChanged and the bindings it
        // raises run on the window's thread, whichever thread raised the event.
        accounts.AccountChanged += (_, _) => dispatcher.BeginInvoke(OnAccountChanged);
        foreach (var check in new[] { SignUpPasswordCheck, ResetPasswordCheck, ChangePasswordCheck })
        {
            check.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PasswordCheck.IsValid))
                {
                    NotifyFormChecks();
                }
            };
        }

        if (accounts.CurrentAccount is not null)
        {
            // Not awaited. CheckTermsOnStartAsync catches a failed check itself and then leaves
            // the window closed.
            _ = CheckTermsOnStartAsync();
        }

        // One timer for everything that depends on the time: waiting out the resend cooldown and checking
        // for a payment once a checkout is open.
        secondTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        secondTimer.Tick += async (_, _) => await OnSecondAsync();
        secondTimer.Start();
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this,
        new PropertyChangedEventArgs(name));

    public string Step
    {
        get => step;
        private set
        {
            // Written before ErrorText is cleared, so ErrorTitle, raised from that setter, already
            // reads the new step.
            step = value;
            ErrorText = null; // every new screen starts without a complaint hanging over it
            OnPropertyChanged(nameof(Step));
        }
    }

    public bool IsVisible
    {
        get => isVisible;
        private set
        {
            isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    public bool IsWorking
    {
        get => isWorking;
        private set
        {
            isWorking = value;
            OnPropertyChanged(nameof(IsWorking));
            // CanResendCode depends on IsIdle, so it is raised here as well.
            OnPropertyChanged(nameof(IsIdle));
            OnPropertyChanged(nameof(CanResendCode));
        }
    }

    public bool IsIdle => !isWorking;

    public string ErrorText
    {
        get => errorText;
        private set
        {
            errorText = value;
            if (value is not null)
            {
                // Setting an error clears the info message; setting an info message leaves an
                // error where it is.
                InfoText = null;
            }

            OnPropertyChanged(nameof(ErrorText));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(ErrorTitle));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(errorText);

    /// <summary>A plain heading for the error banner, matching the screen it appears on.</summary>
    public string ErrorTitle => Step switch
    {
        "SignIn" => "Couldn't sign in",
        "SignUp" => "Couldn't create your account",
        "VerifyEmail" => "That didn't work",
        "ForgotPassword" => "Couldn't send the code",
        "ResetPassword" or "ChangePassword" => "Couldn't change your password",
        "AcceptTerms" => "Couldn't save your answer",
        "Plans" or "Checkout" => "Couldn't continue",
        "DeleteAccount" => "Couldn't delete your account",
        _ => "Something went wrong",
    };

    public string InfoText
    {
        get => infoText;
        private set
        {
            infoText = value;
            OnPropertyChanged(nameof(InfoText));
            OnPropertyChanged(nameof(HasInfo));
        }
    }

    public bool HasInfo => !string.IsNullOrEmpty(infoText);

    // ----- inputs -----

    public string NameInput
    {
        get => nameInput;
        set
        {
            nameInput = value;
            OnPropertyChanged(nameof(NameInput));
            NotifyFormChecks();
        }
    }

    public string EmailInput
    {
        get => emailInput;
        set
        {
            emailInput = value;
            OnPropertyChanged(nameof(EmailInput));
            NotifyFormChecks();
        }
    }

    public string CodeInput
    {
        get => codeInput;
        set
        {
            codeInput = value;
            OnPropertyChanged(nameof(CodeInput));
            NotifyFormChecks();
        }
    }

    public bool AcceptTermsInput
    {
        get => acceptTermsInput;
        set
        {
            acceptTermsInput = value;
            OnPropertyChanged(nameof(AcceptTermsInput));
            NotifyFormChecks();
        }
    }

    // The password fields stay in the view (PasswordBox can't be bound), so these flags carry the half that
    // can: enough to know a password has been typed.
    public bool SignInPasswordEntered
    {
        get => signInPasswordEntered;
        set
        {
            signInPasswordEntered = value;
            NotifyFormChecks();
        }
    }

    public bool ChangeCurrentEntered
    {
        get => changeCurrentEntered;
        set
        {
            changeCurrentEntered = value;
            NotifyFormChecks();
        }
    }

    public bool DeletePasswordEntered
    {
        get => deletePasswordEntered;
        set
        {
            deletePasswordEntered = value;
            NotifyFormChecks();
        }
    }

    public bool DeleteConfirmInput
    {
        get => deleteConfirmInput;
        set
        {
            deleteConfirmInput = value;
            OnPropertyChanged(nameof(DeleteConfirmInput));
            NotifyFormChecks();
        }
    }

    // Each form's button waits on its own inputs plus, for the new passwords, the live checklist.
    private bool IsEmailValid => CredentialPolicy.IsValidEmail(EmailInput);
    /// <summary>
    /// At least one letter anywhere; digits, spaces or punctuation alone don't make a name.
    /// </summary>
    private bool IsNameValid => NameInput.Any(char.IsLetter);
    /// <summary>
    /// Only letters and digits are counted, so "123 456" and "123-456" both pass. Anything with
    /// more or fewer than six of them doesn't.
    /// </summary>
    private bool IsCodeComplete => CodeInput.Count(char.IsLetterOrDigit) == 6;

    public bool CanSignUp => IsNameValid && IsEmailValid && SignUpPasswordCheck.IsValid && AcceptTermsInput;
    public bool CanSignIn => IsEmailValid && SignInPasswordEntered;
    public bool CanVerifyEmail => IsCodeComplete;
    public bool CanRequestPasswordReset => IsEmailValid;
    public bool CanResetPassword => IsCodeComplete && ResetPasswordCheck.IsValid;
    public bool CanAcceptTerms => AcceptTermsInput;
    public bool CanChangePassword => ChangeCurrentEntered && ChangePasswordCheck.IsValid;
    public bool CanDeleteAccount => DeletePasswordEntered && DeleteConfirmInput;

    private void NotifyFormChecks()
    {
        OnPropertyChanged(nameof(CanSignUp));
        OnPropertyChanged(nameof(CanSignIn));
        OnPropertyChanged(nameof(CanVerifyEmail));
        OnPropertyChanged(nameof(CanRequestPasswordReset));
        OnPropertyChanged(nameof(CanResetPassword));
        OnPropertyChanged(nameof(CanAcceptTerms));
        OnPropertyChanged(nameof(CanChangePassword));
        OnPropertyChanged(nameof(CanDeleteAccount));
    }

    public string WorkingText
    {
        get => workingText;
        private set
        {
            workingText = value;
            OnPropertyChanged(nameof(WorkingText));
        }
    }

    /// <summary>
    /// The fallback checkout URL is tucked away by default. It's long, so it shouldn't sit on screen
    /// permanently beside a button that does the same thing.
    /// </summary>
    public bool IsCheckoutLinkShown
    {
        get => isCheckoutLinkShown;
        private set
        {
            isCheckoutLinkShown = value;
            OnPropertyChanged(nameof(IsCheckoutLinkShown));
        }
    }

    public void ToggleCheckoutLink() => IsCheckoutLinkShown = !IsCheckoutLinkShown;

    // ----- links -----

    public void OpenTerms() => openInBrowser.Invoke(LegalLinks.Terms);
    public void OpenPrivacyPolicy() => openInBrowser.Invoke(LegalLinks.Privacy);

    public string SuccessText
    {
        get => successText;
        private set
        {
            successText = value;
            OnPropertyChanged(nameof(SuccessText));
        }
    }

    public bool IsSignedIn => accounts.CurrentAccount is not null;

    public string AccountStatusText => accounts.CurrentAccount is { } account
        ? "Signed in as " + account.Email
        : "Not signed in. Sign in to use your plan on this computer.";

    /// <summary>The account's own email where the view needs it rather than the longer status sentence.</summary>
    public string SignedInEmail => accounts.CurrentAccount?.Email ?? "";

    /// <summary>What the account avatar shows when the pointer rests on it.</summary>
    public string AvatarToolTip => accounts.CurrentAccount?.Email ?? "Sign in";

    private static readonly Brush[] AvatarPalette = CreateAvatarPalette();

    /// <summary>
    /// The avatar's letters, built from the part of the address before the @: the first letters of its
    /// first two pieces when it has several, otherwise its first two letters.
    /// </summary>
    public string AvatarInitials
    {
        get
        {
            var email = accounts.CurrentAccount?.Email;
            if (string.IsNullOrEmpty(email))
            {
                return "?";
            }

            // The part before the @ is split on dots, underscores, hyphens and plus signs, and
            // empty pieces are dropped. For example, "jane.doe+news@…" gives "JD", "jd@…" gives
            // "JD", "q@…" gives "Q", and "..@…" has no pieces and gives "?".
            var name = email.Split('@')[0].Split(['.', '_', '-', '+'], StringSplitOptions.RemoveEmptyEntries);
            return name.Length switch
            {
                0 => "?",
                1 => name[0][..Math.Min(2, name[0].Length)].ToUpperInvariant(),
                _ => $"{char.ToUpperInvariant(name[0][0])}{char.ToUpperInvariant(name[1][0])}",
            };
        }
    }

    /// <summary>
    /// The avatar's fill, derived from the address whatever its case, so the same account always gets the
    /// same colour. The last colour of the palette is kept for when nobody is signed in.
    /// </summary>
    public Brush AvatarBrush
    {
        get
        {
            var email = accounts.CurrentAccount?.Email;
            if (string.IsNullOrEmpty(email))
            {
                return AvatarPalette[^1];
            }

            unchecked
            {
                var hash = 0;
                foreach (var ch in email.ToLowerInvariant())
                {
                    // Inside unchecked this wraps on overflow instead of throwing. The address is
                    // lower-cased first, so the case of the letters never changes the colour.
                    hash = hash * 31 + ch;
                }

                // Clearing the sign bit keeps the index non-negative after the hash has wrapped.
                // Taking the remainder by Length - 1 never reaches the last colour, which stays
                // reserved for nobody signed in. With seven colours, a hash of 20 gives 20 % 6 =
                // 2.
                return AvatarPalette[(hash & int.MaxValue) % (AvatarPalette.Length - 1)];
            }
        }
    }

    private static Brush[] CreateAvatarPalette() => new[]
    {
        "#6366F1", "#0EA5E9", "#10B981", "#F59E0B", "#EC4899", "#8B5CF6", "#64748B",
    }.Select(value =>
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        brush.Freeze(); // frozen so it isn't tied to a dispatcher, and cheaper to use
        return brush;
    }).ToArray();

    private void NotifyAccountChanged()
    {
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(AccountStatusText));
        OnPropertyChanged(nameof(SignedInEmail));
        OnPropertyChanged(nameof(AvatarToolTip));
        OnPropertyChanged(nameof(AvatarInitials));
        OnPropertyChanged(nameof(AvatarBrush));
    }

    private void OnAccountChanged()
    {
        NotifyAccountChanged();
        // A sign-in or switch to another account only needs the account fields above refreshed.
        if (accounts.CurrentAccount is not null)
        {
            return;
        }

        // The computers of the account that has just gone, and any checkout in progress, go with it.
        Devices.Clear();
        devicesLoaded = false;
        StopCheckoutPolling();

        // A window that is already up on one of the signed-out screens is left where it is.
        if (IsVisible && step is "Welcome" or "SignIn" or "SignUp" or "VerifyEmail" or "ForgotPassword" or "ResetPassword")
        {
            return;
        }

        // A reason with real detail is passed on as it is; the generic one gets the plain sentence.
        Step = "SignIn";
        var why = accounts.SignedOutBecause;
        // The exact GenericSessionEnded text, an empty reason and a null reason all get the plain
        // sentence. Any other reason is kept and followed by the request to sign in again.
        InfoText = why is { Length: > 0 } && why != GenericSessionEnded
            ? why + " Sign in again to keep using your plan."
            : "You were signed out. Sign in again to keep using your plan.";
        IsVisible = true;
    }

    // ----- plans -----

    public void SelectPlan(PlanCode plan)
    {
        // Picking the current plan changes nothing. With no current plan, every pick is taken.
        if (plan == currentPlan)
        {
            return; // the current plan stays selected and marked; choosing it means changing nothing
        }

        selectedPlan = plan;

        foreach (var card in Plans)
        {
            card.IsSelected = card.Code == plan;
        }

        OnPropertyChanged(nameof(HasSelectedPlan));
        OnPropertyChanged(nameof(SelectedPlanCard));
        OnPropertyChanged(nameof(ContinueButtonText));
        OnPropertyChanged(nameof(CanContinueFromPlans));
        OnPropertyChanged(nameof(PlansFootnote));
        ErrorText = null;
    }

    public PlanCardViewModel SelectedPlanCard => Plans.FirstOrDefault(card => card.Code == selectedPlan);

    public string PlansTitle => IsChangingPlan ? "Change your plan" : "Choose your plan";

    public string ContinueButtonText
    {
        get
        {
            var card = SelectedPlanCard;
            if (card is null)
            {
                return "Choose a plan";
            }

            // Enterprise isn't sold online, so its button says so rather than claiming a purchase in progress.
            if (card.Code == PlanCode.Enterprise)
            {
                return "Contact sales";
            }

            var name = card.Name;
            var price = card.PriceLabel;
            return IsChangingPlan
                ? IsUpgrade(selectedPlan) ? $"Upgrade to {name} ({price})" : $"Switch to {name} ({price})"
                : $"Continue with {name} ({price})";
        }
    }

    /// <summary>
    /// Continuing needs a selected plan. Once the account has turned out not to allow changing plans online,
    /// continuing a change is off too.
    /// </summary>
    public bool CanContinueFromPlans => HasSelectedPlan && !(IsChangingPlan && !planChangeAllowed);

    /// <summary>
    /// What will actually happen after the continue button: paying at a checkout for a new plan, or, when
    /// changing plan, a difference charged now for moving up and credit for moving down.
    /// </summary>
    public string PlansFootnote
    {
        get
        {
            if (!IsChangingPlan)
            {
                return "You'll pay on a secure checkout in your browser. TetherNode never sees your card.";
            }

            if (selectedPlan is PlanCode.Enterprise)
            {
                // Matches ContinueButtonText, which says "Contact sales" for Enterprise.
                return "Enterprise is arranged with our sales team, not bought online.";
            }

            return selectedPlan is null
                ? "Your plan switches straight away, and your renewal date stays the same."
                : IsUpgrade(selectedPlan)
                    ? "The difference for the rest of this month is charged now, to the card you pay with. Your renewal date stays the same."
                    : "The unused part of your current plan becomes credit for your next payments. Your renewal date stays the same.";
        }
    }

    /// <summary>
    /// Only somebody choosing a first plan is offered a trial; somebody already on a plan isn't.
    /// </summary>
    public bool ShowsTrialOffer => IsTrialAvailable && !IsChangingPlan;

    /// <summary>
    /// Judged from the catalogue's prices rather than a second flag. Without both prices it counts as an
    /// upgrade.
    /// </summary>
    private bool IsUpgrade(PlanCode? plan)
    {
        decimal? Price(PlanCode? code) => Plans.FirstOrDefault(card => card.Code == code)?.MonthlyPriceUsd;

        // Equal prices also count as an upgrade. A plan at 10 replacing one at 10 reads "Upgrade
        // to".
        return Price(plan) is not { } next || Price(currentPlan) is not { } now || next >= now;
    }

    public bool IsTrialAvailable => coordinator.IsTrialAvailable;

    public string CheckoutPlanText => SelectedPlanCard is { } card
        ? $"{card.Name} · {card.PriceLabel}"
        : "";

    public string CheckoutLinkText => checkoutUrl?.AbsoluteUri ?? "";

    public string DevicesSummaryText
    {
        get
        {
            if (!devicesLoaded)
            {
                return devicesMessage;
            }

            if (deviceLimit <= 0)
            {
                return "Computers appear here once you have a plan or trial.";
            }

            // int.MaxValue stands for an unlimited plan, and zero or less for no plan. With two
            // computers listed and a limit of 3 it reads "Using 2 of 3 computers your plan
            // covers."; the plural follows the limit, not the count.
            return deviceLimit == int.MaxValue
                ? $"Using {Devices.Count} computer{(Devices.Count == 1 ? "" : "s")}. Your plan has no limit."
                : $"Using {Devices.Count} of {deviceLimit} computer{(deviceLimit == 1 ? "" : "s")} your plan covers.";
        }
    }

    // ----- navigation -----

    public void ShowSignIn() => Go("SignIn");
    public void ShowSignUp() => Go("SignUp");
    public void ShowWelcome() => Go("Welcome");
    public void ShowForgotPassword() => Go("ForgotPassword");

    public void ShowPlans()
    {
        OnPropertyChanged(nameof(IsTrialAvailable));
        OnPropertyChanged(nameof(ShowsTrialOffer));
        if (selectedPlan is null)
        {
            // Falls back to the first card when none is recommended, so the catalogue has to hold
            // at least one plan.
            var recommended = Plans.FirstOrDefault(card => card.IsRecommended) ?? Plans[0];
            SelectPlan(recommended.Code);
        }

        Go("Plans");
    }

    /// <summary>
    /// Opens the window at the right place on its own: the welcome screen for somebody who isn't signed in,
    /// the plans for somebody who is.
    /// </summary>
    public void Open()
    {
        // Opening from anywhere else starts a fresh session rather than resuming a change of plan.
        SetCurrentPlan(null);

        if (accounts.CurrentAccount is null)
        {
            ShowWelcome();
        }
        else
        {
            ShowPlans();
        }

        IsVisible = true;
    }

    /// <summary>Opens the window already set about changing from a plan the account holds.</summary>
    public Task OpenChangePlanAsync(PlanCode plan)
    {
        // Known before the network answers, so the plan the account is already on is marked right away.
        SetCurrentPlan(plan);
        ClearSelection();
        // Reset on every opening, so a refusal from an earlier one doesn't carry over.
        planChangeAllowed = true;
        InfoText = null;
        ErrorText = null;
        Go("Plans");
        IsVisible = true;

        // The answer arrives after the window is up. When the plan can't be changed online, or the check
        // fails, continuing is turned off and the service's message is shown.
        return RunAsync(async () =>
        {
            var summary = await billing.GetPlanSummaryAsync();
            if (summary.Succeeded && summary.CanChangePlan)
            {
                // The account may be on a different plan than the one this window was opened with.
                if (summary.Plan is { } fresh && fresh != currentPlan)
                {
                    SetCurrentPlan(fresh);
                }

                return;
            }

            planChangeAllowed = false;
            // planChangeAllowed is a plain field, so CanContinueFromPlans has to be raised by
            // hand.
            OnPropertyChanged(nameof(CanContinueFromPlans));
            InfoText = summary.Message;
        }, showsInOverlay: true, busyText: "Checking your plan…");
    }

    private void SetCurrentPlan(PlanCode? plan)
    {
        currentPlan = plan;
        foreach (var card in Plans)
        {
            card.IsCurrent = card.Code == plan;
        }

        if (plan is not null && selectedPlan == plan)
        {
            // The current plan can't be the one chosen to change to.
            ClearSelection();
        }

        OnPropertyChanged(nameof(IsChangingPlan));
        OnPropertyChanged(nameof(PlansTitle));
        OnPropertyChanged(nameof(ShowsTrialOffer));
        OnPropertyChanged(nameof(ContinueButtonText));
        OnPropertyChanged(nameof(CanContinueFromPlans));
        OnPropertyChanged(nameof(PlansFootnote));
    }

    private void ClearSelection()
    {
        selectedPlan = null;
        foreach (var card in Plans)
        {
            card.IsSelected = false;
        }

        OnPropertyChanged(nameof(HasSelectedPlan));
        OnPropertyChanged(nameof(SelectedPlanCard));
        OnPropertyChanged(nameof(ContinueButtonText));
        OnPropertyChanged(nameof(CanContinueFromPlans));
        OnPropertyChanged(nameof(PlansFootnote));
    }

    /// <summary>
    /// Opens a given screen directly, so a menu item can go straight where it says — "Change password" to
    /// the password step, "Delete account" to its step. Those two ask to sign in first when nobody is.
    /// </summary>
    public void OpenStep(string target)
    {
        if (accounts.CurrentAccount is null && target is "ChangePassword" or "DeleteAccount")
        {
            Open();
            InfoText = "Sign in first.";
            return;
        }

        Go(target);
        IsVisible = true;
    }

    public void Dismiss()
    {
        // Closing stops checkout checking and forgets the plan being changed from, so the next
        // opening starts fresh.
        StopCheckoutPolling();
        SetCurrentPlan(null);
        IsVisible = false;
        InfoText = null;
        ErrorText = null;
    }

    public void Complete() => Dismiss();

    private void Go(string target)
    {
        // InfoText is cleared before the step changes, and the Step setter clears ErrorText. A
        // message meant for the new screen therefore has to be set after Go, not before.
        InfoText = null;
        Step = target;
    }

    // ----- account actions -----

    public Task SignUpAsync(string password, string confirmPassword) => RunAsync(async () =>
    {
        // Ordinal comparison: the two entries must match character for character, case included.
        if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            ErrorText = "The passwords don't match.";
            return;
        }

        if (!AcceptTermsInput)
        {
            ErrorText = "Agree to the Terms of Service and Privacy Policy to create an account.";
            return;
        }

        // Passed as true because the check above has already returned for an unticked box.
        var result = await accounts.SignUpAsync(EmailInput, password, acceptTerms: true, NameInput);
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        ToVerify(result.Message);
    }, busyText: "Creating your account…");

    public Task VerifyEmailAsync() => RunAsync(async () =>
    {
        var result = await accounts.VerifyEmailAsync(EmailInput, CodeInput);
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        // Clearing codeSentAt stops the timer from redrawing the resend countdown.
        CodeInput = string.Empty;
        codeSentAt = null;
        NotifyAccountChanged();
        await ContinueSignedInAsync("Your account is ready.", result.TermsOutdated);
    }, busyText: "Checking the code…");

    /// <summary>
    /// Asks for a fresh code from the screen the first one was asked for on, because the code email can take
    /// a while and is easy to lose in spam.
    /// </summary>
    public Task ResendCodeAsync() => RunAsync(async () =>
    {
        // Only the cooldown is checked: in here IsIdle is already false, so CanResendCode is too.
        if (codeSentAt is not null && DateTimeOffset.UtcNow - codeSentAt < ResendCooldown)
        {
            return;
        }

        var result = await accounts.ResendVerificationAsync(EmailInput);
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        // The cooldown starts again from now.
        codeSentAt = DateTimeOffset.UtcNow;
        InfoText = "A new code is on its way to " + EmailInput.Trim() +
            ". It can take a minute; check spam too.";
        OnPropertyChanged(nameof(CanResendCode));
        OnPropertyChanged(nameof(ResendButtonText));
    }, busyText: "Sending a new code…");

    /// <summary>
    /// A code sent at 12:00:00 allows another from 12:01:00. The button also stays off, through
    /// IsIdle, while any action runs.
    /// </summary>
    public bool CanResendCode => IsIdle && (codeSentAt is null || DateTimeOffset.UtcNow - codeSentAt >= ResendCooldown);

    public string ResendButtonText
    {
        get
        {
            if (codeSentAt is not { } sent)
            {
                return "Send a new code";
            }

            // Rounded up, so 59.2 s left shows "(60s)" and 0.4 s left still shows "(1s)". At zero
            // or below, the plain label returns.
            var wait = (ResendCooldown - (DateTimeOffset.UtcNow - sent)).TotalSeconds;
            return wait > 0 ? $"Send a new code ({(int)Math.Ceiling(wait)}s)" : "Send a new code";
        }
    }

    public Task SignInAsync(string password) => RunAsync(async () =>
    {
        var result = await accounts.SignInAsync(EmailInput, password);
        if (result.Succeeded)
        {
            NotifyAccountChanged();
            await ContinueSignedInAsync("Welcome back.", result.TermsOutdated);
            return;
        }

        // An account whose email isn't verified yet goes on to the code screen.
        if (result.NextStep == AccountNextStep.VerifyEmail)
        {
            ToVerify(result.Message);
            return;
        }

        ErrorText = result.Message;
    }, busyText: "Signing in…");

    private void ToVerify(string message)
    {
        // The resend cooldown counts from this moment, because the request that led here has just
        // sent a code.
        codeSentAt = DateTimeOffset.UtcNow;
        CodeInput = string.Empty;
        Go("VerifyEmail");
        InfoText = message;
        OnPropertyChanged(nameof(CanResendCode));
        OnPropertyChanged(nameof(ResendButtonText));
    }

    private Task ContinueSignedInAsync(string greeting, bool termsOutdated)
    {
        // Updated terms are agreed to first; nothing else happens until the box is ticked.
        if (termsOutdated)
        {
            // Kept for AcceptTermsAsync, which finishes with the greeting of whichever path led
            // here.
            pendingGreeting = greeting;
            // The same tick box backs the sign-up form and the terms screen, so it is unticked
            // here and the updated terms have to be agreed to afresh.
            AcceptTermsInput = false;
            Go("AcceptTerms");
            return Task.CompletedTask;
        }

        return AfterSignInAsync(greeting);
    }

    /// <summary>
    /// For a session restored at start, asks whether the terms have changed since they were agreed to, and
    /// opens the terms screen when they have, unless the window is already up.
    /// </summary>
    private async Task CheckTermsOnStartAsync()
    {
        bool outdated;
        try
        {
            outdated = await accounts.TermsOutdatedAsync();
        }
        catch (Exception)
        {
            return;
        }

        if (!outdated)
        {
            return;
        }

        // The window's state is changed through the dispatcher, whatever thread the await resumed
        // on.
        await dispatcher.InvokeAsync(() =>
        {
            // A window that is already up isn't taken over by the terms screen.
            if (IsVisible)
            {
                return;
            }

            pendingGreeting = "Welcome back.";
            AcceptTermsInput = false;
            Go("AcceptTerms");
            IsVisible = true;
        });
    }

    public Task AcceptTermsAsync() => RunAsync(async () =>
    {
        if (!AcceptTermsInput)
        {
            ErrorText = "Tick the box to agree to the updated Terms of Service and Privacy Policy.";
            return;
        }

        var result = await accounts.AcceptTermsAsync();
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        await AfterSignInAsync(pendingGreeting);
    }, busyText: "Saving…");

    /// <summary>
    /// Refreshes the entitlement after signing in, and the device list is loaded again for the new account.
    /// </summary>
    private async Task AfterSignInAsync(string greeting)
    {
        var status = await coordinator.RefreshEntitlementAsync();
        // Cleared so the next view of the device list loads it for the account now signed in.
        devicesLoaded = false;

        if (status.CanUseApp)
        {
            Finish(greeting + " " + status.Reason);
            return;
        }

        // Signed in but no plan entitlement right now: showing the plans window is better than just the tray,
        // where nothing visibly changes.
        ShowPlans();
        // When a trial is on offer, or the reason starts with the trial prompt, the plans screen
        // opens without the reason.
        if (!IsTrialAvailable && !status.Reason.StartsWith("Start your free trial", StringComparison.Ordinal))
        {
            InfoText = status.Reason;
        }
    }

    public Task RequestPasswordResetAsync() => RunAsync(async () =>
    {
        var result = await accounts.RequestPasswordResetAsync(EmailInput);
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        CodeInput = string.Empty;
        Go("ResetPassword");
        InfoText = result.Message;
    }, busyText: "Sending the code…");

    public Task ResetPasswordAsync(string newPassword, string confirmPassword) => RunAsync(async () =>
    {
        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            ErrorText = "The passwords don't match.";
            return;
        }

        var result = await accounts.ResetPasswordAsync(EmailInput, CodeInput, newPassword);
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        CodeInput = string.Empty;
        NotifyAccountChanged();
        await ContinueSignedInAsync("Password changed.", result.TermsOutdated);
    }, busyText: "Changing your password…");

    public Task StartTrialAsync() => RunAsync(async () =>
    {
        var status = await coordinator.StartTrialAsync();
        OnPropertyChanged(nameof(IsTrialAvailable));
        OnPropertyChanged(nameof(ShowsTrialOffer));
        if (status.Status != EntitlementStatus.Trial)
        {
            ErrorText = status.Reason;
            return;
        }

        // Trimming and then adding one full stop leaves exactly one, whether or not the reason
        // already ended in one.
        Finish("Your free trial is running. " + status.Reason.TrimEnd('.') + ".");
    }, busyText: "Starting your trial…");

    /// <summary>
    /// The busyText argument is worked out when this method is called, before the delegate runs,
    /// from whether a plan change is under way at that moment.
    /// </summary>
    public Task ContinueFromPlansAsync() => RunAsync(async () =>
    {
        if (selectedPlan is not { } plan)
        {
            ErrorText = "Choose a plan to continue.";
            return;
        }

        // Changing plan is its own request.
        if (IsChangingPlan)
        {
            await SwitchPlanAsync(plan);
            return;
        }

        var result = await billing.CreateCheckoutAsync(plan);

        // An account that already holds a subscription is switched rather than sent through checkout a
        // second time.
        if (result.AlreadySubscribed)
        {
            // Decided by the checkout request's answer; no checkout page is opened on this path.
            var change = await billing.ChangePlanAsync(plan);
            if (!change.Succeeded)
            {
                ErrorText = change.Message;
                return;
            }

            await coordinator.RefreshEntitlementAsync();
            devicesLoaded = false;
            Finish(change.Message);
            return;
        }

        // A request that was only recorded ends here with its message; the plans screen stays and
        // no checkout opens.
        if (result.Requested)
        {
            InfoText = result.Message;
            return;
        }

        if (!result.Succeeded || result.Url is null)
        {
            ErrorText = result.Message;
            return;
        }

        // Kept beyond this call so ReopenCheckout and CopyCheckoutLink can reuse it.
        checkoutUrl = result.Url;

        // Tucked away again between one checkout and the next.
        IsCheckoutLinkShown = false;
        OnPropertyChanged(nameof(CheckoutLinkText));

        openInBrowser(result.Url);

        OnPropertyChanged(nameof(CheckoutPlanText));
        Go("Checkout");
        InfoText = result.Message;
        // Set last, so polling starts only once the URL is stored and the checkout step is
        // showing.
        checkoutStartedAt = DateTimeOffset.UtcNow;
        nextCheckoutPoll = DateTimeOffset.UtcNow + CheckoutPollInterval;
    }, busyText: IsChangingPlan ? "Switching your plan…" : "Opening the checkout…");

    /// <summary>
    /// Moves an existing account to another plan online.
    /// </summary>
    private async Task SwitchPlanAsync(PlanCode plan)
    {
        if (plan == PlanCode.Enterprise)
        {
            // Enterprise isn't changed to online; the checkout request answers with the message to show.
            var contact = await billing.CreateCheckoutAsync(plan);
            InfoText = contact.Message;
            return;
        }

        var result = await billing.ChangePlanAsync(plan);
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        // A change that needs a payment first goes through a checkout page, and counts as done once the
        // account is on the plan asked for.
        if (result.PaymentUrl is { } paymentUrl)
        {
            // Remembered so that PaymentArrivedAsync waits for the entitlement to show this plan,
            // not just any paid plan.
            switchingTo = plan;
            checkoutUrl = paymentUrl;
            IsCheckoutLinkShown = false;
            OnPropertyChanged(nameof(CheckoutLinkText));
            OnPropertyChanged(nameof(CheckoutPlanText));
            openInBrowser(paymentUrl);
            Go("Checkout");
            InfoText = result.Message;
            checkoutStartedAt = DateTimeOffset.UtcNow;
            nextCheckoutPoll = DateTimeOffset.UtcNow + CheckoutPollInterval;
            return;
        }

        await coordinator.RefreshEntitlementAsync();
        devicesLoaded = false;
        Finish(result.Message);
    }

    public Task CheckPaymentAsync() => RunAsync(async () =>
    {
        if (!await PaymentArrivedAsync())
        {
            // The time tells this click's check apart from the previous one.
            InfoText = $"No payment yet (checked {DateTime.Now:HH:mm:ss}). If you've just paid, give it a few seconds; " +
                       "this page checks by itself. If the checkout page didn't open, use \"Open the checkout page again\".";
        }
    }, busyText: "Checking for your payment…");

    public void ReopenCheckout()
    {
        ErrorText = null;
        if (checkoutUrl is null)
        {
            ShowPlans();
            return;
        }

        openInBrowser(checkoutUrl);
        IsCheckoutLinkShown = true;
        InfoText = "Opened the checkout page again in your browser. If nothing appeared, copy the link below into your browser.";
    }

    public void CopyCheckoutLink()
    {
        if (checkoutUrl is null)
        {
            return;
        }

        // Clipboard.SetText throws when another process holds the clipboard, so a failure turns
        // into advice to copy by hand.
        try
        {
            Clipboard.SetText(checkoutUrl.AbsoluteUri);
            InfoText = "Link copied. Paste it into your browser's address bar.";
        }
        catch (Exception)
        {
            ErrorText = "Couldn't copy the link. Select it below and copy it with Ctrl+C.";
        }
    }

    public void CancelCheckout()
    {
        StopCheckoutPolling();
        ShowPlans();
    }

    /// <summary>
    /// Whether the entitlement has arrived as what this checkout was about: somebody arriving to buy a plan
    /// is done once they're paid, but somebody switching needs to be on the plan they asked for rather than
    /// whatever the account happened to hold before.
    /// </summary>
    private async Task<bool> PaymentArrivedAsync()
    {
        var status = await coordinator.RefreshEntitlementAsync();
        if (status.Status != EntitlementStatus.Paid)
        {
            return false;
        }

        // Kept in a local because StopCheckoutPolling below clears switchingTo, and the success
        // message still needs the plan.
        var switched = switchingTo;
        if (switched is { } selected && status.Plan != selected)
        {
            return false;
        }

        // Polling stops before Finish, so the timer makes no further checks once the payment
        // counts as arrived.
        StopCheckoutPolling();
        devicesLoaded = false;
        Finish(switched is { } pending
            ? $"Payment received. You're now on {pending}, and your renewal date stays the same."
            : "Payment received. " + status.Reason);
        return true;
    }

    /// <summary>
    /// The checkout URL is left in place, so the link can still be reopened or copied after
    /// checking has stopped.
    /// </summary>
    private void StopCheckoutPolling()
    {
        checkoutStartedAt = null;
        switchingTo = null;
    }

    /// <summary>
    /// Opens the billing portal in the browser.
    /// </summary>
    public Task OpenBillingPortalAsync() => RunAsync(async () =>
    {
        var result = await billing.CreatePortalAsync();
        if (!result.Succeeded || result.Url is null)
        {
            // With the window down, the message goes to whoever handles PortalError.
            ErrorText = result.Message;
            if (!IsVisible)
            {
                PortalError?.Invoke(this, result.Message);
            }

            return;
        }

        openInBrowser(result.Url);
    }, busyText: "Working…");

    /// <summary>
    /// Opens a page of the account portal, or the portal's sign-in page when no link can be made.
    /// </summary>
    public Task OpenAccountPortalAsync(string page = null) => RunAsync(async () =>
    {
        var result = await billing.CreateAccountPortalLinkAsync(page);
        if (result.Succeeded && result.Url is not null)
        {
            openInBrowser(result.Url);
            return;
        }

        // The portal's sign-in page opens on any failure, including a success that came back
        // without a URL.
        openInBrowser(LegalLinks.Portal);
        if (!IsVisible)
        {
            PortalError?.Invoke(this, result.Message + " The portal's sign-in page opened instead.");
        }
    }, busyText: "Working…");

    /// <summary>
    /// Reports a failure for the subscriber to show; the argument is the message.
    /// </summary>
    public event EventHandler<string> PortalError;

    public Task ChangePasswordAsync(string current, string newPassword, string confirmPassword) => RunAsync(async () =>
    {
        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            ErrorText = "The new passwords don't match.";
            return;
        }

        var result = await accounts.ChangePasswordAsync(current, newPassword);
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        Finish(result.Message);
    }, busyText: "Changing your password…");

    public Task DeleteAccountAsync(string password, bool confirmed) => RunAsync(async () =>
    {
        // Checks the confirmed argument, not DeleteConfirmInput, so the caller decides which box
        // counts.
        if (!confirmed)
        {
            ErrorText = "Tick the box to confirm you understand this can't be undone.";
            return;
        }

        var result = await accounts.DeleteAccountAsync(password);
        if (!result.Succeeded)
        {
            ErrorText = result.Message;
            return;
        }

        // The account is gone, so the window goes back to the welcome screen with the service's message.
        await coordinator.RefreshEntitlementAsync();

        Go("Welcome");
        InfoText = result.Message;
        IsVisible = true;
    }, busyText: "Deleting your account…");

    public Task SignOutAsync() => RunAsync(async () =>
    {
        await accounts.SignOutAsync();
        await coordinator.RefreshEntitlementAsync();
        NotifyAccountChanged();
        Go("Welcome");
        IsVisible = true;
    }, busyText: "Signing out…");

    /// <summary>
    /// A failed list replaces the summary with the service's message.
    /// </summary>
    public Task LoadDevicesAsync() => RunAsync(async () =>
    {
        if (accounts.CurrentAccount is null)
        {
            // Nobody is signed in, so there is nothing to list.
            Devices.Clear();
            devicesLoaded = false;
            devicesMessage = "";
            OnPropertyChanged(nameof(DevicesSummaryText));
            return;
        }

        var result = await billing.GetDevicesAsync();
        // Cleared before the outcome is known, so a failed load leaves an empty list beside the
        // service's message.
        Devices.Clear();
        if (!result.Succeeded)
        {
            devicesLoaded = false;
            devicesMessage = result.Message;
        }
        else
        {
            foreach (var device in result.Devices)
            {
                Devices.Add(new AccountDeviceViewModel(device));
            }

            deviceLimit = result.Limit;
            devicesLoaded = true;
        }

        OnPropertyChanged(nameof(DevicesSummaryText));
    }, showsInOverlay: false);

    /// <summary>
    /// Skipped while another action runs; nothing retries it, so the load happens only on a later
    /// call.
    /// </summary>
    public Task EnsureDevicesLoadedAsync() => devicesLoaded || isWorking ? Task.CompletedTask : LoadDevicesAsync();

    public async Task RemoveDeviceAsync(AccountDeviceViewModel device)
    {
        // Set only by a successful removal. It stays false when the removal failed or when
        // RunAsync dropped the call because another action was running.
        var removed = false;

        await RunAsync(async () =>
        {
            var result = await billing.RemoveDeviceAsync(device.Id);
            if (!result.Succeeded)
            {
                PortalError?.Invoke(this, result.Message);
                return;
            }

            removed = true;
            devicesLoaded = false;

            // Removing the computer this runs on ends its session here too.
            if (device.IsCurrent)
            {
                await accounts.SignOutAsync();
            }

            await coordinator.RefreshEntitlementAsync();
        }, showsInOverlay: false, busyText: "Working…");

        // After removing another computer the list is loaded again; removing this one signed it out instead.
        if (removed && !device.IsCurrent)
        {
            // Runs after RunAsync has returned and cleared isWorking. Called inside the delegate,
            // EnsureDevicesLoadedAsync would see isWorking and load nothing.
            await EnsureDevicesLoadedAsync();
        }
    }

    private void Finish(string message)
    {
        SuccessText = message;
        Go("Success");
        IsVisible = true;
    }

    private async Task RunAsync(Func<Task> work, bool showsInOverlay = true, string busyText = "Working…")
    {
        // A call made while another action runs returns at once without doing its work; nothing is
        // queued.
        if (isWorking)
        {
            return;
        }

        // Set before IsWorking so the overlay shows the right wording from its first frame.
        WorkingText = busyText;

        IsWorking = true;
        // Runs without the overlay keep whatever error is already on screen.
        if (showsInOverlay)
        {
            ErrorText = null;
        }

        try
        {
            await work();
        }
        catch (Exception exception)
        {
            // Any exception from the work ends here as a generic message that names only its type.
            // IsWorking is reset in every case.
            ErrorText = $"Something went wrong ({exception.GetType().Name}). Try again.";
        }
        finally
        {
            IsWorking = false;
        }
    }

    private async Task OnSecondAsync()
    {
        // The resend countdown is redrawn every second while a code is out.
        if (codeSentAt is not null)
        {
            OnPropertyChanged(nameof(ResendButtonText));
            OnPropertyChanged(nameof(CanResendCode));
        }

        if (checkoutStartedAt is not { } openedAt)
        {
            return;
        }

        // No check runs while another action holds isWorking, while the checkout step isn't
        // showing, or before the next slot. checkoutStartedAt stays set through all of these, so
        // checking carries on once the checkout step is showing again.
        if (isWorking || Step != "Checkout" || DateTimeOffset.UtcNow < nextCheckoutPoll)
        {
            return;
        }

        // Keeps checking for a while and then stops asking rather than running forever.
        if (DateTimeOffset.UtcNow - openedAt > CheckoutPollLimit)
        {
            StopCheckoutPolling();
            InfoText = "Still waiting? If you finished paying, press \"I've paid\". Otherwise go back and try again.";
            return;
        }

        // The next slot is booked before the check, so a slow or failing check still waits the
        // full interval before the next one.
        nextCheckoutPoll = DateTimeOffset.UtcNow + CheckoutPollInterval;

        // Holds isWorking so no other action overlaps the check.
        isWorking = true;
        try
        {
            await PaymentArrivedAsync();
        }
        catch (Exception)
        {
            // A failed check is tried again at the next poll.
        }
        finally
        {
            isWorking = false;
        }
    }
}
