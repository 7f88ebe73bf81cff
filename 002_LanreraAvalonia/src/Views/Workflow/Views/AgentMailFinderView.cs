/*
 * Shows the mail candidates an agent found: a header with title, count and close button, then a
 * scrolling list of cards over an "empty" message. Every piece of text and the list come from the
 * shared McpAgentScreenState. Rebuild redraws all of it from that state. The view listens to the
 * state's PropertyChanged only while it is attached to the visual tree. A tapped card calls back
 * into the state, which is also the only route by which the focus highlight can change.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Models;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Avalonia.Views.Workflow.Views;

/// <summary>
/// 에이전트가 찾은 메일 후보를 보여 주는 화면 — 제목 · 개수 · 닫기 헤더 아래에 후보 카드 목록.
/// 카드를 누르면 그 메일이 포커스 카드로 <see cref="McpAgentScreenState.SetFocusedEmail"/>에 알려지고,
/// 닫기는 <see cref="McpAgentScreenState.Close"/>로 보통 화면에 돌아간다.
/// </summary>
public sealed class AgentMailFinderView : UserControl
{
    private readonly McpAgentScreenState _state;
    private readonly TextBlock _title;
    private readonly TextBlock _count;
    private readonly StackPanel _list;
    private readonly TextBlock _empty;

    public AgentMailFinderView(McpAgentScreenState state)
    {
        _state = state;

        // With LastChildFill the body panel, added last, takes the space left after the docked
        // header and divider.
        var layout = new DockPanel { LastChildFill = true };
        // Dynamic resource bindings keep the colours following theme changes without a rebuild.
        layout[!Panel.BackgroundProperty] = new DynamicResourceExtension("LanreraWorkspaceBodyBrush");

        var header = new DockPanel { Height = 44, Margin = new Thickness(14, 0), LastChildFill = true };
        var close = AgentComposeReviewView.BuildCloseButton(state.CloseHelpText);
        close.Click += (_, _) => _state.Close();
        // The close button is docked right and added before the title group, so the title group
        // gets the remaining width and its title trims with an ellipsis.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var glyph = WorkflowViewsUi.GlyphText("magnifyingglass", size: 13, weight: Lanrera.Avalonia.Platform.SymbolWeight.Semibold);
        glyph[!SymbolIcon.BrushProperty] = new DynamicResourceExtension("LanreraNavSecondaryTextBrush");
        left.Children.Add(glyph);
        _title = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _title[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraNavTextBrush");
        left.Children.Add(_title);
        _count = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        _count[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraNavSecondaryTextBrush");
        left.Children.Add(_count);
        header.Children.Add(left);
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);

        var divider = new Border { Height = 1 };
        divider[!Border.BackgroundProperty] = new DynamicResourceExtension("LanreraWorkspaceSeparatorBrush");
        DockPanel.SetDock(divider, Dock.Top);
        layout.Children.Add(divider);

        _empty = new TextBlock { FontSize = 12, Margin = new Thickness(0, 40, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        _empty[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraNavSecondaryTextBrush");
        _list = new StackPanel { Spacing = 6, Margin = new Thickness(14, 10) };
        // The list and the empty message share one cell of a plain Panel. The message sits over
        // the list and is visible only when there are no candidates.
        var body = new Panel();
        // With horizontal scrolling disabled, cards are held to the view's width, so long sender
        // and subject lines trim instead of scrolling sideways.
        body.Children.Add(new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        body.Children.Add(_empty);
        layout.Children.Add(body);

        Content = layout;
        // The first fill happens at construction, before the view is attached.
        Rebuild();

        AttachedToVisualTree += (_, _) =>
        {
            // Removing before adding keeps a single subscription when the view is detached and
            // attached again.
            _state.PropertyChanged -= OnStateChanged;
            _state.PropertyChanged += OnStateChanged;
            // The state may have changed while the view was detached and unsubscribed, so
            // attaching redraws.
            Rebuild();
        };
        // Once detached the view stops listening, so the state no longer calls into it.
        DetachedFromVisualTree += (_, _) => _state.PropertyChanged -= OnStateChanged;
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the candidate list, the request and the selected id trigger a redraw. Rebuild is
        // posted to the UI thread because it touches controls, and each matching event queues its
        // own full rebuild.
        if (e.PropertyName is nameof(McpAgentScreenState.FinderEmails)
            or nameof(McpAgentScreenState.FinderRequest)
            or nameof(McpAgentScreenState.CurrentSelectedEmailId))
            Dispatcher.UIThread.Post(Rebuild);
    }

    private void Rebuild()
    {
        _title.Text = _state.FinderTitleText;
        // A null count shows as blank.
        _count.Text = _state.FinderCountText ?? string.Empty;
        _empty.Text = _state.FinderEmptyText;
        var emails = _state.FinderEmails;
        _empty.IsVisible = emails.Count == 0;
        // Cards are thrown away and recreated on each rebuild rather than updated in place.
        _list.Children.Clear();
        foreach (var email in emails)
            _list.Children.Add(BuildCard(email, email.Id == _state.CurrentSelectedEmailId));
    }

    private Control BuildCard(EmailEntity email, bool focused)
    {
        var stack = new StackPanel { Spacing = 3 };
        var top = new DockPanel();
        // A present timestamp is shown in local time in the current culture's short "g" form, for
        // example date plus hour and minute. A null timestamp leaves it blank.
        var when = new TextBlock { FontSize = 10, Text = email.Timestamp?.ToLocalTime().ToString("g") ?? string.Empty, VerticalAlignment = VerticalAlignment.Center };
        when[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraNavSecondaryTextBrush");
        DockPanel.SetDock(when, Dock.Right);
        top.Children.Add(when);
        // The sender name falls back to the address, then to blank.
        var sender = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, Text = email.Sender ?? email.Email ?? string.Empty };
        sender[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraNavTextBrush");
        top.Children.Add(sender);
        stack.Children.Add(top);
        var subject = new TextBlock { FontSize = 12, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, Text = email.Subject ?? string.Empty };
        subject[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraNavTextBrush");
        stack.Children.Add(subject);

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9),
            BorderThickness = new Thickness(focused ? 1.5 : 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = stack,
        };
        card[!Border.BackgroundProperty] = new DynamicResourceExtension("LanreraCardBrush");
        card[!Border.BorderBrushProperty] = new DynamicResourceExtension(focused ? "LanreraAccentColorBrush" : "LanreraWorkspaceSeparatorBrush");
        card.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
            // Marking the press handled keeps it from also reaching the controls behind the card.
            e.Handled = true;
            // The view changes no highlight itself. If the state then reports a new
            // CurrentSelectedEmailId, OnStateChanged redraws with this card focused.
            _state.SetFocusedEmail(email.Id, email.AccountEmail);
        };
        return card;
    }
}
