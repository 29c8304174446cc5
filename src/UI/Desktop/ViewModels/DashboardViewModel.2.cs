/*
 * Presents the state held by a RuntimeCoordinator as bindable properties and turns user actions
 * into coordinator calls. Each command goes through RunAsync, which takes a one-slot semaphore,
 * marks the view model busy, runs the coordinator call and then Gather on a worker thread, and
 * commits the gathered UiData through Apply. PollAsync repeats the Gather and Apply refresh but
 * returns at once instead of waiting if a command holds the gate. Apply assigns Snapshot, which
 * raises every name in SnapshotDependentProperties, then reconciles the event, device, upstream
 * and external-VPN collections in place so that bound rows keep their identity. A four-step setup
 * guide is offered until a share first reaches the sharing state or the guide is closed, and
 * marker files record both events across launches.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Threading;
using System.Runtime.Versioning;
using System.Windows.Threading;
using Service.ClientTracking;
using Service.Host.Orchestration;
using Service.Host.Startup;
using Shared.Contracts;
using Shared.Contracts.Billing;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;
namespace UI.Desktop.ViewModels;

// The dashboard observes the runtime through the coordinator. It never touches Wi-Fi, adapters or
// firewall rules itself: every action is a call into the coordinator.
public sealed class DashboardViewModel : INotifyPropertyChanged
{
    // Dependent properties are raised exactly when a fresh snapshot is committed, so one gathered
    // snapshot feeds the whole window.
    private static readonly string[] SnapshotDependentProperties = ["Snapshot", "HotspotStateText", "IsHotspotOn", "HotspotToggleText", "CanEditHotspot", "IsHotspotLocked", "HotspotLockedNote", "ProtectionStateText", "ProtectionDetailText", "ProtectionTone", "SelectedPathText", "ShareModeText", "HasShareMode", "HasSelectedUpstream", "HasNoSelectedUpstream", "SelectedUpstreamName", "SelectedUpstreamHealthy", "WireGuardStateText", "IsWireGuardConnected", "WireGuardToggleText", "OpenVpnStateText", "IsOpenVpnConnected", "OpenVpnToggleText", "OpenVpnErrorText", "HasOpenVpnError", "OpenVpnAdapterText", "VpnSummaryText", "IsAnyVpnConnected", "EntitlementText", "IsEntitlementBlocked", "EntitlementChipText", "EntitlementTone", "CanToggleHotspot", "CanToggleVpn", "CanToggleOpenVpn", "PlanRequiredHint", "IsVpnReady", "HotspotDisabledHint", "IsTunnelActive", "CanConfigureTunnel", "TunnelLockedHint", "CanToggleWireGuard", "LastErrorText", "HasLastError", "IsDirectShareActive", "RealTimeStateText",
        "ProtectionBadgeText", "StatusWord", "ProtectionBadgeLabel", "HeroHeadline", "HeroDetail", "HasActiveTunnel", "ActiveTunnelName", "ActiveTunnelProtocol", "ActiveTunnelDetail", "HandshakeText", "HasHandshake", "HasTunnelProtocol", "HasLiveTunnel", "HotspotSwitchCaption", "VpnSwitchCaption", "VpnSwitchProtocol", "SharingHeadline", "HasClients",
        // "Share a VPN you've connected elsewhere"
        "IsExternalVpnAttached", "IsExternalVpnDown", "ExternalVpnStateText", "CanShareSelectedExternalVpn",
        // Mockup 3 home hero
        "StatusPillText", "StatusPillTone", "SpeedStatusText", "SpeedStatusTone", "HotspotCardCaption", "VpnCardCaption", "HotspotRowDetail", "SwitchesHint", "ShowEntitlementChip", "DevicesPreviewTitle", "DevicesPreviewDetail", "NoDevicesHint", "DiagnosticsSummaryText", "IsDiagnosticsAlert", "EntitlementBannerTone", "EntitlementBannerAction"];

    /// <summary>
    /// The source of all state and the target of every action; assigned once in the constructor.
    /// </summary>
    private readonly RuntimeCoordinator coordinator;
    /// <summary>
    /// Binary gate around coordinator work. RunAsync and SaveSetupHotspotAsync wait for it, while
    /// PollAsync only tries it with a zero timeout and returns if it is held, so a poll never lands
    /// between a command's call and its Apply. Each path releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// The last committed snapshot. Replace it only through the Snapshot setter so the dependent
    /// notifications fire.
    /// </summary>
    private RuntimeSnapshot snapshot;
    /// <summary>
    /// The editable hotspot name and password. They are seeded from the coordinator in the
    /// constructor and sent back only by ToggleHotspotAsync or SaveSetupHotspotAsync.
    /// </summary>
    private string hotspotSsid;
    private string hotspotPassword;
    /// <summary>
    /// These start empty rather than null, so HasWireGuardProfile and HasOpenVpnProfile read false
    /// before a file is chosen.
    /// </summary>
    private string wireGuardProfilePath = string.Empty;
    private string openVpnProfilePath = string.Empty;
    /// <summary>
    /// Holds the id returned by the last OpenVPN import. Null means the next connect imports the
    /// file again.
    /// </summary>
    private string openVpnProfileId;
    private string openVpnUsername = string.Empty;
    private string openVpnPassword = string.Empty;
    /// <summary>
    /// IsWireGuardProtocol, IsOpenVpnProtocol and IsExternalProtocol compare this value exactly.
    /// Gather also reads it on a worker thread to decide whether to fetch external VPN candidates.
    /// </summary>
    private string selectedVpnProtocol = "WireGuard";   // default: WireGuard
    private string selectedUpstreamId;
    /// <summary>
    /// Non-null while a command runs; IsBusy and IsIdle derive from it alone.
    /// </summary>
    private string busyMessage;
    /// <summary>
    /// The connect commands compare this page name to "VPN" and switch it to "Home" after a
    /// successful connect.
    /// </summary>
    private string activePage = "Home";
    private bool isHotspotPasswordVisible;
    /// <summary>
    /// Null until the user toggles the other-adapters section. After that the stored choice
    /// overrides the automatic default in IsOtherExternalAdaptersOpen.
    /// </summary>
    private bool? otherExternalAdaptersOpen;
    private bool isRefreshingExternalVpns;
    /// <summary>
    /// Compared by reference. SyncExternalList reuses item objects, so a selection survives a
    /// rescan as long as its adapter id is still listed.
    /// </summary>
    private ExternalVpnItemViewModel selectedExternalVpn;

    /// <summary>
    /// Reads the first snapshot and the hotspot settings synchronously, so bindings have values
    /// before the first poll. The collections stay empty until InitialiseAsync or a command fills
    /// them.
    /// </summary>
    public DashboardViewModel(RuntimeCoordinator coordinator)
    {
        this.coordinator = coordinator;
        snapshot = coordinator.GetSnapshot();
        Settings = new SettingsViewModel(coordinator);
        // Dispatcher.CurrentDispatcher returns the dispatcher of the constructing thread, creating
        // one if none exists. Construct this view model on the UI thread, or the speed view model
        // is tied to the wrong thread.
        Speed = new TunnelSpeedViewModel(Dispatcher.CurrentDispatcher);
        (hotspotSsid, hotspotPassword) = coordinator.GetHotspotConfiguration();
    }

    public ToastHost Toasts { get; } = new();

    public SettingsViewModel Settings { get; }

    public TunnelSpeedViewModel Speed { get; }

    public ObservableCollection<string> RecentEvents { get; } = [];
    public ObservableCollection<DeviceItemViewModel> ConnectedClients { get; } = [];
    public ObservableCollection<UpstreamItemViewModel> AvailableUpstreams { get; } = [];

    // Other apps' VPN connections already up on this PC, available to share as-is.
    public ObservableCollection<ExternalVpnItemViewModel> ExternalVpns { get; } = [];

    // VPN connections present on the PC but not claiming to be a VPN, tidied away behind a toggle
    // so the VPN page leads with connections that are ready to share.
    public ObservableCollection<ExternalVpnItemViewModel> OtherExternalAdapters { get; } = [];

    // Blocked devices that are no longer in the connected list.
    public ObservableCollection<BlockedDevice> BlockedAwayDevices { get; } = [];

    /// <summary>
    /// Every assignment raises the protocol flags and the setup-guide properties, even if the value
    /// is unchanged. The external candidate lists are not fetched here; the next Gather checks the
    /// new value and fetches them then.
    /// </summary>
    public string SelectedVpnProtocol
    {
        get => selectedVpnProtocol;
        set
        {
            selectedVpnProtocol = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsWireGuardProtocol));
            OnPropertyChanged(nameof(IsOpenVpnProtocol));
            OnPropertyChanged(nameof(IsExternalProtocol));
            OnPropertyChanged(nameof(VpnSwitchProtocol));
            OnPropertyChanged(nameof(VpnPageSubtitle));
            NotifySetupGuide();
        }
    }

    // Share a VPN connection some other app already made.
    public const string ExternalProtocol = "External";

    // Whether to offer the first-run walkthrough again. Judged by *behaviour*, not by an onboarding
    // flag, so a new user is taken through setup even when an earlier build has already written
    // their per-user settings.
    private readonly bool sharedBeforeThisRun = File.Exists(FirstShareMarker);

    // -1 = closed; otherwise the index into SetupGuideSteps. Every step is readable (and
    // revisitable) via Back/Next.
    private int setupGuideIndex = -1;
    /// <summary>
    /// Set once the first-share marker has been written in this run, so NoteFirstShare writes it at
    /// most once per instance.
    /// </summary>
    private bool firstShareNoted;

    /// <summary>
    /// setupGuideIndex ranges over 0 to 3 here. SetupGuideBack stops at 0 and SetupGuideNext stops
    /// at the last index.
    /// </summary>
    public static readonly string[] SetupGuideSteps = ["Welcome", "Vpn", "Hotspot", "Ready"];

    /// <summary>
    /// Only the existence of these files is checked. The first-share marker is written when a share
    /// first reaches SHARING; the guide marker is written when the guide is closed.
    /// </summary>
    private static readonly string FirstShareMarker = AppPaths.File("first-share.done");
    private static readonly string SetupGuideMarker = AppPaths.File("setup-guide.done");

    /// <summary>
    /// The guide is offered only when all three hold: no share happened before this run (checked
    /// once, when the instance is created), none has been noted in this run, and the guide has
    /// never been closed.
    /// </summary>
    public bool ShouldOfferSetupGuide => !sharedBeforeThisRun && !firstShareNoted
                                               && !File.Exists(SetupGuideMarker);

    public bool IsSetupGuideVisible => setupGuideIndex >= 0;

    /// <summary>
    /// Empty while the guide is closed; otherwise the step name, e.g. index 2 gives "Hotspot".
    /// </summary>
    public string SetupGuideStep => IsSetupGuideVisible ? SetupGuideSteps[setupGuideIndex] : string.Empty;
    /// <summary>
    /// One-based, so index 0 gives 1 and the closed value -1 gives 0.
    /// </summary>
    public int SetupGuideStepNumber => setupGuideIndex + 1;
    /// <summary>
    /// Uses the raw index over the last index, so Welcome reads "Step 0 of 3", Vpn reads "Step 1 of
    /// 3" and Ready reads "Step 3 of 3".
    /// </summary>
    public string SetupGuideProgressText => $"Step {setupGuideIndex} of {SetupGuideSteps.Length - 1}";

    /// <summary>
    /// True only when the chosen protocol also has a file path set. Switching protocols flips these
    /// flags without clearing the other protocol's path.
    /// </summary>
    public bool SetupChoseOpenVpn => IsOpenVpnProtocol && HasOpenVpnProfile;
    public bool SetupChoseWireGuard => IsWireGuardProtocol && HasWireGuardProfile;
    public string SetupJoinText => $"Join “{HotspotSsid}”";

    /// <summary>
    /// Case order matters. OpenVPN or WireGuard shows the chosen file's name only when a path is
    /// set; otherwise it falls through to the last case, which shows the connected VPN's state or
    /// an empty string. Example: WireGuard with path …\home.conf gives "home.conf".
    /// </summary>
    public string SetupVpnChoiceText => SelectedVpnProtocol switch
    {
        "OpenVPN" when HasOpenVpnProfile => Path.GetFileName(openVpnProfilePath),
        "WireGuard" when HasWireGuardProfile => Path.GetFileName(wireGuardProfilePath),
        ExternalProtocol => "A VPN app on this PC",
        _ => IsAnyVpnConnected ? VpnSummaryText : string.Empty
    };

    /// <summary>
    /// A non-empty choice text is what counts as chosen, so a VPN that is already connected counts
    /// even when no profile was picked.
    /// </summary>
    public bool IsSetupVpnChosen => SetupVpnChoiceText.Length > 0;

    public string SetupVpnSummaryText => IsSetupVpnChosen ? SetupVpnChoiceText : "Not added yet";

    /// <summary>
    /// Needs a choice, permission to toggle a VPN (idle, and either already connected or entitled),
    /// and an elevated process.
    /// </summary>
    public bool CanConnectFromSetup => IsSetupVpnChosen && CanToggleVpn && !IsNotElevated;

    // A VPN can only be chosen in setup while nothing is connected.
    public bool CanChooseSetupVpn => IsIdle && !IsTunnelActive;

    /// <summary>
    /// The name must be non-blank and at most 32 characters; the password must be 8 to 63
    /// characters, the WPA passphrase range. Example: "Home" with a 7-character password is
    /// invalid, and with 8 characters it is valid.
    /// </summary>
    public bool IsSetupHotspotValid => !string.IsNullOrWhiteSpace(HotspotSsid)
                                       && HotspotSsid.Length <= 32
                                       && HotspotPassword.Length is >= 8 and <= 63;

    // Step-local, and cleared whenever the step changes or the values are saved.
    private string setupHotspotError = string.Empty;

    /// <summary>
    /// The setter is private, so only the guide's own methods change the error, and each assignment
    /// raises a notification.
    /// </summary>
    public string SetupHotspotError
    {
        get => setupHotspotError;
        private set { setupHotspotError = value; OnPropertyChanged(nameof(SetupHotspotError)); }
    }

    /// <summary>
    /// Always opens at the Welcome step, index 0.
    /// </summary>
    public void OpenSetupGuide() => ShowSetupGuideStep(0);

    /// <summary>
    /// Does nothing on the first step, so the index never drops below 0 through Back.
    /// </summary>
    public void SetupGuideBack()
    {
        if (setupGuideIndex > 0)
        {
            ShowSetupGuideStep(setupGuideIndex - 1);
        }
    }

    /// <summary>
    /// Does nothing on Ready, the last step, so the index never passes the end of SetupGuideSteps.
    /// </summary>
    public void SetupGuideNext()
    {
        if (setupGuideIndex < SetupGuideSteps.Length - 1)
        {
            ShowSetupGuideStep(setupGuideIndex + 1);
        }
    }

    /// <summary>
    /// Closing writes the guide marker, so later launches no longer offer the guide even if nothing
    /// was ever shared.
    /// </summary>
    public void CloseSetupGuide()
    {
        ShowSetupGuideStep(-1);
        WriteMarker(SetupGuideMarker);
    }

    // Saves the hotspot name and password entered on the setup guide's Hotspot step.
    public async Task<bool> SaveSetupHotspotAsync()
    {
        // CanEditHotspot is also false while any command is busy. In that case this path returns
        // true as well, without saving.
        if (!CanEditHotspot)
        {
            // The hotspot is running, so its settings are locked; nothing to save.
            SetupHotspotError = string.Empty;
            return true;
        }

        // Values are captured before awaiting, so the worker thread saves what was on screen when
        // the user pressed the button.
        string ssid = HotspotSsid;
        string password = HotspotPassword;
        // Waits behind any running command instead of skipping like PollAsync. It does not set
        // BusyMessage, so other controls stay enabled during the save.
        await gate.WaitAsync();
        try
        {
            await Task.Run(() => coordinator.SaveHotspotConfiguration(ssid, password));
            SetupHotspotError = string.Empty;
            return true;
        }
        catch (InvalidOperationException error)
        {
            // Only an InvalidOperationException becomes a step error and a false return. Any other
            // exception propagates after the finally block releases the gate.
            SetupHotspotError = error.Message;
            return false;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Each step change clears the hotspot error and raises the four position properties. Passing
    /// -1 hides the guide.
    /// </summary>
    private void ShowSetupGuideStep(int index)
    {
        setupGuideIndex = index;
        SetupHotspotError = string.Empty;
        OnPropertyChanged(nameof(IsSetupGuideVisible));
        OnPropertyChanged(nameof(SetupGuideStep));
        OnPropertyChanged(nameof(SetupGuideStepNumber));
        OnPropertyChanged(nameof(SetupGuideProgressText));
    }

    /// <summary>
    /// Raised when the protocol, either profile path or the snapshot changes, because each of these
    /// properties reads at least one of them.
    /// </summary>
    private void NotifySetupGuide()
    {
        OnPropertyChanged(nameof(SetupVpnChoiceText));
        OnPropertyChanged(nameof(IsSetupVpnChosen));
        OnPropertyChanged(nameof(SetupVpnSummaryText));
        OnPropertyChanged(nameof(CanConnectFromSetup));
        OnPropertyChanged(nameof(SetupChoseOpenVpn));
        OnPropertyChanged(nameof(SetupChoseWireGuard));
        OnPropertyChanged(nameof(CanChooseSetupVpn));
        OnPropertyChanged(nameof(IsSetupHotspotValid));
    }

    // The first time a share is genuinely in place, stop asking about setup on every later launch.
    // Deliberately not gated on whether the guide is visible.
    private void NoteFirstShare()
    {
        // The notifications are raised before the early returns, so the guide refreshes on every
        // commit even after the marker exists.
        NotifySetupGuide();
        if (sharedBeforeThisRun || firstShareNoted)
        {
            return;
        }
        // "SHARING" needs a connected VPN, a hotspot that is on or starting, and protection Ready.
        // A hotspot alone or a VPN alone does not count.
        if (ProtectionBadgeText != "SHARING")
        {
            return;
        }
        // The flag is set before the write, so a failed write is not retried in this run.
        firstShareNoted = true;
        WriteMarker(FirstShareMarker);
    }

    private static void WriteMarker(string path)
    {
        try
        {
            // The file holds a UTC round-trip timestamp, but the shown code only checks whether
            // the file exists. Only IOException and UnauthorizedAccessException are swallowed
            // here.
            File.WriteAllText(path, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (IOException)
        {
            // Failing to write the marker must never disturb the dashboard.
        }
        catch (UnauthorizedAccessException)
        {
            // Failing to write the marker must never disturb the dashboard.
        }
    }

    /// <summary>
    /// The setter is private and fed by Apply. The getter is what every computed property below
    /// reads.
    /// </summary>
    public RuntimeSnapshot Snapshot
    {
        get => snapshot;
        private set
        {
            snapshot = value;
            // Raises every listed name whether or not its value changed. A new snapshot-derived
            // property must be added to SnapshotDependentProperties, or the window keeps its first
            // value until something else raises it.
            foreach (string name in SnapshotDependentProperties)
            {
                OnPropertyChanged(name);
            }
            // The moment an actual share is delivering, the guide is never offered again unasked.
            NoteFirstShare();
        }
    }

    /// <summary>
    /// VPN and hotspot give SHARING once protection is Ready and PREPARING before that. VPN only
    /// gives WAITING when an attached external VPN is not sharable, and PROTECTED otherwise.
    /// Hotspot only gives BLOCKED; neither gives IDLE. StatusWord, StatusPillTone, SpeedStatusTone,
    /// IsDiagnosticsAlert and NoteFirstShare all match these exact strings.
    /// </summary>
    public string ProtectionBadgeText => (IsAnyVpnConnected, IsHotspotOn) switch
    {
        (true, true) => Snapshot.ProtectionState == ProtectionState.Ready ? "SHARING" : "PREPARING",
        (true, false) => IsExternalVpnDown ? "WAITING" : "PROTECTED",
        (false, true) => "BLOCKED",
        _ => "IDLE"
    };

    /// <summary>
    /// Uses the same four VPN-and-hotspot cases as ProtectionBadgeText, with the protection and
    /// external-VPN checks as guards, so the headline and badge always agree.
    /// </summary>
    public string HeroHeadline => (IsAnyVpnConnected, IsHotspotOn) switch
    {
        (true, true) when Snapshot.ProtectionState == ProtectionState.Ready => "Everything is protected",
        (true, true) => "Getting ready to share",
        (true, false) when IsExternalVpnDown => "Waiting for your VPN app",
        (true, false) => "You're protected",
        (false, true) => "Sharing is blocked",
        _ => "Nothing is running"
    };

    public string HeroDetail
    {
        get
        {
            // A failed or unsupported hotspot outranks every VPN-and-hotspot combination, so its
            // error shows even while a VPN is connected.
            if (Snapshot.HotspotState is HotspotOperationalState.Failed or HotspotOperationalState.Unsupported)
            {
                return Snapshot.LastErrorSummary ?? "The hotspot could not be started.";
            }
            return (IsAnyVpnConnected, IsHotspotOn) switch
            {
                (true, true) when Snapshot.ProtectionState == ProtectionState.Ready =>
                    $"{DeviceSentence} through {ShareModeText}. If the VPN drops, their traffic stops.",
                (true, true) => Snapshot.LastErrorSummary ?? "Verifying the path before any device traffic is forwarded.",
                (true, false) when IsExternalVpnDown => Snapshot.External.LastError ?? "Your VPN app's connection is down.",
                (true, false) => $"Your own traffic is going through {ShareModeText}. Turn the hotspot on to share it with other devices.",
                (false, true) => "The hotspot is on but no VPN is connected, so nothing is being forwarded. Connect a VPN to start sharing.",
                _ => "Connect a VPN, then turn on the hotspot to share it."
            };
        }
    }

    private string DeviceSentence => DeviceCountSentence;

    /// <summary>
    /// Counts only tunnels this app connected. An attached external VPN is excluded here but counts
    /// in HasLiveTunnel and IsAnyVpnConnected.
    /// </summary>
    public bool HasActiveTunnel => IsWireGuardConnected || IsOpenVpnConnected;

    // A tunnel may be in use without this app having connected it: another VPN client on this PC, or
    // a healthy selected upstream of another kind.
    public bool HasLiveTunnel =>
        IsWireGuardConnected || IsOpenVpnConnected || IsExternalVpnAttached
        || Snapshot.SelectedUpstream is { IsHealthy: true, Kind: UpstreamKind.External or UpstreamKind.DefaultRoute };

    /// <summary>
    /// The first match wins: an OpenVPN connection with a non-null adapter name, then WireGuard
    /// (named after the selected upstream), then an attached external VPN, then the upstream of any
    /// other live tunnel. An OpenVPN connection whose AdapterName is null falls through to the
    /// later cases.
    /// </summary>
    public string ActiveTunnelName => IsOpenVpnConnected && Snapshot.OpenVpn.AdapterName is { } openVpnName
        ? openVpnName
        : IsWireGuardConnected
            ? Snapshot.SelectedUpstream?.DisplayName ?? "WireGuard tunnel"
            : IsExternalVpnAttached
                ? Snapshot.External.AdapterName ?? "Your VPN app"
                : HasLiveTunnel && Snapshot.SelectedUpstream is { } upstream
                    ? upstream.DisplayName
                    : "No tunnel connected";

    // Protocol the user is on
    public string ActiveTunnelProtocol => IsWireGuardConnected
        ? "WIREGUARD"
        : IsOpenVpnConnected
            ? "OPENVPN"
            : IsExternalVpnAttached
                ? "VPN APP"
                : HasLiveTunnel
                    ? Snapshot.SelectedUpstream?.Kind switch
                    {
                        UpstreamKind.WireGuard => "WIREGUARD",
                        UpstreamKind.OpenVpn => "OPENVPN",
                        _ => string.Empty
                    }
                    : string.Empty;

    // True when the protocol line has real content to show.
    public bool HasTunnelProtocol => ActiveTunnelProtocol.Length > 0;
    /// <summary>
    /// These read the live collection counts. SyncClients, SyncUpstreams and SyncEvents raise the
    /// matching notifications after changing the collections.
    /// </summary>
    public bool HasClients => ConnectedClients.Count > 0;
    public bool HasUpstreams => AvailableUpstreams.Count > 0;
    public bool HasRecentEvents => RecentEvents.Count > 0;

    /// <summary>
    /// Only online devices count; offline rows kept in ConnectedClients are excluded. Example: 0
    /// gives "No devices are connected yet" and 3 gives "3 devices are sharing this connection".
    /// </summary>
    private string DeviceCountSentence => OnlineDeviceCount switch
    {
        0 => "No devices are connected yet",
        1 => "1 device is sharing this connection",
        _ => $"{OnlineDeviceCount} devices are sharing this connection"
    };

    /// <summary>
    /// For an attached external VPN, a LastError replaces the address line; otherwise it reads
    /// "&lt;address&gt; · connected by your VPN app".
    /// </summary>
    public string ActiveTunnelDetail => IsOpenVpnConnected && Snapshot.OpenVpn.AssignedAddress is { } assignedAddress
        ? assignedAddress
        : IsExternalVpnAttached
            ? Snapshot.External.LastError ?? $"{Snapshot.External.AssignedAddress} · connected by your VPN app"
            : HasLiveTunnel
                ? Snapshot.SelectedUpstream?.DiagnosticSummary ?? "Tunnel is up."
                : "Import a profile and connect to bring a tunnel up.";

    /// <summary>
    /// Shown only while WireGuard is connected or connecting and a handshake time is known;
    /// otherwise it is empty, which turns HasHandshake off.
    /// </summary>
    public string HandshakeText
    {
        get
        {
            if (!IsWireGuardConnected)
            {
                return string.Empty;
            }
            if (Snapshot.WireGuard.LastHandshakeAt is not { } handshake)
            {
                return string.Empty;
            }
            TimeSpan age = DateTimeOffset.UtcNow - handshake;
            // A handshake stamped ahead of the local clock gives a negative age, which reads "just
            // now" instead of a negative number.
            if (age < TimeSpan.Zero) { return "Handshake just now"; }
            // The thresholds pick the unit, then the "0" format rounds the value: 125 s gives
            // "Handshake 2m ago" and 3 h 40 m gives "Handshake 4h ago". The text is refreshed only
            // when a snapshot is committed.
            if (age.TotalSeconds < 60) { return $"Handshake {age.TotalSeconds:0}s ago"; }
            if (age.TotalMinutes < 60) { return $"Handshake {age.TotalMinutes:0}m ago"; }
            return $"Handshake {age.TotalHours:0}h ago";
        }
    }

    public bool HasHandshake => !string.IsNullOrEmpty(HandshakeText);

    /// <summary>
    /// Read from RuntimeEnvironment on each access. Several captions and tones give this case
    /// priority over every other state.
    /// </summary>
    public bool IsNotElevated => !RuntimeEnvironment.IsElevated;

    /// <summary>
    /// The entitlement lock only replaces "Off" in the IDLE case, so an active share keeps its own
    /// word even when the plan no longer allows use.
    /// </summary>
    public string StatusWord => ProtectionBadgeText switch
    {
        "SHARING" => "Sharing",
        "PREPARING" => "Starting",
        "PROTECTED" => "VPN on",
        "WAITING" => "Waiting",
        "BLOCKED" => "Blocked",
        _ when IsEntitlementBlocked => "Locked",
        _ => "Off"
    };

    // The mockup renders its status pill in all-caps; centralised here so every consumer agrees.
    public string ProtectionBadgeLabel => StatusWord.ToUpperInvariant();

    /// <summary>
    /// True only when Onboarding is set and reports signed out. A null Onboarding counts as signed
    /// in.
    /// </summary>
    private bool IsSignedOut => Onboarding is { IsSignedIn: false };

    // Only the elevation case is an emergency worth turning the whole pill into.
    public string StatusPillText => IsNotElevated ? "Not admin" : StatusWord;

    // The tone behind the status pill: a healthy state is Secure, a recoverable one Caution,
    // a blocked one Breach, and idle/locked is Neutral.
    public string StatusPillTone => IsNotElevated
        ? "Caution"
        : ProtectionBadgeText switch
        {
            "SHARING" or "PREPARING" or "PROTECTED" => "Secure",
            "WAITING" => "Caution",
            "BLOCKED" => "Breach",
            _ => "Neutral"
        };

    /// <summary>
    /// Keyed on SpeedStatusTone rather than the badge, so text and tone always agree, and the
    /// elevation case wins over every state.
    /// </summary>
    public string SpeedStatusText => SpeedStatusTone switch
    {
        "Admin" => "Restart TetherNode as administrator.",
        "Blocked" => "The VPN dropped. Devices are cut off, so nothing leaks.",
        "Preparing" => "Starting sharing (up to 30 s)",
        "Waiting" => Snapshot.External.LastError ?? "Your VPN app's connection is down.",
        "Live" => "Live · this PC only",
        _ => "VPN not connected"
    };

    /// <summary>
    /// Every badge maps to a tone; IDLE falls to "Off", which gives the "VPN not connected" text.
    /// </summary>
    public string SpeedStatusTone => IsNotElevated ? "Admin" : ProtectionBadgeText switch
    {
        "BLOCKED" => "Blocked",
        "PREPARING" => "Preparing",
        "WAITING" => "Waiting",
        "SHARING" or "PROTECTED" => "Live",
        _ => "Off"
    };

    /// <summary>
    /// Checked top to bottom: elevation, sign-out, starting, failure, hotspot on without a VPN,
    /// hotspot on, plan lock, VPN ready, and otherwise a prompt. Example: signed in and entitled,
    /// hotspot off, VPN ready gives "Ready to share".
    /// </summary>
    public string HotspotCardCaption => IsNotElevated ? "Restart as administrator."
        : IsSignedOut ? "Locked"
        : Snapshot.HotspotState == HotspotOperationalState.Starting ? "Starting…"
        : Snapshot.HotspotState is HotspotOperationalState.Failed or HotspotOperationalState.Unsupported ? HotspotStateText
        : (IsHotspotOn && !IsAnyVpnConnected) ? "Devices blocked"
        : IsHotspotOn ? "Broadcasting"
        : IsEntitlementBlocked ? "Locked"
        : IsVpnReady ? "Ready to share"
        : "Turn on the VPN first";

    /// <summary>
    /// The OpenVPN setup message shows only while no VPN is connected. Once a VPN is up, or the
    /// plan allows use, the switch caption shows; otherwise the caption is "Locked".
    /// </summary>
    public string VpnCardCaption => IsNotElevated ? "Restart as administrator."
        : (IsSettingUpOpenVpn && !IsAnyVpnConnected) ? OpenVpnSetupText
        : (IsAnyVpnConnected || PlanRequiredHint is null) ? VpnSwitchCaption
        : "Locked";

    // Plain-language reason switches stay off, so they don't read as broken controls.
    public string? SwitchesHint => IsNotElevated ? null
        : IsEntitlementBlocked || IsHotspotOn || IsVpnReady ? null
        : "TetherNode only shares a VPN connection, never your normal internet.";

    // With the entitlement off the state chip already reads "Locked", so the entitlement reads once, not twice.
    public bool ShowEntitlementChip => !IsEntitlementBlocked || StatusWord != "Locked";

    /// <summary>
    /// Set from outside the class around OpenVPN setup; only VpnCardCaption reads it.
    /// </summary>
    private bool isSettingUpOpenVpn;

    public bool IsSettingUpOpenVpn
    {
        get => isSettingUpOpenVpn;
        set
        {
            isSettingUpOpenVpn = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(VpnCardCaption));
        }
    }

    /// <summary>
    /// Constant text; VpnCardCaption shows it while IsSettingUpOpenVpn is true and no VPN is
    /// connected.
    /// </summary>
    public string OpenVpnSetupText => "Setting up OpenVPN… This happens once and takes about a minute.";

    // Mockup 3 hotspot row sub-line: a lock note while on, a masked password
    // (dot count mirrors the password length) while off.
    public string HotspotRowDetail => IsHotspotOn
        ? "Locked while the hotspot is on"
        : $"Password {new string('•', Math.Clamp(HotspotPassword.Length, 8, 12))}";

    /// <summary>
    /// The singular form is used only for exactly one online device, so 0 reads "0 devices".
    /// </summary>
    public string DevicesPreviewTitle => OnlineDeviceCount == 1 ? "1 device" : $"{OnlineDeviceCount} devices";

    /// <summary>
    /// Joins the names of the first three online devices in list order, then appends the offline
    /// count. Example: online A, B, C, D and 2 offline gives "A · B · C · 2 recently left". With no
    /// online device the hint shows even when offline rows exist.
    /// </summary>
    public string DevicesPreviewDetail => OnlineDeviceCount > 0
        ? string.Join(" · ", ConnectedClients.Where(d => d.IsOnline).Take(3).Select(d => d.DisplayName))
          + (HasOfflineDevices ? $" · {OfflineDeviceCount} recently left" : string.Empty)
        : NoDevicesHint;

    /// <summary>
    /// A hotspot with a VPN but protection not yet Ready says devices can join soon. Once Ready it
    /// names the network to join, using the edited HotspotSsid.
    /// </summary>
    public string NoDevicesHint => (IsAnyVpnConnected, IsHotspotOn) switch
    {
        (true, true) when Snapshot.ProtectionState != ProtectionState.Ready => "Devices can join in a moment.",
        (true, true) => $"Join “{HotspotSsid}” from your phone or laptop.",
        (false, true) => "Blocked at once. Hotspot turns off in about 45 s if the VPN doesn't return.",
        (true, false) => "Turn the hotspot on to share this VPN.",
        _ => "Start the hotspot, then join it from your phone or laptop."
    };

    // Normal collapses to a calm "No problems"; abnormal is surfaced and tinted.
    public string DiagnosticsSummaryText => IsDiagnosticsAlert ? StatusWord : (HasLastError ? "Problem found" : "No problems");
    /// <summary>
    /// Only the BLOCKED badge raises an alert. DiagnosticsSummaryText then shows StatusWord, which
    /// is "Blocked".
    /// </summary>
    public bool IsDiagnosticsAlert => ProtectionBadgeText == "BLOCKED";

    /// <summary>
    /// Both read keywords in the entitlement reason text. A reason mentioning "clock" gets the
    /// Breach tone and no action; a reason asking to sign out and back in gets the SignOut action;
    /// any other reason gets Caution and Plans. Being signed out overrides only the tone.
    /// </summary>
    public string EntitlementBannerTone => IsSignedOut ? "Signal"
        : !EntitlementText.Contains("clock", StringComparison.OrdinalIgnoreCase) ? "Caution" : "Breach";
    public string EntitlementBannerAction => EntitlementText.Contains("Sign out and back in", StringComparison.OrdinalIgnoreCase) ? "SignOut"
        : EntitlementText.Contains("clock", StringComparison.OrdinalIgnoreCase) ? "None" : "Plans";

    /// <summary>
    /// Uses IsHotspotOn, so a starting hotspot already reads "Broadcasting".
    /// </summary>
    public string HotspotSwitchCaption => IsHotspotOn ? "Broadcasting" : "Off";
    public string VpnSwitchCaption => IsAnyVpnConnected
        ? (IsWireGuardConnected ? "WireGuard connected" : IsOpenVpnConnected ? "OpenVPN connected" : ExternalVpnStateText)
        : "Not connected";
    /// <summary>
    /// Before any connection this follows the picker, e.g. "OpenVPN". The External choice reads
    /// "VPN app" rather than the raw "External".
    /// </summary>
    public string VpnSwitchProtocol => IsWireGuardConnected ? "WireGuard"
        : IsOpenVpnConnected ? "OpenVPN"
        : IsExternalVpnAttached ? "VPN app"
        : IsExternalProtocol ? "VPN app"
        : SelectedVpnProtocol;
    public string SharingHeadline => IsHotspotOn
        ? (IsAnyVpnConnected ? "Sharing through the VPN" : "Sharing without a VPN")
        : (IsAnyVpnConnected ? "Tunnel up, not sharing" : "Nothing is being shared");

    /// <summary>
    /// Every operational state the shown code names gets its own text; any other value reads
    /// "Hotspot off".
    /// </summary>
    public string HotspotStateText => Snapshot.HotspotState switch
    {
        HotspotOperationalState.On => "Hotspot on",
        HotspotOperationalState.Starting => "Hotspot starting…",
        HotspotOperationalState.Stopping => "Hotspot stopping…",
        HotspotOperationalState.Unsupported => "Hotspot unsupported",
        HotspotOperationalState.Failed => "Hotspot failed",
        _ => "Hotspot off"
    };

    /// <summary>
    /// Starting counts as on, so the toggle text, edit lock and badge switch as soon as a start is
    /// under way. Stopping counts as off.
    /// </summary>
    public bool IsHotspotOn => Snapshot.HotspotState is HotspotOperationalState.On or HotspotOperationalState.Starting;
    public string HotspotToggleText => IsHotspotOn ? "Stop hotspot" : "Start hotspot";

    /// <summary>
    /// Edits stay local until a start or a setup save sends them to the coordinator. The setter
    /// also raises the texts that quote the name.
    /// </summary>
    public string HotspotSsid
    {
        get => hotspotSsid;
        set
        {
            hotspotSsid = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSetupHotspotValid));
            OnPropertyChanged(nameof(SetupJoinText));
            OnPropertyChanged(nameof(NoDevicesHint));
        }
    }

    public string HotspotPassword
    {
        get => hotspotPassword;
        // Also raises the masked row text, whose dot count depends on the password length.
        set { hotspotPassword = value; OnPropertyChanged(); OnPropertyChanged(nameof(HotspotRowDetail)); OnPropertyChanged(nameof(IsSetupHotspotValid)); }
    }

    // Changing the name or password of a running hotspot renames the Wi-Fi out from under the people
    // already connected, with no warning. So both settings are fixed while a hotspot exists, and the
    // only way to change them is to stop it first — there is deliberately no Apply button.
    public bool CanEditHotspot => IsIdle && !IsHotspotOn;
    /// <summary>
    /// Empty while the hotspot is off, so the note takes no space.
    /// </summary>
    public string HotspotLockedNote => IsHotspotOn ? "Stop the hotspot to change its name or password." : string.Empty;
    public bool IsHotspotLocked => IsHotspotOn;

    // eye-toggle reveal state
    public bool IsHotspotPasswordVisible
    {
        get => isHotspotPasswordVisible;
        // Only the reveal flag and its inverse change here; the password itself is untouched.
        set { isHotspotPasswordVisible = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsHotspotPasswordMasked)); }
    }
    public bool IsHotspotPasswordMasked => !isHotspotPasswordVisible;

    /// <summary>
    /// Any protection state not listed reads "Blocked for safety".
    /// </summary>
    public string ProtectionStateText => Snapshot.ProtectionState switch
    {
        ProtectionState.Ready => "Protected and sharing",
        ProtectionState.WaitingForUpstream => "Waiting for internet",
        ProtectionState.WaitingForVpn => "VPN connecting",
        _ => "Blocked for safety"
    };

    /// <summary>
    /// For a state not listed, the coordinator's error summary is preferred over the generic
    /// blocked explanation.
    /// </summary>
    public string ProtectionDetailText => Snapshot.ProtectionState switch
    {
        ProtectionState.Ready => "Connected devices are reaching the internet through the VPN.",
        ProtectionState.WaitingForUpstream => "No healthy internet source is selected yet.",
        ProtectionState.WaitingForVpn => "Waiting for the VPN to connect and pass its checks.",
        _ => Snapshot.LastErrorSummary ?? "Forwarding is blocked so nothing can leak outside the VPN."
    };

    /// <summary>
    /// A hotspot failure outranks everything, and a hotspot without a VPN is "Bad". A VPN with the
    /// hotspot on is "Good" only when protection is Ready. HasLastError reads this tone.
    /// </summary>
    public string ProtectionTone => (Snapshot.HotspotState, IsAnyVpnConnected, IsHotspotOn) switch
    {
        (HotspotOperationalState.Failed or HotspotOperationalState.Unsupported, _, _) => "Bad",
        (_, true, true) => Snapshot.ProtectionState == ProtectionState.Ready ? "Good" : "Warn",
        (_, true, false) when IsExternalVpnDown => "Warn",
        (_, true, false) => "Good",
        (_, false, true) => "Bad",
        _ => "Idle"
    };
    /// <summary>
    /// Example: a healthy upstream "Ethernet" with WireGuard connected gives "Ethernet via
    /// WireGuard"; an unhealthy one gives "Ethernet (unavailable)".
    /// </summary>
    public string SelectedPathText => Snapshot.SelectedUpstream is { } upstream
        ? upstream.IsHealthy ? $"{upstream.DisplayName} via {ShareModeText}" : $"{upstream.DisplayName} (unavailable)"
        : "No source selected";

    /// <summary>
    /// Prefers this app's tunnels, then the external VPN, then the selected upstream's kind.
    /// Without a live tunnel it reports "Direct" only when the coordinator is in direct mode with
    /// an upstream, and "None" otherwise.
    /// </summary>
    public string ShareModeText => HasLiveTunnel
        ? (IsWireGuardConnected ? "WireGuard" : IsOpenVpnConnected ? "OpenVPN"
           : IsExternalVpnAttached ? "VPN app"
           : Snapshot.SelectedUpstream?.Kind switch
           {
               UpstreamKind.WireGuard => "WireGuard", UpstreamKind.OpenVpn => "OpenVPN", _ => "VPN"
           })
        : IsDirectShareActive ? "Direct" : "None";

    /// <summary>
    /// Hides the share-mode line exactly when ShareModeText is "None".
    /// </summary>
    public bool HasShareMode => ShareModeText != "None";
    public bool HasSelectedUpstream => Snapshot.SelectedUpstream is not null;
    public bool HasNoSelectedUpstream => Snapshot.SelectedUpstream is null;
    public string SelectedUpstreamName => Snapshot.SelectedUpstream?.DisplayName ?? "None";
    /// <summary>
    /// A null upstream counts as unhealthy.
    /// </summary>
    public bool SelectedUpstreamHealthy => Snapshot.SelectedUpstream?.IsHealthy == true;

    public string LastErrorText => Snapshot.LastErrorSummary ?? "No active errors";
    /// <summary>
    /// The error summary is shown only while the tone is Bad or Warn, so an error left on a Good or
    /// Idle state is hidden.
    /// </summary>
    public bool HasLastError => Snapshot.LastErrorSummary is not null
        && ProtectionTone is "Bad" or "Warn";

    public string WireGuardStateText => Snapshot.WireGuard.ConnectionState switch
    {
        TunnelConnectionState.Connected => "WireGuard connected",
        TunnelConnectionState.Connecting => "WireGuard connecting…",
        TunnelConnectionState.Unhealthy => "WireGuard unhealthy",
        _ => "Not connected"
    };

    /// <summary>
    /// Connecting counts as connected, so Disconnect is offered and the other VPN toggles are
    /// locked while an attempt is in progress.
    /// </summary>
    public bool IsWireGuardConnected =>
        Snapshot.WireGuard.ConnectionState is TunnelConnectionState.Connected or TunnelConnectionState.Connecting;

    public string WireGuardToggleText => IsWireGuardConnected ? "Disconnect WireGuard" : "Connect WireGuard";

    /// <summary>
    /// Set from the file picker. Changing it refreshes the setup guide, whose choice text shows the
    /// file name.
    /// </summary>
    public string WireGuardProfilePath
    {
        get => wireGuardProfilePath;
        set
        {
            wireGuardProfilePath = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasWireGuardProfile));
            NotifySetupGuide();
        }
    }

    /// <summary>
    /// Whitespace-only paths count as no profile, matching the guard in ToggleWireGuardAsync.
    /// </summary>
    public bool HasWireGuardProfile => !string.IsNullOrWhiteSpace(wireGuardProfilePath);

    public string OpenVpnStateText => Snapshot.OpenVpn.ConnectionState switch
    {
        TunnelConnectionState.Connected => "OpenVPN connected",
        TunnelConnectionState.Connecting => "OpenVPN connecting…",
        TunnelConnectionState.Unhealthy => "OpenVPN unhealthy",
        _ => "Not connected"
    };

    /// <summary>
    /// Empty until an adapter name is known; otherwise "Adapter: &lt;name&gt;  ·  &lt;address&gt;".
    /// </summary>
    public string OpenVpnAdapterText => Snapshot.OpenVpn.AdapterName is null ? string.Empty
        : $"Adapter: {Snapshot.OpenVpn.AdapterName}  ·  {Snapshot.OpenVpn.AssignedAddress}";

    public bool IsOpenVpnConnected =>
        Snapshot.OpenVpn.ConnectionState is TunnelConnectionState.Connected or TunnelConnectionState.Connecting;

    public string OpenVpnToggleText => IsOpenVpnConnected ? "Disconnect OpenVPN" : "Connect OpenVPN";
    public string OpenVpnErrorText => Snapshot.OpenVpn.LastError ?? string.Empty;
    public bool HasOpenVpnError => !string.IsNullOrWhiteSpace(Snapshot.OpenVpn.LastError);

    public string OpenVpnProfilePath
    {
        get => openVpnProfilePath;
        set
        {
            // Any assignment clears the imported id, even one that repeats the same path, so the
            // next connect reads and imports the file again.
            openVpnProfilePath = value;
            openVpnProfileId = null;   // force re-import if the path changes
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasOpenVpnProfile));
            NotifySetupGuide();
        }
    }

    /// <summary>
    /// Whitespace-only paths count as no profile, matching the guard in ToggleOpenVpnAsync.
    /// </summary>
    public bool HasOpenVpnProfile => !string.IsNullOrWhiteSpace(openVpnProfilePath);

    public string OpenVpnUsername
    {
        get => openVpnUsername;
        set { openVpnUsername = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Kept in memory as a plain string. It is sent to the coordinator only when OpenVpnUsername is
    /// non-blank.
    /// </summary>
    public string OpenVpnPassword
    {
        get => openVpnPassword;
        set { openVpnPassword = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// These are exact, case-sensitive comparisons against the picker values "WireGuard", "OpenVPN"
    /// and ExternalProtocol.
    /// </summary>
    public bool IsWireGuardProtocol => SelectedVpnProtocol == "WireGuard";
    public bool IsOpenVpnProtocol => SelectedVpnProtocol == "OpenVPN";
    public bool IsExternalProtocol => SelectedVpnProtocol == ExternalProtocol;

    // Any option counts: "any VPN connected" is what gates the plan and the sharing affordances.
    public bool IsAnyVpnConnected => IsWireGuardConnected || IsOpenVpnConnected || IsExternalVpnAttached;

    /// <summary>
    /// Any state other than Disconnected counts as attached, including a connection that has gone
    /// down.
    /// </summary>
    public bool IsExternalVpnAttached => Snapshot.External.ConnectionState != TunnelConnectionState.Disconnected;
    /// <summary>
    /// Attached but not sharable is the state that gives the WAITING badge.
    /// </summary>
    public bool IsExternalVpnDown => IsExternalVpnAttached && !Snapshot.External.IsSharable;

    public string ExternalVpnStateText => IsExternalVpnDown
        ? "Waiting for your VPN app"
        : "Shared from your VPN app";

    /// <summary>
    /// Uses the same precedence as ActiveTunnelProtocol: WireGuard, then OpenVPN, then the external
    /// VPN.
    /// </summary>
    public string VpnSummaryText => IsWireGuardConnected ? WireGuardStateText
        : IsOpenVpnConnected ? OpenVpnStateText
        : IsExternalVpnAttached ? ExternalVpnStateText
        : "No VPN connected";

    /// <summary>
    /// Only the External choice changes the subtitle; both profile-based protocols share the import
    /// text.
    /// </summary>
    public string VpnPageSubtitle => IsExternalProtocol
        ? "Share a VPN that's already connected on this PC."
        : "Import the configuration file from your VPN provider. Nothing leaves this machine.";
    public bool HasExternalVpns => ExternalVpns.Count > 0;
    public bool HasSelectedExternalVpn => selectedExternalVpn is not null;
    /// <summary>
    /// Needs an idle view model, no active tunnel, the entitlement, and a selected row whose
    /// CanShare is true.
    /// </summary>
    public bool CanShareSelectedExternalVpn => IsIdle && !IsTunnelActive && Snapshot.Entitlement.CanUseApp
        && selectedExternalVpn is { CanShare: true };

    public ExternalVpnItemViewModel SelectedExternalVpn
    {
        get => selectedExternalVpn;
        set
        {
            // The guard avoids raising notifications when a sync assigns the item that is already
            // selected.
            if (ReferenceEquals(selectedExternalVpn, value))
            {
                return;
            }
            selectedExternalVpn = value;
            OnPropertyChanged();
            RaiseSelectedExternalVpnChanged();
        }
    }

    /// <summary>
    /// A ready row reads "Ready · " followed by its address text; any other row shows its reason;
    /// no selection gives an empty string.
    /// </summary>
    public string SelectedExternalVpnStatus => selectedExternalVpn is { } selected
        ? selected.CanShare ? $"Ready · {selected.AddressText}" : selected.Reason
        : string.Empty;

    private void RaiseSelectedExternalVpnChanged()
    {
        OnPropertyChanged(nameof(HasSelectedExternalVpn));
        OnPropertyChanged(nameof(CanShareSelectedExternalVpn));
        OnPropertyChanged(nameof(SelectedExternalVpnStatus));
    }

    /// <summary>
    /// Count and title follow the collection; RaiseOtherExternalAdaptersChanged refreshes them
    /// after each sync.
    /// </summary>
    public bool HasOtherExternalAdapters => OtherExternalAdapters.Count > 0;
    public string OtherExternalAdaptersTitle => $"Other adapters ({OtherExternalAdapters.Count})";

    // Closed when there is a ready VPN to offer, so the page leads with it; shown open
    // otherwise, where the adapters below are the only thing available to share.
    public bool IsOtherExternalAdaptersOpen => otherExternalAdaptersOpen ?? !HasExternalVpns;
    /// <summary>
    /// Follows IsOtherExternalAdaptersOpen, so it flips when the user toggles and when the
    /// automatic default changes.
    /// </summary>
    public string OtherExternalAdaptersToggleText => IsOtherExternalAdaptersOpen ? "Hide" : "Show";

    /// <summary>
    /// The first click stores the inverse of the current computed value. From then on, changes to
    /// HasExternalVpns no longer move the section.
    /// </summary>
    public void ToggleOtherExternalAdapters()
    {
        otherExternalAdaptersOpen = !IsOtherExternalAdaptersOpen;
        RaiseOtherExternalAdaptersChanged();
    }

    private void RaiseOtherExternalAdaptersChanged()
    {
        OnPropertyChanged(nameof(HasOtherExternalAdapters));
        OnPropertyChanged(nameof(OtherExternalAdaptersTitle));
        OnPropertyChanged(nameof(IsOtherExternalAdaptersOpen));
        OnPropertyChanged(nameof(OtherExternalAdaptersToggleText));
    }

    // Shown on the VPN page's refresh button while a scan is running.
    public bool IsRefreshingExternalVpns
    {
        // The setter is private and raises its own notification; only RefreshExternalVpnsAsync
        // sets it.
        get => isRefreshingExternalVpns;
        private set { isRefreshingExternalVpns = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Stopping is always allowed when idle. Starting also needs the entitlement and IsVpnReady, so
    /// the hotspot cannot be started from here without a protected path.
    /// </summary>
    public bool CanToggleHotspot => IsIdle && (IsHotspotOn || (Snapshot.Entitlement.CanUseApp && IsVpnReady));
    // Ready = the share mode is a protected one and the selected upstream is healthy.
    public bool IsVpnReady => Snapshot.ShareMode is ShareMode.ProtectedWireGuard or ShareMode.ProtectedOpenVpn or ShareMode.ProtectedExternalVpn
                              && Snapshot.SelectedUpstream is { IsHealthy: true };

    // Only offered while the hotspot is off and something is wrong. Checked in
    // order, so a plan problem is never blamed on the VPN, nor vice versa.
    public string? HotspotDisabledHint
    {
        get
        {
            if (IsHotspotOn)
            {
                return null;
            }
            if (!Snapshot.Entitlement.CanUseApp)
            {
                return Snapshot.Entitlement.Reason;
            }
            // Null once the path is ready, so the hint disappears together with the disabled
            // state.
            return IsVpnReady ? null : "Connect your VPN first. TetherNode only shares a VPN connection, never your normal internet.";
        }
    }

    /// <summary>
    /// Disconnecting is allowed without the entitlement; connecting needs it.
    /// </summary>
    public bool CanToggleVpn => IsIdle && (IsAnyVpnConnected || Snapshot.Entitlement.CanUseApp);

    /// <summary>
    /// A VPN of one kind cannot be started while another kind is connected or attached. The
    /// connected one can always be turned off when idle.
    /// </summary>
    public bool CanToggleOpenVpn => IsIdle
        && (IsOpenVpnConnected || (Snapshot.Entitlement.CanUseApp && !IsWireGuardConnected && !IsExternalVpnAttached));
    public bool CanToggleWireGuard => IsIdle
        && (IsWireGuardConnected || (Snapshot.Entitlement.CanUseApp && !IsOpenVpnConnected && !IsExternalVpnAttached));
    /// <summary>
    /// The same expression as IsAnyVpnConnected. The configuration locks and setup checks read it
    /// by this name.
    /// </summary>
    public bool IsTunnelActive => IsWireGuardConnected || IsOpenVpnConnected || IsExternalVpnAttached;

    // Disabled while a tunnel is up: toggling a VPN must stop the others, so editing the profile
    // or picker mid-session would point the next Connect at the wrong tunnel.
    public bool CanConfigureTunnel => IsIdle && !IsTunnelActive && Snapshot.Entitlement.CanUseApp;

    /// <summary>
    /// The tunnel lock message outranks the plan reason. With no tunnel and the entitlement
    /// allowing use, no hint is shown.
    /// </summary>
    public string? TunnelLockedHint => IsTunnelActive
        ? "Your VPN is connected, so these settings are locked. Turn the VPN off (the switch on Home) to change them. Only one VPN runs at a time."
        : Snapshot.Entitlement.CanUseApp ? null : Snapshot.Entitlement.Reason;

    public string? PlanRequiredHint => Snapshot.Entitlement.CanUseApp ? null : Snapshot.Entitlement.Reason;

    /// <summary>
    /// The setter is private; Apply drives the value from each snapshot. It marks the matching row
    /// as selected, comparing case-insensitively, and null clears every row.
    /// </summary>
    public string SelectedUpstreamId
    {
        get => selectedUpstreamId;
        private set
        {
            selectedUpstreamId = value;
            OnPropertyChanged();
            foreach (UpstreamItemViewModel item in AvailableUpstreams)
            {
                item.IsSelected = string.Equals(item.AdapterId, value, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Needs both direct mode and a selected upstream; ShareModeText uses it only when no tunnel is
    /// live.
    /// </summary>
    public bool IsDirectShareActive => Snapshot.ShareMode == ShareMode.Direct && Snapshot.SelectedUpstream is not null;

    /// <summary>
    /// Each read iterates ConnectedClients, so these counts stay current without stored state.
    /// </summary>
    public int OnlineDeviceCount => ConnectedClients.Count(device => device.IsOnline);
    public int OfflineDeviceCount => ConnectedClients.Count(device => !device.IsOnline);
    public bool HasOfflineDevices => OfflineDeviceCount > 0;
    public string ConnectedClientCountText => OnlineDeviceCount == 1 ? "1 device" : $"{OnlineDeviceCount} devices";
    public string OfflineDeviceCountText => OfflineDeviceCount == 1 ? "1 recently disconnected" : $"{OfflineDeviceCount} recently disconnected";

    /// <summary>
    /// Sums every row, offline ones included.
    /// </summary>
    public string TotalDownText => TotalRate(ConnectedClients.Sum(d => d.Client.DownBitsPerSecond));
    public string TotalUpText => TotalRate(ConnectedClients.Sum(d => d.Client.UpBitsPerSecond));
    /// <summary>
    /// When any device is online, the device formatter is used; otherwise the local FormatRate
    /// below is used.
    /// </summary>
    private string TotalRate(double bitsPerSecond) => ConnectedClients.Any(d => d.IsOnline)
        ? DeviceItemViewModel.FormatRate(bitsPerSecond) : FormatRate(bitsPerSecond);

    /// <summary>
    /// Decimal units. Examples: 0.4 gives "0 kbps", 750 gives "750 bps", 12,500 gives "12.5 kbps"
    /// and 3,400,000 gives "3.4 Mbps".
    /// </summary>
    private static string FormatRate(double bitsPerSecond) => bitsPerSecond switch
    {
        < 1 => "0 kbps",
        < 1_000 => $"{bitsPerSecond:0} bps",
        < 1_000_000 => $"{bitsPerSecond / 1_000:0.0} kbps",
        _ => $"{bitsPerSecond / 1_000_000:0.0} Mbps"
    };

    public string? BusyMessage
    {
        get => busyMessage;
        // Every property that depends on IsIdle is raised here. A new idle-gated property must be
        // added to this list, or it will not disable while a command runs.
        private set { busyMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(CanEditHotspot)); OnPropertyChanged(nameof(CanToggleHotspot)); OnPropertyChanged(nameof(CanToggleVpn)); OnPropertyChanged(nameof(CanToggleOpenVpn)); OnPropertyChanged(nameof(CanToggleWireGuard)); OnPropertyChanged(nameof(CanConfigureTunnel)); OnPropertyChanged(nameof(CanShareSelectedExternalVpn)); OnPropertyChanged(nameof(CanChooseSetupVpn)); OnPropertyChanged(nameof(CanConnectFromSetup)); }
    }

    public bool IsBusy => busyMessage is not null;
    public bool IsIdle => busyMessage is null;

    public string ActivePage
    {
        get => activePage;
        // Raises only its own notification; the connect commands set it to leave the VPN page
        // after success.
        set { activePage = value; OnPropertyChanged(); }
    }

    // Built from round-trips already measured rather than probing now, so
    // opening this page costs nothing.
    public string LatencyBreakdownText
    {
        get
        {
            // Uses only devices with a measured round trip, and takes the worst value.
            int[] local = ConnectedClients
                .Where(device => device.Client.RoundTripMs is not null)
                .Select(device => device.Client.RoundTripMs!.Value)
                .ToArray();
            // Example: devices at 4, 12 and 7 ms with a 38 ms tunnel give "12 ms Wi-Fi · 38 ms
            // tunnel".
            string localText = local.Length > 0 ? $"{local.Max()} ms" : "no devices";

            string tunnelText = tunnelLatencyMs is not { } measured ? "not measured" : $"{measured} ms";
            return $"{localText} Wi-Fi · {tunnelText} tunnel";
        }
    }

    // Tunnel round-trip as last reported by the coordinator.
    private int? tunnelLatencyMs;

    // The state readout, rebuilt on every state refresh.
    public string RealTimeStateText
    {
        get
        {
            // The labels are padded to one column so the block lines up in a monospaced view.
            // Apply and SyncClients raise this after each change.
            return
                $"Hotspot      {HotspotStateText}\n" +
                $"Protection   {ProtectionStateText}\n" +
                $"Share mode   {ShareModeText}\n" +
                $"Path         {SelectedPathText}\n" +
                $"WireGuard    {WireGuardStateText}\n" +
                $"OpenVPN      {OpenVpnStateText}\n" +
                $"VPN app      {(IsExternalVpnAttached ? $"{Snapshot.External.AdapterName ?? "VPN app"} · {(IsExternalVpnDown ? "down" : "shared")}" : "Not shared")}\n" +
                $"Devices      {OnlineDeviceCount} connected" +
                (HasOfflineDevices ? $", {OfflineDeviceCount} recently left" : string.Empty) + "\n" +
                $"Throughput   {TotalDownText} down · {TotalUpText} up\n" +
                $"Latency      {LatencyBreakdownText}\n" +
                $"Error        {(HasLastError ? LastErrorText : "None")}";
        }
    }

    /// <summary>
    /// Chooses by IsHotspotOn, where Starting counts as on, so a second press during a start stops
    /// the hotspot. If RunAsync throws, no toast is shown and the exception propagates.
    /// </summary>
    public async Task ToggleHotspotAsync()
    {
        if (IsHotspotOn)
        {
            await RunAsync("Stopping hotspot…", () => coordinator.StopHotspot());
            Toasts.Info("Hotspot stopped", "Connected devices have been disconnected.");
            return;
        }

        // Captured before RunAsync, so edits made while the command is queued are not used.
        string ssid = HotspotSsid;
        string password = HotspotPassword;
        await RunAsync("Starting hotspot and attaching VPN sharing…", () => coordinator.StartHotspot(ssid, password));
        // Checked against the snapshot that Apply just committed. A start still in progress counts
        // as on and gets the success toast.
        if (IsHotspotOn)
        {
            Toasts.Success($"Hotspot “{ssid}” is on",
                IsAnyVpnConnected ? "Devices that join will share the VPN."
                                  : "No VPN is connected, so sharing stays blocked until one is.");
        }
        else
        {
            Toasts.Error("Hotspot did not start", Snapshot.LastErrorSummary ?? "Windows refused to start the hotspot.");
        }
    }

    public async Task ToggleWireGuardAsync()
    {
        if (IsWireGuardConnected)
        {
            await RunAsync("Disconnecting WireGuard…", () => coordinator.DisconnectWireGuard());
            Toasts.Info("WireGuard disconnected", "");
            return;
        }

        string path = WireGuardProfilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            // Thrown before the gate is taken, so nothing is marked busy, and the caller must
            // handle it.
            throw new InvalidOperationException("Select a WireGuard .conf file first using Browse.");
        }

        // Reads and imports the file on the worker thread on every connect; unlike OpenVPN, no
        // profile id is kept between connects.
        await RunAsync("Connecting WireGuard…", () =>
        {
            string raw = File.ReadAllText(path);
            string name = Path.GetFileNameWithoutExtension(path);
            // The profile is named after the file without its extension, e.g. "home.conf" gives
            // "home".
            var profile = coordinator.ImportProfile(name, raw);
            return coordinator.ConnectWireGuard(profile.Id);
        });

        if (IsWireGuardConnected)
        {
            // Leaves the VPN page only after a successful connect; the same pattern follows the
            // other connects.
            if (ActivePage == "VPN") { ActivePage = "Home"; }
            Toasts.Success("WireGuard connected",
                IsHotspotOn ? "The hotspot is now sharing this VPN."
                            : "You can turn the hotspot on now.");
        }
        else
        {
            Toasts.Error("WireGuard did not connect",
                Snapshot.LastErrorSummary ?? "The VPN did not connect. Check the profile, and that TetherNode is running as administrator.");
        }
    }

    // The setup button connects whichever option is selected.
    public Task ToggleActiveVpnAsync()
    {
        // Whatever is connected is stopped first: external, then WireGuard, then OpenVPN.
        // Otherwise the option the picker selects is connected, and any value other than External
        // or OpenVPN connects WireGuard.
        if (IsExternalVpnAttached) { return StopSharingExternalVpnAsync(); }
        if (IsWireGuardConnected) { return ToggleWireGuardAsync(); }
        if (IsOpenVpnConnected) { return ToggleOpenVpnAsync(); }
        if (IsExternalProtocol) { return ShareExternalVpnAsync(adapterId: null); }
        return IsOpenVpnProtocol ? ToggleOpenVpnAsync() : ToggleWireGuardAsync();
    }

    // Rescans for VPNs on this PC; the refresh button spins while it runs.
    public async Task RefreshExternalVpnsAsync()
    {
        // Set before RunAsync waits for the gate, so the spinner also shows while the refresh is
        // queued.
        IsRefreshingExternalVpns = true;
        try
        {
            // GetSnapshot serves only as a harmless call. RunAsync's Gather re-reads the candidate
            // lists, and it does so only while the External protocol is selected.
            await RunAsync("Looking for VPNs on this PC…", () => coordinator.GetSnapshot());
        }
        finally
        {
            IsRefreshingExternalVpns = false;
        }
    }

    // Null adapterId = no specific one picked; uses whatever another app currently has
    // connected, which is the common case ("there's already a VPN connection, share that").
    public async Task ShareExternalVpnAsync(string adapterId)
    {
        await RunAsync("Checking your VPN before sharing it…", () =>
        {
            // The lookup runs on the worker thread inside the gate. With no sharable candidate,
            // the exception leaves RunAsync after the busy state is cleared, and no toast is
            // shown.
            string target = adapterId ?? (coordinator.GetExternalVpnCandidates(false)
                                .FirstOrDefault(candidate => candidate.CanShare)
                ?? throw new InvalidOperationException("No VPN from another app is ready to share. Connect your VPN app first, or pick one on the VPN page.")).AdapterId;
            return coordinator.AttachExternalVpn(target);
        });
        // There is no failure toast; if the attach does not take, the method simply returns.
        if (IsExternalVpnAttached)
        {
            if (ActivePage == "VPN") { ActivePage = "Home"; }
            Toasts.Success("Sharing your VPN",
                IsHotspotOn ? "The hotspot is now sharing this VPN."
                            : "You can turn the hotspot on now. Your VPN app stays in charge of the connection.");
        }
    }

    /// <summary>
    /// Does nothing when no row is selected.
    /// </summary>
    public Task ShareSelectedExternalVpnAsync() =>
        selectedExternalVpn is null ? Task.CompletedTask : ShareExternalVpnAsync(selectedExternalVpn.AdapterId);

    public async Task StopSharingExternalVpnAsync()
    {
        // Shows the toast after RunAsync returns without checking the new snapshot.
        await RunAsync("Stopping sharing of your VPN…", () => coordinator.DetachExternalVpn());
        Toasts.Info("Stopped sharing your VPN", "Your VPN app is still connected; only the sharing stopped.");
    }

    public async Task ToggleOpenVpnAsync()
    {
        if (IsOpenVpnConnected)
        {
            await RunAsync("Disconnecting OpenVPN…", () => coordinator.DisconnectOpenVpn());
            Toasts.Info("OpenVPN disconnected", "");
            return;
        }

        string path = OpenVpnProfilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            // Thrown before the gate is taken, like the WireGuard guard, so the caller handles it.
            throw new InvalidOperationException("Select an OpenVPN .ovpn file first using Browse.");
        }

        // Captured on the calling thread before the worker runs.
        string username = OpenVpnUsername;
        string password = OpenVpnPassword;
        await RunAsync("Connecting OpenVPN. This can take up to a minute…", () =>
        {
            // Imports only after the path was set or changed. The profile's folder is passed along
            // with its text, and the id is kept for later connects.
            if (openVpnProfileId is null)
            {
                string raw = File.ReadAllText(path);
                string name = Path.GetFileNameWithoutExtension(path);
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                openVpnProfileId = coordinator.ImportOpenVpnProfile(name, raw, directory).Id;
            }

            // A blank username sends null credentials, and the password is then ignored.
            OpenVpnCredentials credentials = string.IsNullOrWhiteSpace(username) ? null
                : new OpenVpnCredentials(username, password);
            return coordinator.ConnectOpenVpn(openVpnProfileId, credentials);
        });

        if (IsOpenVpnConnected)
        {
            if (ActivePage == "VPN") { ActivePage = "Home"; }
            Toasts.Success("OpenVPN connected",
                IsHotspotOn ? "The hotspot is now sharing this VPN."
                            : "You can turn the hotspot on now.");
        }
        else
        {
            // Prefers the OpenVPN-specific error over the general summary.
            Toasts.Error("OpenVPN did not connect",
                Snapshot.OpenVpn.LastError ?? Snapshot.LastErrorSummary ?? "The VPN did not connect.");
        }
    }

    // The row's X — gone for good. A device that then comes back is simply new again.
    public async Task ForgetDeviceAsync(DeviceItemViewModel device)
    {
        // The key is captured before the worker runs, so the call does not read the row object
        // from another thread.
        string key = device.Key;
        await RunAsync($"Removing {device.DisplayName}…", () =>
        {
            // Forgets the client first, so the Gather that follows already sees the list without
            // the device.
            coordinator.ForgetClient(key);
            return coordinator.GetSnapshot();
        });
    }

    /// <summary>
    /// These device actions call the coordinator directly on the calling thread, outside the gate
    /// and without a busy message. Afterwards they refresh only the device lists, not the snapshot.
    /// </summary>
    public void DisconnectDevice(DeviceItemViewModel device)
    {
        coordinator.DisconnectClient(device.Client);
        RefreshDevices();
    }

    public void ReconnectDevice(DeviceItemViewModel device)
    {
        coordinator.ReconnectClient(device.Client);
        RefreshDevices();
    }

    public void BlockDevice(DeviceItemViewModel device)
    {
        // Blocking is keyed on the MAC address, so a device without one cannot be blocked and the
        // call does nothing.
        if (!device.HasMac)
        {
            return;
        }
        // The display name is passed only when it was resolved; otherwise null is passed.
        coordinator.BlockClient(device.Client.MacAddress!, device.HasResolvedName ? device.DisplayName : null);
        RefreshDevices();
    }

    public void UnblockDevice(string macAddress)
    {
        // A false result means the block could not be lifted here. The toast is shown, and the
        // list is refreshed either way.
        if (!coordinator.UnblockClient(macAddress))
        {
            Toasts.Info("Blocked by your team owner", "Only the team owner can unblock this device, in the TetherNode portal.");
        }
        RefreshDevices();
    }

    public bool HasBlockedAwayDevices => BlockedAwayDevices.Count > 0;

    private void SyncBlockedAway(IReadOnlyList<HotspotClient> latest)
    {
        // MAC addresses of clients still listed, compared case-insensitively; blank addresses are
        // skipped.
        var here = latest.Where(client => !string.IsNullOrWhiteSpace(client.MacAddress))
            .Select(client => client.MacAddress!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blocked devices whose MAC is not among the present clients. Example: blocked A and B
        // with only B present gives [A].
        BlockedDevice[] away = coordinator.GetBlockedDevices()
            .Where(device => !here.Contains(device.MacAddress)).ToArray();

        // Compared in order and case-insensitively. The list is rebuilt only on a change, so bound
        // rows are not reset on every refresh.
        if (away.Select(d => d.MacAddress).SequenceEqual(BlockedAwayDevices.Select(d => d.MacAddress),
                                                         StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        BlockedAwayDevices.Clear();
        foreach (BlockedDevice device in away)
        {
            BlockedAwayDevices.Add(device);
        }
        OnPropertyChanged(nameof(HasBlockedAwayDevices));
    }

    public async Task PollAsync()
    {
        // Diagnostics are best-effort background refreshes; never pile up behind an in-flight command.
        if (!gate.Wait(0))
        {
            // Returning here means this poll is dropped, not queued; the next poll tries again.
            return;
        }

        try
        {
            // Only On counts as sharing, so a poll that starts while the hotspot is Starting and
            // ends Off shows no toast.
            var wasSharing = Snapshot.HotspotState == HotspotOperationalState.On;
            Apply(await Task.Run(() =>
            {
                // The path is re-evaluated before Gather, so the gathered snapshot reflects the
                // re-evaluation.
                coordinator.ReEvaluatePath();
                return Gather();
            }));
            // Runs after Apply, so Snapshot here is the new state and the error summary is the
            // latest.
            if (wasSharing && Snapshot.HotspotState == HotspotOperationalState.Off)
            {
                Toasts.Error("Sharing stopped", Snapshot.LastErrorSummary ?? "The hotspot was switched off.");
            }
        }
        catch (Exception)
        {
            // Keep the window usable when the runtime is in a degraded state.
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Init-only and may be left null, which IsSignedOut treats as signed in.
    /// </summary>
    public OnboardingViewModel Onboarding { get; init; }
    public string EntitlementText => Snapshot.Entitlement.Reason;
    public bool IsEntitlementBlocked => !Snapshot.Entitlement.CanUseApp;

    // Trial time left, the paid plan, or locked.
    public string EntitlementChipText => Snapshot.Entitlement is { Status: EntitlementStatus.Paid, Plan: { } plan } ? plan.ToString()
        : Snapshot.Entitlement is { Status: EntitlementStatus.Trial, TrialRemaining: { } remaining } ? FormatTrial(remaining)
        : "Locked";

    /// <summary>
    /// Examples: 2 h 5 m gives "Trial · 2h 05m", 26 h 3 m gives "Trial · 26h 03m", 40 m gives
    /// "Trial · 40m", and under a minute gives "Trial · 0m".
    /// </summary>
    private static string FormatTrial(TimeSpan remaining) => remaining.TotalHours >= 1
        ? $"Trial · {(int)remaining.TotalHours}h {remaining.Minutes:00}m"
        : $"Trial · {remaining.Minutes}m";

    /// <summary>
    /// Any status other than Trial and Paid gives "Blocked".
    /// </summary>
    public string EntitlementTone => Snapshot.Entitlement.Status switch
    {
        EntitlementStatus.Trial => "Trial",
        EntitlementStatus.Paid => "Paid",
        _ => "Blocked"
    };

    private async Task RunAsync(string message, Func<RuntimeSnapshot> operation, Action onCompleted = null)
    {
        await gate.WaitAsync();
        // Set only after the gate is acquired, so a queued command does not overwrite the running
        // command's message.
        BusyMessage = message;
        try
        {
            // The snapshot the operation returns is not used; Gather reads a fresh one. If the
            // operation or Gather throws, Apply is skipped, the finally block clears the busy
            // state and releases the gate, and the exception reaches the caller.
            UiData data = await Task.Run(() =>
            {
                operation();
                return Gather();
            });
            // Runs before Apply, so it still sees the previous Snapshot.
            onCompleted?.Invoke();
            Apply(data);
        }
        finally
        {
            BusyMessage = null;
            gate.Release();
        }
    }

    /// <summary>
    /// Makes all coordinator reads in one worker pass. Event lines are formatted with local time as
    /// "HH:mm:ss [Category] message". External candidates are fetched only for the External
    /// protocol; otherwise the value is null and Apply leaves those lists unchanged.
    /// </summary>
    private UiData Gather()
    {
        return new UiData(
            coordinator.GetSnapshot(),
            coordinator.GetRecentEvents().Select(e => $"{e.Timestamp.ToLocalTime():HH:mm:ss} [{e.Category}] {e.Message}").ToArray(),
            coordinator.RefreshClients(),
            coordinator.RefreshAvailableUpstreams(),
            coordinator.GetStartupSummary(),
            coordinator.GetTunnelLatencyMs(),
            selectedVpnProtocol == ExternalProtocol ? coordinator.GetExternalVpnCandidates(true) : null);
    }

    /// <summary>
    /// Carries one Gather result from the worker thread to Apply.
    /// </summary>
    private sealed record UiData(RuntimeSnapshot Snapshot, string[] Events, IReadOnlyList<HotspotClient> Clients,
        IReadOnlyList<UpstreamSelection> Upstreams, StartupRestoreSummary Startup, int? TunnelLatencyMs,
        IReadOnlyList<ExternalVpnCandidate> ExternalVpns);

    private void Apply(UiData data)
    {
        RuntimeSnapshot latest = data.Snapshot;
        // The snapshot is committed first, so IsAnyVpnConnected below and every listener reading
        // Snapshot see the new state.
        Snapshot = latest;
        tunnelLatencyMs = data.TunnelLatencyMs;
        // The tunnel name is given only while a VPN is connected; null is passed otherwise.
        Speed.SetTunnel(IsAnyVpnConnected ? latest.SelectedUpstream?.DisplayName : null);
        Speed.SetLatency(tunnelLatencyMs);
        SyncEvents(data.Events);
        SyncClients(data.Clients);
        SyncUpstreams(data.Upstreams);
        if (data.ExternalVpns is not null)
        {
            SyncExternalVpns(data.ExternalVpns);
        }

        // The selection id is reassigned only when it differs, so rows are not re-marked on every
        // poll.
        if (latest.SelectedUpstream is not null
            && !string.Equals(selectedUpstreamId, latest.SelectedUpstream.AdapterId, StringComparison.OrdinalIgnoreCase))
        {
            SelectedUpstreamId = latest.SelectedUpstream.AdapterId;
        }
        else if (latest.SelectedUpstream is null && selectedUpstreamId is not null)
        {
            SelectedUpstreamId = null;
        }

        // Startup restore information goes to the settings view model on each commit.
        Settings.Apply(data.Startup);
        OnPropertyChanged(nameof(RealTimeStateText));
        OnPropertyChanged(nameof(ConnectedClientCountText));
    }

    /// <summary>
    /// Shares the poll's zero-wait gate. If a command is already running, the initial load is
    /// skipped and the next poll fills the window.
    /// </summary>
    public Task InitialiseAsync() => PollAsync();

    private void SyncEvents(IReadOnlyList<string> latest)
    {
        // Reversing, then taking 200, keeps the last 200 entries of the coordinator's list, with
        // the final entry first.
        string[] reversed = latest.Reverse().Take(200).ToArray();
        // Ordinal compare; the collection is rebuilt only when something changed.
        if (RecentEvents.SequenceEqual(reversed, StringComparer.Ordinal))
        {
            return;
        }

        RecentEvents.Clear();
        foreach (string line in reversed)
        {
            RecentEvents.Add(line);
        }
        OnPropertyChanged(nameof(HasRecentEvents));
    }

    /// <summary>
    /// Re-reads clients only, with no snapshot, events or upstreams, so the device actions refresh
    /// cheaply.
    /// </summary>
    public void RefreshDevices()
    {
        SyncClients(coordinator.GetClients());
    }

    private void SyncClients(IReadOnlyList<HotspotClient> latest)
    {
        // Byte totals across every client go to the speed view model before the rows are
        // reconciled.
        Speed.SetClientTotals(latest.Sum(client => client.BytesDown), latest.Sum(client => client.BytesUp));
        bool controlsAvailable = coordinator.CanControlDevices;
        // Keyed by Key, case-insensitively. Two clients whose keys differ only by case make
        // ToDictionary throw.
        Dictionary<string, DeviceItemViewModel> latestItems = latest
            .Select(client => new DeviceItemViewModel(client) { ControlsAvailable = controlsAvailable })
            .ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);

        // Removes rows backwards so RemoveAt does not shift indices that are still to be checked.
        for (int index = ConnectedClients.Count - 1; index >= 0; index--)
        {
            if (!latestItems.ContainsKey(ConnectedClients[index].Key))
            {
                ConnectedClients.RemoveAt(index);
            }
        }

        foreach (DeviceItemViewModel item in latestItems.Values)
        {
            // New rows are appended at the end and existing rows are updated in place, so bound
            // rows keep their identity. Row order follows first appearance, not the latest list
            // order.
            DeviceItemViewModel existing = ConnectedClients.FirstOrDefault(
                candidate => string.Equals(candidate.Key, item.Key, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                ConnectedClients.Add(item);
            }
            else
            {
                existing.Update(item.Client);
                existing.ControlsAvailable = controlsAvailable;
            }
        }

        // Blocked devices that have dropped out of the list above are kept in their own list.
        SyncBlockedAway(latest);
        // Every count, rate, preview and hero text that reads ConnectedClients is raised here,
        // because the snapshot notifications do not cover them.
        OnPropertyChanged(nameof(ConnectedClientCountText));
        OnPropertyChanged(nameof(OnlineDeviceCount));
        OnPropertyChanged(nameof(OfflineDeviceCount));
        OnPropertyChanged(nameof(HasOfflineDevices));
        OnPropertyChanged(nameof(TotalDownText));
        OnPropertyChanged(nameof(TotalUpText));
        OnPropertyChanged(nameof(HasClients));
        OnPropertyChanged(nameof(DevicesPreviewTitle));
        OnPropertyChanged(nameof(DevicesPreviewDetail));
        OnPropertyChanged(nameof(LatencyBreakdownText));
        OnPropertyChanged(nameof(RealTimeStateText));
        OnPropertyChanged(nameof(HeroDetail));
    }

    private void SyncUpstreams(IReadOnlyList<UpstreamSelection> latest)
    {
        // Removes backwards so indices still to be checked stay valid.
        for (int index = AvailableUpstreams.Count - 1; index >= 0; index--)
        {
            if (!latest.Any(candidate => string.Equals(candidate.AdapterId, AvailableUpstreams[index].AdapterId, StringComparison.OrdinalIgnoreCase)))
            {
                AvailableUpstreams.RemoveAt(index);
            }
        }

        for (int index = 0; index < latest.Count; index++)
        {
            UpstreamSelection upstream = latest[index];
            UpstreamItemViewModel existing = AvailableUpstreams.FirstOrDefault(
                candidate => string.Equals(candidate.AdapterId, upstream.AdapterId, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // The insert index is clamped to the count, e.g. a new item at position 3 in a
                // 2-row list goes last. Existing rows are updated but not moved, so the order can
                // drift from the coordinator's.
                AvailableUpstreams.Insert(Math.Min(index, AvailableUpstreams.Count),
                    new UpstreamItemViewModel(upstream)
                    {
                        IsSelected = string.Equals(upstream.AdapterId, selectedUpstreamId, StringComparison.OrdinalIgnoreCase)
                    });
            }
            else
            {
                existing.Update(upstream);
                existing.IsSelected = string.Equals(upstream.AdapterId, selectedUpstreamId, StringComparison.OrdinalIgnoreCase);
            }
        }

        OnPropertyChanged(nameof(HasUpstreams));
    }

    // Keeps the selection on something still offered (failing that, the first connected VPN).
    // Connected VPNs and other adapters arrive as separate collections.
    private void SyncExternalVpns(IReadOnlyList<ExternalVpnCandidate> latest)
    {
        // Splits by the item view model's test into ready VPNs and other adapters.
        ExternalVpnCandidate[] connected = latest.Where(ExternalVpnItemViewModel.IsConnectedVpnCandidate).ToArray();
        ExternalVpnCandidate[] other = latest.Where(candidate => !ExternalVpnItemViewModel.IsConnectedVpnCandidate(candidate)).ToArray();

        // Every item in either group, so a row that merely changed group is updated
        // in place instead of torn down and rebuilt.
        ExternalVpnItemViewModel[] known = ExternalVpns.Concat(OtherExternalAdapters).ToArray();

        // Connected VPNs are synced first. An item moving from Other to connected sits in both
        // lists between the two calls, and the second call removes it from Other.
        SyncExternalList(ExternalVpns, connected, known);
        SyncExternalList(OtherExternalAdapters, other, known);

        // If the selection is in neither list, the first ready VPN is picked, or null when there
        // is none.
        if (selectedExternalVpn is null || (!ExternalVpns.Contains(selectedExternalVpn) && !OtherExternalAdapters.Contains(selectedExternalVpn)))
        {
            SelectedExternalVpn = ExternalVpns.FirstOrDefault();
        }
        else
        {
            // Otherwise the same object stays selected, and its derived texts are raised because
            // Update may have changed them.
            RaiseSelectedExternalVpnChanged();
        }

        OnPropertyChanged(nameof(HasExternalVpns));
        RaiseOtherExternalAdaptersChanged();
    }

    /// <summary>
    /// Reconciles one list against its candidates: stale rows are removed, rows are reused by
    /// adapter id (first from the same list, then from either list), and order is matched by moving
    /// rows.
    /// </summary>
    private static void SyncExternalList(ObservableCollection<ExternalVpnItemViewModel> list,
                                         IReadOnlyList<ExternalVpnCandidate> latest,
                                         IReadOnlyList<ExternalVpnItemViewModel> known)
    {
        // Removes backwards so indices still to be checked stay valid.
        for (int index = list.Count - 1; index >= 0; index--)
        {
            if (!latest.Any(candidate => string.Equals(candidate.AdapterId, list[index].AdapterId, StringComparison.OrdinalIgnoreCase)))
            {
                list.RemoveAt(index);
            }
        }

        for (int index = 0; index < latest.Count; index++)
        {
            ExternalVpnCandidate candidate = latest[index];
            // Matching is by adapter id, case-insensitively.
            ExternalVpnItemViewModel existing = list.FirstOrDefault(
                item => string.Equals(item.AdapterId, candidate.AdapterId, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // Keep the same object for a candidate that merely changed group.
                existing = known.FirstOrDefault(
                    item => string.Equals(item.AdapterId, candidate.AdapterId, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    existing = new ExternalVpnItemViewModel(candidate);
                }
                else
                {
                    existing.Update(candidate);
                }
                // The insert index is clamped to the count, so a short list just appends.
                list.Insert(Math.Min(index, list.Count), existing);
            }
            else
            {
                existing.Update(candidate);
                // Example: list [A, B, C] with latest [B, A, C]. At index 0, B is found at 1 and
                // moved to 0, giving [B, A, C]; A is then already at 1.
                int current = list.IndexOf(existing);
                if (current != index && index < list.Count)
                {
                    list.Move(current, index);
                }
            }
        }
    }

    /// <summary>
    /// CallerMemberName supplies the property name when this is called from a setter with no
    /// argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Raised on the calling thread. Apply runs after an await, in the continuation, not inside the
    /// worker lambda.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
}
