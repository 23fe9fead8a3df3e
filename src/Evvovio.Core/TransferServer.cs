/*
 * Runs an HTTPS file-receiving server with UDP multicast discovery, using a self-signed
 * certificate whose SHA-256 fingerprint identifies this instance. A sender first posts a file list
 * to prepare-upload, where it is validated, rate-limited and handed to the Approve callback. It
 * receives a session id and one random token per file, then streams each file to upload with those
 * values. The session map, per-address attempt counters and the lifetime token are shared by the
 * HTTP handlers, the cleanup loop and the discovery loops. StartAsync must run before anything is
 * served, and DisposeAsync cancels everything and releases the certificate last.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Evvovio.Core;

public sealed class TransferServer : IAsyncDisposable
{
    /// <summary>
    /// 20 GiB cap on any single offered file, checked at prepare time before the per-request body
    /// limit is raised to the declared size.
    /// </summary>
    public const long MaxFileSize = 20L * 1024 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly X509Certificate2 certificate;

    private WebApplication? app;
    private UdpClient? udp;
    private Task? discoveryTask, announceTask, cleanupTask;
    public string Destination { get; set; }
    public string Alias { get; set; } = "Evvovio · " + Environment.MachineName;
    public int Port { get; }
    public string Fingerprint { get; }
    public string Pin { get; } = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    public bool Accepting { get; set; } = true;
    public Func<IncomingOffer, CancellationToken, Task<bool>>? Approve { get; set; }
    public event Action<TransferUpdate>? Progress;
    public event Action<string>? Notice;
    /// <summary>
    /// negotiation admits one prepare request at a time, so approval prompts never overlap; writes
    /// lets at most three uploads stream to disk at once.
    /// </summary>
    private readonly SemaphoreSlim negotiation = new(1, 1), writes = new(3, 3);
    private readonly ConcurrentDictionary<string, Session> sessions = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Per remote address: the number of prepare requests in the current one-minute window and when
    /// that window started.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, DateTime Last)> attempts = new();

    public TransferServer(string destination, int port = 53317)
    {
        Destination = destination; Port = port;
        // The RSA key and the generated certificate are disposed on leaving the constructor; only
        // the reloaded PKCS#12 copy is kept.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Evvovio Transfer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        // Validity starts five minutes in the past so a peer whose clock runs slightly behind
        // still accepts it, and lasts seven days. Each construction makes a new key, so
        // Fingerprint changes per instance.
        using var generated = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
        certificate = X509CertificateLoader.LoadPkcs12(generated.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.DefaultKeySet);
        // Lowercase hex of SHA-256 over the DER bytes, 64 characters; discovery also compares
        // against it to drop this instance's own packets.
        Fingerprint = Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();
    }

    /// <summary>
    /// Returns distinct IPv4 unicast addresses of interfaces that are up and not loopback; used
    /// both to join the multicast group and to send announcements per interface.
    /// </summary>
    public static string[] LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).Distinct().ToArray();
    /// <summary>
    /// Descriptor served over HTTP and multicast; announce is true when peers are asked to reply
    /// and false in replies.
    /// </summary>
    private object Info(bool announce = false) => new
    {
        alias = Alias, version = "2.1", deviceModel = "Evvovio for Windows", deviceType = "desktop",
        fingerprint = Fingerprint, port = Port, protocol = "https", download = false, announce
    };

    public async Task StartAsync(bool discovery = true)
    {
        Directory.CreateDirectory(Destination);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => {
            // Request bodies default to 1 MiB, which bounds prepare JSON; UploadAsync raises the
            // limit per request to the file's declared size.
            k.AddServerHeader = false; k.Limits.MaxRequestBodySize = 1024 * 1024;
            k.Limits.MaxConcurrentConnections = 32; k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
            k.ListenAnyIP(Port, o => { o.Protocols = HttpProtocols.Http1; o.UseHttps(certificate); });
        });
        app = builder.Build();
        app.MapGet("/api/localsend/v2/info", () => Results.Json(Info()));
        app.MapPost("/api/localsend/v2/register", () => Results.Json(Info()));
        app.MapPost("/api/localsend/v2/prepare-upload", (Delegate)PrepareAsync);
        app.MapPost("/api/localsend/v2/upload", (Delegate)UploadAsync);
        app.MapPost("/api/localsend/v2/cancel", (HttpContext ctx) => {
            string id = ctx.Request.Query["sessionId"].ToString();
            // Only the address that created the session may cancel it; unknown ids and other
            // addresses both get 403.
            if (!sessions.TryGetValue(id, out var s) || s.Address != Address(ctx)) return Results.StatusCode(403);
            s.Cancel.Cancel(); sessions.TryRemove(id, out _); Notice?.Invoke("cancelled"); return Results.Ok();
        });
        // The cleanup loop starts only after Kestrel is listening, and discovery is optional.
        await app.StartAsync(lifetime.Token); cleanupTask = CleanupAsync();
        if (discovery) StartDiscovery();
    }
    /// <summary>
    /// Maps IPv4-mapped IPv6 addresses to plain IPv4 so the same peer compares equal across
    /// requests; an unknown address yields an empty string.
    /// </summary>
    private static string Address(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";
    private sealed class Slot(FileOffer file)
    {
        public readonly FileOffer File = file;
        public readonly string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        /// <summary>
        /// 0 = not started, 1 = uploading, 2 = finished either way; moves only forward, so each
        /// file id can be uploaded once, even after a failed attempt.
        /// </summary>
        public int State;
    }
    private sealed class Session
    {
        public readonly string Address, Folder;
        public readonly Dictionary<string, Slot> Files;
        public readonly CancellationTokenSource Cancel = new();
        /// <summary>
        /// Expires two hours after creation and is pushed forward by every received chunk.
        /// </summary>
        public DateTime Expires = DateTime.UtcNow.AddHours(2);
        public Session(string address, string folder, IEnumerable<FileOffer> files) { Address = address; Folder = folder; Files = files.ToDictionary(x => x.Id, x => new Slot(x)); }
    }
    public static bool ValidFileName(string name)
    {
        // Names up to 180 characters that do not end in a dot or space pass this first check.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 180 || name.EndsWith('.') || name.EndsWith(' ')) return false;
        if (name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c))) return false;
        // Only the part before the first dot is checked, so "con.txt" yields stem "CON" and is
        // rejected, and "COM1.log" is rejected, while "COM10" (length 5) passes.
        string stem = name.Split('.')[0].ToUpperInvariant();
        return stem is not "CON" and not "PRN" and not "AUX" and not "NUL" and not "CONIN$" and not "CONOUT$" &&
        !(stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && "123456789¹²³".Contains(stem[3]));
    }
    private async Task<IResult> PrepareAsync(HttpContext ctx)
    {
        string address = Address(ctx), folder = Destination;
        await negotiation.WaitAsync();
        try
        {
            if (!Accepting) return Results.StatusCode(423);
            // Every prepare request counts, not just failed ones; the window's start time is kept
            // on increments, so within one minute of the first request the seventh gets 429. After
            // a minute the count resets to 1.
            int bad = attempts.AddOrUpdate(address, (1, DateTime.UtcNow), (_, p) => DateTime.UtcNow - p.Last > TimeSpan.FromMinutes(1) ? (1, DateTime.UtcNow) : (p.Count + 1, p.Last)).Count;
            if (bad > 6) return Results.StatusCode(429);
            var request = await JsonDocument.ParseAsync(ctx.Request.Body); var root = request.RootElement;
            string alias = root.GetProperty("info").GetProperty("alias").GetString() ?? "";
            // An empty files object is rejected before any offer is built.
            if (!root.GetProperty("files").EnumerateObject().Any()) return Results.BadRequest();
            var offered = new List<FileOffer>();
            foreach (var p in root.GetProperty("files").EnumerateObject())
            {
                // Each entry's key must equal its id field, so a file's key and id can never
                // disagree.
                if (!p.Value.TryGetProperty("id", out var idValue) || idValue.GetString() != p.Name) return Results.BadRequest();
                offered.Add(FileOffer.From(p.Value));
            }
            // A JSON object can repeat a key, and EnumerateObject yields every occurrence, so
            // duplicates are rejected explicitly.
            if (offered.GroupBy(f => f.Id).Any(g => g.Count() > 1)) return Results.BadRequest();
            if (offered.Any(f => f.Size > MaxFileSize || !ValidFileName(f.FileName) || f.FileType == null || f.FileType.Contains('/') || f.FileType.Contains('\\'))) return Results.BadRequest();
            // Checked again because parsing the body awaited and Accepting may have changed
            // meanwhile.
            if (!Accepting) return Results.StatusCode(423);
            // Copied to a local so the null check and the call use the same delegate.
            var decision = Approve;
            if (decision is null) return Results.StatusCode(403);
            bool allowed = await decision(new IncomingOffer { Sender = alias, Address = address, DeviceModel = root.GetProperty("info").TryGetProperty("deviceModel", out var m) ? m.GetString() : null, Files = offered }, lifetime.Token);
            if (!allowed) return Results.StatusCode(403);
            // 24 random bytes give a 48-character hex id; it maps to a session bound to the
            // caller's address and the destination captured at request start.
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            sessions[id] = new Session(address, folder, offered);
            // The response maps each file id to its 64-character upload token.
            var files = sessions[id].Files.ToDictionary(x => x.Key, x => x.Value.Token);
            return Results.Json(new { sessionId = id, files });
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or JsonException or OverflowException) { return Results.BadRequest(); }
        finally { negotiation.Release(); }
    }
    private async Task<IResult> UploadAsync(HttpContext ctx)
    {
        string id = ctx.Request.Query["sessionId"].ToString();
        // The session must exist, belong to the caller's address and not have expired; any failure
        // looks the same (403).
        if (!sessions.TryGetValue(id, out var s) || s.Address != Address(ctx) || s.Expires < DateTime.UtcNow) return Results.StatusCode(403);
        if (!s.Files.TryGetValue(ctx.Request.Query["fileId"].ToString(), out var slot) || slot.Token != ctx.Request.Query["token"].ToString()) return Results.StatusCode(403);
        // Atomically claims the slot, so concurrent or repeated uploads of one file get 409.
        if (Interlocked.CompareExchange(ref slot.State, 1, 0) != 0) return Results.StatusCode(409);
        var limit = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (limit is { IsReadOnly: false }) limit.MaxRequestBodySize = slot.File.Size;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, s.Cancel.Token, lifetime.Token);
        bool acquired = false;
        string temp = Path.Combine(s.Folder, ".evvovio-" + Guid.NewGuid().ToString("N") + ".partial");
        long bytes = 0;
        bool success = false;
        try
        {
            await writes.WaitAsync(linked.Token); acquired = true;
            // A declared Content-Length that differs from the offered size is refused; a missing
            // one is allowed and checked while reading.
            if (ctx.Request.ContentLength is { } length && length != slot.File.Size) return Results.BadRequest();
            var buffer = new byte[128 * 1024];
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, useAsync: true))
            {
                var last = DateTime.MinValue; int read;
                while ((read = await ctx.Request.Body.ReadAsync(buffer, linked.Token)) > 0)
                {
                    // Stops as soon as the running total exceeds the offered size, e.g. the first
                    // chunk past 1,000 bytes for a 1,000-byte file.
                    bytes += read; if (bytes > slot.File.Size) return Results.BadRequest();
                    hasher.AppendData(buffer, 0, read); UsbImport.AuthorizeTransfer?.Invoke();
                    await output.WriteAsync(buffer.AsMemory(0, read), linked.Token);
                    // Each chunk extends the session's expiry, so a long transfer is not removed
                    // by the cleanup loop.
                    s.Expires = DateTime.UtcNow.AddHours(2);
                    // Progress events are limited to one per 200 ms.
                    if (DateTime.UtcNow - last > TimeSpan.FromMilliseconds(200)) { last = DateTime.UtcNow; Progress?.Invoke(new(slot.File.FileName, bytes, slot.File.Size, "receiving")); }
                }
                await output.FlushAsync(linked.Token);
            }
            if (bytes != slot.File.Size) return Results.BadRequest();
            string digest = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
            // The hash is checked only when the sender supplied one; a mismatch yields 422, and
            // the temp file is deleted in finally.
            if (slot.File.Sha256 != null && !digest.Equals(slot.File.Sha256, StringComparison.OrdinalIgnoreCase)) return Results.StatusCode(422);
            // A cancellation that arrives after the last chunk still discards the file instead of
            // publishing it.
            linked.Token.ThrowIfCancellationRequested();
            string final = Path.Combine(s.Folder, slot.File.FileName);
            // Move without overwrite; on a name clash "report.pdf" becomes "report (1).pdf", then
            // "report (2).pdf", and so on. At the 10,000th attempt the filter fails and the
            // IOException becomes a 400.
            for (int i = 1; ; i++)
            {
                try { File.Move(temp, final, false); break; }
                catch (IOException) when (File.Exists(final) && i < 10000) { final = Path.Combine(s.Folder, Path.GetFileNameWithoutExtension(slot.File.FileName) + $" ({i})" + Path.GetExtension(slot.File.FileName)); }
            }
            success = true; Progress?.Invoke(new(slot.File.FileName, bytes, slot.File.Size, "complete", final, digest)); return Results.Ok();
        }
        catch (OperationCanceledException) { return Results.StatusCode(499); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Notice?.Invoke("transfer-error"); return Results.StatusCode(400); }
        finally
        {
            // After a successful move the temp path no longer exists, so this only removes partial
            // or rejected data.
            if (File.Exists(temp)) { try { File.Delete(temp); } catch { } }
            if (!success) Progress?.Invoke(new(slot.File.FileName, bytes, slot.File.Size, "failed"));
            // The write slot is released only if it was actually acquired, since WaitAsync may
            // have been cancelled.
            Interlocked.Exchange(ref slot.State, 2); if (acquired) writes.Release();
            // The session is dropped once every file has finished, successfully or not.
            if (s.Files.Values.All(f => Volatile.Read(ref f.State) == 2)) sessions.TryRemove(id, out _);
        }
    }
    /// <summary>
    /// Cancelling a session's token aborts its running uploads through their linked token, and they
    /// answer 499.
    /// </summary>
    public void CancelAll() { foreach (var pair in sessions) { pair.Value.Cancel.Cancel(); sessions.TryRemove(pair.Key, out _); } }
    /// <summary>
    /// Every 30 seconds, removes and cancels expired sessions and forgets attempt counters idle for
    /// over two minutes; the loop ends when lifetime is cancelled.
    /// </summary>
    private async Task CleanupAsync() { try { while (!lifetime.IsCancellationRequested) { await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token); foreach (var p in sessions.Where(p => p.Value.Expires < DateTime.UtcNow).ToArray()) if (sessions.TryRemove(p.Key, out var s)) s.Cancel.Cancel(); foreach (var p in attempts.Where(p => DateTime.UtcNow - p.Value.Last > TimeSpan.FromMinutes(2)).ToArray()) attempts.TryRemove(p.Key, out _); } } catch (OperationCanceledException) { } }
    private void StartDiscovery()
    {
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Binds to the same port number as the HTTPS listener, on any address. TTL 1 keeps
            // packets on the local subnet, and loopback is off so the socket does not hear its own
            // sends.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port)); udp.MulticastLoopback = false; udp.Ttl = 1;
            // Joins the group once per local interface; an interface that fails to join is
            // skipped.
            foreach (string local in LocalAddresses()) try { udp.JoinMulticastGroup(IPAddress.Parse("224.0.0.167"), IPAddress.Parse(local)); } catch (SocketException) { }
            discoveryTask = ListenAsync(); announceTask = AnnounceLoopAsync();
        }
        catch (SocketException) { Notice?.Invoke("discovery-error"); }
    }
    public async Task AnnounceAsync(bool announce = true)
    {
        if (udp == null) return;
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(Info(announce), Json);
        foreach (string local in LocalAddresses())
        try
        {
            // A separate socket bound to each local address makes the announcement leave through
            // every interface, not just the default route.
            using var sender = new UdpClient(new IPEndPoint(IPAddress.Parse(local), 0));
            sender.Ttl = 1;
            await sender.SendAsync(bytes, new IPEndPoint(IPAddress.Parse("224.0.0.167"), Port), lifetime.Token);
        }
        catch (SocketException) { }
    }
    /// <summary>
    /// Announces every 15 seconds until lifetime is cancelled.
    /// </summary>
    private async Task AnnounceLoopAsync() { try { while (!lifetime.IsCancellationRequested) { await AnnounceAsync(); await Task.Delay(15000, lifetime.Token); } } catch (OperationCanceledException) { } }
    private async Task ListenAsync()
    {
        DateTime lastReply = DateTime.MinValue;
        // Drops packets over 8 KiB, non-JSON packets and this instance's own fingerprint, and
        // answers announcements with a non-announcing descriptor at most once per second.
        try { while (!lifetime.IsCancellationRequested && udp != null) { var result = await udp.ReceiveAsync(lifetime.Token); if (result.Buffer.Length > 8192) continue; try { using var doc = JsonDocument.Parse(result.Buffer); var r = doc.RootElement; if (r.TryGetProperty("fingerprint", out var f) && f.GetString() == Fingerprint) continue; if (r.TryGetProperty("announce", out var a) && a.ValueKind == JsonValueKind.True && DateTime.UtcNow - lastReply > TimeSpan.FromSeconds(1)) { lastReply = DateTime.UtcNow; await AnnounceAsync(false); } } catch (JsonException) { } } }
        catch (OperationCanceledException) { } catch (ObjectDisposedException) { } catch (SocketException) { Notice?.Invoke("discovery-error"); }
    }
    public async ValueTask DisposeAsync()
    {
        // Order matters: stop accepting, cancel the lifetime token (ends loops and in-flight
        // uploads), cancel sessions, then dispose the UDP socket so a pending receive ends.
        Accepting = false; lifetime.Cancel(); CancelAll(); udp?.Dispose();
        if (app != null) { await app.StopAsync(); await app.DisposeAsync(); }
        foreach (var task in new[] { discoveryTask, announceTask, cleanupTask }) if (task != null) { try { await task; } catch (OperationCanceledException) { } }
        // Disposed last, after Kestrel has stopped using it for TLS.
        certificate.Dispose();
    }
}
