/*
 * Builds a sheet browser entirely in code as an Avalonia control. A resizable left sidebar holds a
 * scope chip, a list of connected sheet files and the sheet list, and the main area shows a file
 * preview, an empty state or the selected sheet as a virtualized table. Each user action calls
 * WorkflowDatabaseViewModel and then rebuilds the affected parts wholesale through the Rebuild
 * methods, and RebuildMain decides what the main area shows. A selected file path and the view
 * model's selected sheet exclude each other, and a chosen file takes precedence. Row and cell
 * selection changes restyle only the on-screen rows tracked in two dictionaries, and files are
 * read on a worker thread with results posted back to the UI thread.
 */
#pragma warning disable CS0657, CS9257
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.Views;

namespace Lanrera.Avalonia.Views.Workflow.Views;

/// <summary>
/// The view uses no bindings. Its controls are recreated from the view model on each rebuild, so
/// control-level state such as the table's scroll position lasts only until the next RebuildMain.
/// </summary>
public sealed class WorkflowDatabaseView : UserControl
{
    /// <summary>
    /// Supplies sheet data, selection, sort state and labels. Every rebuild reads from it, and
    /// every action writes through it.
    /// </summary>
    private readonly WorkflowDatabaseViewModel _vm;
    /// <summary>
    /// Id of the sheet whose title is being renamed. BuildToolbar shows a TextBox instead of the
    /// title when this equals the selected sheet id, and Commit or Escape resets it to null.
    /// </summary>
    private string? _editingSheetNameId;
    // 좌측 사이드바 — 연결된 시트 파일. Mac 요소 SheetSidebarView.FileSection.
    private List<string> _connectedFiles = new();
    /// <summary>
    /// Warning badges keyed by connected file path. The map starts empty and is replaced only when
    /// the inspection in LoadConnectedFileBadgesAsync returns at least one entry.
    /// </summary>
    private IReadOnlyDictionary<string, ConnectedFileBadge> _connectedFileBadges =
        new Dictionary<string, ConnectedFileBadge>();
    /// <summary>
    /// Path of the file shown in the main area. When it is non-null, RebuildMain shows the file
    /// viewer instead of any sheet. It is compared case-insensitively wherever it is matched.
    /// </summary>
    private string? _selectedFilePath;
    /// <summary>
    /// Headers and rows from the last completed read of _selectedFilePath. While the header list is
    /// empty, the file viewer shows the loading spinner.
    /// </summary>
    private List<string> _fileHeaders = new();
    private List<List<string>> _fileRows = new();
    /// <summary>
    /// Message from the probe or the read. When it is set, the file viewer shows it in place of the
    /// table.
    /// </summary>
    private string? _fileLoadError;
    /// <summary>
    /// Constant switch for editing. The add, rename, type-change, move, delete and import controls
    /// are built only when it is false, and DataCell takes its read-only path when it is true.
    /// </summary>
    private const bool IsReadOnly = true;

    /// <summary>
    /// Build must run first because the rebuild methods fill panels that Build places in the tree.
    /// _connectedFiles is copied before ReloadSheets so that its RebuildConnectedFiles sees the
    /// list. Badge loading starts last and updates the sidebar when the inspection finishes.
    /// </summary>
    public WorkflowDatabaseView(WorkflowDatabaseViewModel vm)
    {
        _vm = vm;
        Build();
        _connectedFiles = _vm.ConnectedFiles.ToList();
        ReloadSheets();
        LoadConnectedFileBadgesAsync();
    }

    /// <summary>
    /// Asks the view model to inspect the connected files, then redraws the file list with the
    /// resulting badges. With no files it skips the call entirely; with an empty result it keeps
    /// the current empty map and does not redraw.
    /// </summary>
    private async Task LoadConnectedFileBadgesAsync()
    {
        if (_connectedFiles.Count == 0)
        {
            return;
        }

        IReadOnlyDictionary<string, ConnectedFileBadge> badges =
            await _vm.InspectConnectedFilesAsync();
        if (badges.Count == 0)
        {
            return;
        }

        _connectedFileBadges = badges;
        RebuildConnectedFiles();
    }

