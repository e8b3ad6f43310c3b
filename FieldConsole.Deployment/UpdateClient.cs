/*
 * Fetches a signed release description, checks its RSA-PSS signature against an embedded or
 * supplied PEM public key, and validates the decoded release fields. CheckAsync reads at most 64
 * KiB from the fixed feed and passes the text to Verify. The returned UpdateRelease then drives
 * DownloadAsync, which streams the package into a fresh cache folder while hashing it. The file is
 * renamed to the setup name only once its size and SHA-256 both match. LaunchVerified rehashes
 * that file against the same release before starting it. One HttpClient serves every request and
 * is released by Dispose.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FieldConsole.Deployment;

public sealed class UpdateClient : IDisposable
{
    public const string DefaultFeed = "https://updates.example/stable.json";
    private readonly HttpClient _http;
    private readonly string _publicKey;
    public UpdateClient(HttpMessageHandler? handler = null, string? publicKey = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // The 20-minute limit leaves room for large package downloads, while the feed check adds
        // its own shorter limit through a linked token.
        _http.Timeout = TimeSpan.FromMinutes(20);
        using Stream? resource = typeof(UpdateClient).Assembly.GetManifestResourceStream("FieldConsole.Deployment.UpdatePublicKey.pem");
        using StreamReader reader = new(resource!);
        // An explicit key overrides the embedded PEM resource.
        _publicKey = publicKey ?? reader.ReadToEnd();
    }

    public UpdateRelease Verify(string text)
    {
        // Text longer than 65536 characters is rejected before any JSON parsing.
        if (text.Length > 65536) throw new InvalidDataException("更新信息过大。");
        SignedRelease signed = JsonSerializer.Deserialize<SignedRelease>(text) ?? throw new InvalidDataException("更新信息无效。");
        byte[] payload, signature;
        try
        {
            // A null field raises ArgumentNullException and bad base64 raises FormatException, and
            // both become InvalidDataException.
            payload = Convert.FromBase64String(signed.Payload);
            signature = Convert.FromBase64String(signed.Signature);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentNullException)
        {
            throw new InvalidDataException("更新签名格式无效。", exception);
        }
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(_publicKey);
        // The signature covers the decoded payload bytes, hashed with SHA-256 under PSS padding,
        // and the release JSON is parsed only after it verifies.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("更新签名校验失败。");
        UpdateRelease release = JsonSerializer.Deserialize<UpdateRelease>(payload) ?? throw new InvalidDataException("更新内容无效。");
        // Rejects another product, an unparsable version, a size outside 1 to 1,000,000,000 bytes,
        // a hash that is not 64 hex digits, or a URL that is not absolute https or carries user
        // info.
        if (release.Product != "FieldConsole" || !Version.TryParse(release.Version, out _) || release.Size is < 1 or > 1_000_000_000 || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit) || !Uri.TryCreate(release.Url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0)
            throw new InvalidDataException("更新包信息不符合要求。");
        return release;
    }

    public async Task<UpdateRelease> CheckAsync(CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The feed request gets 20 seconds on top of the caller's cancellation.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using HttpResponseMessage response = await _http.GetAsync(DefaultFeed, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        await using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using MemoryStream result = new();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // The check runs before each write, so the body never exceeds 65536 bytes; for
            // example, 65000 bytes held plus an 8192-byte read throws.
            if (result.Length + read > 65536) throw new InvalidDataException("更新信息超过限制。");
            result.Write(buffer, 0, read);
        }
        return Verify(Encoding.UTF8.GetString(result.ToArray()));
    }

    public async Task<string> DownloadAsync(UpdateRelease release, string cacheRoot, IProgress<DeploymentProgress>? progress, CancellationToken token)
    {
        // The cache root passes InstallLayout.CheckNoLinks before any directory is created under
        // it.
        InstallLayout.CheckNoLinks(cacheRoot);
        Directory.CreateDirectory(cacheRoot);
        // Each attempt gets its own random folder, so CreateNew on the partial file never meets a
        // leftover from another attempt.
        string folder = Path.Combine(cacheRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string partial = Path.Combine(folder, "package.part");
        string completed = Path.Combine(folder, "FieldConsole.Setup.exe");
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // A declared Content-Length must equal the signed size, and without the header the
            // running count below enforces it.
            if (response.Content.Headers.ContentLength is { } declared && declared != release.Size) throw new InvalidDataException("更新包大小不一致。");
            await using (Stream input = await response.Content.ReadAsStreamAsync(token))
            await using (FileStream output = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] buffer = new byte[131072];
                long received = 0;
                Stopwatch watch = Stopwatch.StartNew();
                long last = -100;
                int count;
                while ((count = await input.ReadAsync(buffer, token)) > 0)
                {
                    received += count;
                    // Stops as soon as the stream passes the signed size, before the extra bytes
                    // are hashed or written.
                    if (received > release.Size) throw new InvalidDataException("更新包长度超过签名记录。");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                    // Progress is reported roughly every 80 ms, and last starts at -100 so the
                    // first chunk reports at once (0 - (-100) = 100 ≥ 80).
                    if (watch.ElapsedMilliseconds - last >= 80)
                    {
                        // For example, 52428800 bytes received of 104857600 reports 50.0 percent
                        // and "50.0 / 100.0 MB".
                        progress?.Report(new DeploymentProgress(received * 100.0 / release.Size, "正在下载更新", $"{received / 1048576.0:F1} / {release.Size / 1048576.0:F1} MB"));
                        last = watch.ElapsedMilliseconds;
                    }
                }
                // A short stream or a hash mismatch fails here, and the hex comparison ignores
                // case.
                if (received != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("更新包完整性校验失败。");
            }
            // The rename happens only after the using block has closed the file and verification
            // has passed.
            File.Move(partial, completed);
            progress?.Report(new DeploymentProgress(100, "更新包已准备好", release.Version));
            return completed;
        }
        catch
        {
            // On any failure, cancellation included, the partial file is removed, and so is the
            // folder if it is then empty.
            if (File.Exists(partial)) File.Delete(partial);
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            throw;
        }
    }

    public static void LaunchVerified(string path, UpdateRelease release)
    {
        InstallLayout.CheckNoLinks(path);
        using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The read-only share keeps writers out while the file is hashed and started, so changes
        // made since the download are caught.
        if (stream.Length != release.Size || !Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包在下载后发生变化。");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Disposes the shared HttpClient, after which no request can be made.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
