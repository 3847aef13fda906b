/*
 * Starts single-use TCP servers on a loopback port chosen by the OS, and hands back that port plus
 * a task that completes with what the client sent. Each server accepts one connection, stops
 * listening at once, speaks just enough SMTP or HTTP/1.1 for the client to finish, and returns the
 * captured text. SelfSigned supplies a certificate for the HTTP server's TLS mode, and RepoRoot
 * finds the repository by walking up from the test output folder.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MiriTo.Tests.Engine;

// Tiny one-shot servers on loopback for the notification and update tests.
static class LoopbackServers {
    // Accepts one SMTP session and returns the DATA it was given.
    public static (int Port, Task<string> Message) SmtpSink() {
        // Port 0 asks the OS for a free port; LocalEndpoint reports the real port once Start has
        // bound it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Serve is called before the return, so it is already waiting to accept when the caller
        // receives the port. The caller awaits the task for the result.
        async Task<string> Serve() {
            using var client = await listener.AcceptTcpClientAsync();
            // Stopping after the first accept refuses any later connection, which keeps the server
            // one-shot.
            listener.Stop();
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            // SMTP lines end in CRLF, and AutoFlush sends each reply at once, so the client is
            // never left waiting on a buffered response.
            using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 sink ready");
            var data = new StringBuilder();
            // The loop ends on QUIT, or when the client closes the connection and ReadLineAsync
            // returns null.
            while (await reader.ReadLineAsync() is { } line) {
                var verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb is "EHLO" or "HELO") await writer.WriteLineAsync("250 sink");
                else if (verb == "DATA") {
                    await writer.WriteLineAsync("354 go on");
                    while (await reader.ReadLineAsync() is { } body && body != ".") data.AppendLine(body);
                    await writer.WriteLineAsync("250 queued");
                }
                else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
                else await writer.WriteLineAsync("250 ok");
            }
            // AppendLine has rejoined the lines with the platform newline, not CRLF.
            return data.ToString();
        }
        return (((IPEndPoint)listener.LocalEndpoint).Port, Serve());
    }

    // Answers one HTTP request with the given body and returns the request's body; over TLS with
    // the given certificate when there is one.
    public static (int Port, Task<string> Body) Http(string answer, X509Certificate2? certificate = null) {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        async Task<string> Serve() {
            using var client = await listener.AcceptTcpClientAsync();
            listener.Stop();
            Stream stream = client.GetStream();
            if (certificate is not null) {
                var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(certificate);
                stream = tls;
            }
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)stream.ReadByte());
            // "Content-Length:" is 15 characters, so h[15..] is the value. With no such header,
            // FirstOrDefault gives 0 and the body read below takes nothing.
            var length = head.ToString().Split("\r\n")
                .Where(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(h => int.Parse(h[15..].Trim())).FirstOrDefault();
            var body = new byte[length];
            // ReadExactlyAsync waits until the whole declared body has arrived.
            await stream.ReadExactlyAsync(body);
            var reply = Encoding.UTF8.GetBytes(answer);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(reply);
            await stream.FlushAsync();
            // The stream is closed here, before the outer using disposes the client.
            await stream.DisposeAsync();
            return Encoding.UTF8.GetString(body);
        }
        return (((IPEndPoint)listener.LocalEndpoint).Port, Serve());
    }

    public static X509Certificate2 SelfSigned() {
        using var key = RSA.Create(2048);
        // The subject names the loopback address. The webhook test's handler matches the
        // certificate by thumbprint, not by name.
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day back to a day ahead, so a small clock difference cannot make it not yet
        // valid.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exporting to PFX and loading it back gives a standalone certificate that carries the
        // private key, independent of the disposed made and key. The null is the PFX password.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    // The repository's root, found from the test's output folder.
    public static string RepoRoot() {
        // Walks up the parent folders until one contains a stubs directory. Reaching the root of
        // the file system without one throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
