/*
 * Runs the selector API server from the stubs folder as a child dotnet process and tests ApiClient
 * against it over HTTPS on localhost. ApiServer picks a free port, starts the process, waits until
 * the port accepts connections and runs cert-sync on the server's certificate. Client builds an
 * ApiClient whose family cache and protected connection store live in one folder. SelectorApiTests
 * share one server through the class fixture, while SelectorApiSessionTests create their own
 * because they stop and restart it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CalroRo.RevitSelector;
using Xunit;

/// <summary>Starts the selector API stand-in on a free localhost port and makes Mono trust its certificate.</summary>
public sealed class ApiServer : IDisposable
{
    /// <summary>
    /// Every server instance gets this same fixed folder for --data, and cert-sync reads
    /// localhost.crt from it.
    /// </summary>
    static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalroRo", "SelectorApi");
    Process process;
    /// <summary>
    /// Null means the server serves its own families; otherwise the path is passed with --families.
    /// </summary>
    readonly string families;
    public readonly int Port;
    public string Url => "https://localhost:" + Port + "/gp/revit/api/v1";

    public ApiServer() : this(null) { }
    /// <summary>families: the folder of family files to serve instead of the stand-in's own.</summary>
    internal ApiServer(string families)
    {
        this.families = families;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port, and the listener is stopped at once
        // so the server can bind that port.
        listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        Start();
        // The child's output is read to the end before waiting, so the process cannot block on a
        // full output pipe.
        using var sync = Process.Start(new ProcessStartInfo("cert-sync", "--user \"" + Path.Combine(Data, "localhost.crt") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        sync.StandardOutput.ReadToEnd(); sync.WaitForExit();
    }

    /// <summary>A restart forgets every token, registration and selection, as a new server would.</summary>
    public void Start()
    {
        var dll = Directory.GetFiles(Path.Combine(Paths.Root, "stubs", "SelectorApi", "bin"), "SelectorApi.dll", SearchOption.AllDirectories).First();
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + Port + " --data \"" + Data + "\"" + (families == null ? "" : " --families \"" + families + "\"")) { UseShellExecute = false, RedirectStandardOutput = true });
        // Reading one line waits for the server's first output before the port is polled.
        process.StandardOutput.ReadLine();
        // Up to 100 attempts 100 ms apart, about 10 seconds, end as soon as a TCP connection
        // succeeds; if none does, Start returns without error.
        for (int i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("localhost", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Kill is followed by a wait for exit, so a following Start begins only after the old process
    /// is gone.
    /// </summary>
    public void Stop() { process.Kill(); process.WaitForExit(); }
    public void Dispose() => Stop();

    public ApiClient Client(string store = null)
    {
        // Without a store each client gets a fresh temporary folder and so its own connection
        // state; passing the same folder lets clients share a stored connection.
        var folder = store ?? Path.Combine(Path.GetTempPath(), "calroro-api-" + Guid.NewGuid().ToString("N"));
        var settings = new Settings { api_url = Url, family_cache = Path.Combine(folder, "families") };
        // The handler neither follows redirects nor keeps cookies.
        return new ApiClient(settings, new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, new ProtectedConnectionStore(Url, folder));
    }

    /// <summary>
    /// Throws if no example request with that stem exists in the add-in's examples folder.
    /// </summary>
    public static JsonElement Request(string stem) => JsonDocument.Parse(File.ReadAllText(Path.Combine(Paths.Addin, "examples", stem + "-request.json"))).RootElement;
}

public class SelectorApiTests : IClassFixture<ApiServer>
{
    readonly ApiServer server;
    public SelectorApiTests(ApiServer server) { this.server = server; }

    [Fact]
    public async Task ConnectConfirmsTheInstallationAndItsCapabilities()
    {
        using var api = server.Client();
        await api.ConnectAsync(CancellationToken.None);
        Assert.True(api.Connected);
        // Identity is read after ConnectAsync, and its company object must carry the expected
        // name.
        Assert.Equal("GP Technics evaluatie", ApiClient.Text(api.Identity.GetProperty("company"), "name"));
    }

    [Theory]
    [InlineData("cooler-rectangular-right", "ACK")]
    [InlineData("heater-round-left", "CH-W")]
    [InlineData("changeover-round-left", "CC-W")]
    public async Task CalculateReturnsJudgedResultsOfTheModesFamily(string stem, string family)
    {
        using var api = server.Client();
        var selection = await api.CalculateAsync(ApiServer.Request(stem), Guid.NewGuid(), CancellationToken.None);
        Assert.Equal("matched", ApiClient.Text(selection, "status"));
        var results = selection.GetProperty("results").EnumerateArray().ToArray();
        Assert.NotEmpty(results);
        // Every result must belong to the family named for that stem, and at least one must meet
        // the requirements.
        Assert.All(results, r => Assert.Equal(family, ApiClient.Text(r, "family")));
        Assert.Contains(results, r => r.GetProperty("meets_requirements").GetBoolean());
    }

    [Fact]
    public async Task TheSameRetryKeyGivesTheSameSelectionAndOnlyItsInstallationMayRestoreIt()
    {
        using var api = server.Client();
        var key = Guid.NewGuid();
        var first = await api.CalculateAsync(ApiServer.Request("cooler-round-left"), key, CancellationToken.None);
        // The repeated call with the same key must give the same selection_id, and fetching by
        // that id must return identical JSON.
        var again = await api.CalculateAsync(ApiServer.Request("cooler-round-left"), key, CancellationToken.None);
        var id = ApiClient.Text(first, "selection_id");
        Assert.Equal(id, ApiClient.Text(again, "selection_id"));
        Assert.Equal(first.GetRawText(), (await api.SelectionAsync(id, CancellationToken.None)).GetRawText());
        // A second client has its own temporary store and so its own connection; the server must
        // answer 404 when it asks for the first client's selection.
        using var other = server.Client();
        var error = await Assert.ThrowsAsync<ApiException>(() => other.SelectionAsync(id, CancellationToken.None));
        Assert.Equal(404, error.Status);
    }

    [Fact]
    public async Task FamilyAndDatasheetDownloadsAreCheckedAndCached()
    {
        using var api = server.Client();
        var selection = await api.CalculateAsync(ApiServer.Request("heater-rectangular-right"), Guid.NewGuid(), CancellationToken.None);
        var product = selection.GetProperty("results")[0];
        var family = await api.DownloadFamilyAsync(product, CancellationToken.None);
        // The downloaded file's hash must equal the sha256 in the product's bim block.
        Assert.Equal(ApiClient.Text(product.GetProperty("bim"), "sha256"), ApiClient.Hash(File.ReadAllBytes(family)));
        // A changed cached file is not trusted: it is downloaded again.
        File.WriteAllText(family, "changed");
        // After the overwrite, the same path must come back with content that again hashes to the
        // expected value.
        Assert.Equal(family, await api.DownloadFamilyAsync(product, CancellationToken.None));
        Assert.Equal(ApiClient.Text(product.GetProperty("bim"), "sha256"), ApiClient.Hash(File.ReadAllBytes(family)));

        var pdf = await api.DownloadDatasheetAsync(selection, product, "nl_NL", CancellationToken.None);
        // The datasheet must be a PDF whose text starts with %PDF, and CachedDatasheet must find
        // the same path by selection id, product code and locale.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        Assert.Equal(pdf, api.CachedDatasheet(ApiClient.Text(selection, "selection_id"), ApiClient.Text(product, "product_code"), "nl_NL"));
    }

    [Fact]
    public async Task AWrongInstallationSecretIsRefused()
    {
        var folder = Path.Combine(Path.GetTempPath(), "calroro-api-" + Guid.NewGuid().ToString("N"));
        using (var api = server.Client(folder)) await api.ConnectAsync(CancellationToken.None);
        var store = new ProtectedConnectionStore(server.Url, folder);
        // The stored state gets a newly generated installation_secret and loses its refresh token,
        // so the next connect must authenticate with a secret the server never registered, and the
        // server refuses with 401.
        var state = store.Read();
        state.installation_secret = ConnectionState.Create().installation_secret;
        state.refresh_token = null;
        store.Write(state);
        using var impostor = server.Client(folder);
        var error = await Assert.ThrowsAsync<ApiException>(() => impostor.ConnectAsync(CancellationToken.None));
        Assert.Equal(401, error.Status);
    }
}

/// <summary>Restarts the server, so its own instance keeps these tests apart from the others.</summary>
public class SelectorApiSessionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own server, which Dispose
    /// stops.
    /// </summary>
    readonly ApiServer server = new();
    public void Dispose() => server.Dispose();

    [Fact]
    public async Task ARejectedTokenAndARefusedRefreshAreAnsweredByOneNewAuthentication()
    {
        var folder = Path.Combine(Path.GetTempPath(), "calroro-api-" + Guid.NewGuid().ToString("N"));
        using var api = server.Client(folder);
        await api.ConnectAsync(CancellationToken.None);
        var before = new ProtectedConnectionStore(server.Url, folder).Read().refresh_token;
        // The restart drops the server's tokens, so the next call's token is rejected and its
        // refresh refused; the client must authenticate anew once, succeed, and store a different
        // refresh token.
        server.Stop();
        server.Start();
        var selection = await api.CalculateAsync(ApiServer.Request("heater-round-right"), Guid.NewGuid(), CancellationToken.None);
        Assert.Equal("matched", ApiClient.Text(selection, "status"));
        Assert.NotEqual(before, new ProtectedConnectionStore(server.Url, folder).Read().refresh_token);
    }

    [Fact]
    public async Task RevokeDropsTheRefreshTokenAndTheNextCallRegistersAgain()
    {
        var folder = Path.Combine(Path.GetTempPath(), "calroro-api-" + Guid.NewGuid().ToString("N"));
        using var api = server.Client(folder);
        await api.ConnectAsync(CancellationToken.None);
        // Revoking must clear the stored refresh token and mark the client disconnected; a later
        // ConnectAsync registers again and stores a new token.
        await api.RevokeConnectionAsync(CancellationToken.None);
        Assert.Null(new ProtectedConnectionStore(server.Url, folder).Read().refresh_token);
        Assert.False(api.Connected);
        await api.ConnectAsync(CancellationToken.None);
        Assert.True(api.Connected);
        Assert.NotNull(new ProtectedConnectionStore(server.Url, folder).Read().refresh_token);
    }
}
