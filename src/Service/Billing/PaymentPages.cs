namespace Service.Billing;

/// <summary>
/// Whether the browser may be pointed at a URL a licensing server returned before
/// opening it — vetting what comes back over the network, before it reaches ShellExecute.
/// </summary>
public static class PaymentPages
{
    /// <summary>
    /// True for any HTTPS page. A plain-HTTP page is accepted only when the licensing
    /// server itself is plain HTTP and the page is on that same server.
    /// </summary>
    public static bool MayOpen(Uri url, Uri licensingServer) =>
        url.Scheme == Uri.UriSchemeHttps
        || (url.Scheme == Uri.UriSchemeHttp
            && licensingServer.Scheme == Uri.UriSchemeHttp
            && string.Equals(url.Authority, licensingServer.Authority, StringComparison.OrdinalIgnoreCase));
}
