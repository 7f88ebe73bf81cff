/*
 * Checks small app-wide rules through their public helpers. Account keys are trimmed and
 * lower-cased so that one address gives one store path and one owner tag. Retention values come
 * from a shipped table with fallbacks, and text clips keep whole characters. The first processing
 * actor sticks, and localization falls back to the key and raises its event only on a real change.
 * Logout teardown gets past a failing participant, and palette hex values are canonicalized and
 * survive an OKLCH round trip.
 */
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Xunit;

namespace Lanrera.Tests;

public class FoundationRuleTests
{
    [Fact]
    public void Account_keys_and_store_names_do_not_split_one_account()
    {
        Assert.Equal("me@example.com", AppPaths.NormalizeAccountKey("  Me@Example.COM "));
        // The root is a new directory under the temp folder, named with a GUID so concurrent runs
        // never share it, and it is removed at the end of the test.
        var paths = new AppPaths(Path.Combine(Path.GetTempPath(), "lanrera-p1-paths-" + Guid.NewGuid().ToString("N")));
        // The case and the surrounding spaces differ, yet both must give the same path, so mail
        // for one account lands in one store.
        Assert.Equal(paths.EmailStorePathFor("ME@example.com"), paths.EmailStorePathFor(" me@example.com"));
        Assert.Equal(AppPaths.AccountOwnerTag("ME@example.com"), AppPaths.AccountOwnerTag("me@example.com"));
        // A whitespace-only key gives no tag at all, rather than a tag for an empty key.
        Assert.Null(AppPaths.AccountOwnerTag("  "));
        // A key can never climb out of the data root.
        Assert.DoesNotContain("/", AppPaths.SafeEmailFileName("../../etc/passwd"));
        // A bare ".." must be rewritten, because otherwise it would name the parent directory.
        Assert.NotEqual("..", AppPaths.SafeEmailFileName(".."));
        Directory.Delete(paths.RootDir, recursive: true);
    }

    [Fact]
    public void Retention_values_come_from_the_shipped_device_table()
    {
        // The fallbacks differ from the table, so a missing or unreadable table shows here.
        Assert.Equal(TimeSpan.FromDays(7), RetentionPolicy.Keep("device.logs_main", TimeSpan.FromDays(1)));
        // The table gives 31 for this store, not the fallback of 1.
        Assert.Equal(31, RetentionPolicy.Count("device.logs_main", 1));
        Assert.Equal(90, RetentionPolicy.KeepDays("device.read_tracking", 1));
        // For a store the table does not know, the fallback of 5 comes back unchanged.
        Assert.Equal(5, RetentionPolicy.Count("device.no_such_store", 5));
    }

    [Fact]
    public void Text_clips_never_split_a_character()
    {
        Assert.Equal("ab", TextClip.Prefix("abc", 2));
        // Prefix counts text elements: the thumbs-up and its skin-tone modifier form one element,
        // so two elements are "a" plus the whole emoji.
        Assert.Equal("a👍🏽", TextClip.Prefix("a👍🏽b", 2));
        // PrefixUtf16 counts UTF-16 code units; the emoji is a surrogate pair at units 2 and 3, so
        // a limit of 2 would cut it, and the clip stops at "a".
        Assert.Equal("a", TextClip.PrefixUtf16("a😀", 2));
        Assert.Null(TextClip.Prefix(null, 3));
    }

    [Fact]
    public void Processed_by_keeps_the_first_actor()
    {
        var mail = new EmailEntity { Id = "1" };
        // "mcp_agent" maps to "workflow", as asserted below; the later "user" call changes nothing
        // because the field is already set.
        mail.SetProcessedByIfNil(EmailEntityExtensions.ProcessedByForSource("mcp_agent"));
        mail.SetProcessedByIfNil("user");
        Assert.Equal("workflow", mail.ProcessedBy);
        // LabelList splits on commas, trims each part and drops the empty ones: " a, ,b " gives a
        // and b.
        Assert.Equal(new[] { "a", "b" }, new EmailEntity { Labels = " a, ,b " }.LabelList);
    }

    [Fact]
    public void Localization_falls_back_to_the_key_and_maps_codes()
    {
        var loc = new LocalizationManager();
        Assert.Equal("no.such.key", loc.L("no.such.key"));
        // "ja-JP" maps by its language part, and an unknown code such as "xx" falls back to
        // English.
        Assert.Equal(LocalizationManager.Language.Japanese, LocalizationManager.CodeToLanguage("ja-JP"));
        Assert.Equal(LocalizationManager.Language.English, LocalizationManager.CodeToLanguage("xx"));
        var changed = 0;
        // The language is set before the handler subscribes, so this change is not counted.
        loc.CurrentLanguage = LocalizationManager.Language.Korean;
        loc.LanguageDidChange += (_, _) => changed++;
        loc.CurrentLanguage = LocalizationManager.Language.French;
        // Assigning the language that is already current raises no event, so the count stays at 1.
        loc.CurrentLanguage = LocalizationManager.Language.French;
        Assert.Equal(1, changed);
        Assert.Equal("fr", LocalizationManager.LanguageCode(loc.CurrentLanguage));
    }

    [Fact]
    public void Logout_teardown_reaches_every_registered_state_even_when_one_fails()
    {
        var good = new Probe();
        // The throwing probe is registered first, so teardown must continue past its exception to
        // reach good.
        RuntimeStateRegistry.Shared.Register(new Probe { Throws = true });
        RuntimeStateRegistry.Shared.Register(good);
        // The same instance is registered twice, yet the assertion expects a single reset call.
        RuntimeStateRegistry.Shared.Register(good);
        RuntimeStateRegistry.Shared.TeardownForLogout(LogoutResetScope.Hard);
        Assert.Equal(new[] { LogoutResetScope.Hard }, good.Scopes);
        // Keeps good reachable through the teardown and the assertion.
        GC.KeepAlive(good);
    }

    [Fact]
    public void Palette_canonicalizes_hex_and_round_trips_oklch()
    {
        Assert.Equal("#0A84FF", LanreraPalette.Canonical(" 0a84ff"));
        // Five hex digits is not a valid color, so Canonical returns null.
        Assert.Null(LanreraPalette.Canonical("#12345"));
        var (l, c, h) = LanreraPalette.ToOklch("#FF3B30");
        // Converting to OKLCH and back must give the same uppercase hex.
        Assert.Equal("#FF3B30", LanreraPalette.FromOklch(l, c, h));
        Assert.True(LanreraPalette.IsPreset(LanreraPalette.Basic[0]));
    }

    /// <summary>
    /// Records each scope it is reset with, or throws instead when Throws is set.
    /// </summary>
    private sealed class Probe : ILogoutResettable
    {
        public bool Throws { get; init; }
        public List<LogoutResetScope> Scopes { get; } = new();
        public void ResetForLogout(LogoutResetScope scope)
        {
            if (Throws) throw new InvalidOperationException("boom");
            Scopes.Add(scope);
        }
    }
}
