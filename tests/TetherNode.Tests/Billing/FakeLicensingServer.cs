using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Service.Billing;
using Service.Licensing;
using Shared.Licensing.Api;

namespace TetherNode.Tests.Billing;

/// <summary>
/// The licensing server as a test answers it: each "METHOD route" gets the status and body set
/// for it, anything else a 404. It keeps what it was asked.
/// </summary>
sealed class FakeLicensingServer : HttpMessageHandler
{
    readonly Dictionary<string, (HttpStatusCode Status, object Body)> answers = new();
    readonly string folder = Directory.CreateTempSubdirectory("tethernode-billing-").FullName;

    public List<string> Requests { get; } = new();
    public List<(HttpRequestMessage Request, string Body)> Received { get; } = new();

    public LicensingSession Session { get; }
    public LicensingClient Client { get; }

    public FakeLicensingServer()
    {
        Session = new LicensingSession(FilePath("session.dat"));
        Client = new LicensingClient(Session, new Uri("https://licensing.test/"), this);
    }

    public string FilePath(string name) => Path.Combine(folder, name);

    public FakeLicensingServer Answer(HttpMethod method, string route, HttpStatusCode status, object body)
    {
        answers[method + " " + route] = (status, body);
        return this;
    }

    /// <summary>
    /// Signs in through ServerAccountService. The session is kept with DPAPI, so the tests that call
    /// this are WindowsFact or WindowsTheory.
    /// </summary>
    public async Task SignInAsync()
    {
        Answer(HttpMethod.Post, AccountRoutes.SignIn, HttpStatusCode.OK,
            new SessionResponse("session-token", new AccountDto("fan@example.com", DateTimeOffset.UtcNow)));
        Assert.True((await new ServerAccountService(Client, Session).SignInAsync("fan@example.com", "secret123")).Succeeded);
    }

    /// <summary>
    /// An address on this machine where nothing listens.
    /// </summary>
    public static Uri Unreachable()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://{IPAddress.Loopback}:{port}/");
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var key = request.Method + " " + request.RequestUri!.AbsolutePath.TrimStart('/');
        Requests.Add(key);
        Received.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        var (status, body) = answers.GetValueOrDefault(key, (HttpStatusCode.NotFound, new ApiError("not_found", "No such route.")));
        return new HttpResponseMessage(status) { Content = JsonContent.Create(body, body.GetType()) };
    }
}
