using System.Net.Http;

namespace Lanrera.Windows.Imap;

/// <summary>
/// Shared Graph preference header so <c>Message.Id</c> stays comparable to cached ids.
/// </summary>
public static class GraphImmutableID
{
    /// <summary>
    /// The quotes are part of the header value.
    /// </summary>
    private const string IdTypeToken = "IdType=\"ImmutableId\"";

    /// <summary>
    /// Some kits replace earlier headers; keep a single <c>Prefer: IdType="ImmutableId"</c>.
    /// </summary>
    public static void ApplyImmutableIdPreference(this HttpRequestMessage? req)
    {
        if (req == null)
            return;

        // Several Prefer values are joined into one so a single header line holds them all.
        if (req.Headers.TryGetValues("Prefer", out var existing))
        {
            var combined = string.Join(", ", existing);
            if (!string.IsNullOrEmpty(combined))
            {
                // 仅当已含 IdType 时跳过；若 Prefer 里全是 odata.* 等，仍必须追加
                if (combined.IndexOf("IdType", StringComparison.OrdinalIgnoreCase) >= 0)
                    return;
                // The header is removed first because adding again would create a second Prefer
                // entry instead of extending the first.
                req.Headers.Remove("Prefer");
                req.Headers.TryAddWithoutValidation("Prefer", combined + ", " + IdTypeToken);
                return;
            }

            // 有键名但无值，以为已带头；实际常见只带了空 Prefer，照样补 ImmutableId
            req.Headers.Remove("Prefer");
        }

        // Reached both when no Prefer header existed and when it existed with only empty values.
        req.Headers.TryAddWithoutValidation("Prefer", IdTypeToken);
    }
}
