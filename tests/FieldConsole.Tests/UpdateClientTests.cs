/*
 * Tests UpdateClient against a fake HTTP handler that serves a signed release feed and a package
 * by exact URL. Each test class instance makes a fresh RSA key, and the client receives its public
 * key as PEM. The feed wraps a JSON UpdateRelease as base64, together with an RSA-PSS SHA-256
 * signature over those exact bytes. CheckAsync must reject a payload or signature that does not
 * verify, and DownloadAsync must deliver bytes matching the signed length and SHA-256 hex.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FieldConsole.Deployment;

namespace FieldConsole.Tests;

public sealed class UpdateClientTests : IDisposable
{
    readonly RSA _key = RSA.Create(2048);
    readonly string _cache = Path.Combine(Path.GetTempPath(), "fc-update-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The SHA-256 hex and byte length of this package body go into the signed payload.
    /// </summary>
    readonly byte[] _package = Encoding.UTF8.GetBytes("MZ setup bytes " + new string('x', 300_000));

    sealed class FeedHandler(Dictionary<string, Func<HttpContent>> routes) : HttpMessageHandler
    {
        /// <summary>
        /// Any URL missing from routes gets 404. The factory builds new content for each request,
        /// so a repeated request never reuses a disposed HttpContent.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(routes.TryGetValue(request.RequestUri!.ToString(), out var content)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = content() }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// size replaces the signed length when given; otherwise the real package length is signed.
    /// </summary>
    byte[] Payload(long? size = null) => JsonSerializer.SerializeToUtf8Bytes(new UpdateRelease("FieldConsole", "2.1.0", size ?? _package.Length,
        Convert.ToHexString(SHA256.HashData(_package)), "https://updates.example/FieldConsole.Setup.exe", "fixes"));

    string Feed(byte[] payload, byte[]? signature = null) => JsonSerializer.Serialize(new SignedRelease(Convert.ToBase64String(payload),
        Convert.ToBase64String(signature ?? _key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))));

    /// <summary>
    /// DefaultFeed maps to the feed JSON and the release URL to the package, unless a test passes
    /// its own package content.
    /// </summary>
    UpdateClient Client(string feed, Func<HttpContent>? package = null) => new(new FeedHandler(new()
    {
        [UpdateClient.DefaultFeed] = () => new StringContent(feed),
        ["https://updates.example/FieldConsole.Setup.exe"] = package ?? (() => new ByteArrayContent(_package)),
    }), _key.ExportSubjectPublicKeyInfoPem());

    [Fact]
    public async Task Checks_the_signed_feed_and_downloads_the_exact_package()
    {
        using var client = Client(Feed(Payload()));
        var release = await client.CheckAsync(CancellationToken.None);
        Assert.Equal("2.1.0", release.Version);
        var path = await client.DownloadAsync(release, _cache, null, CancellationToken.None);
        Assert.Equal("FieldConsole.Setup.exe", Path.GetFileName(path));
        Assert.Equal(_package, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Refuses_tampered_feeds_and_other_keys()
    {
        var payload = Payload();
        var signature = _key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // Changing the version to 9.1.0 after signing alters the payload while the old signature
        // is reused; the second feed keeps the payload and flips one bit of the signature.
        var tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("2.1.0", "9.1.0"));
        var badSignature = (byte[])signature.Clone(); badSignature[10] ^= 1;
        foreach (var feed in new[] { Feed(tampered, signature), Feed(payload, badSignature) })
        {
            using var client = Client(feed);
            await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync(CancellationToken.None));
        }
        // Without a key handed in, the release-signing key built into the assembly is used.
        using var builtIn = new UpdateClient(new FeedHandler(new() { [UpdateClient.DefaultFeed] = () => new StringContent(Feed(payload)) }));
        await Assert.ThrowsAsync<InvalidDataException>(() => builtIn.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Refuses_a_body_longer_than_the_signed_size()
    {
        var longer = _package.Concat(new byte[] { 0 }).ToArray();
        // No Content-Length, so the body itself must be cut off at the signed size.
        using var client = Client(Feed(Payload()), () => { var c = new ByteArrayContent(longer); c.Headers.ContentLength = null; return c; });
        var release = await client.CheckAsync(CancellationToken.None);
        // One byte past the signed length makes the download throw, and no file, partial or
        // complete, may remain anywhere under the cache folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(release, _cache, null, CancellationToken.None));
        Assert.Empty(Directory.EnumerateFiles(_cache, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Disposes the key and removes the download cache if a test created it.
    /// </summary>
    public void Dispose() { _key.Dispose(); if (Directory.Exists(_cache)) Directory.Delete(_cache, true); }
}
