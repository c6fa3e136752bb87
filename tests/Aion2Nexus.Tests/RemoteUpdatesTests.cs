/*
 * Runs RemoteUpdates against an in-process HTTP server on the loopback address, covering version
 * checks, download progress and SHA-256 verification of the installer. Each test sets the server's
 * Manifest and Installer before calling CheckAsync. DownloadAsync then uses the release that check
 * returned.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using AionMeter;
using Xunit;

namespace Aion2Nexus.Tests;

public sealed class RemoteUpdatesTests
{
    // Serves latest.json and /setup.exe on 127.0.0.1 until disposed, or for at most 20 seconds.
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener listener = new();
        readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(20));
        public Uri Address { get; }
        public object? Manifest;
        public byte[] Installer = [];

        public UpdateServer()
        {
            // Binding a TcpListener to port 0 gets a free port number from the OS. It is released
            // before HttpListener takes the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Address.ToString());
            listener.Start();
            // Stopping the listener on cancel, whether by timeout or Dispose, makes
            // GetContextAsync throw so that Serve returns.
            stop.Token.Register(listener.Stop);
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                // Unknown paths get 404, and a null Manifest serialises to the JSON null literal.
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/latest.json" => JsonSerializer.SerializeToUtf8Bytes(Manifest),
                    "/setup.exe" => Installer,
                    _ => null
                };
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Builds a manifest entry whose url points back at this server's setup.exe. Its sha256 is
        /// the lowercase hex hash of the given bytes, and its size matches their length.
        /// </summary>
        public object Release(string version, byte[] bytes) => new
        {
            version, url = new Uri(Address, "setup.exe").ToString(), sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            size = bytes.LongLength, notes = "Fixes", publishedUtc = DateTimeOffset.UtcNow
        };

        public void Dispose() { stop.Cancel(); listener.Close(); }
    }

    sealed class Recorder : IProgress<int> { public List<int> Values = []; public void Report(int value) => Values.Add(value); }

    static byte[] Bytes(int length) { var b = new byte[length]; Random.Shared.NextBytes(b); return b; }

    [Fact]
    public async Task Check_offers_a_newer_release_and_not_the_running_version()
    {
        using var server = new UpdateServer();
        using var updates = new RemoteUpdates(server.Address);
        server.Manifest = server.Release("1000.0.0", [1]);
        Assert.Equal("1000.0.0", (await updates.CheckAsync(CancellationToken.None))?.Version);
        // Both the running version and the same version with a trailing .0 must count as not
        // newer.
        foreach (var same in new[] { RemoteUpdates.DisplayVersion, RemoteUpdates.DisplayVersion + ".0" })
        {
            server.Manifest = server.Release(same, [1]);
            Assert.Null(await updates.CheckAsync(CancellationToken.None));
        }
    }

    [Fact]
    public async Task Download_reports_progress_and_returns_the_verified_installer()
    {
        using var server = new UpdateServer();
        using var updates = new RemoteUpdates(server.Address);
        // 600,000 bytes, so more than one progress report arrives before the final 100.
        server.Installer = Bytes(600_000);
        server.Manifest = server.Release("1000.0.0", server.Installer);
        var release = await updates.CheckAsync(CancellationToken.None);
        var progress = new Recorder();
        var path = await updates.DownloadAsync(release!, progress, CancellationToken.None);
        try
        {
            Assert.Equal(server.Installer, File.ReadAllBytes(path));
            Assert.StartsWith(Path.GetTempPath(), path);
            Assert.True(progress.Values.Count > 1);
            Assert.Equal(100, progress.Values[^1]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Download_refuses_an_installer_whose_bytes_differ_from_the_manifest()
    {
        using var server = new UpdateServer();
        using var updates = new RemoteUpdates(server.Address);
        server.Installer = Bytes(4096);
        // The manifest hash comes from different random bytes, so the served installer cannot
        // match. No setup.exe may be left under the temp updates folder.
        server.Manifest = server.Release("1000.0.0", Bytes(4096));
        var release = await updates.CheckAsync(CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(release!, new Recorder(), CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Aion2Nexus", "updates", "setup.exe")));
    }
}
