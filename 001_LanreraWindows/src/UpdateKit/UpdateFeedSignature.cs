using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Serilog;
using Velopack;
using Velopack.Sources;

namespace Lanrera.Windows.UpdateKit;

/// 업데이트 피드 서명 확인.
/// 개인 열쇠로 만든 서명을 이 공개 열쇠로 확인한다.
/// ECDSA P-256 / SHA-256 / DER(RFC 3279) 서명 형식.
internal static class UpdateFeedSignature
{
    internal const string ReleasePublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbJEqWC4Qzu8Edyqi0cjpIt0j9bLd
        vJhqX8nXRE66NbKKs4aT2cqJDHRqqN7OT5TnTLow33SV+Ltahg7e1eDWGg==
        -----END PUBLIC KEY-----
        """;

    internal static IUpdateSource? CreateSource(string feedUrl, string? publicKeyPem = null)
    {
        // An explicit key overrides the built-in one; only a blank key turns checking off.
        var key = publicKeyPem ?? ReleasePublicKeyPem;
        if (string.IsNullOrWhiteSpace(key))
        {
            Log.Warning("[UpdateKit] 업데이트 피드 서명 확인 꺼짐 — 공개 열쇠가 아직 없다(오너 절차 6절)");
            // Unsigned fallback: the feed is accepted without any signature check.
            return new SimpleWebSource(feedUrl);
        }
        return new SignedUpdateSource(feedUrl, key);
    }

    /// 피드 본문과 서명 블롭이 주어진 공개 열쇠에 맞는 서명인지.
    internal static bool Verify(byte[] feed, byte[] signature, string publicKeyPem)
    {
        // Any import or format exception becomes false, so callers see only accept or reject.
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature must be a DER sequence; a raw r||s blob fails here.
            return ecdsa.VerifyData(feed, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex)
        {
            // 열쇠가 망가졌거나 서명이 ECDSA 형식이 아님 — 전부 거부로 친다.
            Log.Warning("[UpdateKit] 서명 확인 실패(형식) kind={Kind}", ex.GetType().Name);
            return false;
        }
    }
}

/// 피드 본문과 그 .sig(서명)를 받아 서명을 확인한 뒤에 Velopack 피드를 넘긴다. 어긋나면 예외.
internal sealed class SignedUpdateSource : IUpdateSource
{
    /// <summary>
    /// Shared by all instances; both the feed and the signature fetch are limited to 30 seconds
    /// each.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly SimpleWebSource _inner;
    private readonly string _baseUrl;
    private readonly string _publicKeyPem;
    private readonly Func<string, Task<byte[]>> _fetch;

    /// fetch 는 테스트가 서명 배관을 망에 나가지 않고 돌리려고 꽂는 자리(기본은 HttpClient).
    public SignedUpdateSource(string feedUrl, string publicKeyPem, Func<string, Task<byte[]>>? fetch = null)
    {
        _inner = new SimpleWebSource(feedUrl);
        // 끝 슬래시를 하나로 맞춘다(없으면 상대 경로가 호스트 기준으로 해석된다).
        _baseUrl = feedUrl.TrimEnd('/') + "/";
        _publicKeyPem = publicKeyPem;
        // An injected fetch also serves the .sig, so a test must supply both.
        _fetch = fetch ?? (url => Http.GetByteArrayAsync(url));
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(
        Velopack.Logging.IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null,
        VelopackAsset? latestLocalRelease = null)
    {
        // The file name comes from the channel unchanged, so feed and signature share one path.
        var name = "releases." + channel + ".json";
        // 본문과 서명은 같은 출처에서 따로 받는다.
        var feed = await _fetch(_baseUrl + name).ConfigureAwait(false);
        var sig = await _fetch(_baseUrl + name + ".sig").ConfigureAwait(false);

        if (!UpdateFeedSignature.Verify(feed, sig, _publicKeyPem))
        {
            Log.Error("[UpdateKit] 업데이트 피드 서명이 맞지 않는다 — 받지 않는다 channel={Channel} bytes={Bytes}", channel, feed.Length);
            throw new InvalidDataException("update feed signature mismatch");
        }
        // Parses only the bytes that were verified, never a second download.
        return VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(feed));
    }

    public Task DownloadReleaseEntry(
        Velopack.Logging.IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default)
        => _inner.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
}
