/*
 * Builds the email info panel entirely in code and rebuilds it whenever the view model reports a
 * change. Each Rebuild clears RootHost and adds one of two trees. Recommend mode is a search chip,
 * a help bulb and one accent card per visible section that has mails. Picker mode is a search row,
 * menu pills, a query box, filter chips and a result list. The view model is attached on
 * DataContext change or visual attach and released on detach. Shared pointer fields separate
 * clicks from drags: dragging a section header reorders sections, and dragging a mail card copies
 * its identifier text. Hover flags and short timers decide when the help bubble opens and fades
 * out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.MainUI.Components;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Serilog;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// 이메일 정보 패널 — 추천 섹션 카드(펼침·순서 변경)와 검색 피커 모드를 코드로 구성한다.
/// </summary>
public partial class EmailControlInfoView : UserControl
{
    /// <summary>
    /// Current view model, or null after Detach; handlers reach it through ?. because a detach can
    /// happen between building a control and clicking it.
    /// </summary>
    private EmailControlInfoViewModel? _vm;
    /// <summary>
    /// Created on the first hide request in SetHelpVisible and reused afterwards.
    /// </summary>
    private DispatcherTimer? _helpHideTimer;
    /// <summary>
    /// Together with _hoveringBubble, checked by OnHelpHideTick and by the fade callback; the
    /// bubble closes only when both are false.
    /// </summary>
    private bool _hoveringIcon;
    private bool _hoveringBubble;
    /// <summary>
    /// Restarted on every keystroke so that only the last text typed is sent once typing pauses.
    /// </summary>
    private DispatcherTimer? _searchDebounce;
    private string _pendingQuery = string.Empty;
    /// <summary>
    /// Set only once the pointer has moved past the drag threshold; OnCardDragOver reorders
    /// sections only while this is set.
    /// </summary>
    private InfoSection? _draggingSection;
    /// <summary>
    /// Header card recorded on a left press; OnCardPointerMoved does nothing while it is null.
    /// </summary>
    private Border? _draggingCard;
    /// <summary>
    /// Stays true after the drag ends so that the header's release does not also toggle the
    /// section; release or pointer exit clears it.
    /// </summary>
    private bool _sectionDragStarted;
    private Point _cardDragOrigin;
    /// <summary>
    /// Same role for mail cards: a release that ends a drag must not open the mail.
    /// </summary>
    private bool _mailCardDragStarted;
    private Point _mailCardDragOrigin;
    /// <summary>
    /// Marks the section the user just expanded so that its rebuilt card plays the open animation
    /// once.
    /// </summary>
    private InfoSection? _revealSection;
    /// <summary>
    /// Blocks header clicks while a collapse animation runs, since the toggle is deferred until the
    /// animation ends.
    /// </summary>
    private bool _sectionAnimating;
    /// <summary>
    /// Used both as the opacity transition length and as the delay before the popup closes, so the
    /// close waits for the fade.
    /// </summary>
    private const int QuickTipsFadeMs = 120;
    /// <summary>
    /// Last press event from either a section header or a mail card; DoDragDropAsync needs the
    /// originating press.
    /// </summary>
    private PointerPressedEventArgs? _dragPress;
    /// <summary>
    /// Control points (0.42, 0, 0.58, 1) form the common ease-in-out curve, symmetric about its
    /// midpoint.
    /// </summary>
    private static readonly Easing SectionEase = new SplineEasing(new KeySpline(0.42, 0, 0.58, 1));
    /// <summary>
    /// The safety timer in AnimateSectionBody fires 120 ms after this duration.
    /// </summary>
    private static readonly TimeSpan SectionDuration = TimeSpan.FromSeconds(0.2);

    /// <summary>메일 카드 클릭 = 메일 열기.</summary>
    public Action<IMailRow>? OnOpenMail { get; set; }

    /// <summary>
    /// Cached formatter from the service provider; a null result is not cached, so later accesses
    /// ask the provider again.
    /// </summary>
    private static EmailLocale? _locale;
    /// <summary>
    /// Lookup failures are logged at debug level and yield null; DisplayDate checks for null and
    /// falls back to invariant formatting.
    /// </summary>
    private static EmailLocale Locale
    {
        get
        {
            if (_locale is not null) return _locale;
            try
            {
                _locale = AppServices.Provider?.GetService<EmailLocale>();
            }
            catch (Exception ex)
            {
                Log.Debug("[정보패널] 날짜 문면 서비스 없음(부트스트랩 전) — 불변 문면 kind={Kind}",
                    ex.GetType().Name);
            }
            return _locale!;
        }
    }

    /// <summary>
    /// Wires the view model lifecycle and key handling, then binds once for a DataContext that is
    /// already set when construction finishes.
    /// </summary>
    public EmailControlInfoView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Detach clears _vm on removal from the tree, so re-attaching must read the DataContext
        // again.
        AttachedToVisualTree += (_, _) => OnDataContextChanged(this, EventArgs.Empty);
        DetachedFromVisualTree += (_, _) => Detach();
        // 검색 모드에서 Escape = 검색 닫기 — 입력 상자가 키를 먼저 소비하지 않도록 터널 단계에서 받는다.
        AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);
        OnDataContextChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Escape closes search only in search mode; marking it handled keeps the focused text box from
    /// acting on it.
    /// </summary>
    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _vm is { IsSearchMode: true })
        {
            _vm.CloseSearch();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Detaching first keeps handlers from being subscribed twice when the same or a new view model
    /// arrives.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        Detach();
        _vm = DataContext as EmailControlInfoViewModel;
        // Any DataContext that is not this view model leaves the panel empty.
        if (_vm is null)
        {
            RootHost?.Children.Clear();
            return;
        }
        _vm.OnSectionsReloaded += Rebuild;
        _vm.OnSectionStateChanged += OnSectionStateChanged;
        _vm.PropertyChanged += OnVmPropertyChanged;
        Rebuild();
    }

    /// <summary>
    /// Unsubscribes the three view-model handlers; does nothing when no view model is held.
    /// </summary>
    private void Detach()
    {
        if (_vm is null) return;
        _vm.OnSectionsReloaded -= Rebuild;
        _vm.OnSectionStateChanged -= OnSectionStateChanged;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
    }

    /// <summary>
    /// 섹션 펼침/접힘 변경 = 다시 구성하되, 새 스크롤 뷰어에 이전 스크롤 위치를 되돌려 놓는다.
    /// </summary>
    private void OnSectionStateChanged(InfoSection _)
    {
        // Only recommend mode puts a ScrollViewer at the root, so picker mode keeps no scroll
        // position here.
        var saved = (RootHost?.Children.Count > 0 ? RootHost.Children[0] : null) as ScrollViewer is { } sv
            ? (Vector?)sv.Offset
            : null;
        Rebuild();
        // The offset is set on the new viewer at Loaded priority, after layout has given it
        // content to scroll, so the value is not limited by an empty extent.
        if (saved is { } offset && RootHost?.Children.Count > 0
            && RootHost.Children[0] is ScrollViewer v)
            Dispatcher.UIThread.Post(() => v.Offset = offset, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Property changes outside this list, such as the query text, do not rebuild the tree, so the
    /// query box keeps focus while the user types.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // 검색 모드·선택·피커 조건이 바뀌면 다시 구성한다.
        if (e.PropertyName is nameof(EmailControlInfoViewModel.IsSearchMode)
            or nameof(EmailControlInfoViewModel.SelectedSecondaryID)
            or nameof(EmailControlInfoViewModel.PickerAccount)
            or nameof(EmailControlInfoViewModel.PickerInbox)
            or nameof(EmailControlInfoViewModel.PickerSortKey))
            Rebuild();
    }

    /// <summary>
    /// Clearing before the null check means a missing view model leaves an empty host, not stale
    /// cards.
    /// </summary>
    private void Rebuild()
    {
        if (RootHost is null) return;
        RootHost.Children.Clear();
        if (_vm is null) return;
        RootHost.Children.Add(_vm.IsSearchMode ? BuildPickerMode() : BuildRecommendMode());
    }

    // ─── 리소스 헬퍼 ───

    private IBrush B(string key)
    {
        // A missing key, or a resource that is not a brush, falls back to gray so that building
        // never fails on theme gaps.
        if (this.TryFindResource(key, ActualThemeVariant, out var res) && res is IBrush b) return b;
        return Brushes.Gray;
    }

    /// <summary>
    /// Returns null for a missing key; icons then draw nothing.
    /// </summary>
    private Geometry? Geo(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var res) ? res as Geometry : null;

    /// <summary>
    /// Both overloads pass through to InfoLoc.
    /// </summary>
    private static string L(string key) => InfoLoc.L(key);
    private static string L(string key, params object[] args) => InfoLoc.L(key, args);

    // ─── 추천 모드 ───────────────────────────────────────

    private Control BuildRecommendMode()
    {
        // Called only from Rebuild after the null check, which is why _vm! is used below.
        var stack = new StackPanel { Margin = new Thickness(12) };
        var searchRow = BuildSearchRow(includeLightbulb: true);
        searchRow.Margin = new Thickness(8, 8, 8, 0);
        stack.Children.Add(searchRow);

        foreach (var section in _vm!.VisibleSectionOrder)
        {
            var mails = _vm.MailsFor(section);
            // A section with no mails gets no card at all, not an empty card.
            if (mails.Count == 0) continue;
            var card = BuildSectionCard(section, mails);
            card.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(card);
        }
        // Hidden vertical bar: content still scrolls, but no bar takes space.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = stack,
        };
    }

    /// <summary>검색 칩(돋보기+문구, 클릭 = 검색 모드 열기) + 선택적 전구(도움말) 버튼.</summary>
    private Control BuildSearchRow(bool includeLightbulb)
    {
        // With LastChildFill off, the bulb docked right keeps its 30×30 size and does not stretch.
        var row = new DockPanel { LastChildFill = false };

        // 칩: 둥근 테두리 + 돋보기 + "이메일 검색…" — 클릭 = 검색 모드.
        var chip = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        chip.Children.Add(new LanreraIcon
        {
            Data = Geo("Info.Search"),
            Size = 16,
            Brush = B("LanreraTextBrush"),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        });
        chip.Children.Add(new TextBlock
        {
            Text = L("info.searchEmails"),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 12,
            Foreground = B("LanreraTextBrush"),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        });
        var searchBtn = new Button
        {
            Padding = new Thickness(0),
            Content = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), BorderBrush = B("LanreraTextBrush"),
                Padding = new Thickness(8, 4, 8, 4), Child = chip,
            },
        };
        searchBtn.Classes.Add("infoPlain");
        // Opening search flips IsSearchMode, and OnVmPropertyChanged then rebuilds the panel in
        // picker mode.
        searchBtn.Click += (_, _) => _vm?.OpenSearch();
        DockPanel.SetDock(searchBtn, Dock.Left);
        row.Children.Add(searchBtn);

        if (includeLightbulb)
        {
            var bulb = new Button
            {
                Padding = new Thickness(0),
                Width = 30, Height = 30,
                Content = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background = B("LanreraBorderLightBrush"),
                    Padding = new Thickness(6),
                    Child = new LanreraIcon
                    {
                        Data = Geo("Info.Lightbulb"), Size = 14,
                        Brush = B("LanreraTextSecondaryBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            bulb.Classes.Add("infoGhost");
            ToolTip.SetTip(bulb, L("info.quickTips"));
            // Entering and leaving the bulb feed the hover state machine in SetHelpVisible;
            // leaving only starts the delayed hide.
            bulb.PointerEntered += (_, _) => SetHelpVisible(true, fromIcon: true, anchor: bulb);
            bulb.PointerExited += (_, _) => SetHelpVisible(false, fromIcon: true, anchor: bulb);
            DockPanel.SetDock(bulb, Dock.Right);
            row.Children.Add(bulb);
        }
        return row;
    }

    /// <summary>섹션 카드 = 섹션 채움색 + 악센트 테두리 + 헤더(제목·개수·chevron) + 펼침 본문.</summary>
    private Border BuildSectionCard(InfoSection section, List<IMailRow> mails)
    {
        // The badge shows the full mail count, and only the first DisplayLimit mails get cards.
        // With 12 mails and a limit of 5, the badge reads 12, five cards are built and the more
        // button offers 7.
        var accent = B(InfoSectionMeta.AccentBrushKey(section));
        var fill = B(InfoSectionMeta.AccentFillBrushKey(section));
        bool isExpanded = _vm!.IsExpanded(section);
        int limit = _vm.DisplayLimit(section);
        int remaining = mails.Count;
        var pageItems = mails.Take(limit).ToList();
        bool hasMore = remaining > limit;

        var card = new Border
        {
            CornerRadius = Radius("LanreraCornerRadius.InfoCard", 10),
            Background = fill,
            BorderBrush = accent,
            BorderThickness = new Thickness(1.5),
        };
        // Entering any section card counts as leaving the bubble, which starts the delayed hide.
        card.PointerEntered += (_, _) => SetHelpVisible(false, fromIcon: false, anchor: null);

        var content = new StackPanel();

        // 헤더 = 제목 · 개수 캡슐 · (여백) · chevron.
        var headerGrid = new Grid { Margin = new Thickness(12, 10, 12, 10), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
        // Columns: title and badge size to content, a star spacer pushes the chevron to the right
        // edge.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // 작성 모드의 보낸 메일 섹션은 "내 보낸 메일" 제목을 쓴다.
        string sectionTitle = _vm.IsComposeMode && section == InfoSection.SentToSender
            ? L("info.mySentEmails")
            : InfoSectionMeta.DisplayTitle(section);
        var title = new TextBlock { Text = sectionTitle, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = B("LanreraTextBrush"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        Grid.SetColumn(title, 0);
        headerGrid.Children.Add(title);
        var countBadge = new Border
        {
            CornerRadius = Radius("LanreraCornerRadius.Pill", 999),
            Background = B("LanreraBorderLightBrush"),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Child = new TextBlock { Text = remaining.ToString(CultureInfo.InvariantCulture), FontSize = 12, FontWeight = FontWeight.Medium, Foreground = B("LanreraTextSecondaryBrush") },
        };
        Grid.SetColumn(countBadge, 1);
        headerGrid.Children.Add(countBadge);
        var chevron = new LanreraIcon
        {
            Data = Geo(isExpanded ? "LanreraIcon.ChevronUp" : "LanreraIcon.ChevronDown"),
            Size = 12, Brush = B("LanreraTextSecondaryBrush"),
            Width = 24, Height = 24,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, // 터치 타겟 24x24
        };
        Grid.SetColumn(chevron, 3);
        headerGrid.Children.Add(chevron);
        var header = headerGrid;
        // Press records a drag candidate, move may start a real drag, and leaving the header
        // cancels the drag flag.
        header.PointerPressed += (_, e) => OnCardDragStart(card, e);
        header.PointerMoved += async (_, e) => await OnCardPointerMoved(section, e);
        header.PointerExited += (_, _) => _sectionDragStarted = false;
        // Captured by the release handler; both stay null for a collapsed card, which sends clicks
        // straight to the toggle.
        Panel? bodyHost = null;
        StackPanel? body = null;
        // A release that ends a drag is swallowed, and clicks during a collapse animation are
        // ignored. An expanded card that can animate collapses first and toggles only when the
        // animation finishes. Any other click marks an opening section for reveal and toggles
        // right away.
        header.PointerReleased += (_, _) =>
        {
            if (_sectionDragStarted) { _sectionDragStarted = false; return; }
            if (_sectionAnimating) return;
            if (isExpanded && bodyHost is not null && body is not null && CanAnimateSection(bodyHost))
            {
                // 접힘: chevron을 먼저 바꾸고 본문을 접는 연출 뒤에 토글한다.
                chevron.Data = Geo("LanreraIcon.ChevronDown");
                chevron.Width = 24; chevron.Height = 24;
                _sectionAnimating = true;
                AnimateSectionBody(bodyHost, body, false,
                    () => { _sectionAnimating = false; _vm?.ToggleSection(section); });
                return; // 토글은 연출 후(애니메이션 도중 뷰가 재생성되지 않게)
            }
            // 펼침: 다시 구성된 카드에서 펼침 연출을 재생하도록 표시해 둔다.
            if (!isExpanded) _revealSection = section;
            _vm?.ToggleSection(section);
        };
        content.Children.Add(header);
        if (isExpanded)
        {
            body = new StackPanel { Margin = new Thickness(12, 0, 12, 12) };
            // 표시 한도만큼의 메일 + 남은 메일이 있으면 "더 보기" 버튼.
            for (var i = 0; i < pageItems.Count; i++)
            {
                var row = BuildMailCard(pageItems[i], accent: accent);
                // Only gaps between cards get a bottom margin, so the last card sits flush with
                // the body padding.
                if (i < pageItems.Count - 1) row.Margin = new Thickness(0, 0, 0, 8);
                body.Children.Add(row);
            }
            if (hasMore)
            {
                // The count passed is the number not yet shown, e.g. 12 − 5 = 7.
                var more = BuildMoreButton(section, accent, remaining - limit);
                // The top gap is added only when cards sit above the button.
                more.Margin = new Thickness(0, pageItems.Count > 0 ? 8 : 0, 0, 0);
                body.Children.Add(more);
            }
            // 본문은 높이 연출을 위해 호스트 패널로 감싼다.
            var host = new Panel();
            host.Children.Add(body);
            bodyHost = host;
            content.Children.Add(bodyHost);
            // 방금 연 섹션만 펼침 연출을 한 번 재생한다.
            if (_revealSection == section)
            {
                _revealSection = null;
                // Reduce-motion still clears the reveal mark, and the body simply appears at full
                // size.
                if (!ScreenSettings.ReduceMotion)
                {
                    // Starting at zero height and opacity keeps the full body from flashing before
                    // the first frame; the animation is posted at Loaded so the host is attached
                    // and laid out.
                    host.Height = 0; body.Opacity = 0;
                    Dispatcher.UIThread.Post(() => AnimateSectionBody(host, body, true, null),
                        DispatcherPriority.Loaded);
                }
            }
        }
        card.Child = content;

        // 섹션 순서 변경 = 카드 위로 끌어놓기.
        DragDrop.SetAllowDrop(card, true);
        // Bubble plus Direct routing lets drag events raised over the header or mail cards still
        // reach the card's handlers.
        card.AddHandler(DragDrop.DragOverEvent, (object? _, DragEventArgs e) => OnCardDragOver(section, e), RoutingStrategies.Bubble | RoutingStrategies.Direct);
        card.AddHandler(DragDrop.DropEvent, (object? _, DragEventArgs e) => OnCardDrop(e), RoutingStrategies.Bubble | RoutingStrategies.Direct);
        return card;
    }

    /// <summary>
    /// Animation needs motion allowed, an attached visual tree for frame callbacks and a laid-out
    /// height; otherwise the header toggles at once.
    /// </summary>
    private static bool CanAnimateSection(Control host)
        => !ScreenSettings.ReduceMotion && TopLevel.GetTopLevel(host) is not null && host.Bounds.Height > 0;

    /// <summary>
    /// 펼침/접힘 연출 = 높이·위쪽 미끄럼·불투명도를 실시간 경과로 보간(ease-in-out 0.2s).
    /// 프레임 콜백이 끊겨도 끝나도록 타이머 안전망을 함께 건다.
    /// </summary>
    private void AnimateSectionBody(Panel host, Control body, bool open, Action? onDone)
    {
        // Opening measures the body at the host's width to find the target height, because the
        // host itself is still at 0. Closing starts from the host's current height.
        var top = TopLevel.GetTopLevel(host);
        double h;
        if (open)
        {
            // 측정 폭 = 호스트 폭(아직 배치 전이면 부모 폭).
            double hostW = host.Bounds.Width > 0 ? host.Bounds.Width : (host.Parent as Control)?.Bounds.Width ?? 0;
            // An unplaced host with no parent width is measured with unlimited width, which gives
            // the body's unwrapped height.
            body.Measure(new Size(hostW > 0 ? hostW : double.PositiveInfinity, double.PositiveInfinity));
            h = body.DesiredSize.Height;
        }
        else
        {
            h = host.Bounds.Height;
        }
        // An existing TranslateTransform is reused so repeated animations do not stack new
        // transforms.
        var tt = body.RenderTransform as TranslateTransform;
        if (tt is null) { tt = new TranslateTransform(); body.RenderTransform = tt; }
        // Shared by the frame callback and the safety timer so that finish runs exactly once.
        bool done = false;
        // With no top level or a zero height, the final state is applied at once, and onDone still
        // runs, so _sectionAnimating is cleared.
        if (top is null || h <= 0)
        {
            // 화면 밖이거나 본문 높이 0 = 연출 없이 최종 상태로.
            Log.Debug("[정보패널/섹션] 연출 건너뜀 — 화면 밖이거나 본문 높이 0 attached={Attached} h={H}",
                top is not null, h);
            finish();
            return;
        }
        // 안전망: 정해진 시간 뒤에는 반드시 끝낸다.
        DispatcherTimer.RunOnce(finish, SectionDuration + TimeSpan.FromMilliseconds(120));
        // The clock starts on the first delivered frame, not when the frame is requested.
        long? start = null;
        top.RequestAnimationFrame(frame);

        void frame(TimeSpan _)
        {
            if (done) return;
            long now = start ?? (start = Stopwatch.GetTimestamp()).Value;
            // Progress is real elapsed time over 0.2 s. At 0.1 s p is 0.5, the symmetric curve
            // gives e = 0.5, the host is at half height, the body is shifted up by h/2 and its
            // opacity is 0.5.
            double p = Stopwatch.GetElapsedTime(now).TotalSeconds / SectionDuration.TotalSeconds;
            if (p >= 1) { finish(); return; }
            // Closing feeds 1 − p, so the same curve runs backwards from full to zero.
            double e = SectionEase.Ease(open ? p : 1 - p);
            host.Height = h * e;
            tt!.Y = -h * (1 - e);
            body.Opacity = e;
            top.RequestAnimationFrame(frame);
        }

        void finish()
        {
            if (done) return;
            done = true;
            tt!.Y = 0;
            if (open)
            {
                // NaN restores automatic height, so later content changes in an open section still
                // resize it; a closed host stays pinned at 0.
                host.Height = double.NaN;
                body.Opacity = 1;
            }
            else { host.Height = 0; body.Opacity = 0; }
            onDone?.Invoke();
        }
    }

    /// <summary>
    /// The button is stretched full width; a click asks the view model to raise the section's
    /// display limit.
    /// </summary>
    private Button BuildMoreButton(InfoSection section, IBrush accent, int remaining)
    {
        var stack = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = L("info.more"), FontSize = 13, FontWeight = FontWeight.Medium, Foreground = accent });
        stack.Children.Add(new TextBlock
        {
            Text = " " + L("info.remaining", remaining), FontSize = 11,
            Foreground = B("LanreraTextSecondaryBrush"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
        });
        var btn = new Button
        {
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = AccentTint(accent, 0.08),
                Padding = new Thickness(0, 8, 0, 8),
                Child = stack,
            },
        };
        btn.Classes.Add("infoPlain");
        btn.Click += (_, _) => _vm?.ShowMoreForSection(section);
        return btn;
    }

    /// <summary>
    /// Keeps the accent's RGB and replaces its alpha: 0.08 × 255 = 20.4, truncated to 20. A brush
    /// that is not solid falls back to gray.
    /// </summary>
    private static IBrush AccentTint(IBrush accent, double opacity)
    {
        var c = (accent as ISolidColorBrush)?.Color ?? Colors.Gray;
        return new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), c.R, c.G, c.B));
    }

    /// <summary>메일 카드 = 발신인+날짜 행 / 제목 / 요약 스니펫.</summary>
    private Border BuildMailCard(IMailRow mail, IBrush accent)
    {
        // The same identifier is used for the selection highlight and as the drag payload.
        string identifier = Identifier(mail);
        // 선택 하이라이트 = 신원(Identifier) 비교.
        bool selected = !string.IsNullOrEmpty(_vm?.SelectedSecondaryID)
            && _vm.SelectedSecondaryID == identifier;

        var content = new StackPanel();

        // 발신인 + 날짜.
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // Sender and date are each left out when empty; the date column sizes to its text, and a
        // long sender is trimmed with an ellipsis.
        string sender = DisplaySender(mail);
        if (!string.IsNullOrEmpty(sender))
        {
            var sen = new TextBlock { Text = sender, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = B("LanreraTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
            Grid.SetColumn(sen, 0);
            headerGrid.Children.Add(sen);
        }
        string dateText = DisplayDate(mail);
        if (!string.IsNullOrEmpty(dateText))
        {
            var dat = new TextBlock { Text = "· " + dateText, FontSize = 12, Foreground = B("LanreraTextSecondaryBrush"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(dat, 1);
            headerGrid.Children.Add(dat);
        }
        content.Children.Add(headerGrid);

        // 제목: **굵게** 마크다운 제거 + " - " 이전만.
        content.Children.Add(new KoreanTextBlock
        {
            Text = NormalizedSubject(mail.Subject),
            FontSize = Size("LanreraFontSize.Subheadline", 11),
            FontWeight = FontWeight.SemiBold,
            Foreground = B("LanreraTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 40,
            Margin = new Thickness(0, 4, 0, 0),
        });

        // 스니펫: AI 요약 우선 → 없으면 제목 대시 이후.
        var snippet = PrioritizedSnippet(mail);
        // No snippet block is added when both the summary and the dashed subject tail are empty.
        if (!string.IsNullOrEmpty(snippet))
        {
            content.Children.Add(new KoreanTextBlock
            {
                Text = snippet,
                FontSize = 12,
                Foreground = B("LanreraTextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap, MaxHeight = 34,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }

        // 선택 = 파란 2pt 테두리, 미선택 = 얇은 경계 테두리.
        var card = new Border
        {
            CornerRadius = Radius("LanreraCornerRadius.Small8", 8),
            Background = B("LanreraWindowBackgroundBrush"),
            BorderBrush = selected ? B("LanreraSystemBlueBrush") : B("LanreraBorderLightBrush"),
            BorderThickness = new Thickness(selected ? 2 : 1),
        };
        card.Padding = new Thickness(10);
        card.Cursor = new Cursor(StandardCursorType.Hand);
        card.Child = content;

        // 클릭 = 메일 열기 · 끌기 = 메일 신원 텍스트를 끌어놓기로 전달.
        card.PointerPressed += (_, e) =>
        {
            _mailCardDragOrigin = e.GetPosition(card);
            _dragPress = e;
        };
        card.PointerMoved += async (_, e) => await OnMailCardPointerMoved(card, mail, e);
        card.PointerExited += (_, _) => _mailCardDragStarted = false;
        // A release that ends a drag only resets the flag; otherwise the mail is handed to
        // OnOpenMail.
        card.PointerReleased += (_, _) =>
        {
            if (_mailCardDragStarted) { _mailCardDragStarted = false; return; }
            OnOpenMail?.Invoke(mail);
        };
        return card;
    }

    // ─── 검색 피커 모드 = 검색바 + 메뉴칩(계정/받은 곳/정렬) + 돌아가기 + 결과 목록 ───

    private Control BuildPickerMode()
    {
        // The top stack is docked and stays fixed, and the final child, the ScrollViewer, fills
        // the rest and scrolls alone.
        var root = new DockPanel { LastChildFill = true };

        // 상단 고정 = 검색바 + 메뉴칩 묶음.
        var topStack = new StackPanel();
        var searchRow = BuildSearchRow(includeLightbulb: false);
        searchRow.Margin = new Thickness(8, 8, 8, 0);
        topStack.Children.Add(searchRow);
        topStack.Children.Add(BuildPickerControlBar());
        DockPanel.SetDock(topStack, Dock.Top);
        root.Children.Add(topStack);

        var stack = new StackPanel { Margin = new Thickness(12) };
        var inner = new StackPanel();

        {
            var header = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = L("info.chooseEmail"), FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = B("LanreraTextBrush") });
            inner.Children.Add(header);
        }

        // 적용 중인 필터 칩.
        var chips = _vm!.ActiveFilterChips();
        if (chips.Count > 0)
        {
            var chipRow = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
            foreach (var text in chips) chipRow.Children.Add(BuildFilterChip(text));
            inner.Children.Add(new ScrollViewer
            {
                HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 8, 0, 0),
                Content = chipRow,
            });
        }

        // 결과 목록 = 섹션 카드와 같은 모양의 카드 안에.
        var accent = B("LanreraInfoSectionSentToSenderBrush");
        var bodyStack = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var pickerItems = _vm.PickerItems;
        // An empty result set shows a single placeholder line inside the bordered card.
        if (pickerItems.Count == 0)
        {
            bodyStack.Children.Add(new TextBlock
            {
                Text = L("info.noItems"), FontSize = 12, Foreground = B("LanreraTextTertiaryBrush"),
                Margin = new Thickness(0, 8, 0, 8),
            });
        }
        else
        {
            for (var i = 0; i < pickerItems.Count; i++)
            {
                var row = BuildMailCard(pickerItems[i], accent: accent);
                if (i < pickerItems.Count - 1) row.Margin = new Thickness(0, 0, 0, 8);
                bodyStack.Children.Add(row);
            }
        }
        inner.Children.Add(bodyStack);
        var bodyBorder = new Border
        {
            CornerRadius = Radius("LanreraCornerRadius.InfoCard", 10),
            Background = B("LanreraInfoSectionSameSenderFillBrush"),
            BorderBrush = B("LanreraInfoSectionSameSenderBrush"),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(12),
            Child = inner,
        };
        stack.Children.Add(bodyBorder);

        // The load-more button sits below the bordered card and is shown only while the view model
        // reports more results.
        if (_vm.PickerHasMore)
        {
            var morePanel = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
            morePanel.Children.Add(new LanreraIcon { Data = Geo("Info.Refresh"), Size = 14, Brush = B("LanreraTextSecondaryBrush"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center });
            morePanel.Children.Add(new TextBlock { Text = L("info.loadMore"), Margin = new Thickness(6, 0, 0, 0), Foreground = B("LanreraTextBrush"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center });
            var more = new Button
            {
                Padding = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 16, 0, 0),
                Content = morePanel,
            };
            more.Classes.Add("infoPlain");
            more.Click += (_, _) => _vm?.LoadMorePicker();
            stack.Children.Add(more);
        }

        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = stack,
        });
        return root;
    }

    /// <summary>메뉴칩 줄(계정·받은 곳·정렬 + 완료 버튼) + 검색어 입력 상자.</summary>
    private Control BuildPickerControlBar()
    {
        // Each pill gets its active flag now, but its menu items are produced by a factory each
        // time the pill is clicked.
        var stack = new StackPanel { Margin = new Thickness(12, 6, 12, 0) };
        {
            var row1 = new DockPanel { LastChildFill = false };

            // 계정
            var accountMenu = BuildMenuPill(
                icon: Geo("LanreraIcon.Person"), active: _vm!.IsAccountActive,
                itemsFactory: AccountMenuItems);
            accountMenu.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(accountMenu, Dock.Left);
            row1.Children.Add(accountMenu);

            // 받은 곳
            var inboxMenu = BuildMenuPill(
                icon: Geo("LanreraIcon.Tray"), active: _vm.IsInboxActive,
                itemsFactory: InboxMenuItems);
            inboxMenu.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(inboxMenu, Dock.Left);
            row1.Children.Add(inboxMenu);

            // 정렬
            var sortMenu = BuildMenuPill(
                icon: Geo("Info.SortArrows"), active: _vm.IsSortActive,
                itemsFactory: SortMenuItems);
            DockPanel.SetDock(sortMenu, Dock.Left);
            row1.Children.Add(sortMenu);

            // 완료 = 검색 닫기
            var backBtn = new Button { Content = new TextBlock { Text = L("common.done"), Foreground = B("LanreraTextBrush"), FontSize = 13, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center }, Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
            backBtn.Classes.Add("infoPlain");
            backBtn.Click += (_, _) => _vm?.CloseSearch();
            DockPanel.SetDock(backBtn, Dock.Right);
            row1.Children.Add(backBtn);
            stack.Children.Add(row1);
        }

        // 둘째 줄 = 검색어 입력 상자(placeholder만, 테두리는 감싼 Border가 그린다).
        var queryBox = new TextBox
        {
            Padding = new Thickness(0), FontSize = 13, Foreground = B("LanreraTextBrush"), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            MinHeight = 0,
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = L("info.searchPlaceholder"),
            Text = _vm.PickerQuery,
        };
        // 포커스 시 테두리 = 강조색, 포커스 해제 시 = 기본 경계색.
        var searchFieldBorder = new Border
        {
            CornerRadius = new CornerRadius(6), BorderBrush = B("LanreraBorderBrush"), BorderThickness = new Thickness(1),
            Background = B("LanreraCardBrush"), Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 6, 0, 0),
            Child = queryBox,
        };
        // Alias captured by the focus handlers to recolor the ring.
        Border fieldRing = searchFieldBorder;
        // 타이핑 = 200ms 디바운스 후 한 번만 검색.
        queryBox.TextChanged += (s, _) =>
        {
            _pendingQuery = (s as TextBox)?.Text ?? string.Empty;
            _searchDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _searchDebounce.Stop();
            _searchDebounce.Tick -= OnSearchDebounceTick;
            _searchDebounce.Tick += OnSearchDebounceTick;
            _searchDebounce.Start();
        };
        queryBox.GotFocus += (_, _) => fieldRing.BorderBrush = B("LanreraAccentColorBrush");
        queryBox.LostFocus += (_, _) => fieldRing.BorderBrush = B("LanreraBorderBrush");
        stack.Children.Add(searchFieldBorder);
        return stack;
    }

    /// <summary>
    /// Stopping first makes each debounce fire once; the query sent is the last text recorded.
    /// </summary>
    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        _searchDebounce?.Stop();
        _vm?.UpdateSearchQuery(_pendingQuery);
    }

    /// <summary>메뉴칩 = 아이콘 + 필터 표시 + chevron, 활성 시 파란 2px 테두리. 클릭 = 아래로 메뉴.</summary>
    private Border BuildMenuPill(Geometry? icon, bool active, Func<IEnumerable<MenuItem>> itemsFactory)
    {
        var inner = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        inner.Children.Add(new LanreraIcon { Data = icon, Size = 14, Brush = B("LanreraTextSecondaryBrush"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center });
        inner.Children.Add(new LanreraIcon
        {
            Data = Geo("LanreraIcon.FilterIndicator"), Size = 12,
            Brush = B("LanreraTextBrush"),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
        });
        inner.Children.Add(new LanreraIcon
        {
            Data = Geo("LanreraIcon.ChevronDown"), Size = 11,
            Brush = B("LanreraTextSecondaryBrush"),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
        });
        // 테두리 = 활성 2px·비활성 1px.
        var pill = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(active ? 2 : 1),
            BorderBrush = active ? B("LanreraSystemBlueBrush") : B("LanreraBorderMediumBrush"),
            Padding = new Thickness(8, 6, 8, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Child = inner,
        };
        pill.PointerReleased += (_, _) =>
        {
            var flyout = new MenuFlyout { Placement = global::Avalonia.Controls.PlacementMode.Bottom };
            foreach (var item in itemsFactory()) flyout.Items.Add(item);
            flyout.ShowAt(pill);
        };
        return pill;
    }

    // 메뉴를 열 때마다 항목을 새로 만든다(인스턴스를 재사용하면 부모 충돌이 난다).
    private static MenuItem MakeMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private IEnumerable<MenuItem> AccountMenuItems()
    {
        // The first entry passes null, which clears the account filter.
        yield return MakeMenuItem(L("info.allAccounts"), () => _vm?.UpdatePickerAccount(null));
        foreach (var account in _vm!.PickerAccountOptions())
        {
            var captured = account;
            yield return MakeMenuItem(captured, () => _vm?.UpdatePickerAccount(captured));
        }
    }

    private IEnumerable<MenuItem> InboxMenuItems()
    {
        yield return MakeMenuItem(L("info.allMail"), () => _vm?.UpdatePickerInbox(null));
        // 받은 곳 목록이 비면 기본 세 항목(받은편지함·받음·보냄).
        var senders = _vm!.PickerInboxOptions();
        if (senders.Count == 0)
        {
            yield return MakeMenuItem(L("insight.table.inbox"), () => _vm?.UpdatePickerInbox("Inbox"));
            yield return MakeMenuItem(L("inbox.received"), () => _vm?.UpdatePickerInbox("Received"));
            yield return MakeMenuItem(L("inbox.sent"), () => _vm?.UpdatePickerInbox("Sent"));
            yield break;
        }
        foreach (var sender in senders)
        {
            var captured = sender;
            yield return MakeMenuItem(captured, () => _vm?.UpdatePickerInbox(captured));
        }
    }

    /// <summary>
    /// One entry per sort key, titled from InfoSectionMeta.
    /// </summary>
    private IEnumerable<MenuItem> SortMenuItems()
    {
        foreach (var key in InfoSectionMeta.AllSortKeys)
        {
            var captured = key;
            yield return MakeMenuItem(InfoSectionMeta.SortMenuTitle(key), () => _vm?.UpdatePickerSort(captured));
        }
    }

    /// <summary>필터 칩 = 회색 배경 캡슐 + 라벨.</summary>
    private Border BuildFilterChip(string text)
    {
        return new Border
        {
            CornerRadius = Radius("LanreraCornerRadius.Pill", 999),
            Background = B("LanreraBorderLightBrush"),
            Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = B("LanreraTextSecondaryBrush") },
        };
    }

    // ─── 도움말 말풍선 ───
    //  아이콘을 떠나면 200ms 뒤 숨김 — 그 사이 말풍선 위로 마우스가 가면 유지.

    private void SetHelpVisible(bool hovering, bool fromIcon, Button? anchor)
    {
        if (QuickTipsPopup is null) return;
        if (hovering)
        {
            _helpHideTimer?.Stop(); // 숨기는 중이었으면 유지
            if (fromIcon)
            {
                _hoveringIcon = true;
                if (!QuickTipsPopup.IsOpen)
                {
                    // 공용 말풍선 컴포넌트에 이 패널의 문구를 끼운다.
                    if (QuickTipsPopup.Child is QuickTipBubble tip)
                    {
                        tip.Configure(L("info.quickTips"), QuickTipSections.EmailViewing);
                        // Removing before adding keeps each bubble handler subscribed exactly once
                        // across repeated openings.
                        tip.PointerEntered -= OnBubbleEntered;
                        tip.PointerExited -= OnBubbleExited;
                        tip.PointerEntered += OnBubbleEntered;
                        tip.PointerExited += OnBubbleExited;
                    }
                    QuickTipsPopup.PlacementTarget = anchor;
                    QuickTipsPopup.IsOpen = true;
                }
            }
            else if (QuickTipsPopup.IsOpen)
            {
                _hoveringBubble = true; // 말풍선 위 = 유지
            }
        }
        else
        {
            if (fromIcon) _hoveringIcon = false;
            else _hoveringBubble = false;
            _helpHideTimer?.Stop();
            _helpHideTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _helpHideTimer.Tick -= OnHelpHideTick;
            _helpHideTimer.Tick += OnHelpHideTick;
            _helpHideTimer.Start();
        }
    }

    private void OnBubbleEntered(object? sender, PointerEventArgs e) =>
        SetHelpVisible(true, fromIcon: false, anchor: null);
    private void OnBubbleExited(object? sender, PointerEventArgs e) =>
        SetHelpVisible(false, fromIcon: false, anchor: null);

    /// <summary>
    /// Any hover resumed before the tick keeps the popup. Without the QuickTips element it closes
    /// immediately; otherwise opacity fades out first. The opacity transition is installed once and
    /// reused.
    /// </summary>
    private void OnHelpHideTick(object? sender, EventArgs e)
    {
        _helpHideTimer?.Stop();
        if (_hoveringIcon || _hoveringBubble) return;
        if (QuickTipsPopup is null) return;
        if (QuickTips is null)
        {
            QuickTipsPopup.IsOpen = false;
            return;
        }
        // 페이드아웃 후 닫기.
        if (QuickTips.Transitions is null)
            QuickTips.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(QuickTipsFadeMs), Easing = new global::Avalonia.Animation.Easings.QuadraticEaseIn() },
            };
        QuickTips.Opacity = 0;
        DispatcherTimer.RunOnce(() =>
        {
            // Checked again after the fade, so re-entering the icon or bubble during the fade
            // keeps the popup open.
            if (_hoveringIcon || _hoveringBubble) return;
            QuickTipsPopup.IsOpen = false;
            QuickTips.Opacity = 1;
        }, TimeSpan.FromMilliseconds(QuickTipsFadeMs));
    }

    // ─── 섹션 카드 끌어놓기(순서 변경) ───

    /// <summary>헤더 누름 = 끌기 후보 기록(시작 위치·카드).</summary>
    private void OnCardDragStart(Border card, PointerPressedEventArgs e)
    {
        _dragPress = e;
        if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
        _cardDragOrigin = e.GetPosition(card);
        _draggingCard = card;
        _draggingSection = null; // 실제 끌기 시작 전까지는 비활성
    }

    /// <summary>
    /// A drag starts once the pointer moves at least 8 points on either axis, e.g. (5, 9) from the
    /// origin. The payload is the section's raw value as text with a Move effect, and the await
    /// lasts until the drop ends.
    /// </summary>
    private async Task OnCardPointerMoved(InfoSection section, PointerEventArgs e)
    {
        var card = _draggingCard;
        if (card is null) return;
        if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
        if (_sectionDragStarted) return; // 끌기 진행 중 = 중복 시작 방지
        var p = e.GetPosition(card);
        if (Math.Abs(p.X - _cardDragOrigin.X) < 8 && Math.Abs(p.Y - _cardDragOrigin.Y) < 8) return; // 8pt 이상 움직여야 끌기
        _sectionDragStarted = true;
        _draggingSection = section;
        card.Opacity = 0.5;
        var dragData = new DataTransfer();
        dragData.Add(DataTransferItem.CreateText(InfoSectionMeta.RawValue(section)));
        try
        {
            await DragDrop.DoDragDropAsync(_dragPress!, dragData, DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            // 끌기 실패 = 화면은 그대로
            Log.Debug("[정보패널/드래그] 섹션 끌기 실패 — 화면은 그대로 kind={Kind}", ex.GetType().Name);
        }
        finally
        {
            // Runs after success or failure, restoring opacity and clearing the drag source;
            // _sectionDragStarted stays set until release or exit.
            card.Opacity = 1;
            _draggingCard = null;
            _draggingSection = null;
        }
    }

    /// <summary>끌고 있는 섹션이 다른 카드 위에 오면 그 자리로 옮긴다.</summary>
    private void OnCardDragOver(InfoSection target, DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
        if (_draggingSection is { } src && src != target)
            _vm?.MoveSection(src, target);
    }

    /// <summary>
    /// Clears drag state, and the rebuild is posted at Background priority so it runs after the
    /// current drag events finish.
    /// </summary>
    private void OnCardDrop(DragEventArgs e)
    {
        if (_draggingCard is { } card) card.Opacity = 1;
        _draggingSection = null;
        _draggingCard = null;
        e.Handled = true;
        Dispatcher.UIThread.Post(Rebuild, DispatcherPriority.Background);
    }

    /// <summary>메일 카드 끌기 = 메일 신원 텍스트를 복사로 전달. 클릭은 PointerReleased가 처리.</summary>
    private async Task OnMailCardPointerMoved(Border card, IMailRow mail, PointerEventArgs e)
    {
        if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
        if (_mailCardDragStarted             // 끌기 진행 중 = 중복 시작 방지
        ) return;
        var p = e.GetPosition(card);
        if (Math.Abs(p.X - _mailCardDragOrigin.X) < 4 && Math.Abs(p.Y - _mailCardDragOrigin.Y) < 4) return;
        _mailCardDragStarted = true;
        var dragData = new DataTransfer();
        dragData.Add(DataTransferItem.CreateText(Identifier(mail)));
        try
        {
            await DragDrop.DoDragDropAsync(_dragPress!, dragData, DragDropEffects.Copy);
        }
        catch (Exception ex)
        {
            // 끌기 실패 = 화면은 그대로
            Log.Debug("[정보패널/드래그] 메일 카드 끌기 실패 — 화면은 그대로 kind={Kind}", ex.GetType().Name);
        }
    }

    // ─── 값 해석: 리소스 토큰이 없으면 C# 폴백 ───

    private CornerRadius Radius(string key, double fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var res) && res is CornerRadius c
            ? c : new CornerRadius(fallback);

    /// <summary>
    /// Theme tokens override these values; the fallback keeps layout working when a key is absent.
    /// </summary>
    private double Size(string key, double fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var res) && res is double d ? d : fallback;

    /// <summary>메일 신원 = AnchorURI → RFC Message-ID → Id.</summary>
    private static string Identifier(IMailRow mail)
    {
        if (!string.IsNullOrEmpty(mail.AnchorURI)) return mail.AnchorURI!;
        if (!string.IsNullOrEmpty(mail.RfcMessageID)) return mail.RfcMessageID!;
        return mail.Id ?? string.Empty;
    }

    /// <summary>
    /// A trimmed sender name is preferred, then the trimmed email; null when both are blank, so no
    /// sender text is shown.
    /// </summary>
    private static string? DisplaySender(IMailRow mail)
    {
        var name = (mail.Sender ?? string.Empty).Trim();
        if (name.Length > 0) return name;
        var alt = (mail.Email ?? string.Empty).Trim();
        return alt.Length > 0 ? alt : null;
    }

    /// <summary>발신 날짜 = 날짜 문면 서비스 경유, 없거나 실패하면 인바리언트 형식. 시각은 오프셋 0으로 해석.</summary>
    private static string? DisplayDate(IMailRow mail)
    {
        if (mail.Timestamp is not { } ts) return null;
        try
        {
            var formatter = Locale;
            if (formatter is not null)
                return formatter.Format(new DateTimeOffset(ts, TimeSpan.Zero), "MMM d, h:mm tt");
        }
        catch (Exception ex)
        {
            Log.Debug("[정보패널] 날짜 문면 해석 실패 — 불변 문면 kind={Kind}",
                ex.GetType().Name);
        }
        // Also used when no formatter is available: month abbreviation, day and 12-hour time with
        // AM/PM.
        return ts.ToString("MMM d, h:mm tt", CultureInfo.InvariantCulture);
    }

    /// <summary>선두 **굵게** 우선 → 없으면 " - " 이전만 → 정리. 비면 "(제목 없음)".</summary>
    private static string NormalizedSubject(string? raw)
    {
        var t = (raw ?? string.Empty).Trim();
        if (t.Length == 0) return L("common.noSubject");
        // The non-greedy match stops at the first closing pair of asterisks.
        var bold = Regex.Match(t, @"^\*\*(.*?)\*\*");
        if (bold.Success)
        {
            var inner = bold.Groups[1].Value.Trim();
            if (inner.Length > 0) return inner;
        }
        var head = t.Split(new[] { " - " }, StringSplitOptions.None)[0].Replace("**", string.Empty).Trim();
        return head.Length > 0 ? head : L("common.noSubject");
    }

    /// <summary>AI 요약 우선, 없으면 제목 대시 이후.</summary>
    private static string PrioritizedSnippet(IMailRow mail)
    {
        var ai = (mail.AiSummary ?? string.Empty).Trim();
        if (ai.Length > 0) return CleanedSnippet(ai);
        var subject = (mail.Subject ?? string.Empty).Trim();
        if (subject.Length == 0) return string.Empty;
        int dash = subject.IndexOf(" - ", StringComparison.Ordinal);
        // Adding 3 skips the three characters of " - ".
        return CleanedSnippet(dash >= 0 ? subject[(dash + 3)..].Trim() : subject);
    }

    // 마크다운 기호·선두 번호/기호 제거, 연속 공백 정리.
    private static string CleanedSnippet(string raw)
    {
        string s = raw.Replace("**", string.Empty);
        s = Regex.Replace(s, @"^[\s\*#\/\\\-\._:|~\+\=\[\]\(\)0-9]+", string.Empty);
        s = Regex.Replace(s, @"[ \t]*[\*#\/\\]{2,}[ \t]*", " ");
        s = Regex.Replace(s, @"\s{2,}", " ");
        return s.Trim();
    }
}
