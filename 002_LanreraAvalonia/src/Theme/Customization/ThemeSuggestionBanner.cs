/*
 * Shows a code-built banner that mirrors a ThemeSuggestionManager taken from DataContext.
 * OnDataContextChanged moves the PropertyChanged subscription from the old manager to the new one.
 * Each manager change, string update or context change runs Refresh, which sets visibility and
 * picks the message. The buttons only forward to Accept and Dismiss; the banner hides when the
 * manager's ShowSuggestion change reaches Refresh.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Theme.Customization;

namespace Lanrera.Avalonia.Theme.Customization;

/// <summary>
/// Top banner for <see cref="ThemeSuggestionManager"/> (its DataContext): shows while ShowSuggestion is
/// true, says why (system appearance, or day/night by the clock), applies the suggested mode on Accept and
/// turns the suggestion off on close.
/// </summary>
public sealed class ThemeSuggestionBanner : UserControl
{
    private readonly TextBlock _message = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The button shows no label until SetLocalizedStrings supplies one.
    /// </summary>
    private readonly Button _accept = new() { Classes = { "macProminent" }, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _close = new() { Content = "✕", Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
    private ThemeSuggestionManager? _manager;
    /// <summary>
    /// These stay empty until SetLocalizedStrings is called, so a visible banner before then shows
    /// no message.
    /// </summary>
    private string _day = string.Empty, _night = string.Empty, _system = string.Empty;

    public ThemeSuggestionBanner()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 12, 0, 0);
        // The banner starts hidden until a manager reports ShowSuggestion.
        IsVisible = false;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(_message);
        row.Children.Add(_accept);
        row.Children.Add(_close);
        var card = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 8), Child = row };
        // The brushes come from resource observables, so they update when the named resources
        // change.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("LanreraBackgroundBrush"));
        _message.Bind(TextBlock.ForegroundProperty, _message.GetResourceObservable("LanreraSystemLabelBrush"));
        Content = card;

        // Clicks before a manager is attached do nothing.
        _accept.Click += (_, _) => _manager?.Accept();
        _close.Click += (_, _) => _manager?.Dismiss();
    }

    /// <summary>Accept button label and the three messages (day, night, system appearance).</summary>
    public void SetLocalizedStrings(string accept, string day, string night, string system)
    {
        _accept.Content = accept;
        _day = day;
        _night = night;
        _system = system;
        Refresh();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhook the old manager first; otherwise it would keep refreshing this banner and keep it
        // referenced.
        if (_manager is not null) _manager.PropertyChanged -= OnManagerChanged;
        // A DataContext of any other type leaves _manager null, which hides the banner.
        _manager = DataContext as ThemeSuggestionManager;
        if (_manager is not null) _manager.PropertyChanged += OnManagerChanged;
        Refresh();
    }

    private void OnManagerChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        // Visibility is set before the null return, so losing the manager hides the banner.
        IsVisible = _manager?.ShowSuggestion == true;
        if (_manager is null) return;
        // A System reason always shows the system text; otherwise a Dark suggestion shows the
        // night text and any other mode shows the day text.
        _message.Text = _manager.Reason == ThemeSuggestionReason.System ? _system
            : _manager.SuggestedMode == LanreraThemeMode.Dark ? _night : _day;
    }
}
