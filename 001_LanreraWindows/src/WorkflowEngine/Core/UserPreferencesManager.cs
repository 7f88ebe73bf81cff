using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Networking;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Client for the signed-in user's preferences blob. It is backed by
/// `GET / PUT / DELETE /v1/user/preferences`. It owns a short TTL cache (300s),
/// supports an update (PUT of a partial dict) and a reset (DELETE).
/// </summary>
public sealed class UserPreferencesManager : ILogoutResettable
{
  private readonly ApiClient _api;
  private readonly object _lock = new();
  // Preferences are tiny and rarely change but are read often. A 300s expiry
  // limits staleness.
  private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(300);
  /// <summary>
  /// Holds only the `preferences` map from the response body. It is replaced whole by FetchAsync,
  /// ResetAsync and Invalidate, and merged key by key by UpdateAsync, always under `_lock`.
  /// </summary>
  private Dictionary<string, object?> _cached = new();
  /// <summary>
  /// MinValue makes the first read miss the cache, because DateTime.UtcNow is always later.
  /// </summary>
  private DateTime _cacheExpiresAt = DateTime.MinValue;

  /// <summary>Creates the manager and registers it for logout resets.</summary>
  public UserPreferencesManager(ApiClient api)
  {
    _api = api;
    RuntimeStateRegistry.Shared.Register(this);
  }

  /// <summary>A copy of the last-known cached `preferences` map.</summary>
  public IReadOnlyDictionary<string, object?> Cached
  {
    get { lock (_lock) return new Dictionary<string, object?>(_cached); }
  }

  /// <summary>
  /// Fetches the blob. A valid TTL cache short-circuits the round-trip unless
  /// <paramref name="forceRefresh"/>. Otherwise it GETs `/v1/user/preferences` and stores the
  /// `preferences` map (an empty dict when it is missing). The returned dict is a copy,
  /// so the caller cannot mutate the cached state.
  /// </summary>
  public async Task<IReadOnlyDictionary<string, object?>> FetchAsync(bool forceRefresh = false, CancellationToken ct = default)
  {
    // The cache check is under `_lock`. The GET runs outside the lock, and the lock is
    // taken again to populate the cache.
    lock (_lock)
      if (!forceRefresh && DateTime.UtcNow < _cacheExpiresAt)
        return new Dictionary<string, object?>(_cached);

    Dictionary<string, object?> value;
    var json = await RequestAsync("/v1/user/preferences", HttpMethod.Get, null, ct);
    // A missing key, or any non-object value, becomes an empty dict. ElementToObject only produces
    // a Dictionary for a JSON object, so arrays, strings and null all fall through to this branch.
    if (!json.TryGetValue("preferences", out var prefs) || prefs is not Dictionary<string, object?> dict)
      dict = new Dictionary<string, object?>();
    value = dict;
    // When two fetches overlap, the one that finishes last wins. Each stores a fresh 300s expiry,
    // for example a fetch done at 12:00:00 serves cache hits until 12:05:00.
    lock (_lock) { _cached = value; _cacheExpiresAt = DateTime.UtcNow + CacheTtl; }
    return new Dictionary<string, object?>(value);
  }

  /// <summary>
  /// PUTs a partial dict into the user's preferences, then merges it into the TTL
  /// cache and returns the resulting blob (a copy).
  /// </summary>
  public async Task<IReadOnlyDictionary<string, object?>> UpdateAsync(IReadOnlyDictionary<string, object?> fields, CancellationToken ct = default)
  {
    // An empty update skips the PUT and leaves the expiry alone. It returns the cache as it
    // stands, which may be empty or stale.
    if (fields.Count == 0) { lock (_lock) return new Dictionary<string, object?>(_cached); }
    // If this throws, the lock below is never reached, so the cache and its expiry stay untouched.
    await RequestAsync("/v1/user/preferences", HttpMethod.Put, fields, ct);
    lock (_lock)
    {
      // This is a shallow merge. A top-level key in `fields` overwrites the cached value, and
      // cached keys that are not in `fields` are kept. Entries are not re-read from the server.
      foreach (var (k, v) in fields) _cached[k] = v;
      if (DateTime.UtcNow < _cacheExpiresAt) _cacheExpiresAt = DateTime.UtcNow + CacheTtl;   // refresh a live cache in place — no need to wipe
      return new Dictionary<string, object?>(_cached);
    }
  }

