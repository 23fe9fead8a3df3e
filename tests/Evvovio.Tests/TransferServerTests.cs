using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Evvovio.Core;

namespace Evvovio.Tests;

public sealed class TransferServerTests : IAsyncLifetime
{
    readonly string folder = Directory.CreateTempSubdirectory("evvovio-receive-").FullName;
    readonly TransferServer server;
    readonly HttpClient client;
    readonly List<TransferUpdate> updates = [];

    public TransferServerTests()
    {
        // Every offer is approved unless a test replaces Approve.
        server = new TransferServer(folder, FreePort()) { Approve = (_, _) => Task.FromResult(true) };
        server.Progress += update => { lock (updates) updates.Add(update); };
        // Pins the certificate as LocalSend does: its SHA-256 must be the announced fingerprint.
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => Hash(cert!.RawData) == server.Fingerprint };
        client = new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{server.Port}/api/localsend/v2/") };
    }
    /// <summary>
    /// Discovery is off so most tests stay off multicast. The discovery test starts its own server.
    /// </summary>
    public Task InitializeAsync() => server.StartAsync(discovery: false);
    public async Task DisposeAsync() { client.Dispose(); await server.DisposeAsync(); }

    static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
    static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    Task<HttpResponseMessage> Prepare(params (string Id, string Name, long Size, string? Sha256)[] files) => client.PostAsJsonAsync("prepare-upload", new
    {
        info = new { alias = "Phone", deviceModel = "Pixel" },
        files = files.ToDictionary(f => f.Id, f => new { id = f.Id, fileName = f.Name, size = f.Size, fileType = "image/jpeg", sha256 = f.Sha256 })
    });
    async Task<(string Session, JsonElement Tokens)> Accept(params (string Id, string Name, long Size, string? Sha256)[] files)
    {
        var response = await Prepare(files);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (body.GetProperty("sessionId").GetString()!, body.GetProperty("files"));
    }
    Task<HttpResponseMessage> Upload(string session, string id, string token, byte[] data) =>
        client.PostAsync($"upload?sessionId={session}&fileId={id}&token={token}", new ByteArrayContent(data));

    [Fact]
    public async Task InfoAndRegisterAnswerAliasAndFingerprint()
    {
        foreach (var response in new[] { await client.GetAsync("info"), await client.PostAsJsonAsync("register", new { alias = "Phone" }) })
        {
            var info = await response.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(server.Alias, info.GetProperty("alias").GetString());
            Assert.Equal(server.Fingerprint, info.GetProperty("fingerprint").GetString());
        }
    }

    [Fact]
    public async Task ReceivesApprovedOffer()
    {
        byte[] photo = RandomNumberGenerator.GetBytes(300_000), note = "hello"u8.ToArray();
        // The photo's hash is verified. The note is sent without one.
        var (session, tokens) = await Accept(("p", "photo.jpg", photo.Length, Hash(photo)), ("n", "note.txt", note.Length, null));
        Assert.Equal(HttpStatusCode.OK, (await Upload(session, "p", tokens.GetProperty("p").GetString()!, photo)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Upload(session, "n", tokens.GetProperty("n").GetString()!, note)).StatusCode);
        Assert.Equal(photo, File.ReadAllBytes(Path.Combine(folder, "photo.jpg")));
        Assert.Equal(note, File.ReadAllBytes(Path.Combine(folder, "note.txt")));
        var complete = updates.Single(u => u.State == "complete" && u.FileName == "photo.jpg");
        Assert.Equal((Path.Combine(folder, "photo.jpg"), Hash(photo)), (complete.Path, complete.Sha256));

        (session, tokens) = await Accept(("n", "note.txt", note.Length, null));
        Assert.Equal(HttpStatusCode.OK, (await Upload(session, "n", tokens.GetProperty("n").GetString()!, note)).StatusCode);
        Assert.Equal(note, File.ReadAllBytes(Path.Combine(folder, "note (1).txt")));
    }

    [Theory]
    [InlineData("declined", 403)]
    [InlineData("not accepting", 423)]
    [InlineData("..\\x", 400)]
    [InlineData("CON.txt", 400)]
    [InlineData("name.", 400)]
    [InlineData("seventh", 429)]
    public async Task PrepareRefuses(string kind, int status)
    {
        if (kind == "declined") server.Approve = (_, _) => Task.FromResult(false);
        if (kind == "not accepting") server.Accepting = false;
        // Six accepted prepares use up the one-minute allowance for 127.0.0.1.
        if (kind == "seventh") for (int i = 0; i < 6; i++) await Accept(("f", "a.txt", 1, null));
        // Kinds containing a dot are used as the file name. The rest offer "a.txt".
        Assert.Equal(status, (int)(await Prepare(("f", kind.Contains('.') ? kind : "a.txt", 1, null))).StatusCode);
    }

    [Theory]
    [InlineData("wrong token", 403)]
    [InlineData("twice", 409)]
    [InlineData("hash", 422)]
    [InlineData("longer", 400)]
    [InlineData("cancelled", 403)]
    public async Task UploadRefuses(string kind, int status)
    {
        byte[] data = "payload"u8.ToArray();
        // File "g" is never uploaded, so the session survives "f" finishing, and "twice" gets 409
        // rather than 403.
        var (session, tokens) = await Accept(("f", "a.txt", data.Length, kind == "hash" ? new string('0', 64) : null), ("g", "b.txt", 1, null));
        string token = kind == "wrong token" ? "00" : tokens.GetProperty("f").GetString()!;
        if (kind == "twice") Assert.Equal(HttpStatusCode.OK, (await Upload(session, "f", token, data)).StatusCode);
        // Cancel removes the session, so the upload gets 403.
        if (kind == "cancelled") (await client.PostAsync($"cancel?sessionId={session}", null)).EnsureSuccessStatusCode();
        Assert.Equal(status, (int)(await Upload(session, "f", token, kind == "longer" ? [.. data, 1] : data)).StatusCode);
        // A hash mismatch leaves neither the file nor its temporary copy.
        if (kind == "hash") Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public async Task AnswersDiscoveryAnnouncement()
    {
        int port = FreePort();
        // This test needs a second server with discovery on, on its own port.
        await using var discoverable = new TransferServer(folder, port);
        await discoverable.StartAsync();
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        foreach (string local in TransferServer.LocalAddresses()) udp.JoinMulticastGroup(IPAddress.Parse("224.0.0.167"), IPAddress.Parse(local));
        await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { alias = "Phone", fingerprint = "other", announce = true }), new IPEndPoint(IPAddress.Parse("224.0.0.167"), port));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        JsonElement message;
        // The loop skips our own datagram and the server's periodic announcements. It ends on the
        // server's reply, which has announce false.
        do message = JsonDocument.Parse((await udp.ReceiveAsync(timeout.Token)).Buffer).RootElement;
        while (message.GetProperty("fingerprint").GetString() != discoverable.Fingerprint || message.GetProperty("announce").GetBoolean());
    }
}
