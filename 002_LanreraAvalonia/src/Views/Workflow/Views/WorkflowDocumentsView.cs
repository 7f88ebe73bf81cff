/*
 * Builds a two-pane document browser in code. The left column stacks a title, an optional scope
 * pill, filter pills, a virtualized list of document rows and a count bar; the right column shows
 * the selected document's detail or a placeholder. Documents, selection, scope and filters live in
 * the view model, and the view only rebuilds controls from it. Each user action calls one view
 * model method and then re-runs the rebuild steps in a fixed order: scope, filter bar, list, then
 * detail. Word export first asks the window's storage provider for a target path, then hands that
 * path to the view model.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.Views;

namespace Lanrera.Avalonia.Views.Workflow.Views;

public sealed class WorkflowDocumentsView : UserControl
{
    /// <summary>
    /// Single source of truth for rows, filters, scope and selection; every rebuild method reads
    /// from it.
    /// </summary>
    private readonly WorkflowDocumentsViewModel _vm;
    /// <summary>
    /// Right pane. Its Content is replaced with a new detail tree or placeholder on each redraw, so
    /// no detail controls outlive a selection change.
    /// </summary>
    private readonly ContentControl _detailHost = new();
    private readonly ListBox _list;
    /// <summary>
    /// Sits in the same Panel cell as _list. After a reload or list rebuild, only one of the two is
    /// visible.
    /// </summary>
    private readonly ContentControl _listEmpty = new() { IsVisible = false };
    private readonly StackPanel _scopePanel = new();
    private readonly StackPanel _filterPanel = new();
    private readonly TextBlock _countLabel = new();

    public WorkflowDocumentsView(WorkflowDocumentsViewModel vm)
    {
        _vm = vm;
        // Each row's control is built by ListItem. The true argument lets the template recycle row
        // containers.
        _list = WorkflowViewsUi.VirtualizedRows(new FuncDataTemplate<DocRow>((row, _) => ListItem(row), true));
        _list.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Stretching ListBoxItem and its content lets each row's rounded Border span the full
        // 260-pixel column instead of shrinking to its text.
        _list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        // Build adds the persistent controls to the tree once. ReloadDocuments then fills them
        // from the view model.
        Build();
        ReloadDocuments();
    }

    private void Build()
    {
        // Column 0 is the fixed 260-pixel list, column 1 sizes to the 1-pixel divider, and column
        // 2 gives the detail pane the remaining width.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("260,Auto,*") };
        var list = new DockPanel();
        var header = new Border
        {
            Padding = new Thickness(12, 10),
            BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock
            {
                Text = WorkflowLocalizer.L("wf.doc.h2"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush")
            }
        };
        // In a DockPanel, top-docked children stack in the order they are added: header, scope
        // panel, then filter panel. The status bar goes to the bottom, and listArea is added last
        // so it fills the space left over.
        DockPanel.SetDock(header, Dock.Top);
        list.Children.Add(header);

        _scopePanel.Orientation = Orientation.Horizontal;
        _scopePanel.Margin = new Thickness(8, 4);
        _scopePanel.Spacing = 4;
        DockPanel.SetDock(_scopePanel, Dock.Top);
        list.Children.Add(_scopePanel);

        _filterPanel.Orientation = Orientation.Horizontal;
        _filterPanel.Margin = new Thickness(8, 4);
        _filterPanel.Spacing = 4;
        DockPanel.SetDock(_filterPanel, Dock.Top);
        list.Children.Add(_filterPanel);

        _countLabel.FontSize = 10;
        _countLabel.Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush");
        var statusBar = new Border
        {
            Padding = new Thickness(12, 6),
            BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = _countLabel
        };
        DockPanel.SetDock(statusBar, Dock.Bottom);
        list.Children.Add(statusBar);

        // A plain Panel overlays its children, so the list and its empty-state placeholder share
        // one area and visibility decides which is shown.
        var listArea = new Panel { Margin = new Thickness(0, 4, 0, 0) };
        listArea.Children.Add(_list);
        listArea.Children.Add(_listEmpty);
        list.Children.Add(listArea);

        var listBorder = new Border
        {
            Background = WorkflowViewsUi.Brush("LanreraNavBackgroundBrush", "LanreraSurfaceBrush"),
            Child = list
        };
        Grid.SetColumn(listBorder, 0);
        split.Children.Add(listBorder);

        var divider = new Border
        {
            Width = 1,
            Background = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush")
        };
        Grid.SetColumn(divider, 1);
        split.Children.Add(divider);

        Grid.SetColumn(_detailHost, 2);
        split.Children.Add(_detailHost);
        Content = split;
    }

    private void ReloadDocuments()
    {
        // Without a store, every part is cleared and both panes show the same no-documents
        // message. Reload is never called on this path.
        if (!_vm.HasStore)
        {
            _scopePanel.Children.Clear();
            _filterPanel.Children.Clear();
            _list.ItemsSource = null;
            _list.IsVisible = false;
            _listEmpty.Content = EmptyState(WorkflowLocalizer.L("agent.noDocuments"));
            _listEmpty.IsVisible = true;
            _detailHost.Content = EmptyState(WorkflowLocalizer.L("agent.noDocuments"));
            _countLabel.Text = "";
            return;
        }

        // Reload runs first so the rebuilds that follow read fresh rows, filters and selection.
        _vm.Reload();
        RebuildScope();
        RebuildFilterBar();
        RebuildList();
        ShowSelectedOrEmpty();
    }

    private void ShowSelectedOrEmpty()
    {
        // The pattern binds doc only when Selected is non-null; otherwise the detail pane shows
        // the select-a-document placeholder.
        if (_vm.Selected is { } doc)
            ShowDetail(doc);
        else
            _detailHost.Content = DetailEmptyState();
    }

    private void RebuildScope()
    {
        _scopePanel.Children.Clear();
        // When scoping is unavailable, the panel stays empty and takes no visible space.
        if (!_vm.CanScope) return;

        // The pill is lit while CurrentOnly is true. Clicking it toggles the scope, then rebuilds
        // the scope pill itself so its active state and filled icon update, followed by the
        // filters, list and detail that depend on the scope.
        _scopePanel.Children.Add(Pill(_vm.ScopeLabel, _vm.CurrentOnly, () =>
        {
            _vm.ToggleScope();
            RebuildScope();
            RebuildFilterBar();
            RebuildList();
            ShowSelectedOrEmpty();
        }, icon: "line.3.horizontal.decrease.circle"));
    }

    private void RebuildFilterBar()
    {
        _filterPanel.Children.Clear();
        // The whole bar is recreated, because each pill's look is fixed from IsSelected when it is
        // built.
        foreach (var f in _vm.Filters)
            _filterPanel.Children.Add(FilterButton(f));
    }

    private void RebuildList()
    {
        var items = _vm.Rows;
        // The label text comes from the view model's Count, not from items.Count.
        _countLabel.Text = WorkflowLocalizer.L("wf.doc.countFormat", _vm.Count);
        // Clearing ItemsSource first makes the ListBox drop its existing row containers. Every row
        // is then rebuilt by ListItem and picks up changed selection, read and pin state.
        _list.ItemsSource = null;
        _list.ItemsSource = items.ToList();
        _list.IsVisible = items.Count > 0;
        _listEmpty.Content = items.Count == 0 ? ListEmptyState() : null;
        _listEmpty.IsVisible = items.Count == 0;
    }

    private Control ListItem(DocRow doc)
    {
        // Selection styling is decided here when the row is built. This is why SelectDocument
        // rebuilds the whole list instead of relying on ListBox selection.
        var selected = doc.IsSelected;
        var row = new DockPanel();
        var typeIcon = WorkflowViewsUi.GlyphText(doc.IconSymbol, 10, TypeBrush(doc.ColorKey, doc.ColorHex));
        typeIcon.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(typeIcon, Dock.Left);
        row.Children.Add(typeIcon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        var titleRow = new DockPanel();
        // Pin glyph and unread dot are docked left in that order, so a pinned unread row shows
        // pin, dot, then title.
        if (doc.IsPinned)
        {
            var pin = WorkflowViewsUi.GlyphText("pin.fill", 7, WorkflowViewsUi.Brush("LanreraSystemOrangeBrush"));
            pin.Margin = new Thickness(0, 0, 4, 0);
            DockPanel.SetDock(pin, Dock.Left);
            titleRow.Children.Add(pin);
        }
        if (!doc.IsRead)
        {
            var dot = new Border
            {
                Width = 5,
                Height = 5,
                CornerRadius = new CornerRadius(2.5),
                Background = WorkflowViewsUi.Brush("LanreraAccentColorBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            DockPanel.SetDock(dot, Dock.Left);
            titleRow.Children.Add(dot);
        }
        // The title is added last so it fills the remaining width and trims with an ellipsis when
        // space runs out.
        titleRow.Children.Add(new TextBlock
        {
            Text = doc.Title,
            FontSize = 11,
            FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(titleRow);
        text.Children.Add(new TextBlock
        {
            Text = doc.TimeText,
            FontSize = 9,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush")
        });
        row.Children.Add(text);

        var item = new Border
        {
            Padding = new Thickness(10, 6),
            Margin = new Thickness(6, 1),
            CornerRadius = new CornerRadius(6),
            Background = selected ? WorkflowViewsUi.Tint("LanreraAccentColorBrush", 0.10) : Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row,
            ContextMenu = BuildRowContextMenu(doc)
        };
        // Selection is driven by the row's own PointerReleased with the captured Id, not by
        // ListBox.SelectedItem. This handler runs for any pointer button, including the one that
        // opens the context menu.
        item.PointerReleased += (_, _) => SelectDocument(doc.Id);
        return item;
    }

    private ContextMenu BuildRowContextMenu(DocRow doc)
    {
        var menu = new ContextMenu();
        // The pin item's label comes from the row, so it can read as pin or unpin depending on the
        // current state.
        var pinItem = new MenuItem { Header = doc.PinMenuLabel };
        pinItem.Click += (_, _) => TogglePin(doc.Id);
        menu.Items.Add(pinItem);
        menu.Items.Add(new Separator());
        var deleteItem = new MenuItem { Header = WorkflowLocalizer.L("common.delete") };
        // Binding to a resource observable keeps the destructive color in step with theme changes
        // after the menu is built.
        deleteItem.Bind(MenuItem.ForegroundProperty,
            deleteItem.GetResourceObservable("LanreraDestructiveBrush"));
        deleteItem.Click += (_, _) => DeleteDocument(doc.Id);
        menu.Items.Add(deleteItem);
        return menu;
    }

    private void SelectDocument(Guid id)
    {
        // After the view model changes the selection, the list is rebuilt to move the highlight
        // and the detail pane is redrawn for the new document.
        _vm.Select(id);
        RebuildList();
        ShowSelectedOrEmpty();
    }

    private void ShowDetail(DocDetail doc)
    {
        var actionBar = new DockPanel();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        DockPanel.SetDock(actions, Dock.Right);
        // Tooltips and the copy action come from the view model. The document Id is captured when
        // the detail is built.
        actions.Children.Add(HeaderIconButton("doc.on.doc", _vm.CopyAllHelp, () => _vm.CopyAll(doc.Id)));
        // The export task is discarded so the click handler returns at once while the save dialog
        // runs.
        actions.Children.Add(HeaderIconButton("square.and.arrow.down", _vm.DownloadWordHelp,
            () => _ = DownloadWordAsync(doc)));
        actions.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Background = doc.ColorKey.Length > 0
                ? WorkflowViewsUi.Tint(doc.ColorKey, 0.10)
                : WorkflowViewsUi.TintHex(doc.ColorHex, 0.10),
            Child = new TextBlock
            {
                Text = doc.TypeName,
                FontSize = 10,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush")
            }
        });
        actions.Children.Add(new TextBlock
        {
            Text = doc.TimeText,
            FontSize = 10,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        actionBar.Children.Add(actions);

        // The title goes into actionBar after the right-docked actions, so it fills the width to
        // their left and trims first when the pane is narrow.
        var title = new DockPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var typeIcon = WorkflowViewsUi.GlyphText(doc.IconSymbol, 12, TypeBrush(doc.ColorKey, doc.ColorHex));
        typeIcon.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(typeIcon, Dock.Left);
        title.Children.Add(typeIcon);
        title.Children.Add(new TextBlock
        {
            Text = doc.Title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        actionBar.Children.Add(title);

        var header = new Border
        {
            Padding = new Thickness(16, 10),
            BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
            Background = WorkflowViewsUi.Brush("LanreraNavBackgroundBrush", "LanreraSurfaceBrush"),
            BackgroundSizing = BackgroundSizing.InnerBorderEdge,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = actionBar
        };
        DockPanel.SetDock(header, Dock.Top);

        var wrapper = new DockPanel();
        wrapper.Children.Add(header);
        // Horizontal scrolling is disabled so the markdown view is measured at the pane width and
        // wraps instead of growing sideways.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new DocumentMarkdownView(doc.Content)
            {
                Margin = new Thickness(24)
            }
        };
        wrapper.Children.Add(scroll);
        _detailHost.Content = wrapper;
    }

    private void TogglePin(Guid id)
    {
        // The list is redrawn only when the view model reports a change.
        if (_vm.TogglePin(id)) RedrawAfterMutation();
    }

    private void DeleteDocument(Guid id)
    {
        if (_vm.Delete(id)) RedrawAfterMutation();
    }

    /// <summary>
    /// Unlike ReloadDocuments, this neither reloads the store nor rebuilds the scope pill. It only
    /// refreshes filters, rows and detail after a pin or delete.
    /// </summary>
    private void RedrawAfterMutation()
    {
        RebuildFilterBar();
        RebuildList();
        ShowSelectedOrEmpty();
    }

    private Control FilterButton(DocFilterOption filter)
    {
        // The filter's Key is captured at build time. Every click selects through the view model
        // and then rebuilds the bar so the new active pill is highlighted.
        return Pill(filter.Title, filter.IsSelected, () =>
        {
            _vm.SelectFilter(filter.Key);
            RebuildFilterBar();
            RebuildList();
            ShowSelectedOrEmpty();
        });
    }

    private Button Pill(string text, bool active, Action onClick, string? icon = null)
    {
        // Active pills use the accent color. An icon pill switches to the filled glyph by adding a
        // ".fill" suffix, for example "line.3.horizontal.decrease.circle" becomes
        // "line.3.horizontal.decrease.circle.fill". Bold text is used only for active pills
        // without an icon.
        var tone = WorkflowViewsUi.Brush(active ? "LanreraAccentColorBrush" : "LanreraSystemSecondaryLabelBrush");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        if (icon is not null)
            content.Children.Add(WorkflowViewsUi.GlyphText(active ? icon + ".fill" : icon, 10, tone));
        content.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = active && icon is null ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = tone,
            VerticalAlignment = VerticalAlignment.Center
        });
        var body = new Border
        {
            Background = active ? WorkflowViewsUi.Tint("LanreraAccentColorBrush", 0.10) : Brushes.Transparent,
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3),
            Child = content
        };
        var button = WorkflowViewsUi.PlainButton(body);
        button.Click += (_, _) => onClick();
        return button;
    }

    private static Button HeaderIconButton(string icon, string tip, Action onClick)
    {
        // The icon is centered inside a plain button, and the tooltip text is passed through to
        // PlainButton.
        var body = WorkflowViewsUi.GlyphText(icon, 11, WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"));
        body.HorizontalAlignment = HorizontalAlignment.Center;
        body.VerticalAlignment = VerticalAlignment.Center;
        var button = WorkflowViewsUi.PlainButton(body, tip);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// A non-empty key is looked up as a theme brush. An empty key uses the hex string instead,
    /// which may be null.
    /// </summary>
    private static IBrush TypeBrush(string key, string? hex) =>
        key.Length > 0 ? WorkflowViewsUi.Brush(key) : WorkflowViewsUi.HexBrush(hex);

    private async Task DownloadWordAsync(DocDetail doc)
    {
        // The storage provider is null when the view has no TopLevel. In that case no dialog is
        // shown, and the view model is called with a null path and true.
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            _vm.ExportWordToFile(doc.Id, null, true);
            return;
        }
        var pick = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = WorkflowDocumentsViewModel.SuggestedWordFileName(doc.Title),
            DefaultExtension = "docx",
            FileTypeChoices = new[] { new FilePickerFileType(_vm.WordFileTypeLabel) { Patterns = new[] { "*.docx" } } }
        });
        // A cancelled dialog gives a null pick, so both path and flag are empty. A picked file can
        // still yield a null path if TryGetLocalPath cannot map it to a local file.
        _vm.ExportWordToFile(doc.Id, pick?.TryGetLocalPath(), pick is not null);
    }

    /// <summary>
    /// Shown inside the list column when a store exists but the current scope and filter produce no
    /// rows. It adds a hint line under the no-documents message.
    /// </summary>
    private static Control ListEmptyState()
    {
        var icon = WorkflowViewsUi.GlyphText("doc.text", 28, WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Opacity = 0.25;
        return new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 24),
            Children =
            {
                icon,
                new TextBlock
                {
                    Text = WorkflowLocalizer.L("agent.noDocuments"),
                    FontSize = 11,
                    Opacity = 0.5,
                    Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new KoreanTextBlock
                {
                    Text = WorkflowLocalizer.L("wf.doc.h1"),
                    FontSize = 10,
                    Opacity = 0.35,
                    Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };
    }

    /// <summary>
    /// Right-pane placeholder shown whenever the view model has no selected document.
    /// </summary>
    private static Control DetailEmptyState()
    {
        var icon = WorkflowViewsUi.GlyphText("doc.text.magnifyingglass", 32, WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Opacity = 0.2;
        return new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                icon,
                new TextBlock
                {
                    Text = WorkflowLocalizer.L("agent.selectDocument"),
                    FontSize = 13,
                    Opacity = 0.5,
                    Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            }
        };
    }

    /// <summary>
    /// Used for both panes only when there is no store at all. It is a single centered, wrapping
    /// text block with no icon.
    /// </summary>
    private static Control EmptyState(string text) => new KoreanTextBlock
    {
        Text = text,
        FontSize = 13,
        Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(16, 24),
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center
    };
}
