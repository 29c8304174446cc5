using Microsoft.Win32;
using Shared.Contracts.Billing;
using Shared.Licensing;
using Shared.Licensing.Api;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
namespace Service.Billing;

/// <summary>
/// سرویس مجوز مبتنی بر سرور برای قرارداد <see cref="IEntitlementService"/>.
///
/// توکن مجوز امضاشده از سرور دریافت می‌شود و فقط وقتی پذیرفته می‌شود که به <c>DeviceId</c> همین
/// سیستم و حساب فعلی مقید باشد.
///
/// اگر سرور در دسترس نباشد، توکن نامعتبر باشد یا هر خطای دیگری رخ دهد، <see cref="Evaluate"/>
/// وضعیت مسدود برمی‌گرداند و هیچ قابلیتی باز نمی‌شود.
/// </summary>
public sealed class ServerEntitlementService : IEntitlementService, IDisposable
{
    // ضدچرخش ساعت سیستم: اگر ساعت واقعی بیش از این مقدار به عقب برگردد، قابلیت‌های کاربر
    // مسدود می‌شوند چون کسی تقویم را عقب برده تا قراردادی را ادامه دهد.
    internal static readonly TimeSpan MaxClockRollback = TimeSpan.FromHours(1);

    // پس از این بازه یک‌بار بالا-آب‌نگه‌داشته‌شده روی دیسک نوشته می‌شود.
    private static readonly TimeSpan PersistInterval = TimeSpan.FromMinutes(1);

