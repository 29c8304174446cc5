using System.Net;
using Shared.Licensing.Api;

namespace Service.Billing;

/// <summary>
/// Keeps a server-sent-event connection to the server and fires a callback whenever the
/// server reports a change for this computer. When the session changes, the current
/// connection is dropped and the loop wakes up to reconnect.
///
/// This is an OPTIMISATION, not the mechanism the product relies on. It fails silently and
/// retries with a growing delay if the connection cannot be established.
/// </summary>
public sealed class ServerChangeListener : IDisposable
{
    /// <summary>The stream's resource path.</summary>
    public const string Route = "v1/computers/current/changes";

    private readonly LicensingClient _client;
    private readonly LicensingSession _session;
    private readonly Action _changed;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SemaphoreSlim _wake = new(0);

    private static readonly TimeSpan ReadTimeoutMargin = TimeSpan.FromSeconds(70);
    private static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(2);

    private CancellationTokenSource? _currentReadCancellation;

    /// <param name="changed">Called (on a background thread) whenever the server reports a change.</param>
    public ServerChangeListener(LicensingClient client, LicensingSession session, Action changed, Action<string>? log = null)
    {
        _client = client;
        _session = session;
        _changed = changed;
        _log = log;

        session.Changed += OnSessionChanged;
    }

    public void Start()
    {
        _ = Task.Run(() => RunAsync(_shutdown.Token));
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // Cancelling the open read ends ReadAsync so the loop reconnects with the new session's
        // token; Release then cuts short any wait already in progress.
        _currentReadCancellation?.Cancel();
        // The semaphore is counted, so a release while nothing is waiting still ends the next wait
        // at once.
        _wake.Release();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var backoff = InitialBackoff;

        while (!cancellationToken.IsCancellationRequested)
        {
            if (_session.Token is null)
            {
                // With no token there is nothing to connect with; only a session change or
                // shutdown ends this wait.
                await WaitAsync(_wake, Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Linked to shutdown so Dispose also cancels it, yet separate so a session change can
            // cancel one connection without stopping the loop.
            var readLoopCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                _currentReadCancellation = readLoopCancellation;

                var connected = false;
                try
                {
                    var (response, status) = await _client
                        .OpenStreamAsync(Route, readLoopCancellation.Token)
                        .ConfigureAwait(false);

                    // OpenStreamAsync returns a null response with its status code when the
                    // connection could not be established — 401 means the token went stale between
                    // the loop check above and the request landing, which is an expected race and
                    // is not logged.
                    if (response is null)
                    {
                        if (status != HttpStatusCode.Unauthorized)
                        {
                            _log?.Invoke($"Change listener could not connect (HTTP {(int)status}). Retrying in {backoff.TotalSeconds:0}s.");
                        }
                    }
                    else
                    {
                        using (response)
                        {
                            connected = true;
                            // The backoff resets only once a stream actually opens, so repeated
                            // connect failures keep doubling it.
                            backoff = InitialBackoff;
                            await ReadAsync(response, readLoopCancellation.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex) when (ex is OperationCanceledException or IOException or HttpRequestException)
                {
                }
                finally
                {
                    // Cleared before the source is disposed below, so OnSessionChanged and Dispose
                    // stop reaching it.
                    _currentReadCancellation = null;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // A real connection gets a short delay so a routine reconnect recovers quickly;
                // failing to connect pushes the wait back out, up to MaximumBackoff.
                if (connected)
                {
                    // After a real connection the wait is one second regardless of backoff.
                    await WaitAsync(_wake, TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await WaitAsync(_wake, backoff, cancellationToken).ConfigureAwait(false);
                    // Doubles per failure, capped: 5s, 10s, 20s, 40s, 80s, then 120s from then on.
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaximumBackoff.Ticks));
                }
            }
            finally
            {
                readLoopCancellation.Dispose();
            }
        }
    }

    private async Task ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream);

        // Fires once per successful connect, so changes made while disconnected are picked up
        // without waiting for a notification.
        NotifyChanged();
        do
        {
            // A stream idle past ReadTimeoutMargin is given up on and reopened.
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A fresh timer per line, so only a gap of over 70 seconds between lines trips it; the
            // resulting cancellation ends the connection and the loop reopens it.
            readCancellation.CancelAfter(ReadTimeoutMargin);

            var line = await reader.ReadLineAsync(readCancellation.Token).ConfigureAwait(false);

            if (line is null)
            {
                break; // the connection closed
            }

            if (line.StartsWith(ServerChangeStream.NotificationPrefix, StringComparison.Ordinal))
            {
                NotifyChanged();
            }
        }
        while (!cancellationToken.IsCancellationRequested);
    }

    private void NotifyChanged()
    {
        try
        {
            // Runs on the listener's background thread; an exception is logged and swallowed so
            // one failing handler cannot end the stream.
            _changed();
        }
        catch (Exception ex)
        {
            _log?.Invoke($"Change notification handler failed: {ex.GetType().Name}.");
        }
    }

    private static async Task WaitAsync(SemaphoreSlim wake, TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // Returns on a release, on the timeout, or throws on shutdown; all three just resume
            // the loop.
            await wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }

    public void Dispose()
    {
        _shutdown.Cancel();
        // Also cancels the current read so a pending ReadLineAsync returns straight away instead
        // of after its timeout.
        _currentReadCancellation?.Cancel();
    }
}
