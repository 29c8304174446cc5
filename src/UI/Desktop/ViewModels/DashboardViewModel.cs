using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Service.ClientTracking;
using Service.Host.Orchestration;
using Service.Host.Recovery;
using Service.Host.Startup;
using Shared.Contracts;
using Shared.Contracts.Billing;
using Shared.Contracts.Interop;
using Shared.Contracts.Runtime;

namespace UI.Desktop.ViewModels;

/// <summary>
/// Holds the dashboard's bound state. Its collections are bound to WPF, so it has to be used from
/// the UI thread. Coordinator calls move to pool threads only inside RunAsync, PollAsync and
/// SaveSetupHotspotAsync, each under the gate.
/// </summary>
public sealed class DashboardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The value of SelectedVpnProtocol that means a VPN app already connected on this PC. It is
    /// also a case label in SetupVpnChoiceText.
    /// </summary>
    public const string ExternalProtocol = "External";

    /// <summary>
    /// How long after the hotspot was last seen up a network-change pause still
    /// counts it as having been on.
    /// </summary>
    private const long HotspotRecentlyOnMs = 60_000;

    public ToastHost Toasts { get; } = new();
    public ObservableCollection<string> RecentEvents { get; } = [];
    public ObservableCollection<DeviceItemViewModel> ConnectedClients { get; } = [];
    public ObservableCollection<UpstreamItemViewModel> AvailableUpstreams { get; } = [];
    public ObservableCollection<ExternalVpnItemViewModel> ExternalVpns { get; } = [];
    public ObservableCollection<ExternalVpnItemViewModel> OtherExternalAdapters { get; } = [];

    private readonly RuntimeCoordinator coordinator;
    private RuntimeSnapshot snapshot;
    private string? openVpnProfileId;
    private string? busyMessage;
    private string activePage = "Home";
    private bool firstShareNoted;
    private PausedSession? pendingPause;
    private PauseCause pauseCause;
    private bool internetHeld;
    private long hotspotSeenOnAt;

    public DashboardViewModel(RuntimeCoordinator coordinator)
    {
        this.coordinator = coordinator;
        // Assigns the field, not the property. No notifications are raised, and neither
        // hotspotSeenOnAt nor the first-share marker is touched until the first Apply.
        snapshot = coordinator.GetSnapshot();
        Settings = new SettingsViewModel(coordinator);
        // CurrentDispatcher is the calling thread's dispatcher, so this view model has to be
        // constructed on the UI thread.
        Speed = new TunnelSpeedViewModel(Dispatcher.CurrentDispatcher);
        (string ssid, string password) = coordinator.GetHotspotConfiguration();
        hotspotSsid = ssid;
        hotspotPassword = password;
        hotspotBand = coordinator.GetHotspotBandChoice();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public SettingsViewModel Settings { get; }
    public TunnelSpeedViewModel Speed { get; }

    public RuntimeSnapshot Snapshot

    {
        get => snapshot;
        private set
        {
            // Set first, because every property raised below and NoteFirstShare read the new
            // value.
            snapshot = value;
            // Remember when the hotspot was last seen up, so a pause that arrives
            // just after it dropped still counts it as on.
            if (PausedSession.IsHotspotUp(value.HotspotState))
            {
                // TickCount64 is monotonic milliseconds, so a wall-clock change between here and a
                // pause cannot shift the sixty-second window.
                hotspotSeenOnAt = Environment.TickCount64;
            }
            foreach (string name in SnapshotDependentProperties)
            {
                OnPropertyChanged(name);
            }
            // Last, because it reads ProtectionBadgeText from the snapshot just stored.
            NoteFirstShare();
        }
    }

    // -- Setup guide ----------------------------------------------------------

    /// <summary>
    /// The steps of the setup guide, in the order it shows them.
    /// </summary>
    public static readonly string[] SetupGuideSteps = ["Welcome", "Vpn", "Hotspot", "Ready"];

    private static readonly string FirstShareMarker = AppPaths.File("first-share.done");
    private static readonly string SetupGuideMarker = AppPaths.File("setup-guide.done");

    /// <summary>
    /// Raised whenever an input the setup guide reads may have changed.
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

    /// <remarks>
    /// Writes the first-share marker the first time sharing is reached, so the
    /// setup guide is not offered again afterwards.
    /// </remarks>
    private void NoteFirstShare()
    {
        NotifySetupGuide();

        // The marker is written at most once per run, and never when it already existed at
        // start-up. "SHARING" has to match the word ProtectionBadgeText produces.
        if (sharedBeforeThisRun || firstShareNoted || ProtectionBadgeText != "SHARING")
        {
            return;
        }

        firstShareNoted = true;
        WriteMarker(FirstShareMarker);
    }

    private static void WriteMarker(string path)
    {
        try
        {
            // Only the file's existence is ever read; the timestamp in it is not. Only I/O and
            // access errors are swallowed; any other exception reaches the caller.
            File.WriteAllText(path, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (IOException)
        {
            // A marker is a nicety; it must never take the dashboard down.
        }
        catch (UnauthorizedAccessException)
        {
            // The data directory is under the user's own profile.
        }
    }

    /// <summary>
    /// The five words here are the keys that StatusWord, StatusPillTone, SpeedStatusTone,
    /// IsDiagnosticsAlert and NoteFirstShare match on, so renaming one means renaming it in all of
    /// them. Examples: VPN up, hotspot on and Ready gives SHARING. The same but not yet Ready gives
    /// PREPARING. Hotspot on without a VPN gives BLOCKED. An attached VPN app that is down, with
    /// the hotspot off, gives WAITING.
    /// </summary>
    public string ProtectionBadgeText => IsAnyVpnConnected
        ? IsHotspotOn
            ? Snapshot.ProtectionState == ProtectionState.Ready ? "SHARING" : "PREPARING"
            : IsExternalVpnDown ? "WAITING" : "PROTECTED"
        : IsHotspotOn ? "BLOCKED" : "IDLE";

    /// <summary>
    /// The one sentence a person should read before deciding anything else.
    /// Alongside <see cref="ProtectionBadgeText"/>, which is the machine's own
    /// vocabulary; this one is for people, and for the system-tray tooltip.
    /// </summary>
    public string HeroHeadline => IsAnyVpnConnected
        ? IsHotspotOn
            ? Snapshot.ProtectionState == ProtectionState.Ready
                ? "Everything is protected"
                : "Getting ready to share"
            : IsExternalVpnDown
                ? "Waiting for your VPN app"
                : "You're protected"
        : IsHotspotOn
            ? "Sharing is blocked"
            : "Nothing is running";

    /// <summary>
    /// The same idea as <see cref="HeroHeadline"/>, as one line of explanation,
    /// so the tray can carry the whole state in a single glance.
    /// </summary>
    public string HeroDetail
    {
        get
        {
            // A hotspot that failed to start must say so, whatever else is true.
            if (Snapshot.HotspotState is HotspotOperationalState.Failed or HotspotOperationalState.Unsupported)
            {
                return Snapshot.LastErrorSummary ?? "The hotspot could not be started.";
            }

            return IsAnyVpnConnected
                ? IsHotspotOn
                    ? Snapshot.ProtectionState == ProtectionState.Ready
                        ? $"{DeviceCountSentence} through {ShareModeText}. If the VPN drops, their traffic stops."
                        : Snapshot.LastErrorSummary ?? "Verifying the path before any device traffic is forwarded."
                    : IsExternalVpnDown
                        ? Snapshot.External.LastError ?? "Your VPN app's connection is down."
                        : $"Your own traffic is going through {ShareModeText}. Turn the hotspot on to share it with other devices."
                : IsHotspotOn
                    ? "The hotspot is on but no VPN is connected, so nothing is being forwarded. Connect a VPN to start sharing."
                    : "Connect a VPN, then turn on the hotspot to share it.";
        }
    }

    /// <summary>
    /// Whether a WireGuard or OpenVPN tunnel is up or coming up.
    /// </summary>
    public bool HasActiveTunnel => IsWireGuardConnected || IsOpenVpnConnected;

    /// <summary>
    /// Anything the device list can be reaching the internet through: a
    /// connected tunnel, a shared VPN app, or a healthy selected VPN upstream.
    /// </summary>
    public bool HasLiveTunnel => IsWireGuardConnected || IsOpenVpnConnected || IsExternalVpnAttached
        || Snapshot.SelectedUpstream is { IsHealthy: true, Kind: UpstreamKind.WireGuard or UpstreamKind.OpenVpn };

    /// <summary>
    /// The tunnel named for people rather than by its adapter where possible.
    /// </summary>
    public string ActiveTunnelName => IsOpenVpnConnected && Snapshot.OpenVpn.AdapterName is { } openVpnAdapter ? openVpnAdapter
        : IsWireGuardConnected ? Snapshot.SelectedUpstream?.DisplayName ?? "WireGuard tunnel"
        : IsExternalVpnAttached ? Snapshot.External.AdapterName ?? "Your VPN app"
        : HasLiveTunnel && Snapshot.SelectedUpstream is { } upstream ? upstream.DisplayName
        : "No tunnel connected";

    public string ActiveTunnelProtocol => IsWireGuardConnected ? "WIREGUARD"
        : IsOpenVpnConnected ? "OPENVPN"
        : IsExternalVpnAttached ? "VPN APP"
        : HasLiveTunnel
            ? Snapshot.SelectedUpstream?.Kind switch
            {
                UpstreamKind.WireGuard => "WIREGUARD",
                UpstreamKind.OpenVpn => "OPENVPN",
                _ => string.Empty,
            }
        : string.Empty;

    public bool HasTunnelProtocol => ActiveTunnelProtocol.Length > 0;

    public bool HasClients => ConnectedClients.Count > 0;

    public bool HasUpstreams => AvailableUpstreams.Count > 0;

    public bool HasRecentEvents => RecentEvents.Count > 0;

    private string DeviceCountSentence => OnlineDeviceCount switch
    {
        0 => "No devices are connected yet",
        1 => "1 device is sharing this connection",
        _ => $"{OnlineDeviceCount} devices are sharing this connection",
    };

    public string ActiveTunnelDetail
    {
        get
        {
            return IsOpenVpnConnected && Snapshot.OpenVpn.AssignedAddress is { } address
                ? address
                : IsExternalVpnAttached
                    ? Snapshot.External.LastError ?? $"{Snapshot.External.AssignedAddress} · connected by your VPN app"
                    : HasLiveTunnel
                        ? Snapshot.SelectedUpstream?.DiagnosticSummary ?? "Tunnel is up."
                        : "Import a profile and connect to bring a tunnel up.";
        }
    }

    /// <summary>
    /// How long ago the WireGuard peer last completed a handshake.
    /// This is the single best indicator of a live, working tunnel.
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
            // A handshake time ahead of this PC's clock gives a negative age, which is shown as
            // "just now".
            if (age < TimeSpan.Zero)
            {
                return "Handshake just now";
            }

            // Examples: 42 s gives "Handshake 42s ago", 100 s gives "Handshake 2m ago" (1.67
            // rounded), 3 h 20 m gives "Handshake 3h ago". An age from 59.5 s to just under 60 s
            // prints as "60s ago".
            if (age.TotalSeconds < 60)
            {
                return $"Handshake {age.TotalSeconds:0}s ago";
            }

            return age.TotalMinutes < 60
                ? $"Handshake {age.TotalMinutes:0}m ago"
                : $"Handshake {age.TotalHours:0}h ago";
        }
    }

    public bool HasHandshake => !string.IsNullOrEmpty(HandshakeText);

    public bool IsNotElevated => !RuntimeEnvironment.IsElevated;

    // The pieces of the worded status, shared by the hero and the status pill
    // so the two can never say different things about the same moment.

    public string StatusWord => ProtectionBadgeText switch
    {
        "SHARING"   => "Sharing",
        "PREPARING" => "Starting",
        "PROTECTED" => "VPN on",
        "WAITING"   => "Waiting",
        "BLOCKED"   => "Blocked",
        _ => IsEntitlementBlocked ? "Locked" : "Off",
    };

    public string ProtectionBadgeLabel => StatusWord.ToUpperInvariant();

    /// <remarks>
    /// True only when onboarding is present and the person has not signed in.
    /// </remarks>
    private bool IsSignedOut => Onboarding is { IsSignedIn: false };

    public string StatusPillText => IsNotElevated
        ? "Not admin"
        : StatusWord;

    public string StatusPillTone => IsNotElevated ? "Caution" : ProtectionBadgeText switch
    {
        "SHARING" or "PREPARING" or "PROTECTED" => "Secure",
        "WAITING" => "Caution",
        "BLOCKED" => "Breach",
        _ => "Neutral",
    };

    public string SpeedStatusText => SpeedStatusTone switch
    {
        "Admin" => "Restart TetherNode as administrator.",
        "Blocked" => "The VPN dropped. Devices are cut off, so nothing leaks.",
        "Preparing" => "Starting sharing (up to 30 s)",
        "Waiting" => Snapshot.External.LastError ?? "Your VPN app's connection is down.",
        "Live" => "Live · this PC only",
        _ => "VPN not connected",
    };

    public string SpeedStatusTone => IsNotElevated ? "Admin" : ProtectionBadgeText switch
    {
        "BLOCKED" => "Blocked",
        "PREPARING" => "Preparing",
        "WAITING" => "Waiting",
        "SHARING" or "PROTECTED" => "Live",
        _ => "Off",
    };

    public string HotspotCardCaption
    {
        get
        {
            // The first matching check wins: elevation, then sign-in, then starting, then failure,
            // and only then on or off.
            if (IsNotElevated)
            {
                return "Restart as administrator.";
            }

            if (IsSignedOut)
            {
                return "Locked";
            }

            if (Snapshot.HotspotState is HotspotOperationalState.Starting)
            {
                return "Starting…";
            }

            if (Snapshot.HotspotState is HotspotOperationalState.Failed or HotspotOperationalState.Unsupported)
            {
                return HotspotStateText;
            }

            return IsHotspotOn
                ? IsAnyVpnConnected ? "Broadcasting" : "Devices blocked"
                : IsEntitlementBlocked
                    ? "Locked"
                    : IsVpnReady ? "Ready to share" : "Turn on the VPN first";
        }
    }

    /// <summary>
    /// While OpenVPN is being set up and nothing is connected, the set-up text shows. Otherwise the
    /// switch caption shows, except that with no VPN and a plan reason it reads "Locked".
    /// </summary>
    public string VpnCardCaption => IsNotElevated
        ? "Restart as administrator."
        : !IsSettingUpOpenVpn || IsAnyVpnConnected
            ? IsAnyVpnConnected || PlanRequiredHint is null ? VpnSwitchCaption : "Locked"
            : OpenVpnSetupText;

    /// <summary>
    /// Why the two switches are greyed, when there is one to give.
    /// </summary>
    public string? SwitchesHint => IsNotElevated || IsEntitlementBlocked || IsHotspotOn || IsVpnReady
        ? null
        : "TetherNode only shares a VPN connection, never your normal internet.";

    /// <summary>The pill already says "Locked" in the blocked state; do not say it twice.</summary>
    public bool ShowEntitlementChip => !IsEntitlementBlocked || StatusWord != "Locked";

    private bool isSettingUpOpenVpn;

    /// <summary>
    /// Drives the visible state of the control while OpenVPN is being brought up,
    /// so a first connect that takes a while does not look like nothing happened.
    /// </summary>
    public bool IsSettingUpOpenVpn
    {
        get => isSettingUpOpenVpn;
        set
        {
            isSettingUpOpenVpn = value;
            OnPropertyChanged(nameof(IsSettingUpOpenVpn));
            OnPropertyChanged(nameof(VpnCardCaption));
        }
    }

    /// <summary>
    /// Shown while the first OpenVPN set-up is running.
    /// </summary>
    public string OpenVpnSetupText =>
        "Setting up OpenVPN… This happens once and takes about a minute.";

    public string HotspotRowDetail => IsHotspotOn
        ? "Locked while the hotspot is on"
        : $"Password {new string('•', Math.Clamp(HotspotPassword.Length, 8, 12))}";

    public string DevicesPreviewTitle => OnlineDeviceCount == 1 ? "1 device" : $"{OnlineDeviceCount} devices";

    public string DevicesPreviewDetail
    {
        get
        {
            if (OnlineDeviceCount == 0)
            {
                return NoDevicesHint;
            }

            // The first three online names in list order. Example: five online and two offline
            // give "A · B · C · 2 recently left"; the other two online devices are not counted in
            // the text.
            string names = string.Join(" · ", ConnectedClients
                .Where(d => d.IsOnline)
                .Take(3)
                .Select(d => d.DisplayName));

            return HasOfflineDevices ? $"{names} · {OfflineDeviceCount} recently left" : names;
        }
    }

    public string NoDevicesHint => IsAnyVpnConnected
                ? IsHotspotOn
                    ? Snapshot.ProtectionState == ProtectionState.Ready
                        ? $"Join “{HotspotSsid}” from your phone or laptop."
                        : "Devices can join in a moment."
                    : "Turn the hotspot on to share this VPN."
                : IsHotspotOn
                    ? "Blocked at once. Hotspot turns off in about 45 s if the VPN doesn't return."
                    : "Start the hotspot, then join it from your phone or laptop.";

    public string DiagnosticsSummaryText => IsDiagnosticsAlert
        ? StatusWord
        : HasLastError ? "Problem found" : "No problems";

    public bool IsDiagnosticsAlert => ProtectionBadgeText == "BLOCKED";

    /// <summary>
    /// Tone and action are chosen by words in the entitlement reason, so rewording a reason changes
    /// the banner.
    /// </summary>
    public string EntitlementBannerTone => IsSignedOut
        ? "Signal"
        : EntitlementText.Contains("clock", StringComparison.OrdinalIgnoreCase)
            ? "Breach" : "Caution";

    public string EntitlementBannerAction => EntitlementText.Contains("Sign out and back in",
        StringComparison.OrdinalIgnoreCase) ? "SignOut"
        : EntitlementText.Contains("clock", StringComparison.OrdinalIgnoreCase) ? "None"
        : "Plans";

    public string HotspotSwitchCaption => IsHotspotOn ? "Broadcasting" : "Off";
    public string VpnSwitchCaption => !IsAnyVpnConnected
        ? "Not connected"
        : IsWireGuardConnected ? "WireGuard connected"
            : IsOpenVpnConnected ? "OpenVPN connected" : ExternalVpnStateText;
    public string VpnSwitchProtocol => IsWireGuardConnected
        ? "WireGuard"
        : IsOpenVpnConnected
            ? "OpenVPN"
            : IsExternalVpnAttached || IsExternalProtocol ? "VPN app" : SelectedVpnProtocol;
    public string SharingHeadline => (IsHotspotOn, IsAnyVpnConnected) switch
    {
        (true, true) => "Sharing through the VPN",
        (true, false) => "Sharing without a VPN",
        (false, true) => "Tunnel up, not sharing",
        _ => "Nothing is being shared",
    };
    public string HotspotStateText => Snapshot.HotspotState switch
    {
        HotspotOperationalState.On => "Hotspot on",
        HotspotOperationalState.Starting => "Hotspot starting…",
        HotspotOperationalState.Stopping => "Hotspot stopping…",
        HotspotOperationalState.Unsupported => "Hotspot unsupported",
        HotspotOperationalState.Failed => "Hotspot failed",
        _ => "Hotspot off",
    };

    /// <remarks>
    /// One property for the on-or-starting state, so <see cref="CanEditHotspot"/>
    /// and <see cref="CanToggleHotspot"/> always agree about it.
    /// </remarks>
    public bool IsHotspotOn =>
        Snapshot.HotspotState is HotspotOperationalState.Starting or HotspotOperationalState.On;

    public string HotspotToggleText => !IsHotspotOn ? "Start hotspot" : "Stop hotspot";

    private string hotspotSsid;
    public string HotspotSsid
    {
        get => hotspotSsid;
        set
        {
            hotspotSsid = value;
            OnPropertyChanged(nameof(HotspotSsid));
            OnPropertyChanged(nameof(IsSetupHotspotValid));
            OnPropertyChanged(nameof(SetupJoinText));
            OnPropertyChanged(nameof(NoDevicesHint));
        }
    }

    private string hotspotPassword;
    public string HotspotPassword
    {
        get => hotspotPassword;
        set
        {
            hotspotPassword = value;
            OnPropertyChanged(nameof(HotspotPassword));
            OnPropertyChanged(nameof(HotspotRowDetail));
            OnPropertyChanged(nameof(IsSetupHotspotValid));
        }
    }

    private HotspotBand hotspotBand;

    public HotspotBand HotspotBand
    {
        get => hotspotBand;
        set
        {
            hotspotBand = value;
            OnPropertyChanged(nameof(HotspotBand));
            OnPropertyChanged(nameof(IsHotspotBandFive));
            OnPropertyChanged(nameof(IsHotspotBandTwoPointFour));
        }
    }

    public bool IsHotspotBandFive => hotspotBand == HotspotBand.PreferFiveGigahertz;
    public bool IsHotspotBandTwoPointFour => hotspotBand == HotspotBand.TwoPointFourGigahertz;

    /// <remarks>
    /// Frozen while the hotspot is on or starting.
    /// </remarks>
    public bool CanEditHotspot => IsIdle && !IsHotspotOn;

    public string HotspotLockedNote => IsHotspotOn
        ? "Stop the hotspot to change its name or password."
        : string.Empty;

    public bool IsHotspotLocked => IsHotspotOn;

    private bool isHotspotPasswordVisible;
    public bool IsHotspotPasswordVisible
    {
        get => isHotspotPasswordVisible;
        set
        {
            isHotspotPasswordVisible = value;
            OnPropertyChanged(nameof(IsHotspotPasswordVisible));
            OnPropertyChanged(nameof(IsHotspotPasswordMasked));
        }
    }

    public bool IsHotspotPasswordMasked => !isHotspotPasswordVisible;

    public string ProtectionStateText => Snapshot.ProtectionState switch
    {
        ProtectionState.Ready => "Protected and sharing",
        ProtectionState.WaitingForUpstream => "Waiting for internet",
        ProtectionState.WaitingForVpn => "VPN connecting",
        _ => "Blocked for safety",
    };

    public string ProtectionDetailText => Snapshot.ProtectionState switch
    {
        ProtectionState.Ready => "Connected devices are reaching the internet through the VPN.",
        ProtectionState.WaitingForUpstream => "No healthy internet source is selected yet.",
        ProtectionState.WaitingForVpn => "Waiting for the VPN to connect and pass its checks.",
        _ => Snapshot.LastErrorSummary ?? "Forwarding is blocked so nothing can leak outside the VPN.",
    };

    /// <summary>
    /// Top-down on purpose: hotspot failure beats everything, then the VPN and
    /// hotspot combinations.
    /// </summary>
    public string ProtectionTone
    {
        get
        {
            HotspotOperationalState hotspot = Snapshot.HotspotState;
            if (hotspot is HotspotOperationalState.Failed or HotspotOperationalState.Unsupported)
            {
                return "Bad";
            }

            if (IsAnyVpnConnected)
            {
                if (IsHotspotOn)
                {
                    return Snapshot.ProtectionState == ProtectionState.Ready ? "Good" : "Warn";
                }

                // External VPN dropped: no share possible.
                return IsExternalVpnDown ? "Warn" : "Good";
            }

            return IsHotspotOn ? "Bad" : "Idle";
        }
    }

    public string SelectedPathText
    {
        get
        {
            UpstreamSelection? selected = Snapshot.SelectedUpstream;
            if (selected is null)
            {
                return "No source selected";
            }

            return selected.IsHealthy
                ? $"{selected.DisplayName} via {ShareModeText}"
                : $"{selected.DisplayName} (unavailable)";
        }
    }

    public string ShareModeText => HasLiveTunnel
        ? IsWireGuardConnected ? "WireGuard" : IsOpenVpnConnected ? "OpenVPN" : IsExternalVpnAttached ? "VPN app"
            : Snapshot.SelectedUpstream?.Kind switch
            {
                UpstreamKind.WireGuard => "WireGuard",
                UpstreamKind.OpenVpn => "OpenVPN",
                _ => "VPN",
            }
        : IsDirectShareActive ? "Direct" : "None";

    public bool HasShareMode => ShareModeText != "None";
    public bool HasSelectedUpstream => Snapshot.SelectedUpstream is not null;
    public bool HasNoSelectedUpstream => Snapshot.SelectedUpstream is null;
    public string SelectedUpstreamName => Snapshot.SelectedUpstream?.DisplayName ?? "None";
    public bool SelectedUpstreamHealthy => Snapshot.SelectedUpstream?.IsHealthy ?? false;
    public string LastErrorText => Snapshot.LastErrorSummary ?? "No active errors";
    /// <summary>
    /// The "or" belongs to the pattern, so this reads "an error exists and the tone is Bad or
    /// Warn". An error while the tone is Good or Idle is not reported as a problem.
    /// </summary>
    public bool HasLastError => Snapshot.LastErrorSummary is not null
        && ProtectionTone is "Bad" or "Warn";

    public string WireGuardStateText => Snapshot.WireGuard.ConnectionState switch
    {
        TunnelConnectionState.Connected => "WireGuard connected",
        TunnelConnectionState.Connecting => "WireGuard connecting…",
        TunnelConnectionState.Unhealthy => "WireGuard unhealthy",
        _ => "Not connected",
    };

    public bool IsWireGuardConnected => Snapshot.WireGuard.ConnectionState
        is TunnelConnectionState.Connecting or TunnelConnectionState.Connected;

    public string WireGuardToggleText => !IsWireGuardConnected ? "Connect WireGuard" : "Disconnect WireGuard";

    private string wireGuardProfilePath = string.Empty;
    public string WireGuardProfilePath
    {
        get => wireGuardProfilePath;
        set
        {
            wireGuardProfilePath = value;
            // A new file clears the previous attempt's error text.
            WireGuardErrorText = string.Empty;
            OnPropertyChanged(nameof(WireGuardProfilePath));
            OnPropertyChanged(nameof(HasWireGuardProfile));
            OnPropertyChanged(nameof(CanToggleWireGuard));
            OnPropertyChanged(nameof(WireGuardConnectHint));
            NotifySetupGuide();
        }
    }

    public bool HasWireGuardProfile => !string.IsNullOrWhiteSpace(wireGuardProfilePath);

    private string wireGuardErrorText = string.Empty;

    /// <summary>
    /// The failure text of the last WireGuard connect attempt, kept here so it
    /// stays visible after later polls rebuild the snapshot.
    /// </summary>
    public string WireGuardErrorText
    {
        get => wireGuardErrorText;
        private set
        {
            if (wireGuardErrorText == value)
            {
                return;
            }

            wireGuardErrorText = value;
            OnPropertyChanged(nameof(WireGuardErrorText));
            OnPropertyChanged(nameof(HasWireGuardError));
        }
    }

    public bool HasWireGuardError => wireGuardErrorText.Length > 0;

    public string OpenVpnStateText => Snapshot.OpenVpn.ConnectionState switch
    {
        TunnelConnectionState.Connected => "OpenVPN connected",
        TunnelConnectionState.Connecting => "OpenVPN connecting…",
        TunnelConnectionState.Unhealthy => "OpenVPN unhealthy",
        _ => "Not connected",
    };

    public string OpenVpnAdapterText => Snapshot.OpenVpn.AdapterName is { } name
        ? $"Adapter: {name}  ·  {Snapshot.OpenVpn.AssignedAddress}"
        : string.Empty;

    public bool IsOpenVpnConnected => Snapshot.OpenVpn.ConnectionState
        is TunnelConnectionState.Connecting or TunnelConnectionState.Connected;

    public string OpenVpnToggleText => !IsOpenVpnConnected ? "Connect OpenVPN" : "Disconnect OpenVPN";

    public string OpenVpnErrorText => Snapshot.OpenVpn.LastError ?? string.Empty;

    /// <summary>
    /// Set while a connect is being set up from this control, and when the
    /// profile changes: the previous result's error must not colour a fresh
    /// attempt. The poller never writes it.
    /// </summary>
    private bool openVpnErrorStale;

    public bool HasOpenVpnError => !openVpnErrorStale
        && !string.IsNullOrWhiteSpace(Snapshot.OpenVpn.LastError);

    private void SetOpenVpnErrorStale(bool stale)
    {
        if (openVpnErrorStale == stale)
        {
            return;
        }

        openVpnErrorStale = stale;
        OnPropertyChanged(nameof(HasOpenVpnError));
    }

    private string openVpnProfilePath = string.Empty;
    public string OpenVpnProfilePath
    {
        get => openVpnProfilePath;
        set
        {
            openVpnProfilePath = value;
            // A different file means a different profile, so the imported id of
            // the previous one must not be reused.
            openVpnProfileId = null;
            // Hides the previous error from the moment the file changes until the next connect
            // attempt finishes.
            SetOpenVpnErrorStale(true);
            OnPropertyChanged(nameof(OpenVpnProfilePath));
            OnPropertyChanged(nameof(HasOpenVpnProfile));
            OnPropertyChanged(nameof(CanToggleOpenVpn));
            OnPropertyChanged(nameof(OpenVpnConnectHint));
            NotifySetupGuide();
        }
    }

    public bool HasOpenVpnProfile => !string.IsNullOrWhiteSpace(openVpnProfilePath);

    private string openVpnUsername = string.Empty;
    public string OpenVpnUsername
    {
        get => openVpnUsername;
        set
        {
            openVpnUsername = value;
            OnPropertyChanged(nameof(OpenVpnUsername));
        }
    }

    private string openVpnPassword = string.Empty;
    public string OpenVpnPassword
    {
        get => openVpnPassword;
        set
        {
            openVpnPassword = value;
            OnPropertyChanged(nameof(OpenVpnPassword));
        }
    }

    private string selectedVpnProtocol = "WireGuard";
    public string SelectedVpnProtocol
    {
        get => selectedVpnProtocol;
        set
        {
            selectedVpnProtocol = value;
            OnPropertyChanged(nameof(SelectedVpnProtocol));
            OnPropertyChanged(nameof(IsWireGuardProtocol));
            OnPropertyChanged(nameof(IsOpenVpnProtocol));
            OnPropertyChanged(nameof(IsExternalProtocol));
            OnPropertyChanged(nameof(VpnSwitchProtocol));
            OnPropertyChanged(nameof(VpnPageSubtitle));
            NotifySetupGuide();
        }
    }

    public bool IsWireGuardProtocol => SelectedVpnProtocol == "WireGuard";
    public bool IsOpenVpnProtocol => SelectedVpnProtocol == "OpenVPN";
    public bool IsExternalProtocol => SelectedVpnProtocol == ExternalProtocol;

    public bool IsAnyVpnConnected => IsWireGuardConnected || IsOpenVpnConnected || IsExternalVpnAttached;

    /// <summary>
    /// Every state other than Disconnected counts, so a VPN app that is connecting or unhealthy
    /// still locks the tunnel settings.
    /// </summary>
    public bool IsExternalVpnAttached => Snapshot.External.ConnectionState
        != TunnelConnectionState.Disconnected;

    /// <summary>
    /// Attached, but the adapter can no longer be shared. The hotspot stays on
    /// and sharing resumes when the adapter comes back.
    /// </summary>
    public bool IsExternalVpnDown => IsExternalVpnAttached && !Snapshot.External.IsSharable;

    public string ExternalVpnStateText => IsExternalVpnDown
        ? "Waiting for your VPN app"
        : "Shared from your VPN app";

    public bool HasExternalVpns => ExternalVpns.Count > 0;

    public string VpnPageSubtitle => IsExternalProtocol
        ? "Share a VPN that's already connected on this PC."
        : "Import the configuration file from your VPN provider. Nothing leaves this machine.";

    /// <summary>
    /// Bound both ways to the list of VPN apps on this PC.
    /// </summary>
    private ExternalVpnItemViewModel? selectedExternalVpn;
    public ExternalVpnItemViewModel? SelectedExternalVpn
    {
        get => selectedExternalVpn;
        set
        {
            if (ReferenceEquals(selectedExternalVpn, value))
            {
                return;
            }

            selectedExternalVpn = value;
            OnPropertyChanged(nameof(SelectedExternalVpn));
            RaiseSelectedExternalVpnChanged();
        }
    }

    public bool HasSelectedExternalVpn => selectedExternalVpn is not null;

    /// <summary>
    /// Switching to a VPN app is allowed only while idle, with no tunnel up and
    /// with a usable entitlement.
    /// </summary>
    public bool CanShareSelectedExternalVpn => IsIdle && !IsTunnelActive
        && Snapshot.Entitlement.CanUseApp && selectedExternalVpn?.CanShare == true;

    /// <summary>Why the selected adapter is, or is not, a usable share source.</summary>
    public string SelectedExternalVpnStatus => selectedExternalVpn switch
    {
        null => string.Empty,
        { CanShare: true } candidate => $"Ready · {candidate.AddressText}",
        var candidate => candidate.Reason,
    };

    private void RaiseSelectedExternalVpnChanged()
    {
        OnPropertyChanged(nameof(HasSelectedExternalVpn));
        OnPropertyChanged(nameof(CanShareSelectedExternalVpn));
        OnPropertyChanged(nameof(SelectedExternalVpnStatus));
    }

    public bool HasOtherExternalAdapters => OtherExternalAdapters.Count > 0;

    public string OtherExternalAdaptersTitle
        => $"Other adapters ({OtherExternalAdapters.Count})";

    private bool? otherExternalAdaptersOpen;

    /// <summary>
    /// Until toggled, open only while no connected VPN is listed above it.
    /// </summary>
    public bool IsOtherExternalAdaptersOpen
        => otherExternalAdaptersOpen ?? !HasExternalVpns;

    public string OtherExternalAdaptersToggleText => IsOtherExternalAdaptersOpen ? "Hide" : "Show";

    public void ToggleOtherExternalAdapters()
    {
        // The first toggle turns the default into an explicit choice. From then on HasExternalVpns
        // no longer affects it.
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

    private bool isRefreshingExternalVpns;

    /// <summary>
    /// Drives a visible "Looking…" state on the refresh control while a
    /// refresh is running.
    /// </summary>
    public bool IsRefreshingExternalVpns
    {
        get => isRefreshingExternalVpns;
        private set
        {
            isRefreshingExternalVpns = value;
            OnPropertyChanged(nameof(IsRefreshingExternalVpns));
        }
    }

    /// <summary>Turning the hotspot off is always allowed; turning it on needs a healthy VPN.</summary>
    public bool CanToggleHotspot => IsIdle && (IsHotspotOn
        || (Snapshot.Entitlement.CanUseApp && IsVpnReady));

    /// <summary>
    /// True only when a VPN share mode is active and the coordinator holds a
    /// healthy, selected upstream. The hotspot is never started without it.
    /// </summary>
    public bool IsVpnReady =>
        Snapshot.ShareMode is ShareMode.WireGuard or ShareMode.OpenVpn or ShareMode.External
        && Snapshot.SelectedUpstream is { IsHealthy: true };

    public string? HotspotDisabledHint => IsHotspotOn
        ? null
        : !Snapshot.Entitlement.CanUseApp
            ? Snapshot.Entitlement.Reason
            : IsVpnReady
                ? null
                : "Connect your VPN first. TetherNode only shares a VPN connection, never your normal internet.";

    /// <summary>
    /// Turning a tunnel off is always allowed; turning one on is not while the
    /// entitlement is blocked.
    /// </summary>
    public bool CanToggleVpn => IsIdle && (IsAnyVpnConnected || Snapshot.Entitlement.CanUseApp);

    /// <summary>
    /// Disconnecting needs only an idle view. Connecting also needs the entitlement, a profile and
    /// no other VPN, so only one VPN runs at a time.
    /// </summary>
    public bool CanToggleOpenVpn => IsIdle
        && (IsOpenVpnConnected
            || (Snapshot.Entitlement.CanUseApp && HasOpenVpnProfile
                && !IsWireGuardConnected && !IsExternalVpnAttached));

    public bool CanToggleWireGuard => IsIdle
        && (IsWireGuardConnected
            || (Snapshot.Entitlement.CanUseApp && HasWireGuardProfile
                && !IsOpenVpnConnected && !IsExternalVpnAttached));

    /// <summary>
    /// Why the connect button is disabled, when the lock or a missing profile is
    /// the reason. Bound next to the button on the VPN page.
    /// </summary>
    public string? WireGuardConnectHint => TunnelLockedHint
        ?? (HasWireGuardProfile ? null : "Attach a .conf file first, with Browse your computer.");

    public string? OpenVpnConnectHint => TunnelLockedHint
        ?? (HasOpenVpnProfile ? null : "Attach an .ovpn file first, with Browse your computer.");

    /// <summary>
    /// Whether any tunnel is up. The tunnel settings lock while this is true:
    /// nothing may change which VPN is carrying traffic under an established
    /// tunnel. <see cref="IsIdle"/> alone does not say this.
    /// </summary>
    public bool IsTunnelActive => IsWireGuardConnected || IsOpenVpnConnected || IsExternalVpnAttached;

    public bool CanConfigureTunnel => IsIdle && !IsTunnelActive && Snapshot.Entitlement.CanUseApp;

    /// <summary>
    /// Why the protocol and profile controls are disabled, or <c>null</c> while
    /// they are editable. A control that greys out without saying why reads as
    /// broken rather than as a rule.
    /// </summary>
    public string? TunnelLockedHint => IsTunnelActive
        ? "Your VPN is connected, so these settings are locked. Turn the VPN off (the switch on Home) to change them. Only one VPN runs at a time."
        : Snapshot.Entitlement.CanUseApp ? null : Snapshot.Entitlement.Reason;

    /// <summary>
    /// Why the VPN will not connect, when the entitlement is what stops it.
    /// Null while nothing is blocking it.
    /// </summary>
    public string? PlanRequiredHint => !Snapshot.Entitlement.CanUseApp
        ? Snapshot.Entitlement.Reason
        : null;

    public string VpnSummaryText => IsWireGuardConnected ? WireGuardStateText
        : IsOpenVpnConnected ? OpenVpnStateText
        : IsExternalVpnAttached ? ExternalVpnStateText
        : "No VPN connected";

    private string? selectedUpstreamId;

    public string? SelectedUpstreamId
    {
        get => selectedUpstreamId;
        private set
        {
            selectedUpstreamId = value;
            OnPropertyChanged(nameof(SelectedUpstreamId));

            foreach (UpstreamItemViewModel upstream in AvailableUpstreams)
            {
                upstream.IsSelected = string.Equals(
                    upstream.AdapterId,
                    value,
                    StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public bool IsDirectShareActive =>
        Snapshot.ShareMode == ShareMode.Direct && Snapshot.SelectedUpstream is not null;

    /// <summary>
    /// Counted over the whole list on each read; the sync methods raise the counts after every
    /// change.
    /// </summary>
    public int OnlineDeviceCount => ConnectedClients.Count(device => device.IsOnline);
    public int OfflineDeviceCount => ConnectedClients.Count(device => !device.IsOnline);
    public bool HasOfflineDevices => OfflineDeviceCount > 0;

    public string ConnectedClientCountText => OnlineDeviceCount == 1
        ? "1 device"
        : $"{OnlineDeviceCount} devices";

    public string OfflineDeviceCountText => OfflineDeviceCount == 1
        ? "1 recently disconnected"
        : $"{OfflineDeviceCount} recently disconnected";

    public string TotalDownText => TotalRate(
        ConnectedClients.Sum(d => d.Client.DownBitsPerSecond));

    public string TotalUpText => TotalRate(
        ConnectedClients.Sum(d => d.Client.UpBitsPerSecond));

    /// <summary>
    /// Once any device is online, formatting is left to the device rows' formatter, so totals and
    /// rows read alike.
    /// </summary>
    private string TotalRate(double bitsPerSecond) => ConnectedClients.Any(d => d.IsOnline)
        ? DeviceItemViewModel.FormatRate(bitsPerSecond)
        : FormatRate(bitsPerSecond);

    /// <summary>
    /// Examples: 0.4 gives "0 kbps", 850 gives "850 bps", 12,345 gives "12.3 kbps", 2,500,000 gives
    /// "2.5 Mbps".
    /// </summary>
    private static string FormatRate(double bitsPerSecond) => bitsPerSecond switch
    {
        < 1d => "0 kbps",
        < 1_000d => $"{bitsPerSecond:0} bps",
        < 1_000_000d => $"{bitsPerSecond / 1_000d:0.0} kbps",
        _ => $"{bitsPerSecond / 1_000_000d:0.0} Mbps",
    };

    public string? BusyMessage
    {
        get => busyMessage;
        private set
        {
            busyMessage = value;
            OnPropertyChanged(nameof(BusyMessage));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsIdle));
            OnPropertyChanged(nameof(CanEditHotspot));
            OnPropertyChanged(nameof(CanToggleHotspot));
            OnPropertyChanged(nameof(CanToggleVpn));
            OnPropertyChanged(nameof(CanToggleOpenVpn));
            OnPropertyChanged(nameof(CanToggleWireGuard));
            OnPropertyChanged(nameof(CanConfigureTunnel));
            OnPropertyChanged(nameof(CanShareSelectedExternalVpn));
            OnPropertyChanged(nameof(CanChooseSetupVpn));
            OnPropertyChanged(nameof(CanConnectFromSetup));
        }
    }

    public bool IsBusy => busyMessage is not null;
    public bool IsIdle => busyMessage is null;

    /// <summary>
    /// Which section is on screen, by the tab name the buttons already use.
    /// Single-page navigation rather than a Frame, so a section never loses
    /// what was typed into another one and nothing flickers on switch.
    /// </summary>
    public string ActivePage
    {
        get => activePage;
        set
        {
            activePage = value;
            OnPropertyChanged(nameof(ActivePage));
        }
    }

    /// <summary>
    /// The most recent tunnel round trip, in milliseconds. Null until the
    /// coordinator has measured one.
    /// </summary>
    private int? tunnelLatencyMs;

    public string LatencyBreakdownText
    {
        get
        {
            // The slowest device is shown: round trips of 12, 40 and 7 ms give "40 ms Wi-Fi".
            int[] deviceLatencies = ConnectedClients
                .Where(device => device.Client.RoundTripMs is not null)
                .Select(device => device.Client.RoundTripMs!.Value)
                .ToArray();

            string deviceLink = deviceLatencies.Length == 0
                ? "no devices"
                : $"{deviceLatencies.Max()} ms";

            string tunnelLink = tunnelLatencyMs is { } ms ? $"{ms} ms" : "not measured";

            return $"{deviceLink} Wi-Fi · {tunnelLink} tunnel";
        }
    }

    /// <summary>
    /// A plain-text summary of the whole state, one reading per line.
    /// </summary>
    public string RealTimeStateText =>
        $"Hotspot      {HotspotStateText}\n" +
        $"Protection   {ProtectionStateText}\n" +
        $"Share mode   {ShareModeText}\n" +
        $"Path         {SelectedPathText}\n" +
        $"WireGuard    {WireGuardStateText}\n" +
        $"OpenVPN      {OpenVpnStateText}\n" +
        $"VPN app      {(IsExternalVpnAttached
            ? $"{Snapshot.External.AdapterName ?? "VPN app"} · {(IsExternalVpnDown ? "down" : "shared")}"
            : "Not shared")}\n" +
        $"Devices      {OnlineDeviceCount} connected" +
        (HasOfflineDevices ? $", {OfflineDeviceCount} recently left" : string.Empty) +
        "\n" +
        $"Throughput   {TotalDownText} down · {TotalUpText} up\n" +
        $"Latency      {LatencyBreakdownText}\n" +
        $"Error        {(HasLastError ? LastErrorText : "None")}";

    public async Task ToggleHotspotAsync()
    {
        if (IsHotspotOn)
        {
            // An explicit stop must not later be remembered as a hotspot that
            // was on when a pause happens.
            hotspotSeenOnAt = 0;
            await RunAsync("Stopping hotspot…", coordinator.StopHotspot);
            Toasts.Info("Hotspot stopped", "Connected devices have been disconnected.");
            return;
        }

        // Copied on the UI thread, so the start uses exactly the values shown when it was pressed.
        string ssid = HotspotSsid;
        string password = HotspotPassword;
        HotspotBand band = HotspotBand;
        await RunAsync(
            "Starting hotspot and attaching VPN sharing…",
            () =>
            {
                // The band setter only updates the view; the choice is handed to the coordinator
                // here, before the start, inside the same gated work.
                coordinator.SetHotspotBandChoice(band);
                return coordinator.StartHotspot(ssid, password);
            });

        // Reads the snapshot applied by RunAsync. When RunAsync throws, neither toast is shown and
        // the exception reaches the caller.
        if (IsHotspotOn)
        {
            Toasts.Success(
                $"Hotspot “{ssid}” is on",
                IsAnyVpnConnected
                    ? "Devices that join will share the VPN."
                    : "No VPN is connected, so sharing stays blocked until one is.");
        }
        else
        {
            Toasts.Error(
                "Hotspot did not start",
                Snapshot.LastErrorSummary ?? "Windows refused to start the hotspot.");
        }
    }

    public async Task ToggleWireGuardAsync()
    {
        if (IsWireGuardConnected)
        {
            await RunAsync("Disconnecting WireGuard…", coordinator.DisconnectWireGuard);
            Toasts.Info("WireGuard disconnected", string.Empty);
            return;
        }

        string? profilePath = WireGuardProfilePath;
        if (string.IsNullOrWhiteSpace(profilePath))
        {
            throw new InvalidOperationException("Select a WireGuard .conf file first using Browse.");
        }

        // A previous attempt's failure must not linger while the next one is in
        // flight, or the user reads the old message as this attempt's verdict.
        WireGuardErrorText = string.Empty;

        // The profile file is read and imported on every connect. Unlike OpenVPN, no id is kept
        // between attempts.
        await RunAsync("Connecting WireGuard and waiting for the VPN server…", () =>
        {
            string profileText = File.ReadAllText(profilePath);
            string profileName = Path.GetFileNameWithoutExtension(profilePath);
            WireGuardProfile profile = coordinator.ImportProfile(profileName, profileText);
            return coordinator.ConnectWireGuard(profile.Id);
        });

        if (IsWireGuardConnected)
        {
            ClearPause("WireGuard connected");
            if (ActivePage == "VPN")
            {
                ActivePage = "Home";
            }
            Toasts.Success(
                "WireGuard connected",
                IsHotspotOn ? "The hotspot is now sharing this VPN." : "You can turn the hotspot on now.");
        }
        else
        {
            // Kept in a field, so later polls that rebuild the snapshot do not wipe the message.
            // The fallback order is the tunnel's own error, then the general summary, then a fixed
            // text.
            WireGuardErrorText = Snapshot.WireGuard.LastError
                ?? Snapshot.LastErrorSummary
                ?? "The VPN did not connect. Check the profile, and that TetherNode is running as administrator.";
            Toasts.Error("WireGuard did not connect", WireGuardErrorText);
        }
    }

    /// <summary>The one on/off switch for whichever VPN is chosen or connected.</summary>
    public Task ToggleActiveVpnAsync()
    {
        // Whatever is up is turned off first, with an attached VPN app checked before the tunnels.
        // Only when nothing is up does the chosen protocol decide what to connect.
        if (IsExternalVpnAttached)
        {
            return StopSharingExternalVpnAsync();
        }

        if (IsWireGuardConnected)
        {
            return ToggleWireGuardAsync();
        }

        if (IsOpenVpnConnected)
        {
            return ToggleOpenVpnAsync();
        }

        if (IsExternalProtocol)
        {
            return ShareExternalVpnAsync(null);
        }

        return IsOpenVpnProtocol ? ToggleOpenVpnAsync() : ToggleWireGuardAsync();
    }

    public async Task RefreshExternalVpnsAsync()
    {
        IsRefreshingExternalVpns = true;
        try
        {
            await RunAsync("Looking for VPNs on this PC…", coordinator.GetSnapshot);
        }
        finally
        {
            IsRefreshingExternalVpns = false;
        }
    }

    /// <summary>
    /// Attaches the chosen adapter, or the first one that can be shared when
    /// none is given.
    /// </summary>
    public async Task ShareExternalVpnAsync(string? adapterId)
    {
        await RunAsync("Checking your VPN before sharing it…", () =>
        {
            // With no id given, the first candidate reporting CanShare, in the coordinator's
            // order, is used. Throwing here ends RunAsync with that exception and no toast.
            string? chosen = adapterId ?? coordinator.GetExternalVpnCandidates(false)
                .FirstOrDefault(candidate => candidate.CanShare)?.AdapterId;
            if (chosen is null)
            {
                throw new InvalidOperationException(
                    "No VPN from another app is ready to share. Connect your VPN app first, or pick one on the VPN page.");
            }

            return coordinator.AttachExternalVpn(chosen);
        });

        // When the attach did not take, the method ends with no toast.
        if (IsExternalVpnAttached)
        {
            ClearPause("sharing a VPN app's connection");
            if (ActivePage == "VPN")
            {
                ActivePage = "Home";
            }
            Toasts.Success(
                "Sharing your VPN",
                IsHotspotOn
                    ? "The hotspot is now sharing this VPN."
                    : "You can turn the hotspot on now. Your VPN app stays in charge of the connection.");
        }
    }

    /// <summary>Shares whichever candidate the list has selected.</summary>
    public Task ShareSelectedExternalVpnAsync()
        => selectedExternalVpn is { } candidate ? ShareExternalVpnAsync(candidate.AdapterId) : Task.CompletedTask;

    public async Task StopSharingExternalVpnAsync()
    {
        await RunAsync("Stopping sharing of your VPN…", coordinator.DetachExternalVpn);
        Toasts.Info("Stopped sharing your VPN", "Your VPN app is still connected; only the sharing stopped.");
    }

    public async Task ToggleOpenVpnAsync()
    {
        if (IsOpenVpnConnected)
        {
            await RunAsync("Disconnecting OpenVPN…", coordinator.DisconnectOpenVpn);
            Toasts.Info("OpenVPN disconnected", string.Empty);
            return;
        }

        // Path, username and password are copied on the UI thread before the work moves to a pool
        // thread.
        string? profilePath = OpenVpnProfilePath;
        if (string.IsNullOrWhiteSpace(profilePath))
        {
            throw new InvalidOperationException("Select an OpenVPN .ovpn file first using Browse.");
        }

        string username = OpenVpnUsername;
        string password = OpenVpnPassword;

        // An error left over from the last attempt must not be what this one
        // reports while it is still in flight.
        SetOpenVpnErrorStale(true);

        try
        {
            await RunAsync("Connecting OpenVPN…", () =>
            {
                // The import happens once per profile file. The id is kept across connects and
                // cleared only when OpenVpnProfilePath is set. It is written here on a pool
                // thread.
                if (openVpnProfileId is null)
                {
                    string profileText = File.ReadAllText(profilePath);
                    string profileName = Path.GetFileNameWithoutExtension(profilePath);

                    // The profile's directory is passed along with its text.
                    string? profileDirectory = Path.GetDirectoryName(Path.GetFullPath(profilePath));
                    OpenVpnProfile imported = coordinator.ImportOpenVpnProfile(profileName, profileText, profileDirectory);
                    openVpnProfileId = imported.Id;
                }

                // A blank username sends no credentials at all, so a password on its own is never
                // passed.
                OpenVpnCredentials? credentials = string.IsNullOrWhiteSpace(username)
                    ? null
                    : new OpenVpnCredentials(username, password);

                return coordinator.ConnectOpenVpn(openVpnProfileId, credentials);
            });
        }
        finally
        {
            // In the finally, so the error shows again even when the connect throws.
            SetOpenVpnErrorStale(false);
        }

        // Reads the snapshot that RunAsync has just applied. Nothing here runs when RunAsync
        // throws.
        if (IsOpenVpnConnected)
        {
            ClearPause("OpenVPN connected");
            if (ActivePage == "VPN")
            {
                ActivePage = "Home";
            }
            Toasts.Success(
                "OpenVPN connected",
                IsHotspotOn ? "The hotspot is now sharing this VPN." : "You can turn the hotspot on now.");
        }
        else
        {
            Toasts.Error(
                "OpenVPN did not connect",
                Snapshot.OpenVpn.LastError ?? Snapshot.LastErrorSummary ?? "The VPN did not connect.");
        }
    }

    private bool isResumeOffered;

    /// <summary>
    /// Whether the reconnect prompt for a paused session is showing.
    /// </summary>
    public bool IsResumeOffered
    {
        get => isResumeOffered;
        private set
        {
            if (isResumeOffered == value)
            {
                return;
            }

            isResumeOffered = value;
            OnPropertyChanged(nameof(IsResumeOffered));
            NotifyResumePrompt();
        }
    }

    /// <remarks>
    /// Raised on its own rather than through <see cref="SnapshotDependentProperties"/>:
    /// these ride on <see cref="pendingPause"/>, not on the snapshot.
    /// </remarks>
    private void NotifyResumePrompt()
    {
        OnPropertyChanged(nameof(ResumePromptTitle));
        OnPropertyChanged(nameof(ResumePromptText));
        OnPropertyChanged(nameof(ResumeButtonText));
        OnPropertyChanged(nameof(ResumeSecondaryText));
    }

    /// <summary>
    /// The session recorded by the last pause, if it has not been cleared.
    /// </summary>
    public PausedSession? PendingPause => pendingPause;

    /// <summary>
    /// Whether this PC's internet is currently held closed until a VPN is
    /// connected.
    /// </summary>
    public bool IsInternetHeld => internetHeld;

    private void SetInternetHeld(bool held)
    {
        if (internetHeld == held)
        {
            return;
        }

        internetHeld = held;
        OnPropertyChanged(nameof(IsInternetHeld));
        OnPropertyChanged(nameof(InternetHeldNote));
        NotifyResumePrompt();
    }

    /// <summary>Whether the pause took down a WireGuard or OpenVPN tunnel of this app's own.</summary>
    private bool PausedOwnVpn => pendingPause is { Vpn: PausedVpn.WireGuard or PausedVpn.OpenVpn };

    public string ResumePromptTitle => PausedOwnVpn
        ? "Couldn't reconnect your VPN"
        : "Sharing is paused";

    public string ResumePromptText
    {
        get
        {
            string after = pauseCause == PauseCause.NetworkChanged
                ? "this PC moved to a different network"
                : "this PC woke from sleep";

            return pendingPause switch
            {
                { Vpn: PausedVpn.WireGuard or PausedVpn.OpenVpn } pause =>
                    $"TetherNode tried to reconnect {(pause.Vpn == PausedVpn.WireGuard ? "WireGuard" : "OpenVPN")} after {after}, but it didn't connect."
                    + (internetHeld ? " This PC's internet stays blocked until a VPN is connected, so nothing goes out on your normal connection." : string.Empty)
                    + " Check this PC is online and try again, or choose another VPN."
                    + (internetHeld ? " To go online without a VPN, quit TetherNode." : string.Empty),
                { Vpn: PausedVpn.External } pause =>
                    $"TetherNode stopped sharing your VPN app's connection after {after}. Check your VPN app is connected again, then resume to share it"
                    + (pause.HotspotWasOn ? " and turn the hotspot back on." : " again."),
                { HotspotWasOn: true } => $"TetherNode stopped your hotspot after {after}. Resume turns it back on.",
                _ => string.Empty,
            };
        }
    }

    /// <summary>Resume button label: says which protection comes back.</summary>
    public string ResumeButtonText
    {
        get
        {
            // With nothing recorded, the label falls back to "Reconnect VPN".
            if (pendingPause is null)
            {
                return "Reconnect VPN";
            }

            return pendingPause.Vpn switch
            {
                PausedVpn.External => "Resume sharing",
                PausedVpn.None => "Resume hotspot",
                _ => pendingPause.HotspotWasOn ? "Reconnect VPN and hotspot" : "Reconnect VPN",
            };
        }
    }

    /// <summary>
    /// Left-hand button of the prompt. While the internet is held, the second
    /// thing to offer is choosing a different VPN.
    /// </summary>
    public string ResumeSecondaryText => internetHeld ? "Choose another VPN" : "Not now";

    /// <summary>
    /// Explains the held state and the way out of it, or null when nothing is held.
    /// </summary>
    public string? InternetHeldNote => internetHeld
        ? "This PC's internet is blocked until a VPN is connected. Connect one here. To go online without a VPN, quit TetherNode."
        : null;

    /// <summary>
    /// Records what was running, then takes the hotspot and every VPN down for sleep.
    /// </summary>
    public Task PauseForSleepAsync(bool waking)
        => PauseAsync(PauseCause.Sleep, waking
            ? "Pausing your VPN and hotspot after sleep…"
            : "Pausing your VPN and hotspot for sleep…");

    /// <summary>
    /// Records what was running, then takes the hotspot and every VPN down after
    /// the network changed.
    /// </summary>
    public Task PauseForNetworkChangeAsync()
        => PauseAsync(PauseCause.NetworkChanged, "Your network changed. Pausing your VPN and hotspot…");

    /// <summary>
    /// Sleep and network changes take the same route: record what was running,
    /// hold the internet when this app's own VPN was up, then stop the hotspot
    /// and every VPN, each step on its own.
    /// </summary>
    private async Task PauseAsync(PauseCause cause, string busyMessage)
    {
        // A pause is recorded only once. A second pause that arrives before the first is cleared,
        // such as a network change right after waking, keeps the first record. It does not capture
        // a state that the first pause has already taken down. The stopping below still runs each
        // time.
        if (pendingPause is null)
        {
            PausedSession? capture = PausedSession.Capture(Snapshot);
            if (capture is null)
            {
                // When Capture gives null, nothing is recorded and nothing is stopped. The method
                // returns before the hold and before every disconnect below.
                return;
            }

            // After a network change the hotspot may already have gone down with
            // the old network; one seen up shortly before still counts as on.
            if (cause == PauseCause.NetworkChanged
                && hotspotSeenOnAt != 0
                && Environment.TickCount64 - hotspotSeenOnAt < HotspotRecentlyOnMs)
            {
                capture = capture with { HotspotWasOn = true };
            }

            pendingPause = capture;
            pauseCause = cause;
            RecordPause($"paused ({cause}): VPN={capture.Vpn}, hotspot was {(capture.HotspotWasOn ? "on" : "off")}");
        }

        // Read after the record above, so on a repeated pause it follows the first recorded
        // session, not the state left by that pause.
        bool hold = PausedOwnVpn;
        // Written inside the operation on a pool thread and read only after RunAsync has awaited
        // it. It stays false when no hold is asked for, so SetInternetHeld below then clears any
        // held state.
        bool held = false;

        await RunAsync(busyMessage, () =>
        {
            if (hold)
            {
                // Requested before any of the stops below, so the hold is in place by the time a
                // tunnel is disconnected.
                held = coordinator.HoldInternet($"VPN paused ({cause})");
            }

            // A fresh snapshot from the coordinator rather than Snapshot. This runs on a pool
            // thread, and the bound snapshot can be a poll behind.
            RuntimeSnapshot current = coordinator.GetSnapshot();
            if (PausedSession.IsHotspotUp(current.HotspotState))
            {
                // The hotspot goes first, so joined devices lose the hotspot before the tunnel
                // they were using is taken down.
                TryStep(() => coordinator.StopHotspot());
            }

            if (PausedSession.IsUp(current.WireGuard.ConnectionState))
            {
                TryStep(() => coordinator.DisconnectWireGuard());
            }

            if (PausedSession.IsUp(current.OpenVpn.ConnectionState))
            {
                TryStep(() => coordinator.DisconnectOpenVpn());
            }

            if (PausedSession.IsUp(current.External.ConnectionState))
            {
                TryStep(() => coordinator.DetachExternalVpn());
            }

            return coordinator.GetSnapshot();
        });

        // Not reached when RunAsync throws, so the held flag then keeps its previous value.
        SetInternetHeld(held);
    }

    /// <summary>
    /// Waits up to 30 seconds for the network to come back, with a visible busy state.
    /// </summary>
    public Task WaitForNetworkAsync(Func<bool> hasNetwork) => RunAsync("Waiting for the network…", () =>
    {
        // Runs under the gate on a pool thread, so Thread.Sleep blocks neither the UI nor polls,
        // which are skipped meanwhile. hasNetwork is called on that pool thread. Checked about
        // once a second, so a network back after 4.5 s is seen on the check at about 5 s. The loop
        // can overrun the deadline by up to a second.
        long deadline = Environment.TickCount64 + 30_000;
        while (Environment.TickCount64 < deadline && !hasNetwork())
        {
            Thread.Sleep(1_000);
        }

        return coordinator.GetSnapshot();
    });

    /// <summary>
    /// Shows the reconnect prompt for the recorded pause. Does nothing while no
    /// pause is recorded.
    /// </summary>
    public void ShowReconnectPrompt()
    {
        if (pendingPause is null)
        {
            return;
        }

        // Taken from the coordinator at the moment the prompt opens, not from the pause, so the
        // prompt shows the current held state.
        SetInternetHeld(coordinator.IsInternetHeld);
        RecordPause("the VPN did not reconnect; asking the person");
        IsResumeOffered = true;
    }

    /// <summary>
    /// Hides the reconnect prompt without clearing the recorded pause.
    /// </summary>
    public void HideReconnectPrompt() => IsResumeOffered = false;

    /// <summary>
    /// Forgets a recorded pause and the held state, noting why.
    /// </summary>
    public void ClearPause(string why)
    {
        // Nothing recorded and nothing held means nothing to forget.
        if (pendingPause is null && !internetHeld)
        {
            // Returns without a log line.
            return;
        }

        RecordPause(why);

        // Cleared before IsResumeOffered is set, because that setter raises the prompt texts,
        // which read the pause.
        pendingPause = null;
        IsResumeOffered = false;
        SetInternetHeld(false);
    }

    /// <summary>
    /// Appends a line to vpn-nat.log in the data directory.
    /// </summary>
    private static void RecordPause(string message)
    {
        try
        {
            // Uses local time with its offset. Every exception is swallowed, not only I/O ones.
            File.AppendAllText(
                Path.Combine(AppPaths.DataDirectory, "vpn-nat.log"),
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Losing a log line is not allowed to lose anything else.
        }
    }

    /// <summary>
    /// One shutdown step, in its own <c>try</c>, so a refusal from one subsystem
    /// can never stop the next one from being taken down.
    /// </summary>
    private static void TryStep(Action step)
    {
        try
        {
            step();
        }
        catch (Exception)
        {
            // Deliberately nothing here: the snapshot that follows is what the
            // person sees, and it says what actually stopped.
        }
    }


    public async Task ForgetDeviceAsync(DeviceItemViewModel device)
    {
        string key = device.Key;
        await RunAsync($"Removing {device.DisplayName}…", () =>
        {
            // The key is copied before the work moves to a pool thread.
            coordinator.ForgetClient(key);
            return coordinator.GetSnapshot();
        });
    }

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

    /// <summary>
    /// Blocked devices that are not currently in the device list.
    /// </summary>
    public ObservableCollection<BlockedDevice> BlockedAwayDevices { get; } = [];

    public bool HasBlockedAwayDevices => BlockedAwayDevices.Count > 0;

    /// <remarks>
    /// Passes a name along only when it was resolved rather than guessed.
    /// </remarks>
    public void BlockDevice(DeviceItemViewModel device)
    {
        // Blocking is by MAC, so a device without one is silently left unblocked.
        if (!device.HasMac)
        {
            return;
        }

        coordinator.BlockClient(
            device.Client.MacAddress!,
            device.HasResolvedName ? device.DisplayName : null);

        RefreshDevices();
    }

    /// <remarks>
    /// A refusal means the block belongs to the team owner and can only be lifted there.
    /// </remarks>
    public void UnblockDevice(string macAddress)
    {
        if (!coordinator.UnblockClient(macAddress))
        {
            Toasts.Info(
                "Blocked by your team owner",
                "Only the team owner can unblock this device, in the TetherNode portal.");
        }

        // Refreshed on both outcomes, so the list always shows what the coordinator now holds.
        RefreshDevices();
    }

    private void SyncBlockedAway(IReadOnlyList<HotspotClient> latest)
    {
        // Clients without a MAC are left out, so a block can never match them as present.
        HashSet<string> here = latest
            .Where(client => !string.IsNullOrWhiteSpace(client.MacAddress))
            .Select(client => client.MacAddress!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        BlockedDevice[] away = coordinator.GetBlockedDevices()
            .Where(device => !here.Contains(device.MacAddress))
            .ToArray();

        // The same devices restated tick after tick must not change the collection.
        if (away.Select(d => d.MacAddress).SequenceEqual(
                BlockedAwayDevices.Select(d => d.MacAddress),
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

    /// <summary>
    /// Field initialisers run before the constructor body, so the marker is checked once per run. A
    /// first share reached during this run is tracked through firstShareNoted instead.
    /// </summary>
    private readonly bool sharedBeforeThisRun = File.Exists(FirstShareMarker);
    /// <summary>
    /// -1 means the guide is hidden. Otherwise it is an index into SetupGuideSteps.
    /// </summary>
    private int setupGuideIndex = -1;
    private string setupHotspotError = string.Empty;

    public bool ShouldOfferSetupGuide => !sharedBeforeThisRun && !firstShareNoted && !File.Exists(SetupGuideMarker);

    public bool IsSetupGuideVisible => setupGuideIndex >= 0;

    public string SetupGuideStep => IsSetupGuideVisible ? SetupGuideSteps[setupGuideIndex] : string.Empty;

    public int SetupGuideStepNumber => setupGuideIndex + 1;

    /// <summary>
    /// Welcome is step 0 and is not counted. Vpn reads "Step 1 of 3", Ready "Step 3 of 3", and
    /// Welcome would read "Step 0 of 3". SetupGuideStepNumber is one-based over all four steps.
    /// </summary>
    public string SetupGuideProgressText => $"Step {setupGuideIndex} of {SetupGuideSteps.Length - 1}";

    public bool SetupChoseOpenVpn => IsOpenVpnProtocol && HasOpenVpnProfile;

    public bool SetupChoseWireGuard => IsWireGuardProtocol && HasWireGuardProfile;

    public string SetupJoinText => $"Join “{HotspotSsid}”";

    public string SetupVpnChoiceText => SelectedVpnProtocol switch
    {
        "OpenVPN" when HasOpenVpnProfile => Path.GetFileName(openVpnProfilePath),
        "WireGuard" when HasWireGuardProfile => Path.GetFileName(wireGuardProfilePath),
        ExternalProtocol => "A VPN app on this PC",
        _ when IsAnyVpnConnected => VpnSummaryText,
        _ => string.Empty,
    };

    public bool IsSetupVpnChosen => SetupVpnChoiceText.Length > 0;

    public string SetupVpnSummaryText => IsSetupVpnChosen ? SetupVpnChoiceText : "Not added yet";

    public bool CanConnectFromSetup => IsSetupVpnChosen && CanToggleVpn && !IsNotElevated;

    public bool CanChooseSetupVpn => IsIdle && !IsTunnelActive;

    /// <summary>Mirrors the host's own checks, so Next cannot walk someone into a save that will be refused.</summary>
    public bool IsSetupHotspotValid =>
        !string.IsNullOrWhiteSpace(HotspotSsid)
        && HotspotSsid.Length <= 32
        && HotspotPassword.Length >= 8
        && HotspotPassword.Length <= 63;

    public string SetupHotspotError
    {
        get => setupHotspotError;
        private set
        {
            setupHotspotError = value;
            OnPropertyChanged(nameof(SetupHotspotError));
        }
    }

    public void OpenSetupGuide()
    {
        ShowSetupGuideStep(0);
    }

    public void SetupGuideBack()
    {
        // Stays in range: Back on the first step does nothing.
        if (setupGuideIndex > 0)
        {
            ShowSetupGuideStep(setupGuideIndex - 1);
        }
    }

    public void SetupGuideNext()
    {
        // Next on the last step does nothing.
        if (setupGuideIndex < SetupGuideSteps.Length - 1)
        {
            ShowSetupGuideStep(setupGuideIndex + 1);
        }
    }

    public void CloseSetupGuide()
    {
        ShowSetupGuideStep(-1);
        // Written on every close, finished or not, so ShouldOfferSetupGuide is false on later
        // runs.
        WriteMarker(SetupGuideMarker);
    }

    public async Task<bool> SaveSetupHotspotAsync()
    {
        // When editing is not allowed (busy, or hotspot on or starting), nothing is saved. True is
        // returned so the guide can move on with the settings already in force.
        if (!CanEditHotspot)
        {
            SetupHotspotError = string.Empty;
            return true;
        }

        string ssid = HotspotSsid;
        string password = HotspotPassword;
        // Holds the gate, so a poll during the save is skipped. BusyMessage is not set, so the
        // other controls stay enabled meanwhile.
        await gate.WaitAsync();
        try
        {
            await Task.Run(() => coordinator.SaveHotspotConfiguration(ssid, password));
            SetupHotspotError = string.Empty;
            return true;
        }
        catch (InvalidOperationException exception)
        {
            SetupHotspotError = exception.Message;
            return false;
        }
        finally
        {
            gate.Release();
        }
    }

    private void ShowSetupGuideStep(int index)
    {
        setupGuideIndex = index;
        SetupHotspotError = string.Empty;
        OnPropertyChanged(nameof(IsSetupGuideVisible));
        OnPropertyChanged(nameof(SetupGuideStep));
        OnPropertyChanged(nameof(SetupGuideStepNumber));
        OnPropertyChanged(nameof(SetupGuideProgressText));
    }

    public async Task PollAsync()
    {
        // A poll never queues. While an action or the setup save holds the gate, this tick is
        // skipped and a later one tries again, so polls cannot pile up behind a long connect.
        if (!gate.Wait(0))
        {
            return;
        }

        try
        {
            // Only On counts, not Starting, so a hotspot that fails while starting raises no toast
            // here. A stop made through ToggleHotspotAsync applies its own snapshot under the
            // gate. By the next poll this is already false, so a deliberate stop gets no "Sharing
            // stopped" toast.
            bool wasSharing = Snapshot.HotspotState == HotspotOperationalState.On;
            Apply(await Task.Run(() =>
            {
                // Fresh health of the selected upstream, so a WireGuard timeout
                // or recovery after sleep reaches the UI without user action.
                coordinator.ReEvaluatePath();
                return Gather();
            }));

            // Says so when the hotspot stops by itself.
            if (wasSharing && Snapshot.HotspotState == HotspotOperationalState.Off)
            {
                Toasts.Error("Sharing stopped", Snapshot.LastErrorSummary ?? "The hotspot was switched off.");
            }
        }
        catch (Exception)
        {
            // The next poll will try again; the snapshot state is unchanged.
        }
        finally
        {
            gate.Release();
        }
    }

    public OnboardingViewModel? Onboarding { get; init; }

    public string EntitlementText => Snapshot.Entitlement.Reason;
    public bool IsEntitlementBlocked => !Snapshot.Entitlement.CanUseApp;

    /// <summary>
    /// Only a <em>paid</em> subscriber with a known plan has a plan to change.
    /// </summary>
    public bool ShowsChangePlan => Snapshot.Entitlement is { Status: EntitlementStatus.Paid, Plan: not null };

    public string EntitlementChipText => Snapshot.Entitlement switch
    {
        { Status: EntitlementStatus.Trial, TrialRemaining: { } remaining } => remaining.TotalHours >= 1
            ? $"Trial · {(int)remaining.TotalHours}h {remaining.Minutes:00}m"
            : $"Trial · {remaining.Minutes}m",
        { Status: EntitlementStatus.Paid, Plan: { } plan } => plan.ToString(),
        _ => "Locked",
    };

    public string EntitlementTone => Snapshot.Entitlement.Status switch
    {
        EntitlementStatus.Trial => "Trial",
        EntitlementStatus.Paid => "Paid",
        _ => "Blocked",
    };

    /// <summary>
    /// Serialises UI work that would otherwise call the coordinator
    /// concurrently (the runtime is explicitly not thread safe).
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Every user action goes through here. It waits for the gate, so actions queue behind each
    /// other and behind a running poll. BusyMessage is set only once the gate is held. An exception
    /// from the operation reaches the caller after the finally has cleared the busy state and
    /// released the gate. Apply is skipped in that case, and the screen keeps the old snapshot
    /// until the next poll.
    /// </summary>
    private async Task RunAsync(string message, Func<RuntimeSnapshot> operation, Action? onCompleted = null)
    {
        await gate.WaitAsync();
        BusyMessage = message;

        try
        {
            UiData data = await Task.Run(() =>
            {
                // The snapshot this returns is discarded. Gather reads everything again
                // afterwards, so events, clients and upstreams reflect the operation too.
                operation();
                return Gather();
            });

            // Runs on the UI thread, before Apply, so it still sees the previous state.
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
    /// Runs on a pool thread. VPN app candidates are fetched only while that protocol is chosen;
    /// otherwise the field is null and Apply leaves both lists as they are.
    /// </summary>
    private UiData Gather() => new(
        coordinator.GetSnapshot(),
        coordinator.GetRecentEvents()
            .Select(e => $"{e.Timestamp.ToLocalTime():HH:mm:ss} [{e.Category}] {e.Message}")
            .ToArray(),
        coordinator.RefreshClients(),
        coordinator.RefreshAvailableUpstreams(),
        coordinator.GetStartupSummary(),
        coordinator.GetTunnelLatencyMs(),
        selectedVpnProtocol == ExternalProtocol ? coordinator.GetExternalVpnCandidates(true) : null);

    private void Apply(UiData data)
    {
        RuntimeSnapshot snapshot = data.Snapshot;
        // First, because its setter raises the snapshot-bound properties and Speed.SetTunnel below
        // reads IsAnyVpnConnected from the new snapshot.
        Snapshot = snapshot;

        tunnelLatencyMs = data.TunnelLatencyMs;
        Speed.SetTunnel(IsAnyVpnConnected ? snapshot.SelectedUpstream?.DisplayName : null);
        Speed.SetLatency(tunnelLatencyMs);
        SyncEvents(data.Events);
        SyncClients(data.Clients);
        SyncUpstreams(data.Upstreams);
        // VPN apps are only listed while that protocol is chosen.
        if (data.ExternalVpns is not null)
        {
            SyncExternalVpns(data.ExternalVpns);
        }

        // SyncUpstreams above marked new rows against the old id. The setter then re-marks every
        // row, so the selection always ends up matching the snapshot. The comparison ignores case,
        // so an id differing only in case raises nothing.
        if (snapshot.SelectedUpstream is not null
            && !string.Equals(selectedUpstreamId, snapshot.SelectedUpstream.AdapterId, StringComparison.OrdinalIgnoreCase))
        {
            SelectedUpstreamId = snapshot.SelectedUpstream.AdapterId;
        }
        else if (snapshot.SelectedUpstream is null && selectedUpstreamId is not null)
        {
            SelectedUpstreamId = null;
        }

        Settings.Apply(data.Startup);
        // Raised again here because latency and the device and upstream lists changed after the
        // Snapshot setter raised it.
        OnPropertyChanged(nameof(RealTimeStateText));
        OnPropertyChanged(nameof(ConnectedClientCountText));
    }

    public Task InitialiseAsync() => PollAsync();

    /// <summary>
    /// Replaces the event list only when it actually changed, so the list is not
    /// reset on every poll.
    /// </summary>
    private void SyncEvents(IReadOnlyList<string> latest)
    {
        // Reversed, so the last entry the coordinator returns shows first, and capped at 200
        // entries. The comparison below is ordinal and order-sensitive.
        string[] events = latest.Reverse().Take(200).ToArray();
        if (RecentEvents.SequenceEqual(events, StringComparer.Ordinal))
        {
            return;
        }

        RecentEvents.Clear();
        foreach (string entry in events)
        {
            RecentEvents.Add(entry);
        }

        OnPropertyChanged(nameof(HasRecentEvents));
    }

    /// <summary>
    /// Immediate refresh after a per-device action, so a Disconnect or
    /// Reconnect shows up at once rather than on the next poll.
    /// </summary>
    public void RefreshDevices() => SyncClients(coordinator.GetClients());

    private void SyncClients(IReadOnlyList<HotspotClient> latest)
    {
        // Every listed device's counters, summed, for the speed view.
        Speed.SetClientTotals(
            latest.Sum(client => client.BytesDown),
            latest.Sum(client => client.BytesUp));

        // Read once, so every row agrees on whether per-device controls work.
        bool controlsAvailable = coordinator.CanControlDevices;

        // ToDictionary throws when two keys are equal ignoring case, so client keys must be unique
        // that way. A row object is built for every client; for a known device it only carries the
        // client into Update and is then dropped.
        Dictionary<string, DeviceItemViewModel> latestByKey = latest
            .Select(client => new DeviceItemViewModel(client) { ControlsAvailable = controlsAvailable })
            .ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);

        // Walks backwards so RemoveAt does not shift indexes not yet visited.
        for (int i = ConnectedClients.Count - 1; i >= 0; i--)
        {
            if (!latestByKey.ContainsKey(ConnectedClients[i].Key))
            {
                ConnectedClients.RemoveAt(i);
            }
        }

        // Existing rows are updated in place rather than rebuilt, so their
        // templates and any open detail view survive the refresh.
        foreach (DeviceItemViewModel item in latestByKey.Values)
        {
            DeviceItemViewModel? existing =
                ConnectedClients.FirstOrDefault(candidate =>
                    string.Equals(candidate.Key, item.Key, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // Appended at the end, so a newly seen device shows after the known ones whatever
                // the coordinator's order.
                ConnectedClients.Add(item);
            }
            else
            {
                existing.Update(item.Client);
                existing.ControlsAvailable = controlsAvailable;
            }
        }

        SyncBlockedAway(latest);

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
        // Adapters that disappeared must stop being offered.
        for (int i = AvailableUpstreams.Count - 1; i >= 0; i--)
        {
            if (!latest.Any(candidate =>
                    string.Equals(candidate.AdapterId, AvailableUpstreams[i].AdapterId, StringComparison.OrdinalIgnoreCase)))
            {
                AvailableUpstreams.RemoveAt(i);
            }
        }

        for (int index = 0; index < latest.Count; index++)
        {
            UpstreamSelection upstream = latest[index];
            UpstreamItemViewModel? existing =
                AvailableUpstreams.FirstOrDefault(candidate =>
                    string.Equals(candidate.AdapterId, upstream.AdapterId, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // Inserted at its position in the latest list, clamped to the end. Existing rows
                // are updated but never moved.
                AvailableUpstreams.Insert(Math.Min(index, AvailableUpstreams.Count),
                    new UpstreamItemViewModel(upstream)
                    {
                        IsSelected = string.Equals(
                            upstream.AdapterId,
                            selectedUpstreamId,
                            StringComparison.OrdinalIgnoreCase),
                    });
            }
            else
            {
                existing.Update(upstream);
                existing.IsSelected = string.Equals(
                    upstream.AdapterId,
                    selectedUpstreamId,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        OnPropertyChanged(nameof(HasUpstreams));
    }

    private void SyncExternalVpns(IReadOnlyList<ExternalVpnCandidate> latest)
    {
        ExternalVpnCandidate[] connected = latest.Where(ExternalVpnItemViewModel.IsConnectedVpnCandidate).ToArray();
        ExternalVpnCandidate[] others = latest.Where(candidate => !ExternalVpnItemViewModel.IsConnectedVpnCandidate(candidate)).ToArray();

        // A card's identity is its adapter, not its reference, so a refresh that
        // reports the same interface again must refresh the existing card rather
        // than leave it looking out of date.
        ExternalVpnItemViewModel[] known = ExternalVpns.Concat(OtherExternalAdapters).ToArray();
        SyncExternalList(ExternalVpns, connected, known);
        SyncExternalList(OtherExternalAdapters, others, known);

        // Keep the selection while it still exists; otherwise fall back to the
        // first connected VPN so the page defaults sensibly on first arrival.
        if (selectedExternalVpn is null
            || (!ExternalVpns.Contains(selectedExternalVpn) && !OtherExternalAdapters.Contains(selectedExternalVpn)))
        {
            // Falls back to the first connected VPN, or to null when there is none. Other adapters
            // are never picked automatically.
            SelectedExternalVpn = ExternalVpns.FirstOrDefault();
        }
        else
        {
            // The kept card may have changed through Update, so its dependent properties are
            // raised anyway.
            RaiseSelectedExternalVpnChanged();
        }

        OnPropertyChanged(nameof(HasExternalVpns));
        RaiseOtherExternalAdaptersChanged();
    }

    private static void SyncExternalList(
        ObservableCollection<ExternalVpnItemViewModel> list,
        IReadOnlyList<ExternalVpnCandidate> latest,
        IReadOnlyList<ExternalVpnItemViewModel> known)
    {
        // Remove what is gone, then refresh and reorder what remains.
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
            ExternalVpnItemViewModel? existing = list.FirstOrDefault(
                item => string.Equals(item.AdapterId, candidate.AdapterId, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // Reuse the instance from whichever list held it, so a card does
                // not lose its selection when it moves between the lists.
                ExternalVpnItemViewModel? anywhere = known.FirstOrDefault(
                    item => string.Equals(item.AdapterId, candidate.AdapterId, StringComparison.OrdinalIgnoreCase));
                if (anywhere is null)
                {
                    anywhere = new ExternalVpnItemViewModel(candidate);
                }
                else
                {
                    anywhere.Update(candidate);
                }

                // Clamped so that a list still shorter than index takes the card at its end.
                list.Insert(Math.Min(index, list.Count), anywhere);
            }
            else
            {
                existing.Update(candidate);

                int position = list.IndexOf(existing);
                // Moves only when out of place. The bound check keeps Move within range while the
                // list is still shorter than latest.
                if (position != index && index < list.Count)
                {
                    list.Move(position, index);
                }
            }
        }
    }

    /// <summary>
    /// Everything raised when a new snapshot is applied. A property that reads Snapshot but is
    /// missing here keeps showing its old value until something else raises it. Properties that
    /// hang on other fields, such as the pause prompt, the hotspot fields or the VPN app lists, are
    /// raised by their own setters and sync methods.
    /// </summary>
    private static readonly string[] SnapshotDependentProperties =
    [
        nameof(Snapshot), nameof(HotspotStateText), nameof(IsHotspotOn),
        nameof(HotspotToggleText), nameof(CanEditHotspot), nameof(IsHotspotLocked),
        nameof(HotspotLockedNote), nameof(ProtectionStateText), nameof(ProtectionDetailText), nameof(ProtectionTone),
        nameof(SelectedPathText), nameof(ShareModeText), nameof(HasShareMode),
        nameof(HasSelectedUpstream), nameof(HasNoSelectedUpstream), nameof(SelectedUpstreamName), nameof(SelectedUpstreamHealthy),
        nameof(WireGuardStateText), nameof(IsWireGuardConnected), nameof(WireGuardToggleText),
        nameof(OpenVpnStateText), nameof(IsOpenVpnConnected), nameof(OpenVpnToggleText),
        nameof(OpenVpnErrorText), nameof(HasOpenVpnError), nameof(OpenVpnAdapterText),
        nameof(VpnSummaryText), nameof(IsAnyVpnConnected),
        nameof(EntitlementText), nameof(IsEntitlementBlocked), nameof(ShowsChangePlan),
        nameof(EntitlementChipText), nameof(EntitlementTone),
        nameof(CanToggleHotspot), nameof(CanToggleVpn), nameof(CanToggleOpenVpn),
        nameof(PlanRequiredHint), nameof(IsVpnReady), nameof(HotspotDisabledHint),
        nameof(IsTunnelActive), nameof(CanConfigureTunnel), nameof(TunnelLockedHint),
        nameof(CanToggleWireGuard), nameof(WireGuardConnectHint), nameof(OpenVpnConnectHint),
        nameof(LastErrorText), nameof(HasLastError), nameof(IsDirectShareActive),
        nameof(RealTimeStateText),
        nameof(ProtectionBadgeText), nameof(StatusWord), nameof(ProtectionBadgeLabel),
        nameof(HeroHeadline), nameof(HeroDetail),
        nameof(HasActiveTunnel), nameof(ActiveTunnelName), nameof(ActiveTunnelProtocol),
        nameof(ActiveTunnelDetail), nameof(HandshakeText), nameof(HasHandshake),
        nameof(HasTunnelProtocol), nameof(HasLiveTunnel),
        nameof(HotspotSwitchCaption), nameof(VpnSwitchCaption), nameof(VpnSwitchProtocol),
        nameof(SharingHeadline), nameof(HasClients),
        nameof(IsExternalVpnAttached), nameof(IsExternalVpnDown), nameof(ExternalVpnStateText),
        nameof(CanShareSelectedExternalVpn),
        nameof(StatusPillText), nameof(StatusPillTone), nameof(SpeedStatusText), nameof(SpeedStatusTone),
        nameof(HotspotCardCaption), nameof(VpnCardCaption), nameof(HotspotRowDetail),
        nameof(SwitchesHint), nameof(ShowEntitlementChip), nameof(DevicesPreviewTitle), nameof(DevicesPreviewDetail),
        nameof(NoDevicesHint),
        nameof(DiagnosticsSummaryText), nameof(IsDiagnosticsAlert),
        nameof(EntitlementBannerTone), nameof(EntitlementBannerAction),
    ];

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// One coherent poll result. Everything needed to redraw the page is
    /// gathered off the UI thread and only then applied, so a slow read can
    /// never be observed half-applied or freeze the window.
    /// </summary>
    private sealed record UiData(
        RuntimeSnapshot Snapshot,
        string[] Events,
        IReadOnlyList<HotspotClient> Clients,
        IReadOnlyList<UpstreamSelection> Upstreams,
        StartupRestoreSummary Startup,
        int? TunnelLatencyMs,
        IReadOnlyList<ExternalVpnCandidate>? ExternalVpns);
}
