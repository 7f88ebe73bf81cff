/*
 * Keeps a short on-disk list of session tokens whose server logout was not delivered, so they can
 * be sent again later. Remember encrypts a token, tags it with a SHA-256 fingerprint and a UTC
 * save time, and appends it. Pending decrypts the stored tokens and discards expired or unreadable
 * entries. Forget removes one token by its fingerprint. Every file access goes through the _gate
 * lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Utilities;

using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 서버 로그아웃을 못 알린 세션 토큰 저장소.
/// 토큰은 암호화해 남기고, 기한 지난 줄·풀 수 없는 줄은 다시 보내지 않고 지운다.
/// </summary>
internal sealed class PendingServerLogoutStore
{
    internal const string FileName = "pending-server-logout.json";

    /// <summary>
    /// Protect and TryUnprotect must receive this same purpose string, or blobs saved earlier
    /// cannot be read back.
    /// </summary>
    private const string Purpose = "pending-server-logout";

    internal sealed class Entry
    {
        public DateTime SavedAt { get; set; }

        public string Blob { get; set; } = string.Empty;

        /// <summary>
        /// Entries are matched by fingerprint, so duplicates can be found and deleted without
        /// decrypting any blob.
        /// </summary>
        public string Print { get; set; } = string.Empty;
    }

    internal static readonly TimeSpan MaxAge = RetentionPolicy.Keep("device.pending_server_logout", TimeSpan.FromDays(30));

    private static readonly int MaxEntries = RetentionPolicy.Count("device.pending_server_logout", 8);

    private readonly ISecretProtector _secrets;
    private readonly GuardedJsonFile<List<Entry>> _file;
    private readonly object _gate = new();

    public PendingServerLogoutStore(string path, ISecretProtector secrets)
    {
        _secrets = secrets;
        _file = new GuardedJsonFile<List<Entry>>(() => path, "[못 알린 로그아웃]", null, null);
    }

    public bool Remember(string token)
    {
        try
        {
            var blob = _secrets.Protect(Encoding.UTF8.GetBytes(token), Purpose);
            var print = Fingerprint(token);
            lock (_gate)
            {
                return _file.Update(() => [], list =>
                {
                    // Because the fingerprint is already present, a token that fails again is not
                    // appended twice, and Remember returns false.
                    if (list.Any(e => e.Print == print))
                    {
                        return false;                 // 다시 실패해도 살아남은 줄은 한 번만 적는다
                    }

                    list.Add(new Entry { Blob = Convert.ToBase64String(blob), Print = print, SavedAt = DateTime.UtcNow });
                    // The oldest entries are trimmed first. For example, if MaxEntries is 8,
                    // adding a ninth entry removes index 0, which is the earliest one saved.
                    while (list.Count > MaxEntries)
                    {
                        list.RemoveAt(0);             // 쌓이지 않게 앞에서부터 덜어낸다
                    }

                    return true;
                });
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[못 알린 로그아웃] 남기기 실패 — 다시 보낼 수 없다 code={Code}", ex.GetType().Name);
            return false;
        }
    }

    public IReadOnlyList<string> Pending()
    {
        List<Entry>? list;
        lock (_gate)
        {
            // Only the read happens under the lock. Decryption and expiry checks then run on the
            // returned list outside it.
            list = _file.Peek();
        }

        if (list is null || list.Count == 0)
        {
            return [];
        }

        // An entry saved before this cutoff is dropped without being returned. With a 30-day
        // MaxAge, for example, an entry saved 31 days ago is discarded.
        var cutoff = DateTime.UtcNow - MaxAge;
        var tokens = new List<string>();
        var spent = new List<string>();
        foreach (var e in list)
        {
            if (e.SavedAt < cutoff)
            {
                spent.Add(e.Print);                   // 서버가 이미 만료시켜 버렸을 것이다
                continue;
            }

            try
            {
                // A blob that decrypts to null is handled like one that fails to decrypt.
                if (_secrets.TryUnprotect(Convert.FromBase64String(e.Blob), Purpose, out var raw) && raw is not null)
                {
                    tokens.Add(Encoding.UTF8.GetString(raw));
                }
                else
                {
                    spent.Add(e.Print);               // 풀 수 없는 줄
                }
            }
            catch (FormatException)
            {
                spent.Add(e.Print);
            }
        }

        if (spent.Count > 0)
        {
            Log.Information("[못 알린 로그아웃] 기한 지남 · 못 푸는 줄 {Count}개 버림", spent.Count);
            // Pending therefore rewrites the file whenever it discards any entries.
            ForgetPrints(spent);
        }

        return tokens;
    }

    /// <summary>
    /// The fingerprint is computed the same way as in Remember, so it matches the stored Print.
    /// </summary>
    public void Forget(string token) => ForgetPrints([Fingerprint(token)]);

    private void ForgetPrints(IReadOnlyCollection<string> prints)
    {
        try
        {
            lock (_gate)
            {
                // Update receives true only when at least one entry was actually removed.
                _file.Update(() => [], list => list.RemoveAll(e => prints.Contains(e.Print)) > 0);
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[못 알린 로그아웃] 줄 지우기 실패 — 다음 기회에 다시 보낸다 code={Code}", ex.GetType().Name);
        }
    }

    /// <summary>토큰 원문이 아니라 지문을 남긴다.</summary>
    private static string Fingerprint(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lanrera-pending-logout:" + token))).ToLowerInvariant();
}
