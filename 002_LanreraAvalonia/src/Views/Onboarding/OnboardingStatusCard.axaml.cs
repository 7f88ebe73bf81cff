using System;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Onboarding;

/// <summary>
/// Apple Setup-style status card (shared across setup windows): a material
/// card with a rotating arc that settles into a green check (success) or an
/// orange warning triangle (failure). Swap only the icon + palette between
/// onboarding states (SetGlyph / ShowLoading / ShowSuccess / ShowFailed).
/// </summary>
public partial class OnboardingStatusCard : global::Avalonia.Controls.UserControl
{
    private readonly Border _card;
    private readonly Arc _arc;                 // loading arc
    private readonly global::Avalonia.Controls.Panel _loadingIcon;
    private readonly SymbolIcon _glyph, _success, _fail;
    private readonly TextBlock _title;
    private readonly KoreanTextBlock _subtitle;
    private readonly global::Avalonia.Controls.StackPanel _dots;
    private readonly ContentPresenter _actions;

    public OnboardingStatusCard()
    {
        InitializeComponent();
        _card = Card;
        _arc = SpinArc;
        _loadingIcon = LoadingIcon;
        _glyph = Glyph;
        _success = SuccessIcon;
        _fail = FailIcon;
        _title = TitleText;
        _subtitle = SubtitleText;
        _dots = Dots;
        _actions = ActionsHost;
    }

    /// <summary>Change the loading glyph (e.g. globe → tray/installer).</summary>
    public void SetGlyph(string symbol, double pointSize)
    {
        _glyph.Symbol = symbol;
        _glyph.PointSize = pointSize;
        // The fallback drawing uses the same size, so both renderings line up.
        _glyph.FallbackSize = pointSize;
    }

    public void ShowLoading(string title, string subtitle)
    {
        SetText(title, subtitle);
        // The check and the triangle share the loading icon's spot, so both must be hidden while
        // loading.
        _success.IsVisible = _fail.IsVisible = false;
        _loadingIcon.IsVisible = true;
        _dots.IsVisible = true;
        _actions.IsVisible = false;
        SetSpinning(true);
    }

    public void ShowSuccess(string title, string subtitle, bool keepDots = false)
    {
        SetText(title, subtitle);
        _loadingIcon.IsVisible = false;
        _fail.IsVisible = false;
        _dots.IsVisible = keepDots;
        _actions.IsVisible = false;
        _success.IsVisible = true;
        // The success icon starts at scale(0) in the markup, so setting scale(1) here plays its
        // spring pop-in. After that it stays at scale(1), so a second ShowSuccess shows it without
        // the pop.
        _success.RenderTransform = global::Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
        // gentle card settle on arrival
        _card.RenderTransform = global::Avalonia.Media.Transformation.TransformOperations.Parse("scale(0.95)");
        SetSpinning(false);
    }

    public void ShowFailed(string title, string subtitle)
    {
        SetText(title, subtitle);
        _loadingIcon.IsVisible = false;
        _success.IsVisible = false;
        _dots.IsVisible = false;
        _fail.IsVisible = true;
        // Buttons appear only if SetActions ran before this call; with no content the host stays
        // hidden.
        _actions.IsVisible = _actions.Content is not null;
        SetSpinning(false);
    }

    public void SetActions(global::Avalonia.Controls.Control content)
        => _actions.Content = content;

    /// <summary>Fade the card out (run setup exit).</summary>
    public async Task FadeOutAsync()
    {
        _card.Opacity = 0;
        // Matches the card's 0.5 s opacity transition, so the await finishes when the fade ends.
        await Task.Delay(500);
    }

    private void SetText(string title, string subtitle)
    {
        _title.Text = title;
        _subtitle.Text = subtitle;
    }

    // The rotation is bound by a CSS-class ".spin" → Avalonia property animation.
    private void SetSpinning(bool on)
    {
        // The Contains check keeps "spin" from being added twice; removing the class stops the
        // rotation animation.
        if (on) { if (!_arc.Classes.Contains("spin")) _arc.Classes.Add("spin"); }
        else _arc.Classes.Remove("spin");
    }
}
