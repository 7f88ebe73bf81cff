/*
 * Opens three headless windows together (the shell switched to onboarding, the security-policy
 * consent step, and the main screen with its view model) and collects every text and every string
 * content they show. It then checks that the consent title resolves to real copy and that no shown
 * string has the dotted shape of a lookup key, and closes all three windows at the end.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Navigation;
using Lanrera.Avalonia.Views.MainUI;
using Lanrera.Avalonia.Views.Onboarding;
using Lanrera.Windows.ViewModels;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The string table beside the app gives the onboarding and main screens words, not keys.</summary>
public class StringTableTests
{
    // What LocalizationManager hands back for a key that no table has: the key itself (onboard.pleaseSignIn).
    private static readonly Regex LooksLikeKey = new(@"^[a-z][A-Za-z0-9]*(\.[A-Za-z0-9_]+)+$");

    [AvaloniaFact]
    public void Onboarding_consent_step_and_main_screen_show_english_texts_not_keys()
    {
        var state = Service<AppStateViewModel>();
        var shell = new ContentView();
        var shellWindow = Show(shell);
        state.GoToOnboarding();
        Settle(shellWindow);
        var consentWindow = Show(new SecurityPolicyView());
        var mainWindow = Show(new MainUIView { DataContext = Service<MainUIViewModel>() });

        // Content that is not a string turns into an empty string, which the length filter then
        // drops, so only shown words are checked.
        var texts = new[] { shellWindow, consentWindow, mainWindow }
            .SelectMany(w => Texts(w).Concat(w.GetVisualDescendants().OfType<ContentControl>()
                .Select(c => c.Content as string ?? string.Empty)))
            .Where(t => t.Length > 0).ToList();

        Assert.Contains(AppCopy.L("consent.aiMail.title"), texts);
        // Confirms that the lookup itself resolves, so the title found above is copy and not the
        // key echoed back, which would also be on screen.
        Assert.NotEqual("consent.aiMail.title", AppCopy.L("consent.aiMail.title"));
        // Each text is trimmed before matching, so padding around a key cannot hide it from the
        // pattern.
        Assert.Empty(texts.Where(t => LooksLikeKey.IsMatch(t.Trim())));
        foreach (var w in new[] { shellWindow, consentWindow, mainWindow }) w.Close();
    }
}
