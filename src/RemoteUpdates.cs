/*
 * Fetches the release manifest, compares its version with the assembly version, and streams the
 * named installer into a temp folder while reporting whole-percent progress. The download is then
 * checked against the listed size and SHA-256, and a failure at any step deletes the partial file.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace AionMeter;

/// <summary>
/// Reads the release manifest (latest.json) from the update server and downloads the installer it names.
/// </summary>
public sealed class RemoteUpdates(Uri? server = null) : IDisposable
{
    static readonly Version Current = typeof(RemoteUpdates).Assembly.GetName().Version!;
    public static string DisplayVersion { get; } = Current.ToString(3);
    readonly HttpClient http = new() { BaseAddress = server ?? new Uri("https://nexus-updates.example/") };

    public async Task<NexusRelease?> CheckAsync(CancellationToken token)
    {
        var release = await http.GetFromJsonAsync<NexusRelease>("latest.json", token);
        // Returns only a strictly newer version; an equal or older one gives null. A malformed
        // version string throws.
        return release is not null && Version.Parse(release.Version) > Current ? release : null;
    }

    public async Task<string> DownloadAsync(NexusRelease release, IProgress<int> progress, CancellationToken token)
    {
        // A relative Url resolves against the base address; an absolute one is used as is.
        var uri = new Uri(http.BaseAddress!, release.Url);
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Aion2Nexus", "updates")).FullName;
        // The file is named after the URL's last path segment. An earlier download with that name
        // is overwritten.
        var path = Path.Combine(folder, Path.GetFileName(uri.LocalPath));
        try
        {
            // ResponseHeadersRead returns before the body arrives, so the installer is streamed
            // rather than buffered in memory.
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(token);
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long done = 0; int read, last = -1;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    done += read;
                    // Progress is based on the manifest size. Max(1, ...) avoids division by zero
                    // when Size is 0, and the cap keeps it at 100. For example, 40,960 of 81,920
                    // bytes reports 50. Only changes are reported.
                    var percent = (int)Math.Min(100, done * 100 / Math.Max(1, release.Size));
                    if (percent != last) progress.Report(last = percent);
                }
            }
            // The using block has already closed the file, so it can be reopened here for hashing.
            await ReleaseSecurity.VerifyFileAsync(path, release, token);
            return path;
        }
        catch { File.Delete(path); throw; }
    }

    public void Dispose() => http.Dispose();
}

public static class ReleaseSecurity
{
    /// <summary>
    /// The cheap length check runs before hashing. ToHexString yields uppercase, hence the
    /// case-insensitive compare.
    /// </summary>
    public static async Task VerifyFileAsync(string path, NexusRelease release, CancellationToken token)
    {
        await using var file = File.OpenRead(path);
        if (file.Length != release.Size) throw new InvalidDataException($"The installer has {file.Length} bytes; the release lists {release.Size}.");
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, token));
        if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The installer's SHA-256 does not match the release.");
    }
}
