namespace Lanrera.Windows.ViewModels;

/// <summary>The product's legal pages, opened in the default browser.</summary>
internal static class LegalLinks
{
    public static Uri PrivacyPolicy { get; } = new("https://www.lanrera.site/privacy");
}