    // 좌측 사이드바 + 메인 영역.
    private void Build()
    {
        // Mac 요소 SheetSidebarView — 사이드바 폭 200, 창이 620 보다 좁으면 32%(최소 150)로 줄인다.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("200,1,*") };
        // Recomputes the sidebar column width from the grid's new width. At 800 the width is 200.
        // At 500 it is 500 × 0.32 = 160, and at 400 the result of 128 is raised to the floor of
        // 150. The 0.5 tolerance skips assigning a width that is effectively unchanged.
        root.SizeChanged += (_, e) =>
        {
            var sidebarWidth = e.NewSize.Width < 620 ? Math.Max(150, e.NewSize.Width * 0.32) : 200;
            if (Math.Abs(root.ColumnDefinitions[0].Width.Value - sidebarWidth) > 0.5)
            {
                root.ColumnDefinitions[0].Width = new GridLength(sidebarWidth);
            }
        };

        // dataSplit 와 같은 네비게이션 배경.
        var sidebarHost = new Border { Background = WorkflowViewsUi.Brush("LanreraNavBackgroundBrush", "LanreraSurfaceBrush") };
        var sidebar = new DockPanel();

        var header = new DockPanel();
        // In a DockPanel the last child fills the remaining space. The right-docked new-sheet
        // button is therefore added before the title; when IsReadOnly is set, the header holds
        // only the title.
        if (!IsReadOnly)
        {
            var newSheetButton = IconTextButton("plus", "", CreateSheet, WorkflowLocalizer.L("wf.db.newSheetDefaultName"));
            DockPanel.SetDock(newSheetButton, Dock.Right);
            header.Children.Add(newSheetButton);
        }

        header.Children.Add(new TextBlock
        {
            Text = _vm.SidebarTitle,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
        });
        var headerBox = new Border
        {
            Padding = new Thickness(12, 10),
            BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = header,
        };
        DockPanel.SetDock(headerBox, Dock.Top);
        sidebar.Children.Add(headerBox);

        // These panels are created by field initializers, which run before the constructor body.
        // They already exist here even though they are declared after Build, and the Rebuild
        // methods fill them later.
        _scopePanel.Margin = new Thickness(8, 4);
        DockPanel.SetDock(_scopePanel, Dock.Top);
        sidebar.Children.Add(_scopePanel);

        DockPanel.SetDock(_connectedFilesPanel, Dock.Top);
        sidebar.Children.Add(_connectedFilesPanel);

        _sheetCountLabel.FontSize = 10;
        _sheetCountLabel.Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush");
        // The footer is docked to the bottom and added before sheetArea. Because the last
        // DockPanel child fills the rest, the sheet area takes the height between the file section
        // and the footer.
        var footer = new Border
        {
            Padding = new Thickness(12, 6),
            BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = _sheetCountLabel,
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        sidebar.Children.Add(footer);

        _sheetListScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _sheetListScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _sheetListPanel.Margin = new Thickness(6, 4, 6, 0);
        _sheetListPanel.Spacing = 2;
        _sheetListScroll.Content = _sheetListPanel;
        // The list and the empty-state host share one Panel cell, and RebuildSheetList keeps
        // exactly one of them visible.
        var sheetArea = new Panel();
        sheetArea.Children.Add(_sheetListScroll);
        sheetArea.Children.Add(_sheetListEmpty);
        sidebar.Children.Add(sheetArea);

        sidebarHost.Child = sidebar;
        Grid.SetColumn(sidebarHost, 0);
        root.Children.Add(sidebarHost);

        // One-pixel divider that occupies the middle grid column of "200,1,*".
        var divider = new Border { Background = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush") };
        Grid.SetColumn(divider, 1);
        root.Children.Add(divider);

        // _mainHost stays in the tree for the view's lifetime; RebuildMain only swaps its Child.
        Grid.SetColumn(_mainHost, 2);
        root.Children.Add(_mainHost);

        Content = root;
    }

    /// <summary>
    /// Long-lived containers that Build places once and the Rebuild methods refill.
    /// </summary>
    private readonly StackPanel _sheetListPanel = new();
    private readonly StackPanel _connectedFilesPanel = new();
    private readonly Border _mainHost = new();
    private readonly StackPanel _scopePanel = new() { Orientation = Orientation.Horizontal };
    private readonly ContentControl _sheetListEmpty = new() { IsVisible = false };
    private readonly ScrollViewer _sheetListScroll = new();
    private readonly TextBlock _sheetCountLabel = new();
    /// <summary>
    /// Each sheet RebuildMain replaces _statusHost, and RebuildStatusBar fills it. _tableHost is
    /// the focusable wrapper of the latest sheet table; it is focused after a cell tap so that keys
    /// reach OnTableKeyDown.
    /// </summary>
    private Border _statusHost = new();
    private Border? _tableHost;

    /// <summary>
    /// Toolbar width below which the export button hides its text label and shows only its icon.
    /// </summary>
    private const double CompactToolbarThreshold = 560;

    /// <summary>
    /// Fixed widths shared by the header row and the data rows so their columns line up.
    /// BuildSheetTable adds them up to size the table.
    /// </summary>
    private const double CheckboxWidth = 32;
    private const double RowNumberWidth = 44;
    private const double MailStatusWidth = 90;
    // 컬럼 뒤 여백 — 데이터 셀 너비에는 안 들어가 합계 폭에 따로 더한다.
    private const double TrailingWidth = 32;
    /// <summary>
    /// Left and right padding of the header and data row Borders (Thickness(8, 0)), which is
    /// counted twice in the table width.
    /// </summary>
    private const double RowSidePadding = 8;
    private const double HeaderHeight = 34;
    /// <summary>
    /// Data rows are RowHeight + 1 tall so the height includes their 1-pixel bottom border.
    /// </summary>
    private const double RowHeight = 36;

    /// <summary>
    /// Performs a full refresh: reloads the view model, then rebuilds the file section, sheet list
    /// and main area. It runs at construction, after creating a sheet and after a rename commit.
    /// ReloadCurrent is the lighter path that reloads only the rows.
    /// </summary>
    private void ReloadSheets()
    {
        _vm.Reload();
        RebuildConnectedFiles();
        RebuildSheetList();
        RebuildMain();
    }

    // 좌측 사이드바 상단 — 연결된 시트 파일. Mac 요소 SheetSidebarView.FileSection.
    private void RebuildConnectedFiles()
    {
        // The section is rebuilt from scratch, so the highlight and badges always match
        // _selectedFilePath and _connectedFileBadges at call time. With no files, the whole
        // section, including its header and divider, is hidden.
        _connectedFilesPanel.Children.Clear();
        if (_connectedFiles.Count == 0)
        {
            _connectedFilesPanel.IsVisible = false;
            return;
        }

        _connectedFilesPanel.IsVisible = true;
        // This spacing also sits between the last row and the bottom divider. The divider's top
        // margin of 4 − 2 = 2 therefore gives a 4-pixel gap in total.
        _connectedFilesPanel.Spacing = 2;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 4, 10, 2),
        };
        var headerIcon = WorkflowViewsUi.GlyphText(
            "doc.on.doc", 9, WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
            Lanrera.Avalonia.Platform.SymbolWeight.Regular);
        headerIcon.Margin = new Thickness(0, 0, 4, 0);
        header.Children.Add(headerIcon);
        header.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.db.fileViewer.connectedFiles"),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
        });
        _connectedFilesPanel.Children.Add(header);

        foreach (var path in _connectedFiles)
        {
            // Matching ignores letter case, so paths that differ only in case highlight the same
            // row.
            var selected = string.Equals(_selectedFilePath, path, StringComparison.OrdinalIgnoreCase);
            // Only the .xlsx extension gets the table icon; every other path gets the text
            // document icon.
            var isXlsx = path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase);
            var content = new DockPanel();
            var icon = WorkflowViewsUi.GlyphText(isXlsx ? "tablecells.fill" : "doc.text",
                10, WorkflowViewsUi.Brush(selected ? "LanreraAccentColorBrush" : "LanreraSystemSecondaryLabelBrush"),
                Lanrera.Avalonia.Platform.SymbolWeight.Regular);
            icon.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(icon, Dock.Left);
            content.Children.Add(icon);

            // The name is trimmed with a prefix ellipsis, so the end of the file name stays
            // visible when the sidebar is narrow.
            var nameText = new TextBlock
            {
                Text = SafeFileName(path),
                FontSize = 11,
                FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = WorkflowViewsUi.Brush(selected ? "LanreraAccentColorBrush" : "LanreraSystemLabelBrush"),
                TextTrimming = TextTrimming.PrefixCharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // 경고 배지 — 오른쪽 가장자리에 도킹하고 이름은 남은 폭을 채운다.
            if (_connectedFileBadges.TryGetValue(path, out var badge))
            {
                // With a badge present, the name and icon share a left-aligned DockPanel. The
                // badge docks right and is added first, so it follows the name, and the name takes
                // the remaining width.
                var badgeIcon = new SymbolIcon
                {
                    Symbol = badge.Symbol,
                    PointSize = 9,
                    Weight = Lanrera.Avalonia.Platform.SymbolWeight.Regular,
                    FallbackSize = 11,
                    Brush = WorkflowViewsUi.Brush("LanreraSystemOrangeBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                };
                ToolTip.SetTip(badgeIcon, badge.Tooltip);
                var row = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
                DockPanel.SetDock(badgeIcon, Dock.Right);
                row.Children.Add(badgeIcon);
                row.Children.Add(nameText);
                content.Children.Add(row);
            }
            else
            {
                content.Children.Add(nameText);
            }

            var rowHost = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 5),
                Background = selected
                    ? WorkflowViewsUi.Tint("LanreraAccentColorBrush", 0.12)
                    : Brushes.Transparent,
                Child = content,
            };
            // PlainButton wraps the row without a tooltip. Stretch alignment makes the whole
            // sidebar width clickable.
            var button = WorkflowViewsUi.PlainButton(rowHost, null);
            button.Margin = new Thickness(6, 0);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            var captured = path;
            button.Click += (_, _) => SelectFile(captured);
            _connectedFilesPanel.Children.Add(button);
        }

        // 섹션 하단 1px 구분선.
        _connectedFilesPanel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(0, 4 - _connectedFilesPanel.Spacing, 0, 4),
            Background = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
        });
    }

    private void SelectFile(string path)
    {
        // Switches the main area to this file. It passes null to SelectSheet, drops the previous
        // file's data and error, and redraws both sidebar lists so the highlight moves here.
        _selectedFilePath = path;
        _vm.SelectSheet(null);
        _fileHeaders = new List<string>();
        _fileRows = new List<List<string>>();
        _fileLoadError = null;
        RebuildConnectedFiles();
        RebuildSheetList();

        // Probe runs synchronously on the UI thread. If it returns a message, that error is shown
        // and no read is started.
        var error = WorkflowTableFileReader.Probe(path);
        if (error != null)
        {
            _fileLoadError = error;
            RebuildMain();
            return;
        }

        // The viewer is rendered first with empty headers, so the spinner shows until the read
        // completes.
        RebuildMain();
        var target = path;
        // Read runs on a thread-pool thread. Its result is applied through
        // Dispatcher.UIThread.Post because the controls and the fields RebuildMain reads must only
        // be touched on the UI thread.
        Task.Run(() =>
        {
            var table = WorkflowTableFileReader.Read(target);
            Dispatcher.UIThread.Post(() =>
            {
                // Drops the result if another file or a sheet has been chosen since; choosing a
                // sheet sets _selectedFilePath to null. For example, if a.csv is selected and then
                // b.csv before a.csv finishes, the post for a.csv sees b.csv and returns.
                if (!string.Equals(_selectedFilePath, target, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (table.Error != null)
                {
                    _fileLoadError = table.Error;
                }
                else
                {
                    _fileHeaders = table.Headers.ToList();
                    _fileRows = table.Rows.ToList();
                }
                RebuildMain();
            });
        });
    }

    /// <summary>
    /// Path.GetFileName returns an empty string for a path that ends in a separator, and in that
    /// case the full path is shown instead.
    /// </summary>
    private static string SafeFileName(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        return string.IsNullOrEmpty(name) ? path : name;
    }

    // Mac 요소 FileViewerPanel 축약 — 상단 파일명 + 행/열 요약 + 새로고침, 아래 테이블.
    private Control BuildFileViewer(string path)
    {
        // Builds a top bar with the file name and row and column counts, then one body chosen in
        // this order: the load error, the spinner while no headers are loaded, or the table. The
        // counts are read at build time, so they show 0 during loading and update when the read's
        // post calls RebuildMain.
        var root = new DockPanel();

        var topBar = new DockPanel();
        var reload = WorkflowViewsUi.PlainButton(
            WorkflowViewsUi.GlyphText("arrow.clockwise", 11,
                WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
                Lanrera.Avalonia.Platform.SymbolWeight.Regular),
            WorkflowLocalizer.L("wf.db.fileViewer.reload"));
        // Reload runs SelectFile again with the same path, which clears the data, probes the file
        // again and starts a new read.
        reload.Click += (_, _) => SelectFile(path);
        reload.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(reload, Dock.Right);
        topBar.Children.Add(reload);

        var fileIcon = WorkflowViewsUi.GlyphText("doc.text", 12,
            WorkflowViewsUi.Brush("LanreraAccentColorBrush"),
            Lanrera.Avalonia.Platform.SymbolWeight.Regular);
        fileIcon.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(fileIcon, Dock.Left);
        topBar.Children.Add(fileIcon);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        titles.Children.Add(new TextBlock
        {
            Text = SafeFileName(path),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        titles.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.db.fileViewer.subtitle", _fileRows.Count, _fileHeaders.Count),
            FontSize = 10,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
        });
        topBar.Children.Add(titles);

        var topBox = new Border
        {
            Padding = new Thickness(14, 10),
            BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = topBar,
        };
        DockPanel.SetDock(topBox, Dock.Top);
        root.Children.Add(topBox);

        if (_fileLoadError != null) // Mac 요소 errorState: exclamationmark.triangle + 실패 설명
        {
            var error = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
            // The icon's fallback geometry is looked up in the application resources for the
            // current theme variant. If there is no application, no such resource, or the resource
            // is not a Geometry, FallbackData is null.
            error.Children.Add(new SymbolIcon
            {
                Symbol = "exclamationmark.triangle",
                PointSize = 22,
                Weight = Lanrera.Avalonia.Platform.SymbolWeight.Regular,
                FallbackSize = 24,
                FallbackData = Application.Current is { } a
                               && a.TryGetResource("LanreraIcon.ExclamationTriangle",
                                                   a.ActualThemeVariant,
                                                   out var g)
                               && g is Geometry gx
                                   ? gx
                                   : null,
                Brush = WorkflowViewsUi.Brush("LanreraSystemOrangeBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            error.Children.Add(new KoreanTextBlock
            {
                Text = _fileLoadError,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 320,
                TextAlignment = TextAlignment.Center,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
            });
            root.Children.Add(error);
        }
        else if (_fileHeaders.Count == 0)
        {
            // Mac 요소 FileViewerPanel.stateHost: "읽는 중..." — 스피너 + 안내 문구.
            var loading = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
            loading.Children.Add(new MacSpinner
            {
                Width = 32,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            loading.Children.Add(new TextBlock
            {
                Text = WorkflowLocalizer.L("wf.db.fileViewer.loading"),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
            });
            root.Children.Add(loading);
        }
        else
        {
            root.Children.Add(BuildFileTable());
        }
        return root;
    }

    // 간이 표 — Mac 요소 csvTableScrollView 축약. 헤더 한 줄, 행 줄무늬, 가로 스크롤. 열 너비 고정.
    private Control BuildFileTable()
    {
        // Every column is a fixed 176 wide. Header and body are sized to 176 × the header count (5
        // headers give 880) inside a ScrollViewer that scrolls only horizontally, and the
        // virtualized list handles vertical scrolling.
        var headers = _fileHeaders;
        IBrush label = WorkflowViewsUi.Brush("LanreraSystemLabelBrush");
        const double colWidth = 176;

        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Background = WorkflowViewsUi.Brush("LanreraControlBackgroundBrush", "LanreraSurfaceBrush") };
        foreach (var h in headers)
        {
            headerRow.Children.Add(new TextBlock
            {
                Text = h,
                Width = colWidth,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 14,
                Padding = new Thickness(8, 6),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = label,
            });
        }
        var headerBox = new StackPanel();
        headerBox.Children.Add(headerRow);
        headerBox.Children.Add(new Border { Height = 1, Background = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush") });
        DockPanel.SetDock(headerBox, Dock.Top);

        // Mac 요소 csvVirtualTableView — 행 가상화.
        var dataRows = _fileRows.Select((r, i) => (index: i, row: r)).ToList();
        IBrush stripe = WorkflowViewsUi.Tint("LanreraSystemSecondaryLabelBrush", 0.04);
        IBrush rowLine = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush");
        var list = WorkflowViewsUi.VirtualizedRows(new FuncDataTemplate<(int index, List<string> row)>((item, _) =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Background = item.index % 2 == 1 ? stripe : Brushes.Transparent };
            // Cells follow the header count. A short row is padded with empty text, and values
            // beyond the last header are not shown.
            for (var i = 0; i < headers.Count; i++)
            {
                row.Children.Add(new TextBlock
                {
                    Text = i < item.row.Count ? item.row[i] : "",
                    Width = colWidth,
                    FontSize = 11,
                    LineHeight = 14,
                    Padding = new Thickness(8, 5),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = label,
                });
            }
            var rowBox = new StackPanel();
            rowBox.Children.Add(row);
            rowBox.Children.Add(new Border { Height = 1, Background = rowLine, Opacity = 0.3 });
            return rowBox;
        }));
        list.ItemsSource = dataRows;
        // Max(…, 1) keeps the width positive when the header list is empty.
        var tableBody = new DockPanel { Width = Math.Max(colWidth * headers.Count, 1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        tableBody.Children.Add(headerBox);
        tableBody.Children.Add(list);
        var hScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        hScroll.Content = tableBody;
        return hScroll;
    }

    private void RebuildSheetList()
    {
        // The scope chip is rebuilt too because its look depends on CurrentOnly. Then the count
        // label is refreshed and either the rows or the empty state is shown.
        RebuildScope();
        _sheetListPanel.Children.Clear();
        _sheetCountLabel.Text = _vm.SheetCountText;

        var sheets = _vm.SheetOptions;
        var hasSheets = sheets.Count > 0;
        // 목록과 empty 영역은 Panel 안에서 서로 가시성이 반대인 한 쌍.
        _sheetListEmpty.IsVisible = !hasSheets;
        _sheetListScroll.IsVisible = hasSheets;

        if (!hasSheets)
        {
            // Mac 요소 empty block: 정중앙 아이콘 + 설명 11pt 50% 중앙.
            var empty = new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12),
            };
            var emptyIcon = WorkflowViewsUi.GlyphText("tablecells.badge.ellipsis", 24,
                WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
                Lanrera.Avalonia.Platform.SymbolWeight.Regular);
            emptyIcon.Opacity = 0.3;
            emptyIcon.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(emptyIcon);
            empty.Children.Add(new KoreanTextBlock
            {
                Text = _vm.SidebarEmptyText,
                FontSize = 11,
                Opacity = 0.5,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
            });
            _sheetListEmpty.Content = empty;
            return;
        }

        // Each SheetRow reads IsSelected from its option, so the highlight follows the view
        // model's selection at rebuild time.
        foreach (var sheet in sheets)
        {
            _sheetListPanel.Children.Add(SheetRow(sheet));
        }
    }

    // 좌측 사이드바 상단 — [현재 워크플로 전용] 필터 칩.
    private void RebuildScope()
    {
        // The chip is a capsule with corner radius 999. Its icon, text color and background tint
        // switch with CurrentOnly.
        _scopePanel.Children.Clear();
        var isOn = _vm.CurrentOnly;
        var textColor = WorkflowViewsUi.Brush(isOn ? "LanreraAccentColorBrush" : "LanreraSystemSecondaryLabelBrush");

        // Mac 요소 SheetSidebarView scopeChipControl: line.3.horizontal.decrease.circle 10pt + 이름 10pt, 캡슐 배경.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        content.Children.Add(WorkflowViewsUi.GlyphText(isOn ? "line.3.horizontal.decrease.circle.fill" : "line.3.horizontal.decrease.circle",
            10, textColor, Lanrera.Avalonia.Platform.SymbolWeight.Regular));
        content.Children.Add(new TextBlock { Text = _vm.ScopeLabel, FontSize = 10, Foreground = textColor, VerticalAlignment = VerticalAlignment.Center });

        var chip = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3),
            Background = isOn ? WorkflowViewsUi.Tint("LanreraAccentColorBrush", 0.1) : Brushes.Transparent,
            Child = content,
        };
        var button = WorkflowViewsUi.PlainButton(chip, null);
        // Toggling the scope changes which sheets are listed, so both the sheet list and the main
        // area are rebuilt.
        button.Click += (_, _) =>
        {
            _vm.ToggleScope();
            RebuildSheetList();
            RebuildMain();
        };
        _scopePanel.Children.Add(button);
    }

    private Control SheetRow(SheetOption sheet)
    {
        // Builds one sidebar row: a table icon, the name with a marker for sheets of another
        // workflow, and a subtitle. The full owner text goes into the button's tooltip.
        var selected = sheet.IsSelected;
        var content = new DockPanel();
        var icon = WorkflowViewsUi.GlyphText("tablecells", 10,
            WorkflowViewsUi.Brush(selected ? "LanreraAccentColorBrush" : "LanreraSystemSecondaryLabelBrush"),
            Lanrera.Avalonia.Platform.SymbolWeight.Regular);
        icon.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(icon, Dock.Left);
        content.Children.Add(icon);

        var content2 = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        // 다른 워크플로 시트는 이름 뒤에 arrow.up.right.square 표식.
        var nameRow = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        // The marker docks right and is added before the name, so the name fills the remaining
        // width and is trimmed first.
        if (sheet.IsOtherWorkflow)
        {
            var badge = WorkflowViewsUi.GlyphText("arrow.up.right.square", 7,
                WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
                Lanrera.Avalonia.Platform.SymbolWeight.Regular);
            badge.Opacity = 0.5;
            badge.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(badge, Dock.Right);
            nameRow.Children.Add(badge);
        }

        // SheetTitle substitutes the localized default name when the stored name is blank or
        // whitespace.
        nameRow.Children.Add(new TextBlock
        {
            Text = SheetTitle(sheet.Name),
            FontSize = 11,
            FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        content2.Children.Add(nameRow);
        content2.Children.Add(new TextBlock
        {
            Text = sheet.Subtitle,
            FontSize = 9,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
        });
        content.Children.Add(content2);

        var rowHost = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6),
            Background = selected ? WorkflowViewsUi.Tint("LanreraAccentColorBrush", 0.1) : Brushes.Transparent,
            Child = content,
        };
        var button = WorkflowViewsUi.PlainButton(rowHost, null);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // 원천 귀속 — Mac 요소 sheetRow.help: 이름 아래 한 줄은 줄여 표시라 전체는 툴팁으로.
        ToolTip.SetTip(button, sheet.OwnerTooltip);
        // Selecting a sheet clears the file selection. It then rebuilds the list, the file section
        // and the main area so both highlights and the main content switch together.
        button.Click += (_, _) =>
        {
            _vm.SelectSheet(sheet.Id);
            _selectedFilePath = null; // 테이블 선택 전환 — 파일 선택과 상호 배타
            RebuildSheetList();
            RebuildConnectedFiles();
            RebuildMain();
        };

        // The merge menu exists only when CanMerge is true, and each row captures its own sheet id
        // as the merge source.
        if (_vm.CanMerge)
        {
            var mergeSource = sheet.Id;
            var mergeItem = new MenuItem
            {
                Header = _vm.MergeMenuLabel,
                Icon = WorkflowViewsUi.GlyphText("arrow.triangle.merge", 11, null,
                    Lanrera.Avalonia.Platform.SymbolWeight.Regular)
            };
            mergeItem.Click += (_, _) => MergeFromAsync(mergeSource);
            var menu = new ContextMenu();
            menu.Items.Add(mergeItem);
            button.ContextMenu = menu;
        }

        return button;
    }

    /// <summary>
    /// Runs the merge as a chain of steps, any of which can stop it. It picks a target sheet (null
    /// cancels), lets PrepareMerge build a plan (null stops), asks for confirmation using the
    /// plan's warning text, and then merges. Only after MergeAsync does the view clear the file
    /// selection and rebuild, and finally it shows the returned notice in an information dialog.
    /// </summary>
    private async Task MergeFromAsync(string sourceId)
    {
        // The owner is the window hosting this view, or null when the top level is not a Window.
        var owner = TopLevel.GetTopLevel(this) as Window;
        var target = await WorkflowSheetMergeDialog.PickAsync(this, _vm, sourceId);
        if (target is null)
        {
            return;
        }

        var plan = _vm.PrepareMerge(sourceId, target);
        if (plan is null)
        {
            return;
        }

        // 병합 확인 대화상자.
        var confirmed = await Lanrera.Avalonia.Views.Common.LanreraChoiceDialog.ConfirmAsync(
            owner,
            _vm.MergeConfirmTitle(plan),
            plan.WarningBody,
            _vm.MergeConfirmLabel,
            _vm.CancelLabel,
            true);
        if (!confirmed)
        {
            return;
        }

        var notice = await _vm.MergeAsync(sourceId, target);
        _selectedFilePath = null;
        RebuildSheetList();
        RebuildConnectedFiles();
        RebuildMain();
        // Mac 요소 NSAlert.runModal — 메인 창 다이얼로그 호스트 경유.
        await Lanrera.Avalonia.Views.Common.LanreraChoiceDialog.InformAsync(owner, _vm.NoticeTitle, notice, _vm.OkLabel);
    }

    private void RebuildMain()
    {
        // Chooses the main content in priority order: an open file, then the empty state when no
        // sheet is selected, otherwise the toolbar, status bar and table.
        var openedFile = _selectedFilePath;
        if (openedFile != null)
        {
            _mainHost.Child = BuildFileViewer(openedFile);
            return;
        }

        if (!_vm.HasSelectedSheet)
        {
            _mainHost.Child = BuildEmptyMain();
            return;
        }

        var root = new DockPanel();

        var toolbar = BuildToolbar();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        // A fresh status Border is created on each rebuild. RebuildStatusBar writes into whichever
        // one is current, so later selection changes update it without rebuilding the table.
        _statusHost = new Border();
        RebuildStatusBar();
        DockPanel.SetDock(_statusHost, Dock.Bottom);
        root.Children.Add(_statusHost);

        // The table is added last, so the DockPanel gives it the space left between the top
        // toolbar and the bottom status bar.
        root.Children.Add(BuildSheetTable());
        _mainHost.Child = root;
    }

    private Control BuildEmptyMain()
    {
        // Shows a centered icon, title, subtitle and two buttons. Both buttons are enabled only
        // when editing is allowed and the view model has a store.
        IBrush secondary = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush");
        var stack = new StackPanel
        {
            Spacing = 16,
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var tableIcon = WorkflowViewsUi.GlyphText("tablecells", 40, secondary,
            Lanrera.Avalonia.Platform.SymbolWeight.Regular);
        tableIcon.Opacity = 0.25;
        tableIcon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(tableIcon);
        stack.Children.Add(new TextBlock
        {
            Text = _vm.EmptyTitle,
            FontSize = 15,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = secondary,
        });
        stack.Children.Add(new KoreanTextBlock
        {
            Text = _vm.EmptySubtitle,
            FontSize = 12,
            Opacity = 0.6,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = secondary,
        });

        // Mac 요소 emptyStateVStack: "만들기"(prominent) + 보조 "CSV 가져오기"(bordered) 버튼 한 줄.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var createButton = new Button { Content = _vm.EmptyCreateLabel, IsEnabled = !IsReadOnly && _vm.HasStore };
        createButton.Classes.Add("macProminent");
        createButton.Click += (_, _) => CreateSheet();
        var importButton = new Button { Content = _vm.EmptyImportLabel, IsEnabled = !IsReadOnly && _vm.HasStore };
        importButton.Classes.Add("macBordered");
        importButton.Click += (_, _) => ImportCsvAsync();
        actions.Children.Add(createButton);
        actions.Children.Add(importButton);
        stack.Children.Add(actions);

        return stack;
    }

    private static string SheetTitle(string name)
    {
        // A blank or whitespace name displays as the localized default name; the stored name is
        // not changed.
        return string.IsNullOrWhiteSpace(name) ? WorkflowLocalizer.L("wf.db.newSheetDefaultName") : name;
    }

    // Mac 요소 toolbar: 시트 이름(editableTitle) + 오른쪽 버튼 묶음(HStack spacing 6).
    private Control BuildToolbar()
    {
        // The toolbar buttons dock right and are added before the title, so the title fills the
        // rest and trims with an ellipsis. When IsReadOnly is true, only the export button is
        // built.
        var topBar = new DockPanel();

        var toolbarButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 6 };
        DockPanel.SetDock(toolbarButtons, Dock.Right);
        if (!IsReadOnly)
        {
            toolbarButtons.Children.Add(ToolButton(WorkflowLocalizer.L("wf.db.h29"), "plus.rectangle.on.rectangle", AddColumn));
            toolbarButtons.Children.Add(ToolButton(WorkflowLocalizer.L("wf.dataSheet.action.addRow"), "text.badge.plus", AddRow));
            toolbarButtons.Children.Add(ToolButton(WorkflowLocalizer.L("wf.dataSheet.action.importCSV"), "arrow.down.doc", () => ImportCsvAsync()));
        }
        // The out label is kept so the SizeChanged handler below can hide the text when the
        // toolbar is narrow.
        var exportButton = BorderedButton(_vm.ExportCsvLabel, "square.and.arrow.down", () => ExportCsvAsync(), out var exportLabel);
        toolbarButtons.Children.Add(exportButton);
        topBar.Children.Add(toolbarButtons);

        // Mac 요소 editableTitle: 미편집 14pt 이름 + 더블탭 → 이름 편집 상태.
        var sheetId = _vm.SelectedSheetId ?? "";
        var titleText = SheetTitle(_vm.SelectedSheetName);
        if (_editingSheetNameId == sheetId)
        {
            var nameEdit = new TextBox
            {
                Text = titleText,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                MinWidth = 160,
                Background = Brushes.Transparent,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
                BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Focus and select-all wait until the box is in the visual tree, because a control
            // outside the tree cannot take focus.
            nameEdit.AttachedToVisualTree += (_, _) =>
            {
                nameEdit.Focus();
                nameEdit.SelectAll();
            };
            // Commit saves the typed name, leaves edit mode and runs a full ReloadSheets so both
            // the sidebar entry and the title update. Null text is saved as an empty string, which
            // SheetTitle then displays as the default name.
            void Commit()
            {
                _vm.RenameSheet(sheetId, nameEdit.Text ?? "");
                _editingSheetNameId = null;
                ReloadSheets();
            }
            nameEdit.LostFocus += (_, _) => Commit();
            // Mac 요소 headerView.onSubmit: Enter 만 커밋. ESC 는 편집 상태만 해제.
            nameEdit.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    Commit();
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    _editingSheetNameId = null;
                    RebuildMain();
                }
            };
            topBar.Children.Add(nameEdit);
        }
        else
        {
            var titleBlock = new TextBlock
            {
                Text = titleText,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Cursor = new Cursor(StandardCursorType.Ibeam),
            };
            if (!IsReadOnly)
            {
                // A double tap enters edit mode by storing the sheet id and rebuilding the main
                // area, after which the toolbar builds a TextBox.
                titleBlock.DoubleTapped += (_, _) =>
                {
                    _editingSheetNameId = sheetId;
                    RebuildMain();
                };
            }
            topBar.Children.Add(titleBlock);
        }

        var box = new Border
        {
            Padding = new Thickness(16, 8),
            Background = WorkflowViewsUi.Brush("LanreraNavBackgroundBrush", "LanreraSurfaceBrush"),
            BackgroundSizing = BackgroundSizing.InnerBorderEdge,
            BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = topBar
        };
        // 폭이 빡빡하면 내보내기 버튼을 아이콘만으로 줄인다(Mac 요소 ViewThatFits 를 폭 기준으로 대체).
        box.SizeChanged += (_, e) =>
        {
            // At a width of 700 the label shows; at 500 it hides, leaving the icon while the
            // tooltip still carries the text. A width of 0 or less, as reported before layout,
            // keeps the label visible.
            exportLabel.IsVisible = e.NewSize.Width <= 0 || e.NewSize.Width >= CompactToolbarThreshold;
        };
        return box;
    }

    // 헤더 Row(height 34) + 구분선 + 가상화된 데이터 행. 내부 DockPanel 을 테이블 폭으로 고정한 가로 ScrollViewer.
    private Control BuildSheetTable()
    {
        // Columns and rows are read once and passed to the header and to each row template, so
        // every row is built with the same column widths.
        IReadOnlyList<SheetColumnHead> columns = _vm.Columns;
        IReadOnlyList<SheetRowView> rows = _vm.Rows;
        bool hasMail = _vm.HasMailStatusColumn;
        // Computes the total content width. With two 150-wide columns and a mail column it is 32 +
        // 44 + 8 × 2 + 300 + 90 + 32 = 514; without the mail column it is 424.
        double trailingWidth = CheckboxWidth + RowNumberWidth + RowSidePadding * 2 + columns.Sum(c => c.Width)
                               + (hasMail ? MailStatusWidth : 0) + TrailingWidth;

        // Both registries belong to the table being replaced and are cleared so selection
        // refreshes touch only new rows. Old rows that detach later do not remove new entries
        // because their handlers check the reference.
        _cellOverlays.Clear();
        _rowVisuals.Clear();

        var header = BuildHeaderRow(columns, hasMail);
        DockPanel.SetDock(header, Dock.Top);
        var headerDivider = new Border { Height = 1, Background = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush") };
        DockPanel.SetDock(headerDivider, Dock.Top);
        var dataRows = rows.Select((r, i) => (index: i, row: r)).ToList();
        // 보이는 행만 빚는 가상 스크롤.
        var list = WorkflowViewsUi.VirtualizedRows(new FuncDataTemplate<(int index, SheetRowView row)>((item, _) => BuildDataRow(item.index, item.row, columns, hasMail)));
        // List items stretch to the list width so row backgrounds cover the full table width.
        list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            },
        });
        list.HorizontalAlignment = HorizontalAlignment.Stretch;
        list.ItemsSource = dataRows;

        // The panel is left-aligned and at least as wide as the content. The SizeChanged handler
        // below widens it to the viewport, so rows fill a wide window while a narrow one scrolls
        // horizontally.
        var inner = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(trailingWidth, 1) };
        inner.Children.Add(header);
        inner.Children.Add(headerDivider);
        inner.Children.Add(list);

        var hScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = inner,
        };
        hScroll.SizeChanged += (_, e) =>
        {
            // With content of 514 in a 900-wide viewport the width becomes 900. In a 400-wide
            // viewport it stays 514 and the horizontal scroll bar appears.
            inner.Width = Math.Max(trailingWidth, e.NewSize.Width);
        };

        // A transparent, focusable Border around the table gives the key handler a focus target,
        // with the focus adorner turned off.
        var focusRoot = new Border
        {
            Child = hScroll,
            Focusable = true,
            Background = Brushes.Transparent,
            FocusAdorner = null,
        };
        // Tunnel routing runs OnTableKeyDown before child controls see the key, so arrows and Tab
        // move the cell selection. The handler itself lets keys from a TextBox pass through.
        focusRoot.AddHandler(InputElement.KeyDownEvent, OnTableKeyDown, RoutingStrategies.Tunnel);
        _tableHost = focusRoot;
        return focusRoot;
    }

    private Control BuildHeaderRow(IReadOnlyList<SheetColumnHead> columns, bool hasMail)
    {
        IBrush secondary = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush");
        var stack = new StackPanel { Orientation = Orientation.Horizontal };

        // The select-all icon is kept in a field so RefreshRowSelection can switch its symbol
        // without rebuilding the header.
        _selectAllIcon = CheckIcon(_vm.AllRowsSelected, 11);
        _selectAllIcon.Brush = secondary;
        var selectAll = WorkflowViewsUi.PlainButton(_selectAllIcon, null);
        selectAll.Width = CheckboxWidth;
        selectAll.HorizontalContentAlignment = HorizontalAlignment.Center;
        // Toggling all rows restyles only the on-screen rows. Rows realized later read their state
        // from the view model.
        selectAll.Click += (_, _) =>
        {
            _vm.ToggleSelectAll();
            RefreshRowSelection();
        };
        stack.Children.Add(selectAll);

        stack.Children.Add(new TextBlock
        {
            Text = "#",
            Width = RowNumberWidth,
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = secondary,
        });

        for (var i = 0; i < columns.Count; i++)
        {
            stack.Children.Add(ColumnHeader(columns[i], i));
        }

        if (hasMail)
        {
            stack.Children.Add(new TextBlock
            {
                Text = _vm.MailStatusHeader,
                Width = MailStatusWidth,
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = secondary,
            });
        }

        // Padding of 8 matches the data rows' side padding, so header cells line up with the row
        // cells.
        return new Border
        {
            Height = HeaderHeight,
            Padding = new Thickness(8, 0),
            Background = WorkflowViewsUi.Brush("LanreraControlBackground50Brush", "LanreraSurfaceBrush"),
            Child = stack,
        };
    }

    private Control ColumnHeader(SheetColumnHead col, int columnIndex)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // The type glyph uses the theme brush key when one is given, otherwise the hex color.
        stack.Children.Add(WorkflowViewsUi.GlyphText(NodeGlyphOf(col), 9,
            col.ColorKey.Length > 0 ? WorkflowViewsUi.Brush(col.ColorKey) : WorkflowViewsUi.HexBrush(col.ColorHex),
            Lanrera.Avalonia.Platform.SymbolWeight.Regular));

        if (IsReadOnly)
        {
            // When IsReadOnly is set, the name is a trimmed TextBlock capped at the column width
            // minus 40, with a floor of 20. A 120-wide column gives 80, and a 50-wide one gives
            // 20.
            stack.Children.Add(new TextBlock
            {
                Text = col.Name,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = Math.Max(20, col.Width - 40),
            });
        }
        else
        {
            var nameBox = new TextBox
            {
                Text = col.Name,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameBox.LostFocus += (_, _) =>
            {
                _vm.RenameColumn(col.Id, nameBox.Text ?? "");
                ReloadCurrent();
            };
            stack.Children.Add(nameBox);
        }

        // A chevron appears only on the sorted column; an empty SortedChevron means the column is
        // not sorted.
        if (col.SortedChevron.Length > 0)
        {
            // The chevron is made Bold and added only when GlyphText returns a SymbolIcon.
            if (WorkflowViewsUi.GlyphText(col.SortedChevron, 8,
                    WorkflowViewsUi.Brush("LanreraAccentColorBrush"), Lanrera.Avalonia.Platform.SymbolWeight.Semibold) is SymbolIcon chevron)
            {
                chevron.Weight = Lanrera.Avalonia.Platform.SymbolWeight.Bold;
                stack.Children.Add(chevron);
            }
        }

        var cell = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 6),
            Child = stack,
        };
        cell.ContextMenu = BuildColumnMenu(col);

        // Tapping the header toggles sorting on this column and rebuilds the whole main area,
        // including the table.
        cell.Tapped += (_, _) =>
        {
            _vm.ToggleSort(col.Id);
            RebuildMain();
        };

        // Mac 요소 resizeHandle — the column-width handle is an invisible 4pt strip on the header cell's trailing edge.
        var thumb = new Thumb
        {
            Width = 4,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = new Cursor(StandardCursorType.SizeWestEast),
            BorderThickness = new Thickness(0),
        };
        // pending holds the width during a drag. Each DragDelta adds its horizontal movement and
        // clamps the result to at least 80, so 120 with a −50 step gives 80, not 70. The header
        // host and the matching cells of on-screen rows follow live, while the view model receives
        // the width only on DragCompleted, which then rebuilds the table.
        var pending = col.Width;
        var host = new Panel { Width = col.Width };
        thumb.DragDelta += (_, e) =>
        {
            pending = Math.Max(80, pending + e.Vector.X);
            host.Width = pending;
            ApplyLiveColumnWidth(columnIndex, pending);
        };
        thumb.DragCompleted += (_, _) =>
        {
            _vm.SetColumnWidth(col.Id, pending);
            RebuildMain();
        };

        host.Children.Add(cell);
        host.Children.Add(thumb);
        return host;
    }

    // 컬럼 리사이즈 드래그 중에는 화면에 붙은 행의 해당 셀 폭만 갱신한다.
    private void ApplyLiveColumnWidth(int columnIndex, double width)
    {
        // Row stacks hold the check button at index 0 and the row number at index 1, so data
        // column i is child 2 + i. Rows with fewer children are skipped. Rows realized during the
        // drag keep the old width until the rebuild on DragCompleted.
        foreach (var (host, _, _) in _rowVisuals.Values)
        {
            if (host.Child is StackPanel row && row.Children.Count > 2 + columnIndex)
            {
                row.Children[2 + columnIndex].Width = width;
            }
        }
    }

    private static string NodeGlyphOf(SheetColumnHead col)
    {
        // SheetColumnHead.Symbol use — already the colored SF node symbol, matching the row-column glyph.
        return col.Symbol;
    }

    private ContextMenu BuildColumnMenu(SheetColumnHead col)
    {
        var menu = new ContextMenu();

        if (!IsReadOnly)
        {
            // Mac 요소 changeType: 현재 타입은 비활성, 고르면 타입 변경 후 다시 읽는다.
            var changeType = new MenuItem { Header = WorkflowLocalizer.L("wf.db.changeType") };
            // The current type is listed but disabled. Picking another type changes the column's
            // type and reloads the rows.
            foreach (var option in _vm.ColumnTypeOptions(col.Id))
            {
                var key = option.Key;
                var item = new MenuItem
                {
                    Header = option.Label,
                    IsEnabled = !option.IsSelected,
                };
                if (option.Icon.Length > 0)
                {
                    item.Icon = WorkflowViewsUi.GlyphText(option.Icon, 12,
                        WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
                        Lanrera.Avalonia.Platform.SymbolWeight.Regular);
                }
                item.Click += (_, _) =>
                {
                    _vm.ChangeColumnType(col.Id, key);
                    ReloadCurrent();
                };
                changeType.Items.Add(item);
            }
            menu.Items.Add(changeType);
            menu.Items.Add(new Separator());
        }

        // Sort entries are always present. Each carries its own Apply action, which runs before
        // the main area is rebuilt.
        foreach (var option in _vm.SortMenu(col.Id))
        {
            var item = new MenuItem
            {
                Header = option.Label,
                Icon = WorkflowViewsUi.GlyphText(option.Symbol, 11, null,
                    Lanrera.Avalonia.Platform.SymbolWeight.Regular),
            };
            // Apply is copied to a local so each handler calls its own option's action.
            var apply = option.Apply;
            item.Click += (_, _) =>
            {
                apply();
                RebuildMain();
            };
            menu.Items.Add(item);
        }

        if (!IsReadOnly)
        {
            menu.Items.Add(new Separator());
            var left = new MenuItem { Header = "← " + WorkflowLocalizer.L("wf.db.h15") };
            left.Click += (_, _) =>
            {
                _vm.MoveColumn(col.Id, true);
                ReloadCurrent();
            };
            menu.Items.Add(left);
            var right = new MenuItem { Header = "→ " + WorkflowLocalizer.L("wf.db.h16") };
            right.Click += (_, _) =>
            {
                _vm.MoveColumn(col.Id, false);
                ReloadCurrent();
            };
            menu.Items.Add(right);

            menu.Items.Add(new Separator());
            var remove = new MenuItem { Header = WorkflowLocalizer.L("wf.db.h18"), Foreground = WorkflowViewsUi.HexBrush("#FF6B6B") };
            remove.Click += (_, _) =>
            {
                _vm.RemoveColumn(col.Id);
                ReloadCurrent();
            };
            menu.Items.Add(remove);
        }

        return menu;
    }

    private Control BuildDataRow(int index, SheetRowView row, IReadOnlyList<SheetColumnHead> columns, bool hasMail)
    {
        // Builds one virtualized row: a check button, a 1-based row number, one cell per column
        // and an optional mail status cell. When a row has fewer cells than columns, empty Borders
        // fill the gap so later columns stay aligned.
        var rowId = row.Id;
        var selected = _vm.IsRowSelected(rowId);
        // Stripe parity comes from the row's position in the current list, so sorting changes
        // which rows are striped.
        var odd = index % 2 == 1;

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        var check = CheckIcon(selected, 12);
        check.Brush = CheckBrush(selected);
        var checkButton = WorkflowViewsUi.PlainButton(check, null);
        checkButton.Width = CheckboxWidth;
        checkButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        checkButton.Click += (_, _) =>
        {
            _vm.ToggleRowSelected(rowId);
            RefreshRowSelection();
        };
        stack.Children.Add(checkButton);

        stack.Children.Add(new TextBlock
        {
            Text = (index + 1).ToString(),
            Width = RowNumberWidth,
            FontSize = 11,
            FontFamily = Lanrera.Avalonia.Theme.AppFonts.Mono,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
        });

        for (var i = 0; i < columns.Count; i++)
        {
            Control cell = i < row.Cells.Count
                ? DataCell(rowId, row.Cells[i], columns[i].Width)
                : new Border();
            // Every cell, real or filler, is given the column's width here.
            cell.Width = columns[i].Width;
            stack.Children.Add(cell);
        }

        if (hasMail)
        {
            stack.Children.Add(MailStatusCell(row.MailStatus));
        }

        // Selected rows get the accent tint; other rows get a light stripe when they are odd.
        var bg = new Border
        {
            Height = RowHeight + 1,
            Padding = new Thickness(8, 0),
            Child = stack,
            Background = RowBackground(selected, odd),
            BorderBrush = WorkflowViewsUi.Tint("LanreraWorkspaceSeparatorBrush", 0.15),
            BorderThickness = new Thickness(0, 0, 0, 1),
            ContextMenu = BuildRowMenu(rowId),
        };

        // 체크 아이콘 갱신용 핸들은 화면에 붙은 행만 싣는다.
        bg.AttachedToVisualTree += (_, _) => _rowVisuals[rowId] = (bg, check, odd);
        // The entry is removed only if it still points to this Border. A newer Border for the same
        // row id may have registered first, and that entry must stay.
        bg.DetachedFromVisualTree += (_, _) =>
        {
            if (_rowVisuals.TryGetValue(rowId, out var v) && ReferenceEquals(v.host, bg))
            {
                _rowVisuals.Remove(rowId);
            }
        };
        return bg;
    }

    private static IBrush RowBackground(bool selected, bool odd)
    {
        if (selected)
        {
            return WorkflowViewsUi.Tint("LanreraAccentColorBrush", 0.08);
        }
        return odd ? WorkflowViewsUi.Tint("LanreraControlBackgroundBrush", 0.1) : Brushes.Transparent;
    }

    private static IBrush CheckBrush(bool selected)
    {
        return selected
            ? WorkflowViewsUi.Brush("LanreraAccentColorBrush")
            : WorkflowViewsUi.Tint("LanreraSystemSecondaryLabelBrush", 0.5);
    }

    /// <summary>
    /// The fallback size is two more than the point size: 11 → 13 in the header and 12 → 14 in the
    /// rows.
    /// </summary>
    private static SymbolIcon CheckIcon(bool on, double size)
    {
        return new SymbolIcon
        {
            Symbol = on ? "checkmark.square.fill" : "square",
            PointSize = size,
            FallbackSize = size + 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// A row without a mail status still gets an empty Border of MailStatusWidth, so the column
    /// keeps its width.
    /// </summary>
    private static Control MailStatusCell(SheetMailStatus? status)
    {
        if (status is null)
        {
            return new Border { Width = MailStatusWidth };
        }

        // The theme key takes precedence over the hex color, as in the column headers.
        IBrush brush = status.ColorKey.Length > 0
            ? WorkflowViewsUi.Brush(status.ColorKey)
            : WorkflowViewsUi.HexBrush(status.ColorHex);
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(WorkflowViewsUi.GlyphText(status.Symbol, 9, brush, Lanrera.Avalonia.Platform.SymbolWeight.Regular));
        stack.Children.Add(new TextBlock
        {
            Text = status.Text,
            FontSize = 10,
            Foreground = brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return new Border { Width = MailStatusWidth, Child = stack };
    }

    /// <summary>
    /// Copy row is always offered. Duplicate, move and delete are added only when editing is
    /// allowed, and each is followed by ReloadCurrent.
    /// </summary>
    private ContextMenu BuildRowMenu(string rowId)
    {
        var menu = new ContextMenu();

        var copyItem = new MenuItem
        {
            Header = _vm.CopyRowLabel,
            Icon = WorkflowViewsUi.GlyphText("doc.on.clipboard", 11, null,
                Lanrera.Avalonia.Platform.SymbolWeight.Regular),
        };
        copyItem.Click += (_, _) => _vm.CopyRow(rowId);
        menu.Items.Add(copyItem);

        if (!IsReadOnly)
        {
            menu.Items.Add(new Separator());
            var dup = new MenuItem { Header = WorkflowLocalizer.L("wf.db.h19") };
            dup.Click += (_, _) =>
            {
                _vm.DuplicateRow(rowId);
                ReloadCurrent();
            };
            menu.Items.Add(dup);
            var up = new MenuItem { Header = WorkflowLocalizer.L("wf.db.h20") };
            up.Click += (_, _) =>
            {
                _vm.MoveRow(rowId, true);
                ReloadCurrent();
            };
            menu.Items.Add(up);
            var down = new MenuItem { Header = WorkflowLocalizer.L("wf.db.h21") };
            down.Click += (_, _) =>
            {
                _vm.MoveRow(rowId, false);
                ReloadCurrent();
            };
            menu.Items.Add(down);
            menu.Items.Add(new Separator());
            var del = new MenuItem { Header = WorkflowLocalizer.L("wf.db.h22"), Foreground = WorkflowViewsUi.HexBrush("#FF6B6B") };
            del.Click += (_, _) =>
            {
                _vm.DeleteRow(rowId);
                ReloadCurrent();
            };
            menu.Items.Add(del);
        }

        return menu;
    }

    private Control DataCell(string rowId, SheetCell cell, double width)
    {
        // Editable cells skip the selection overlay and the copy menu built below.
        if (!IsReadOnly)
        {
            return EditableCell(rowId, cell);
        }

        // Read-only cells stack the content and a selection overlay in one clipped Panel. The
        // overlay's hit testing is off, so taps reach the Panel.
        var position = new SheetCellPosition(rowId, cell.ColumnId);
        var host = new Panel { ClipToBounds = true, Background = Brushes.Transparent };
        host.Children.Add(CellContent(cell, width));

        // Initial visibility comes from the view model's SelectedCell, so a cell realized during
        // scrolling shows its current selection state.
        var overlay = new Border
        {
            IsHitTestVisible = false,
            CornerRadius = new CornerRadius(2),
            BorderBrush = WorkflowViewsUi.Tint("LanreraAccentColorBrush", 0.5),
            BorderThickness = new Thickness(1.5),
            Background = WorkflowViewsUi.Tint("LanreraAccentColorBrush", 0.06),
            IsVisible = _vm.SelectedCell == position,
        };
        host.Children.Add(overlay);

        // Both a tap and a double tap only select the cell.
        host.Tapped += (_, _) => SelectCell(position);
        host.DoubleTapped += (_, _) => SelectCell(position);

        // Copy is disabled when the cell's value is empty.
        var copyItem = new MenuItem
        {
            Header = _vm.CopyCellLabel,
            Icon = WorkflowViewsUi.GlyphText("doc.on.clipboard", 11, null,
                Lanrera.Avalonia.Platform.SymbolWeight.Regular),
            IsEnabled = cell.Value.Length > 0,
        };
        copyItem.Click += (_, _) => _vm.CopyCell(rowId, cell.ColumnId);
        var menu = new ContextMenu();
        menu.Items.Add(copyItem);
        host.ContextMenu = menu;

        // The overlay is registered while it is on screen so RefreshCellSelection can toggle it.
        // The same reference check used for rows keeps a newer overlay when an old host detaches.
        host.AttachedToVisualTree += (_, _) => _cellOverlays[position] = overlay;
        host.DetachedFromVisualTree += (_, _) =>
        {
            if (_cellOverlays.TryGetValue(position, out var v) && ReferenceEquals(v, overlay)) _cellOverlays.Remove(position);
        };
        return host;
    }

    private Control CellContent(SheetCell cell, double width)
    {
        var textBrush = WorkflowViewsUi.Brush("LanreraSystemLabelBrush");
        IBrush secondary = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush");
        // Text width limit inside the cell after the 6-pixel left and right margins, with a floor
        // of 16. A 120-wide column gives 108.
        var maxW = Math.Max(16, width - 12);

        // Local helper for plain text. Placeholders are dimmed to 40% in the secondary color, and
        // the mono and right flags are used for numbers.
        Control Text(string text, bool placeholder, bool mono = false, bool right = false)
        {
            var t = new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = placeholder ? secondary : textBrush,
                Opacity = placeholder ? 0.4 : 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                Margin = new Thickness(6, 4),
            };
            if (mono)
            {
                t.FontFamily = Lanrera.Avalonia.Theme.AppFonts.Mono;
            }
            return t;
        }

        // Placeholders are handled before any look-specific styling, so they never become badges,
        // links or email rows.
        if (cell.IsPlaceholder)
        {
            return Text(cell.DisplayText, true, mono: cell.Look == SheetCellLook.Number, right: cell.Look == SheetCellLook.Number);
        }

        // The Status look needs StatusColorHex. Without it, no case below matches Status, and the
        // default case draws plain text.
        switch (cell.Look)
        {
            // Mac 요소 statusBadge: 색 점 + 값, 캡슐 배경.
            case SheetCellLook.Status when cell.StatusColorHex is { } statusHex:
                // The theme key takes precedence over the hex color for the dot and the text, and
                // also for the badge tint below.
                IBrush statusBrush = cell.StatusColorKey is { } statusSlot
                    ? WorkflowViewsUi.Brush(statusSlot)
                    : WorkflowViewsUi.HexBrush(statusHex);
                var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                stack.Children.Add(new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = statusBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                // The text width subtracts the 7-pixel dot, 4 pixels of spacing and 16 pixels of
                // horizontal badge padding, so a maxW of 108 gives 81.
                stack.Children.Add(new TextBlock
                {
                    Text = cell.Value,
                    FontSize = 11,
                    FontWeight = FontWeight.Medium,
                    Foreground = statusBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = Math.Max(16, maxW - 7 - 4 - 16),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(8, 3),
                    Margin = new Thickness(6, 0),
                    Background = cell.StatusColorKey is { } badgeSlot
                        ? WorkflowViewsUi.Tint(badgeSlot, 0.12)
                        : WorkflowViewsUi.TintHex(statusHex, 0.12),
                    Child = stack,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                return badge;
            // Mac 요소 urlCell: 밑줄 11pt 링크 + arrow.up.right.square 8(60%), padding(.horizontal 6, .vertical 4).
            case SheetCellLook.Url:
            {
                // The link color comes from the theme key, otherwise the cell's hex color,
                // otherwise a fixed hex color.
                IBrush urlBrush = cell.ForegroundKey is { } urlSlot
                    ? WorkflowViewsUi.Brush(urlSlot)
                    : WorkflowViewsUi.HexBrush(cell.ForegroundHex ?? "#0088FF");
                var urlStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                    Margin = new Thickness(6, 4),
                    Background = Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                // MaxWidth subtracts 11 to make room for the 8-point icon and the 3-pixel spacing.
                urlStack.Children.Add(new TextBlock
                {
                    Text = cell.Value,
                    FontSize = 11,
                    Foreground = urlBrush,
                    TextDecorations = TextDecorations.Underline,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = Math.Max(16, maxW - 11),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var urlIcon = WorkflowViewsUi.GlyphText("arrow.up.right.square", 8, urlBrush,
                    Lanrera.Avalonia.Platform.SymbolWeight.Regular);
                urlIcon.Opacity = 0.6;
                urlStack.Children.Add(urlIcon);
                // Only cells with a LinkTarget get the hand cursor and open on tap; other URL
                // cells are display-only.
                var urlTarget = cell.LinkTarget;
                if (urlTarget != null)
                {
                    urlStack.Cursor = new Cursor(StandardCursorType.Hand);
                    urlStack.Tapped += (_, e) =>
                    {
                        e.Handled = true; // 외곽 셀 선택으로 넘기지 않는다.
                        // The task is discarded because OpenCellLinkAsync catches and logs its own
                        // failures.
                        _ = OpenCellLinkAsync(urlTarget);
                    };
                }
                return urlStack;
            }
            // Mac 요소 emailCell: envelope 8(50%) + 값 11pt, padding(.horizontal 6, .vertical 4).
            case SheetCellLook.Email:
                var emailStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                    Margin = new Thickness(6, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The email case uses the same 11-pixel allowance for its icon and spacing as the
                // URL case, and has no click action.
                var emailIcon = WorkflowViewsUi.GlyphText("envelope", 8, WorkflowViewsUi.Brush("LanreraSystemBlueBrush"),
                    Lanrera.Avalonia.Platform.SymbolWeight.Regular);
                emailIcon.Opacity = 0.5;
                emailStack.Children.Add(emailIcon);
                emailStack.Children.Add(new TextBlock
                {
                    Text = cell.Value,
                    FontSize = 11,
                    Foreground = textBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = Math.Max(16, maxW - 11),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                return emailStack;
            // Mac 요소 numberCell: 11pt + 고정폭 글꼴, padding(.horizontal 6, .vertical 4) + 우측 정렬.
            case SheetCellLook.Number:
                // Numbers show DisplayText in the monospaced font, aligned right.
                return Text(cell.DisplayText, false, mono: true, right: true);
            default:
                return Text(cell.DisplayText, false);
        }
    }

    // 셀 링크 — OS 처리기로 연다. 실패는 스킴과 길이만 기록한다.
    private async Task OpenCellLinkAsync(Uri target)
    {
        // When there is no top level or launcher, which can happen while the view is not in a
        // window, the attempt is logged at debug level. A refusal and an exception are logged
        // separately; the logs record the scheme, and for refusals the string length, but not the
        // URL text.
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is null)
        {
            Serilog.Log.Debug("[워크플로/DB] 셀 링크 열기 → no_launcher scheme={Scheme}", target.Scheme);
            return;
        }
        try
        {
            if (!await launcher.LaunchUriAsync(target))
            {
                Serilog.Log.Information("[워크플로/DB] 셀 링크 열기 → refused scheme={Scheme} len={Len}", target.Scheme, target.OriginalString.Length);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[워크플로/DB] 셀 링크 열기 → failed code={Code} scheme={Scheme}", ex.GetType().Name, target.Scheme);
        }
    }

    private Border EditableCell(string rowId, SheetCell cell)
    {
        // Cells with status options are edited in a ComboBox that saves every selection change.
        // Other cells use a TextBox that saves when it loses focus and again when it leaves the
        // visual tree.
        var box = CellBorder(header: false);

        if (cell.StatusOptions.Count > 0)
        {
            var combo = new ComboBox
            {
                ItemsSource = cell.StatusOptions.ToList(),
                SelectedItem = cell.Value,
                FontSize = 11,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = WorkflowViewsUi.Brush("LanreraTextBrush"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // A null or non-string selection is saved as an empty string.
            combo.SelectionChanged += (_, _) => _vm.UpdateCell(rowId, cell.ColumnId, combo.SelectedItem as string ?? "");
            box.Child = combo;
        }
        else
        {
            var text = new TextBox
            {
                Text = cell.Value,
                FontSize = 11,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Foreground = CellForeground(cell.ForegroundHex),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
            };
            void Commit() => _vm.UpdateCell(rowId, cell.ColumnId, text.Text ?? "");
            text.LostFocus += (_, _) => Commit();
            text.DetachedFromVisualTree += (_, _) => Commit();
            box.Child = text;
        }

        return box;
    }

    private static IBrush CellForeground(string? hex)
    {
        return hex is null ? WorkflowViewsUi.Brush("LanreraSystemLabelBrush") : WorkflowViewsUi.HexBrush(hex);
    }

    /// <summary>
    /// Cells draw only right and bottom half-pixel borders, so adjacent cells share single grid
    /// lines.
    /// </summary>
    private static Border CellBorder(bool header)
    {
        return new Border
        {
            BorderBrush = WorkflowViewsUi.Brush("LanreraBorderBrush"),
            BorderThickness = new Thickness(0, 0, 0.5, 0.5),
            Padding = new Thickness(6, 4),
            MinHeight = 30,
            Background = header ? WorkflowViewsUi.Brush("LanreraSurfaceBrush") : Brushes.Transparent,
        };
    }

    /// <summary>
    /// Selection overlays of on-screen read-only cells, keyed by row and column and kept current by
    /// DataCell's attach and detach handlers.
    /// </summary>
    private readonly Dictionary<SheetCellPosition, Border> _cellOverlays = new();
    // 행당 체크 아이콘은 화면 체류 중만 참조 — AttachedToVisualTree/DetachedFromVisualTree 로 유지.
    private readonly Dictionary<string, (Border host, SymbolIcon icon, bool odd)> _rowVisuals = new(StringComparer.Ordinal);
    /// <summary>
    /// Select-all icon of the current table's header, replaced on every BuildHeaderRow.
    /// </summary>
    private SymbolIcon? _selectAllIcon;

    private void SelectCell(SheetCellPosition pos)
    {
        // After selecting, focus moves to the table wrapper so the next arrow, Tab, Escape or copy
        // key reaches OnTableKeyDown.
        _vm.SelectCell(pos.RowId, pos.ColumnId);
        RefreshCellSelection();
        _tableHost?.Focus();
    }

    private void RefreshCellSelection()
    {
        // Toggles each registered overlay. Off-screen cells pick up the correct state from
        // SelectedCell when they are realized.
        var selected = _vm.SelectedCell;
        foreach (var (position, overlay) in _cellOverlays)
        {
            overlay.IsVisible = selected == position;
        }
    }

    private void RefreshRowSelection()
    {
        // Updates the background, check symbol and brush of every on-screen row and the select-all
        // icon. It then rebuilds the status bar because the selected-count chip depends on the
        // selection.
        foreach (var (rowId, v) in _rowVisuals)
        {
            var on = _vm.IsRowSelected(rowId);
            v.host.Background = RowBackground(on, v.odd);
            v.icon.Symbol = on ? "checkmark.square.fill" : "square";
            v.icon.Brush = CheckBrush(on);
        }
        if (_selectAllIcon is not null)
        {
            _selectAllIcon.Symbol = _vm.AllRowsSelected ? "checkmark.square.fill" : "square";
        }
        RebuildStatusBar();
    }

    private void OnTableKeyDown(object? sender, KeyEventArgs e)
    {
        // 편집 중인 텍스트 상자의 방향키·문자입력은 상자가 넘겨받는다.
        if (e.Source is TextBox)
        {
            return;
        }

        // Arrow keys map to row or column steps, and Tab steps right, or left with Shift. A
        // non-null value, which only these arms can produce, marks the key handled and refreshes
        // the overlays.
        bool? handled = e.Key switch
        {
            Key.Up => _vm.MoveCellSelection(-1, 0),
            Key.Down => _vm.MoveCellSelection(1, 0),
            Key.Left => _vm.MoveCellSelection(0, -1),
            Key.Right => _vm.MoveCellSelection(0, 1),
            // TAB 은 선택 셀을 한 칸 오른쪽으로, Shift+Tab 은 왼쪽으로 옮긴다.
            Key.Tab => _vm.MoveCellSelection(0, (e.KeyModifiers & KeyModifiers.Shift) != 0 ? -1 : 1),
            _ => (bool?)null,
        };
        if (handled is not null)
        {
            e.Handled = true;
            RefreshCellSelection();
            return;
        }

        // Escape — Mac 요소 onKeyPress(.escape) 선택 해제.
        if (e.Key == Key.Escape)
        {
            // Escape clears both the cell and row selection, so both the overlays and the row
            // styling are refreshed.
            _vm.ClearSelection();
            RefreshCellSelection();
            RefreshRowSelection();
            e.Handled = true;
            return;
        }

        // Cmd/Ctrl+C: 한/영 IME 가 살아 있으면 e.Key 가 ProcessKey 로 보고돼 PhysicalKey 도 본다.
        if (e.Key == Key.C || e.PhysicalKey == PhysicalKey.C)
        {
            if (IsCommandChord(e.KeyModifiers))
            {
                _vm.CopySelectedCell();
                e.Handled = true;
            }
        }
    }

    // 플랫폼의 단축키 수정자(Mac=Meta, Windows=Control). 알 수 없으면 Control 또는 Meta 를 받아들인다.
    private bool IsCommandChord(KeyModifiers mods)
    {
        // If Meta is the command modifier, Meta+Shift+C passes because the Meta bit is set, but
        // Control+C does not. When the platform reports no modifier, either Control or Meta
        // passes.
        var command = global::Avalonia.VisualTree.VisualExtensions.GetPlatformSettings(this)?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.None;
        if (command == KeyModifiers.None)
        {
            return (mods & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        }
        return (mods & command) == command;
    }

    private void RebuildStatusBar()
    {
        // Builds a bar with the row and column counts plus the selected count and notice when
        // present. The sort column appears on the right only when both its symbol and name are
        // set.
        var stats = _vm.Stats;
        IBrush secondary = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush");

        var row = new DockPanel();

        if (stats.SortSymbol is { } sortSymbol && stats.SortColumnName is { } sortName)
        {
            var sort = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            sort.Children.Add(WorkflowViewsUi.GlyphText(sortSymbol, 8, secondary, Lanrera.Avalonia.Platform.SymbolWeight.Regular));
            sort.Children.Add(new TextBlock { Text = sortName, FontSize = 10, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(sort, Dock.Right);
            row.Children.Add(sort);
        }

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        right.Children.Add(StatChip(stats.RowsText));
        right.Children.Add(StatChip(stats.ColumnsText));
        // StatChip returns a Control; the pattern retrieves its TextBlock to recolor the selected
        // count with the accent brush and the notice with the warning brush.
        if (stats.SelectedText is { } selected
            && StatChip(selected) is TextBlock selectedChip)
        {
            selectedChip.Foreground = WorkflowViewsUi.Brush("LanreraAccentColorBrush");
            right.Children.Add(selectedChip);
        }
        if (_vm.NoticeText is { } notice
            && StatChip(notice) is TextBlock noticeChip)
        {
            noticeChip.Foreground = WorkflowViewsUi.Brush("LanreraWarningBrush");
            right.Children.Add(noticeChip);
        }

        row.Children.Add(right);

        _statusHost.Padding = new Thickness(16, 6);
        _statusHost.Background = WorkflowViewsUi.Brush("LanreraNavBackgroundBrush", "LanreraSurfaceBrush");
        _statusHost.BackgroundSizing = BackgroundSizing.InnerBorderEdge;
        _statusHost.BorderBrush = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush");
        _statusHost.BorderThickness = new Thickness(0, 1, 0, 0);
        _statusHost.Child = row;
    }

    private static Control StatChip(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
        };
    }

    private void CreateSheet()
    {
        // Creating a sheet changes the sheet list, so it goes through the full ReloadSheets path.
        _vm.CreateSheet();
        ReloadSheets();
    }

    private void AddRow()
    {
        _vm.AddRow();
        ReloadCurrent();
    }

    private void AddColumn()
    {
        _vm.AddColumn();
        ReloadCurrent();
    }

    private void ReloadCurrent()
    {
        // Reloads the current sheet's rows and rebuilds the sidebar list, since names and counts
        // can change, and the main area. The connected-file section is not rebuilt.
        _vm.ReloadRows();
        RebuildSheetList();
        RebuildMain();
    }

    // Mac 요소 importCSV — NSOpenPanel 에 해당하는 StorageProvider 파일 고르기.
    private async Task ImportCsvAsync()
    {
        // Returns without opening a picker when there is no store or no top level with a storage
        // provider.
        if (!_vm.HasStore)
        {
            return;
        }
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
        {
            return;
        }
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = WorkflowLocalizer.L("wf.db.importCsvPanelTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[] { CsvFileType, AllFileType },
        });
        // The notice is captured before the import, so a changed notice, such as a reported
        // failure, triggers a reload even when the import returns false. A cancelled picker passes
        // a null path and false.
        var before = _vm.NoticeText;
        if (_vm.ImportCsvFromFile(picked.Count > 0 ? picked[0].TryGetLocalPath() : null, picked.Count > 0)
            || !string.Equals(before, _vm.NoticeText, StringComparison.Ordinal))
        {
            ReloadCurrent();
        }
    }

    // Mac 요소 exportCSV — NSSavePanel 에 해당.
    private async Task ExportCsvAsync()
    {
        // The CSV text is produced before the save picker opens. Null means there is nothing to
        // export, and no picker is shown.
        var csv = _vm.ExportCsv();
        if (csv is null)
        {
            return;
        }
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
        {
            return;
        }
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = WorkflowLocalizer.L("wf.db.exportCsvPanelTitle"),
            SuggestedFileName = _vm.SelectedSheetName + ".csv",
            DefaultExtension = "csv",
            FileTypeChoices = new[] { CsvFileType },
        });
        var before = _vm.NoticeText;
        // A cancelled picker passes a null path and false. The main area is rebuilt only if the
        // notice text changed, since the status bar displays it.
        _vm.ExportCsvToFile(file?.TryGetLocalPath(), csv, file is not null);
        if (!string.Equals(before, _vm.NoticeText, StringComparison.Ordinal))
        {
            RebuildMain();
        }
    }

    /// <summary>
    /// Expression-bodied, so each access builds a new file type with the current localized label.
    /// </summary>
    private static FilePickerFileType CsvFileType =>
        new(WorkflowLocalizer.L("wf.db.fileFilter.csv")) { Patterns = new[] { "*.csv" } };

    private static FilePickerFileType AllFileType =>
        new(WorkflowLocalizer.L("wf.db.fileFilter.all")) { Patterns = new[] { "*.*" } };

    // Mac 요소: hsCsvButton 축약 — 둥근 모서리 사각 버튼.
    private Button ToolButton(string text, string icon, Action onClick)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var iconView = WorkflowViewsUi.GlyphText(icon, 11, null, Lanrera.Avalonia.Platform.SymbolWeight.Semibold);
        iconView.Margin = new Thickness(0, 0, 5, 0);
        content.Children.Add(iconView);
        content.Children.Add(new TextBlock { Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });

        // Uses fixed hex colors for the background, border and text, and is disabled when there is
        // no store.
        var buttonHost = new Button
        {
            Content = content,
            Padding = new Thickness(10, 5),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            CornerRadius = new CornerRadius(6),
            Background = WorkflowViewsUi.HexBrush("#1106B6D4"),
            BorderBrush = WorkflowViewsUi.HexBrush("#3306B6D4"),
            BorderThickness = new Thickness(1),
            Foreground = WorkflowViewsUi.HexBrush("#06B6D4"),
            IsEnabled = _vm.HasStore,
        };
        buttonHost.Click += (_, _) => onClick();
        return buttonHost;
    }

    // Mac 요소 csvButton — 아이콘 + 이름, bordered 스타일.
    private Button BorderedButton(string text, string icon, Action onClick, out TextBlock label)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        content.Children.Add(WorkflowViewsUi.GlyphText(icon, 11, WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
            Lanrera.Avalonia.Platform.SymbolWeight.Regular));
        // 라벨은 창 폭에 맞춰 숨/표시한다 — 호출부가 이 인스턴스를 잡아 IsVisible 을 토글.
        label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
        };
        content.Children.Add(label);

        // Fixed height of 21 with no vertical padding; the button is enabled only when a store
        // exists.
        var buttonHost = new Button
        {
            Content = content,
            Height = 21,
            Padding = new Thickness(10.5, 0),
            CornerRadius = new CornerRadius(5),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = _vm.HasStore,
        };
        buttonHost.Classes.Add("macBordered");
        // no margin: 위치는 컨테이너 StackPanel spacing 이 소유한다.
        ToolTip.SetTip(buttonHost, text); // 라벨이 창 폭에 따라 숨을 수 있어 — Mac 요소 hsCsvButton help.
        buttonHost.Click += (_, _) => onClick();
        return buttonHost;
    }

    private Button IconTextButton(string icon, string text, Action onClick, string? tip = null)
    {
        // The text block is added only for non-empty text. An empty string gives an icon-only
        // button, and its tooltip comes from the tip argument.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(WorkflowViewsUi.GlyphText(icon, 11,
            WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
            Lanrera.Avalonia.Platform.SymbolWeight.Regular));
        if (!string.IsNullOrEmpty(text))
        {
            content.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 11,
                Margin = new Thickness(5, 0, 0, 0),
                Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        var button = WorkflowViewsUi.PlainButton(content, tip);
        button.Click += (_, _) => onClick();
        return button;
    }
}
