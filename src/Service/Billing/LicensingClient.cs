using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Shared.Contracts.Billing;
using Shared.Licensing.Api;

namespace Service.Billing;

/// <summary>
/// The one HTTP client for the licensing server. Every call comes back as an ApiCall: a refusal
/// carries the server's code and message, a request that got no answer carries
/// ProblemCodes.TransportFailed, and only cancellation throws. A 401 to a request made with the
/// session's token ends that session.
/// </summary>
public sealed class LicensingClient
{
    /// <summary>
    /// Points the program at another licensing server, such as the stand-in in stubs/, when set;
    /// otherwise it talks to the site LegalLinks names.
    /// </summary>
    public const string ServerAddressVariable = "TETHERNODE_SERVER";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly LicensingSession _session;

    /// <param name="serverAddress">Null for the address the setting gives.</param>
    /// <param name="handler">Null for the system's own HTTP stack.</param>
    public LicensingClient(LicensingSession session, Uri? serverAddress = null, HttpMessageHandler? handler = null)
    {
        _session = session;
        serverAddress ??= Uri.TryCreate(Environment.GetEnvironmentVariable(ServerAddressVariable)?.Trim(), UriKind.Absolute, out var configured)
            ? configured
            : new Uri(LegalLinks.Terms, "/");
        // Routes have no leading slash, so the base must end with one or its last segment is lost.
        ServerAddress = serverAddress.AbsoluteUri.EndsWith('/') ? serverAddress : new Uri(serverAddress.AbsoluteUri + "/");
        _http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = ServerAddress, Timeout = RequestTimeout };

        var headers = _http.DefaultRequestHeaders;
        headers.TryAddWithoutValidation(LicensingHeaders.DeviceId, DeviceIdentity.Get());
        headers.TryAddWithoutValidation(LicensingHeaders.DeviceName, Environment.MachineName);
        headers.TryAddWithoutValidation(LicensingHeaders.ClientVersion, typeof(LicensingClient).Assembly.GetName().Version?.ToString() ?? "0");
        headers.TryAddWithoutValidation(LicensingHeaders.Region, RegionInfo.CurrentRegion.TwoLetterISORegionName);
        headers.TryAddWithoutValidation(LicensingHeaders.TimeZone, TimeZoneInfo.Local.Id);
    }

    /// <summary>The server's base address; it always ends with "/".</summary>
    public Uri ServerAddress { get; }

    public Task<ApiCall<T>> GetAsync<T>(string route, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Get, route, null, cancellationToken);

    /// <param name="body">Sent as JSON; null sends no body.</param>
    public Task<ApiCall<T>> PostAsync<T>(string route, object? body, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Post, route, body, cancellationToken);

    public Task<ApiCall<T>> DeleteAsync<T>(string route, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Delete, route, null, cancellationToken);

    /// <summary>
    /// Opens a long-lived response for reading line by line. A refusal gives a null response with
    /// its status; a network failure throws, as reading the stream later can.
    /// </summary>
    public async Task<(HttpResponseMessage? Response, HttpStatusCode Status)> OpenStreamAsync(string route, CancellationToken cancellationToken)
    {
        var token = _session.Token;
        using var request = Request(HttpMethod.Get, route, token);
        request.Headers.Accept.ParseAdd("text/event-stream");
        // Headers only: the body is the stream itself, read by the caller.
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return (response, response.StatusCode);
        }

        using (response)
        {
            EndSessionIfRefused(response.StatusCode, token, await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false));
            return (null, response.StatusCode);
        }
    }

    private async Task<ApiCall<T>> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        var token = _session.Token;
        try
        {
            using var request = Request(method, route, token);
            if (body is not null)
            {
                request.Content = JsonContent.Create(body, body.GetType(), options: SerializerOptions.Options);
            }

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
                EndSessionIfRefused(response.StatusCode, token, error);
                return Failed<T>(response.StatusCode, error?.Code ?? "",
                    string.IsNullOrWhiteSpace(error?.Message) ? string.Format(ApiMessages.ServerRefused, (int)response.StatusCode) : error.Message);
            }

            // An empty body gives a null Value; the callers that need one count that as a failure.
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return ApiCall<T>.Success(bytes.Length == 0 ? default! : JsonSerializer.Deserialize<T>(bytes, SerializerOptions.Options)!, response.StatusCode);
            }
            catch (JsonException)
            {
                return Failed<T>(response.StatusCode, "", ApiMessages.InvalidResponse);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        // The timeout also arrives as a cancellation, but not the caller's.
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            return Failed<T>(0, ProblemCodes.TransportFailed, ApiMessages.ServerUnreachable);
        }
    }

    private static HttpRequestMessage Request(HttpMethod method, string route, string? token)
    {
        var request = new HttpRequestMessage(method, route);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    /// <summary>
    /// Non-2xx bodies are ApiError; anything else reads as null.
    /// </summary>
    private static async Task<ApiError?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ApiError>(SerializerOptions.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The server no longer knows the token: the session it belongs to ends with the server's
    /// reason. A request made without a token, or with one a newer session has replaced, ends
    /// nothing.
    /// </summary>
    private void EndSessionIfRefused(HttpStatusCode status, string? token, ApiError? error)
    {
        if (status == HttpStatusCode.Unauthorized && token is not null && token == _session.Token)
        {
            _session.End(string.IsNullOrWhiteSpace(error?.Message) ? ApiMessages.SessionEnded : error.Message);
        }
    }

    private static ApiCall<T> Failed<T>(HttpStatusCode status, string code, string message) =>
        new(false, default!, status, code, message);
}