    // بازهٔ بررسی خودکار بازگشت پرداخت در پس‌زمینه.
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);

    // بازهٔ تلاش دوباره پس از خطا در بررسی پس‌زمینهٔ مجوز.
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);

    // حافظهٔ روی دیسک: توکن، در دسترس بودن آزمایش و بالا-آب ساعت.
    private sealed record Cache(string? Token, bool TrialAvailable, DateTimeOffset HighWaterUtc);

    // دسترسی به همهٔ این حالت‌ها تحت همین قفل انجام می‌شود تا دو درخواست همزمان یکدیگر را
    // بازنویسی نکنند.
    private readonly object _gate = new();
    private readonly LicensingClient _client;
    private readonly LicensingSession _session;
    private readonly ECDsa _publicKey;
    private readonly JsonFileStore<Cache> _cacheStore;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<TimeSpan> _monotonic;
    private readonly string _deviceId;
    private readonly Action<string> _log;

    private readonly CancellationTokenSource _cts = new();

    private string? _token;
    private bool _trialAvailable;
    private DateTimeOffset _highWaterUtc;
    private DateTimeOffset _persistedHighWaterUtc;
    private TimeSpan? _lastMonotonic;
    private string? _lastError;
    private Task? _backgroundTask;

    // بررسی سلامت باینری؛ پیش‌فرض آن BuildIntegrity.Current است.
    private readonly Func<IntegrityResult> _integrity;

    // هشدار تخریب فقط یک‌بار در هر فرایند در گزارش ثبت می‌شود.
    private bool _tamperReported;

    public ServerEntitlementService(
        LicensingClient client,
        LicensingSession session,
        string publicKeyBase64,
        string cachePath,
        string deviceId,
        Func<DateTimeOffset>? clock = null,
        Func<TimeSpan>? monotonic = null,
        Action<string>? log = null,
        Func<IntegrityResult>? integrity = null)
    {
        _integrity = integrity ?? (() => BuildIntegrity.Current);
        _client = client;
        _session = session;
        _deviceId = deviceId;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Converts raw stopwatch ticks to seconds. Only differences between readings are used, so
        // the starting point does not matter.
        _monotonic = monotonic ?? (() => TimeSpan.FromSeconds(
            System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency));
        _log = log ?? (_ => { });
        _publicKey = EntitlementTokenCodec.ImportPublicKey(publicKeyBase64);
        _cacheStore = new JsonFileStore<Cache>(cachePath, SerializerOptions.Options);

        var restored = _cacheStore.LoadOrCreate();
        _token = restored?.Token;
        _trialAvailable = restored?.TrialAvailable ?? false;
        // MinValue marks "no high-water yet". The rollback check can never block in that state,
        // and AdvanceMonotonic adds nothing to it.
        _highWaterUtc = restored?.HighWaterUtc ?? DateTimeOffset.MinValue;
        _persistedHighWaterUtc = _highWaterUtc;

        // با خروج از حساب، توکن و وضعیت آزمایش پاک و ذخیره می‌شوند.
        _session.Changed += (_, _) => { if (_session.Account is null) ClearState(); };
    }

    /// <summary>
    /// آیا سرور دورهٔ آزمایش رایگان را برای این حساب در دسترس اعلام کرده است.
    /// </summary>
    public bool IsTrialAvailable { get { lock (_gate) return _trialAvailable; } }

    public EntitlementSnapshot Evaluate()
    {
        try
        {
            // ابتدا سلامت باینری بررسی می‌شود.
            var integrity = _integrity();
            if (integrity.State == IntegrityState.Tampered)
            {
                // The flag is read and set outside the lock. The rule is that it stops repeated
                // logging, and the block is returned on every call regardless.
                if (!_tamperReported) _log("بررسی هویت باینری: " + integrity.Detail);
                _tamperReported = true;
                return EntitlementSnapshot.Blocked("ژنومِ باینری تغییر کرده است پس قابلیت‌ها مسدود شدند");
            }

            lock (_gate)
            {
                var nowUtc = _clock().ToUniversalTime();
                AdvanceMonotonic();

                // اگر ساعت بیش از حد مجاز از بالا-آب عقب رفته باشد، دسترسی مسدود می‌شود.
                if (_highWaterUtc - nowUtc > MaxClockRollback)
                    return EntitlementSnapshot.Blocked("زمان سیستم نامعتبر است؛ پیش از اعتمادِ مجدد به اشتراک، ساعت درست تنظیم شود");

                if (nowUtc > _highWaterUtc)
                {
                    _highWaterUtc = nowUtc;
                }
                // Writes only after the high-water has moved at least one minute past the last
                // saved value. This keeps Evaluate from hitting the disk on every call while
                // keeping the on-disk floor near current.
                if (_highWaterUtc - _persistedHighWaterUtc >= PersistInterval) PersistCache();
                // Expiry is judged against the later of the high-water and the wall clock. A clock
                // moved back within the tolerance therefore cannot lengthen a paid period or a
                // trial.
                var now = _highWaterUtc > nowUtc ? _highWaterUtc : nowUtc;

                // هویت حساب فعلیِ کاربر، نه آنچه روی سرور نقش بسته، مرجعِ پذیرش است.
                var account = _session.Account;
                if (account is null)
                    return EntitlementSnapshot.Blocked("برای تعیین مجوز، وارد حساب رسمی ایرانی شوید");

                if (_token is null)
                {
                    return EntitlementSnapshot.Blocked(_lastError is null
                        ? "مجوز روی این سیستم فعال نشده است؛ یک‌بار به شبکه متصل شوید تا وضعیت تأیید شود"
                        : "دسترسی به سرور مجوز ممکن نیست (" + _lastError);
                }

                // The cached token is decoded, signature-checked and matched to device and account
                // on every evaluation. A cache file edited on disk, or a token left from another
                // account, is therefore never trusted as stored.
                if (!TryAccept(_token, account.Email, out var verified, out var rejected))
                    return EntitlementSnapshot.Blocked(rejected!);

                // بازهٔ نیمه‌باز: در لحظهٔ انقضا دسترسی پایان می‌یابد.
                if (now >= verified.ExpiresAtUtc)
                    return EntitlementSnapshot.Blocked(verified.Status == EntitlementStatus.Trial && verified.TrialEndsAtUtc is { } end && end <= now
                        ? "آزمایش رایگان به پایان رسیده است" : "مجوز منقضی شده");

                // The sharing document is required only for paid access or a trial that has not
                // ended. Other statuses reach the switch without it.
                if (verified.Status == EntitlementStatus.Paid || (verified.Status == EntitlementStatus.Trial && verified.TrialEndsAtUtc is { } trialEnd && trialEnd > now))
                {
                    if (verified.Sharing is null || verified.Sharing.DescribeProblem() is not null)
                    {
                        _log("مجوز دارای نشست معتبر حفاظت‌شده نیست: " + (verified.Sharing?.DescribeProblem() ?? "سند نشست یافت نشد") + "؛ پس تصمیم کاربر معتبر نپذیرفته شد");
                        return EntitlementSnapshot.Blocked("اطلاعات نشست حفاظت‌شده نامعتبر است؛ با واسطهٔ نرم‌افزاری ثبت‌شده دوباره وارد شوید");
                    }
                }

                // A Paid status without a plan falls through to the default arm and is blocked. An
                // empty or whitespace reason gets a generic message.
                return verified.Status switch
                {
                    EntitlementStatus.Paid when verified.Plan is { } plan => EntitlementSnapshot.Paid(plan) with { Sharing = verified.Sharing },
                    EntitlementStatus.Trial when verified.TrialEndsAtUtc is { } ends && ends > now
                        => EntitlementSnapshot.Trial(ends, ends - now) with { Sharing = verified.Sharing },
                    EntitlementStatus.Trial => EntitlementSnapshot.Blocked("آزمایش رایگان به پایان رسیده است"),
                    _ => EntitlementSnapshot.Blocked(string.IsNullOrWhiteSpace(verified.Reason) ? "مجوز سالم دریافت نشده است" : verified.Reason),
                };
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the integrity check or the clock, ends as a
            // blocked snapshot. No failure grants access.
            _log("بررسی مجوز با خطا متوقف شد: " + ex.GetType().Name + " – تصمیم کاربر معتبر نپذیرفته شد");
            return EntitlementSnapshot.Blocked("خطا در بررسی مجوز؛ برای رفع دوباره وارد حساب شوید");
        }
    }

    /// <summary>
    /// دریافت تازهٔ مجوز از سرور. توکن فقط در صورت امضا، هویت دستگاه و هویت حساب همین
    /// نشست پذیرفته می‌شود؛ در هر خطا، حافظهٔ سالم قبلی روی همین فرایند استفاده می‌شود.
    /// </summary>
    public async Task<EntitlementSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
            return Evaluate();

        // The result always comes from Evaluate. A failed call leaves the previous token in place
        // and only records the error.
        var call = await _client.GetAsync<EntitlementResponse>(EndpointPaths.Entitlement, cancellationToken).ConfigureAwait(false);
        Apply(call);
        return Evaluate();
    }

    /// <summary>
    /// درخواست شروع آزمایش رایگان از سرور. اگر سرور اعلام کند آزمایش قبلاً استفاده شده است،
    /// حالت محلی آزمایش برای همین نشست بسته می‌شود.
    /// </summary>
    public async Task<EntitlementSnapshot> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        if (_session.Account is null)
            return EntitlementSnapshot.Blocked("برای استفاده از آزمایش رایگان، وارد حساب رسمی ایرانی شوید");

        var call = await _client.PostAsync<EntitlementResponse>(EndpointPaths.TrialStart, null, cancellationToken).ConfigureAwait(false);
        if (!call.Ok)
        {
            if (call.Code == ProblemCodes.TrialAlreadyUsed)
            {
                // Only the trial flag changes. An existing token stays cached.
                lock (_gate) _trialAvailable = false;
            }
            return EntitlementSnapshot.Blocked(call.Message);
        }

        Apply(call);
        _log("شروع آزمایش رایگان از سرور تأیید شد");
        return Evaluate();
    }

    /// <summary>شروع بررسی دوره‌ای مجوز در پس‌زمینه؛ فقط یک‌بار اجرا می‌شود.</summary>
    public void StartBackgroundRefresh()
    {
        lock (_gate)
        {
            // Assigning under the lock means concurrent callers start at most one loop.
            _backgroundTask ??= Task.Run(BackgroundLoop);
        }
    }

    /// <summary>
    /// پس از پذیرش پاسخ تازهٔ مجوز از سرور اعلام می‌شود.
    /// </summary>
    public event EventHandler? PlanChecked;

    private async Task BackgroundLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            var wait = RefreshInterval;
            try
            {
                if (_session.Account is not null)
                {
                    await RefreshAsync(_cts.Token).ConfigureAwait(false);
                    lock (_gate)
                    {
                        // After a failed or rejected refresh, the next attempt comes after one
                        // minute instead of ten.
                        if (_lastError is not null) wait = RetryInterval;
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log("بررسی پس‌زمینهٔ مجوز متوقف شد: " + ex.GetType().Name + " – نسخهٔ سرور اعمال نشد"); wait = RetryInterval; }

            // Cancellation during the wait ends the loop rather than starting another round.
            try { await Task.Delay(wait, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Apply(ApiCall<EntitlementResponse> call)
    {
        // Subscribers are notified only when a response was accepted and stored. A throwing
        // subscriber is logged, and the refresh result stays in place.
        if (!TryApply(call)) return;
        try { PlanChecked?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _log("رویداد تغییر مجوز توسط مشترک خطا داد: " + ex.GetType().Name + "."); }
    }

    /// <summary>پاسخ سرور را پس از اعتبارسنجی توکن برای حساب فعلی می‌پذیرد و ذخیره می‌کند.</summary>
    private bool TryApply(ApiCall<EntitlementResponse> call)
    {
        lock (_gate)
        {
            // On failure the previous token and trial flag are left in place. Only the error
            // message is replaced, so Evaluate can explain why no token exists.
            if (!call.Ok || call.Value is null)
            {
                _lastError = call.Message;
                if (call.Code != ProblemCodes.TransportFailed)
                    _log("بررسی مجوز پیش از رسیدن به سرور شکست خورد؛ هر دو دورهٔ آزمایش و پرداخت باز هم پیشنهاد خواهند شد: " + call.Code + ".");
                return false;
            }

            var account = _session.Account;
            // Covers a sign-out that happened while the request was in flight, so the response is
            // not bound to a missing account.
            if (account is null)
                return false;

            if (!TryAccept(call.Value.Token, account.Email, out _, out var rejected))
            {
                _lastError = rejected;
                _log("پاسخ مجوز رد شد، حافظهٔ سالم قبلی حفظ شد: " + rejected);
                return false;
            }

            _token = call.Value.Token;
            _trialAvailable = call.Value.TrialAvailable;
            _lastError = null;

            // زمان سرور را همراه با ساعت ماندگار بالا می‌برد؛ تفاوت پاسخ بعدی دیگر به‌اشتباه
            // ساعت محلی عقب‌رفته تلقی نمی‌شود.
            if (call.Value.ServerTimeUtc > _highWaterUtc)
                _highWaterUtc = call.Value.ServerTimeUtc.ToUniversalTime();

            // Saves on every accepted response, whether or not the minute interval has passed.
            PersistCache();
            return true;
        }
    }

    /// <summary>
    /// امضای توکن را با کلید عمومی بررسی می‌کند و سپس آن را فقط برای همین سیستم و همین حساب
    /// می‌پذیرد.
    /// </summary>
    private bool TryAccept(string token, string email, out EntitlementToken? verified, out string? rejection)
    {
        if (!EntitlementTokenCodec.TryDecode(token, _publicKey, out verified, out var problem))
        {
            rejection = "توکن نامعتبر یا نقض‌شده";
            _log("توکن مجوز نامعتبر بود: " + problem);
            return false;
        }

        // Device and email are compared case-insensitively, so differing letter case alone does
        // not reject a token.
        if (!string.Equals(verified!.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            rejection = "مجوز متعلق به این سیستم نیست";
            verified = null;
            return false;
        }

        if (!string.Equals(verified.Email, email, StringComparison.OrdinalIgnoreCase))
        {
            rejection = "مجوز متعلق به حساب فعلی نیست";
            verified = null;
            return false;
        }

        rejection = null;
        return true;
    }

    /// <summary>
    /// بالا-آب را به اندازهٔ زمان سپری‌شده روی ساعت یکنوا جلو می‌برد تا عقب بردن ساعت دیواری
    /// آشکار شود.
    /// </summary>
    private void AdvanceMonotonic()
    {
        var monotonic = _monotonic();
        // The first call only records the reading, and nothing is added while the high-water is
        // still MinValue. Each later call adds the elapsed monotonic time. For example, readings
        // of 100s and then 160s push the high-water forward by 60s, even if the wall clock was
        // moved back meanwhile.
        if (_lastMonotonic is { } last && monotonic > last && _highWaterUtc != DateTimeOffset.MinValue)
            _highWaterUtc += monotonic - last;

        _lastMonotonic = monotonic;
    }

    private void PersistCache()
    {
        try
        {
            _cacheStore.Save(new Cache(_token, _trialAvailable, _highWaterUtc));
            // The saved mark moves only after a successful write. A failed save is therefore
            // retried on the next Evaluate once the interval condition holds.
            _persistedHighWaterUtc = _highWaterUtc;
        }
        catch (Exception ex)
        {
            _log("ذخیرهٔ حافظهٔ مجوز امکان‌پذیر نشد: " + ex.GetType().Name + " – برای مقابله با تازه‌سازی دووری یا رفتن برق، مسیر ذخیره سالم بماند");
        }
    }

    /// <summary>خروج از حساب؛ توکن، وضعیت آزمایش و خطای آخر فراموش می‌شوند تا حساب بعدی از نو ارزیابی شود.</summary>
    private void ClearState()
    {
        lock (_gate)
        {
            _token = null;
            _trialAvailable = false;
            _lastError = null;
            // The high-water is kept across sign-out. Only the account-specific token and trial
            // state are wiped and saved.
            PersistCache();
        }
    }

    public void Dispose()
    {
        // Cancelling stops the background loop at its next await but does not wait for it to
        // finish.
        _cts.Cancel();
        _publicKey.Dispose();
    }
}
