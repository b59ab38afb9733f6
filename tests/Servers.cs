using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace JalveNix.Launcher.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 that stands in for the site, account and update servers:
/// every request goes to the given function, which gives the status and the body.
/// </summary>
sealed class Loopback : IDisposable
{
    /// <summary>
    /// Closed by Dispose, which also ends the serving loop.
    /// </summary>
    private readonly HttpListener listener = new();
    public string Address { get; }
    public List<string> Paths { get; } = new();

    public Loopback(Func<string, string, (int Status, byte[] Body)> answer)
    {
        // Binding port 0 makes the system pick a free port; the probe is released at once so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Address);
        listener.Start();
        // Serves one request at a time on a pool thread until the listener stops listening.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The request body is read in full as text before the answer function sees it,
                // together with the path.
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var path = context.Request.Url!.AbsolutePath;
                // The lock is needed because paths are added on the pool thread while a test may
                // read the list.
                lock (Paths) Paths.Add(path);
                var (status, bytes) = answer(path, body);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

/// <summary>
/// Answers the requests of a class's own HttpClient, put in place of its field, so that its
/// real download address is kept.
/// </summary>
sealed class Answer(Func<Uri, byte[]> reply) : HttpMessageHandler
{
    /// <summary>
    /// Replaces the private instance field named http; an owner without that field makes GetField
    /// return null and the call throw.
    /// </summary>
    public static void Into(object owner, Func<Uri, byte[]> reply) =>
        owner.GetType().GetField("http", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(owner, new HttpClient(new Answer(reply)));

    /// <summary>
    /// Every request gets status 200 with the bytes from reply, so an address that reply cannot
    /// answer fails inside reply.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
        Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(reply(request.RequestUri!)) });
}

static class Folder
{
    public static string New()
    {
        var path = Path.Combine(Path.GetTempPath(), "jalvenix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

static class Package
{
    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var output = new MemoryStream();
        // The archive must be disposed before ToArray, or the zip's central directory is never
        // written.
        using (var archive = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                // Each writer is disposed before the next CreateEntry, because in Create mode only
                // one entry can be open at a time.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return output.ToArray();
    }

    public static string Sha(byte[] data) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));
}
