using System;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Lanrera.Windows.ViewModels;
using System.Text.Json;
using System.Text.Encodings.Web;
using Avalonia;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView : UserControl
{
    public static readonly StyledProperty<bool> HidesOpenDetailProperty =
        AvaloniaProperty.Register<EmailDetailView, bool>(nameof(HidesOpenDetail));

    /// <summary>
    /// Shell mode is on unless the variable is exactly "0", so an unset or empty variable also
    /// enables it; read once per process. It needs the shell page beside the app
    /// (Resources/ReadingPane/strip.js, which ReadingPaneStrip names); without it the pane shows the
    /// full document of the focused mail.
    /// </summary>
    private static readonly bool ShellModeEnabled =
        Environment.GetEnvironmentVariable("LANRERA_RP_SHELL") != "0"
        && File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources", "ReadingPane", "strip.js"));

    private static readonly JsonSerializerOptions ShellJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly TimeSpan RejectStripTimeout = TimeSpan.FromSeconds(4);

    private static void MarkFetched(ref FetchState state)
    {
        // Guards against a second invocation, so Fetched fires at most once per state.
        if (state.FetchedCalled) return;
        state.FetchedCalled = true;
        state.Fetched?.Invoke();
    }

    /// <summary>
    /// Null input yields an empty string rather than throwing.
    /// </summary>
    internal static string EncodeForStripText(string value) =>
        System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    internal static string EncodeForSummaryMain(string value) =>
        System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Encoding runs before the bold rewrite, so markers in the text still match but any tags in
    /// the input become inert; e.g. "**a&lt;b**" becomes "&lt;b&gt;a&amp;lt;b&lt;/b&gt;". The lazy
    /// match pairs markers left to right.
    /// </summary>
    internal static string RenderSummaryMain(string value) =>
        RedactedSummary.ChipHtml(Regex.Replace(EncodeForSummaryMain(value), "\\*\\*(.+?)\\*\\*", "<b>$1</b>"));

    internal static string EncodeForOverviewMain(string value) =>
        System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    internal static string RenderOverviewMain(string value) =>
        RedactedSummary.ChipHtml(Regex.Replace(EncodeForOverviewMain(value), "\\*\\*(.+?)\\*\\*", "<b>$1</b>"));

    internal static string HtmlEscape(string value) =>
        System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    internal static string EncodeForTitle(string value) =>
        System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
}