  /// <summary>DELETEs the user's preferences blob and clears the cache.</summary>
  public async Task ResetAsync(CancellationToken ct = default)
  {
    // The cache is cleared only after the DELETE succeeds. A failed DELETE throws and leaves the
    // cached blob in place.
    await RequestAsync("/v1/user/preferences", HttpMethod.Delete, null, ct);
    lock (_lock) { _cached = new Dictionary<string, object?>(); _cacheExpiresAt = DateTime.MinValue; }
  }

  /// <summary>
  /// Drops the TTL cache, so the next read fetches again.
  /// </summary>
  public void Invalidate()
  {
    // Clears the data as well as the expiry. Until the next fetch, `Cached` returns an empty map
    // instead of the old values.
    lock (_lock) { _cached = new Dictionary<string, object?>(); _cacheExpiresAt = DateTime.MinValue; }
  }

  /// <summary>
  /// Logout cleanup. The preferences blob is the signed-in user's own settings, so it is
  /// dropped with the identity whatever the scope.
  /// </summary>
  public void ResetForLogout(LogoutResetScope scope)
  {
    // `scope` is ignored. Every logout scope drops the cache.
    Invalidate();
  }

  /// <summary>
  /// HTTP dispatch through a client from the shared <see cref="ApiClient"/>. A non-2xx
  /// status throws a <see cref="PreferencesHttpException"/>, and an empty body yields an
  /// empty dict.
  /// </summary>
  private async Task<Dictionary<string, object?>> RequestAsync(string path, HttpMethod method, IReadOnlyDictionary<string, object?>? body, CancellationToken ct)
  {
    // A new client is created and disposed for each request.
    using var http = _api.CreateClient();
    using var request = new HttpRequestMessage(method, path);
    if (body is not null)
      request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    using var resp = await http.SendAsync(request, ct);
    // The body is read before the status check so its first 300 characters can go into the error
    // message.
    var text = await resp.Content.ReadAsStringAsync(ct);
    if (!resp.IsSuccessStatusCode)
      throw new PreferencesHttpException((int)resp.StatusCode, $"선호도 HTTP 오류({(int)resp.StatusCode}): {Prefix(text, 300)}");
    // An empty body, such as a DELETE with no content, maps to an empty dict instead of a parse
    // failure.
    if (string.IsNullOrEmpty(text))
      return new Dictionary<string, object?>();
    // A non-empty body that is not valid JSON throws a JsonException here, not a
    // PreferencesHttpException.
    using var doc = JsonDocument.Parse(text);
    return ElementToDictionary(doc.RootElement);
  }

  /// <summary>
  /// HTTP-status-carrying exception for the preferences requests. It derives from
  /// <see cref="InvalidOperationException"/> and exposes the wire <c>StatusCode</c>.
  /// </summary>
  private sealed class PreferencesHttpException : InvalidOperationException
  {
    public int StatusCode { get; }
    public PreferencesHttpException(int statusCode, string message) : base(message) => StatusCode = statusCode;
  }

  private static Dictionary<string, object?> ElementToDictionary(JsonElement el)
  {
    var dict = new Dictionary<string, object?>();
    // A non-object root, such as an array or a scalar, yields an empty dict.
    if (el.ValueKind != JsonValueKind.Object) return dict;
    foreach (var p in el.EnumerateObject())
      dict[p.Name] = ElementToObject(p.Value);
    return dict;
  }

  private static object? ElementToObject(JsonElement el) => el.ValueKind switch
  {
    JsonValueKind.String => el.GetString(),
    JsonValueKind.Number => el.TryGetInt64(out var l) ? (object)l : el.GetDouble(),
    JsonValueKind.True or JsonValueKind.False => el.GetBoolean(),
    JsonValueKind.Object => ElementToDictionary(el),
    JsonValueKind.Array => el.EnumerateArray().Select(ElementToObject).ToList(),
    _ => null,
  };
  private static string Prefix(string? s, int max) => Lanrera.Windows.Utilities.TextClip.Prefix(s, max);
}
