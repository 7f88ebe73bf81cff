/*
 * Gives each consent item the version string of its legal text, looked up under the consent
 * category by the item's wire name, and falls back to the Missing constant when no version is
 * found.
 */
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Manager.Consent;

public static class ConsentVersions
{
    public const string Missing = "missing";

    public static string AiMail => For(ConsentItem.AiMail);
    public static string OrgSuggest => For(ConsentItem.OrgSuggest);
    public static string WritingStyle => For(ConsentItem.WritingStyle);
    public static string AccountRetention => For(ConsentItem.AccountRetention);
    public static string Age14 => For(ConsentItem.Age14);
    public static string ImprovementAnalysis => For(ConsentItem.ImprovementAnalysis);

    public static string For(ConsentItem item) =>
        LegalTexts.VersionOf("consent", ConsentManager.WireName(item)) ?? Missing;
}

/// <summary>
/// Keeps the grant flag, the version and the time together, with the time held as a string;
/// PendingServer is null unless it is given.
/// </summary>
public sealed record ConsentRecord(bool Granted, string Version, string At, bool? PendingServer = null);
