/*
 * Turns the view model's mail collection into one list of day headers and mail rows, keeps the
 * list box's selection and scroll position in step with the view model, and sends keyboard input
 * from the whole window to the mail list, navigator or reading pane. Rebuild produces the shown
 * items, plus a header index table and a stripe map that container preparation and the sticky
 * header read. Keys arrive through a tunnel handler on the top level and are first sorted by where
 * they came from, so overlays, popups, text boxes and covering siblings keep their own keys. After
 * containers are realized, one merged pass runs the staggered intro and the arrival highlight. Row
 * removal is handed to the view model as a hook that slides and collapses a row and returns a
 * task. That task completes when the animation ends, hits a time cap, or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Input;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Serilog;
using MainUIViewModel = Lanrera.Windows.ViewModels.MainUIViewModel;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

/// <summary>
/// 메일 목록 — 날짜 헤더가 섞인 평탄 리스트를 그리고, 키보드 분배와 행 도착·인트로·제거 연출을 맡는다.
/// SelectedEmail 은 리스트 선택에서만 바꾼다.
/// </summary>
public partial class EmailListView : UserControl
{
    /// <summary>
    /// Items the list box actually shows: EmailDateSection headers mixed with IMailRow entries in
    /// display order. Rebuild replaces them all in one call.
    /// </summary>
    private readonly ReplaceableCollection<object> _flat = [];
    /// <summary>
    /// Stripe position of each visible mail row, keyed by reference; odd values get the emailRowAlt
    /// class. Rows in collapsed archive sections have no entry.
    /// </summary>
    private readonly Dictionary<IMailRow, int> _altIndex = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Indices into _flat where each date header sits, in ascending order. They are handed to the
    /// sticky header with the list.
    /// </summary>
    private readonly List<int> _headerFlatIndices = [];
    /// <summary>
    /// True while a sticky header refresh is posted but has not run yet, so several rebuilds in one
    /// pass queue only one refresh.
    /// </summary>
    private bool _stickyUpdateQueued;

    private MainUIViewModel? _vm;
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Set while this view writes SelectedItem itself, so OnListSelectionChanged does not send that
    /// write back to the view model.
    /// </summary>
    private bool _syncingSelection;
    /// <summary>
    /// Set when the saved offset for the current scope still has to be applied. TryRestoreScroll
    /// clears it once it runs with a scroll viewer present.
    /// </summary>
    private bool _pendingScrollRestore;
    /// <summary>
    /// Blocks writes to ScrollOffsets while the list is refilled or restored, so the offset of an
    /// empty or half-built list does not overwrite the saved value.
    /// </summary>
    private bool _suppressScrollSave;

    // 첫 로드·범위 전환 뒤 한 번 도는 건 간격 인트로.
    private bool _pendingIntro;
    /// <summary>
    /// Running stagger position for the intro; reset to 0 whenever a new intro is armed.
    /// </summary>
    private int _introIndex;

    /// <summary>
    /// Merges a burst of container-prepared events into a single posted OnContainersGenerated call.
    /// </summary>
    private bool _containersPostQueued;

    // 키 터널 핸들러를 건 탑레벨.
    private TopLevel? _keyHost;

    /// <summary>
    /// Makes ClaimKeyboardFocusOnce post a focus request only on the first attach, not on later
    /// reattachments.
    /// </summary>
    private bool _focusClaimed;

    /// <summary>
    /// Window whose Activated and Deactivated events drive the windowInactive class; null when the
    /// top level is not a window.
    /// </summary>
    private WindowBase? _activationHost;
    /// <summary>
    /// Created lazily by the first sticky header call and reused afterwards.
    /// </summary>
    private StickyDateHeader? _sticky;

    /// <summary>같은 키가 이 간격 안에 다시 오면 자동 반복으로 본다.</summary>
    private const double RepeatWindowMs = 40;
    /// <summary>
    /// Last key seen by IsAutoRepeat and when it came, used to spot repeats by timing alone.
    /// </summary>
    private Key _lastKey = Key.None;
    private DateTime _lastKeyAtUtc = DateTime.MinValue;

    /// <summary>현재 처리 중인 키가 자동 반복인지.</summary>
    private bool _keyIsRepeat;

    /// <summary>읽기 페이지가 넘긴 키의 반복 여부 — 포워딩 중에만 값이 있다.</summary>
    private bool? _pageKeyRepeat;

    /// <summary>키가 온 표면의 분류.</summary>
    private enum KeySurface
    {
        Foreign,
        Mail,
        Overlay,
    }

    /// <summary>키 입력 뒤 이 간격 동안은 호버를 무시한다.</summary>
    private const double KeyboardLockMs = 180;
    /// <summary>
    /// Hover events before this instant are ignored. HandleListKey moves it 180 ms ahead on each
    /// list key it processes.
    /// </summary>
    private DateTime _keyboardLockUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Whether the pointer has been used over the list since the last list key. The value is passed
    /// to EnsureKeyboardSelection and then reset.
    /// </summary>
    private bool _mouseInteraction;

    /// <summary>
    /// The delegates this view installed on the view model, kept so Unsubscribe can tell its own
    /// hooks from ones set later by someone else.
    /// </summary>
    private Func<IMailRow, Task>? _rowRemovalHook;
    private Action<IMailRow>? _rowRemovalCancelHook;

    // 진행 중인 행 제거 연출(컨테이너 → 작업).
    private readonly Dictionary<Control, RowRemovalOp> _rowRemovalsInFlight = new();

    // 제거 연출이 남긴 축소 상태를 아직 치우지 않은 컨테이너.
    private readonly Dictionary<Control, CancellationTokenSource?> _rowsAwaitingReset = new();

    // 연출이 끝나지 않아도 이 시간 뒤엔 강제로 완료한다.
    private const int RowRemovalCapMs = 420;

    /// <summary>
    /// Wires the list items and lifecycle events. The pointer-moved handler listens on both tunnel
    /// and bubble and includes handled events, so movement is seen even when a child handles it.
    /// Hover changes and header clicks arrive as routed events raised by the cells.
    /// </summary>
    public EmailListView()
    {
        InitializeComponent();
        EmailListBox.ItemsSource = _flat;
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;

        AddHandler(InputElement.PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        AddHandler(MailRowCell.HoverChangedEvent, OnCellHoverChanged);
        AddHandler(MailDateHeaderCell.ClickedEvent, OnDateHeaderClicked);
    }

    // ===================== 라이프사이클 =====================

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The top level only exists once attached, so key and activation hooks are bound here and
        // released in OnDetached.
        AttachKeyHost();
        AttachActivationHost();
        ClaimKeyboardFocusOnce();
    }

    /// <summary>첫 키보드 포커스는 한 번만 잡는다.</summary>
    private void ClaimKeyboardFocusOnce()
    {
        if (_focusClaimed)
        {
            return;
        }

        _focusClaimed = true;
        // Posted at Loaded priority so focus is requested after the current layout work, not in
        // the middle of attaching.
        Dispatcher.UIThread.Post(FocusOnFirstAttach, DispatcherPriority.Loaded);
    }

    private void FocusOnFirstAttach()
    {
        try
        {
            // A failed focus attempt is only logged. Keys still reach the view through the
            // top-level tunnel handler either way.
            Focus();
        }
        catch (Exception ex)
        {
            Log.Debug("[메일목록/포커스] 첫 키보드 포커스 실패 — kind={Kind}", ex.GetType().Name);
        }
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Ends any scrolling state so the list is not left with the scrolling class while
        // detached.
        _sticky?.StopScrolling();
        EmailListBox.Classes.Remove("scrolling");

        if (_scrollViewer is not null)
        {
            // OnListLoaded looks the viewer up again on the next load, so the handler is dropped
            // here to avoid a second subscription.
            _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer = null;
        }

        DetachKeyHost();
        DetachActivationHost();
        // Completes every pending removal task, so view model code awaiting a row animation is not
        // left waiting on a detached view.
        AbortAllRowRemovals();
    }

    /// <summary>
    /// ScrollViewer 는 리스트 템플릿 안에만 있으므로 비주얼 트리에서 찾는다.
    /// </summary>
    private void OnListLoaded(object? sender, RoutedEventArgs e)
    {
        // Only the first successful lookup subscribes; later Loaded events keep the same viewer.
        if (_scrollViewer is null)
        {
            var sv = EmailListBox.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            if (sv is not null)
            {
                _scrollViewer = sv;
                sv.ScrollChanged += OnScrollChanged;
            }
        }

        _pendingScrollRestore = true; // 로딩이 끝나면 복원 시도
        _suppressScrollSave = true;   // 복원 끝나기 전 스크롤이 저장값을 덮지 않게
        _pendingIntro = true;
        _introIndex = 0;
        // If data is already loaded, no IsLoading change will follow, so the restore is posted
        // here. Otherwise OnVmPropertyChanged posts it when loading ends.
        if (_vm is { IsLoading: false })
        {
            Dispatcher.UIThread.Post(TryRestoreScroll, DispatcherPriority.Loaded);
        }
    }

    // ===================== 키 호스트 =====================

    /// <summary>
    /// 키는 탑레벨의 터널에서 받는다 — 탑레벨이 아직 없으면 이 뷰에 건다.
    /// </summary>
    private void AttachKeyHost()
    {
        // Removes any earlier registration first, so reattaching never leaves two tunnel handlers
        // that would each process every key.
        DetachKeyHost();
        _keyHost = TopLevel.GetTopLevel(this);
        if (_keyHost is not null)
        {
            _keyHost.AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);
        }
        else
        {
            AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);
        }
    }

    private void DetachKeyHost()
    {
        if (_keyHost is not null)
        {
            _keyHost.RemoveHandler(KeyDownEvent, OnTunnelKeyDown);
            _keyHost = null;
        }
        else
        {
            // With no top level recorded, the handler to remove is the fallback that AttachKeyHost
            // added on this view itself.
            RemoveHandler(KeyDownEvent, OnTunnelKeyDown);
        }
    }

    /// <summary>창 활성 상태를 리스트 클래스로 반영한다.</summary>
    private void AttachActivationHost()
    {
        DetachActivationHost();
        _activationHost = TopLevel.GetTopLevel(this) as WindowBase;
        if (_activationHost is null)
        {
            ApplyWindowActive(true); // 창이 없으면 활성으로 친다
            return;
        }

        _activationHost.Activated += OnHostActivated;
        _activationHost.Deactivated += OnHostDeactivated;
        ApplyWindowActive(_activationHost.IsActive);
    }

    private void DetachActivationHost()
    {
        if (_activationHost is not null)
        {
            _activationHost.Activated -= OnHostActivated;
            _activationHost.Deactivated -= OnHostDeactivated;
            _activationHost = null;
        }
    }

    private void OnHostActivated(object? sender, EventArgs e) => ApplyWindowActive(true);

    private void OnHostDeactivated(object? sender, EventArgs e) => ApplyWindowActive(false);

    private void ApplyWindowActive(bool active)
    {
        // Classes.Set adds the class when the flag is true and removes it when false, so styles
        // can react to the window losing focus.
        EmailListBox.Classes.Set("windowInactive", !active);
    }

    // ===================== 데이터 바인딩 =====================

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Handlers must come off the old view model before _vm is replaced, because Unsubscribe
        // reads _vm. The list is then rebuilt and the selection restored for the new context, or
        // emptied when the context is not a MainUIViewModel.
        Unsubscribe();
        _vm = DataContext as MainUIViewModel;
        Subscribe();
        Rebuild();
        SyncSelectionFromVm();
    }

    private void Subscribe()
    {
        if (_vm is null) return;

        _vm.Emails.CollectionChanged += OnEmailsChanged;
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.Navigator.InboxSelectionChanged += OnNavigatorScopeChanged;
        _vm.Navigator.AccountSelectionChanged += OnNavigatorScopeChanged;

        _vm.ReadingPageKeyPressed += OnReadingPageKey;

        // 행 제거 연출은 뷰만 할 수 있으므로 훅으로 VM 에 건넨다.
        _rowRemovalHook = PlayRowRemovalAsync;
        // The view model can call this with a row and await the returned task. The task completes
        // at once when the row has no realized, visible container.
        _vm.AnimateRowRemovalAsync = _rowRemovalHook;

        _rowRemovalCancelHook = CancelRowRemovalAnimated;
        _vm.CancelRowRemovalAnimation = _rowRemovalCancelHook;
    }

    private void Unsubscribe()
    {
        if (_vm is null) return;

        _vm.Emails.CollectionChanged -= OnEmailsChanged;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.Navigator.InboxSelectionChanged -= OnNavigatorScopeChanged;
        _vm.Navigator.AccountSelectionChanged -= OnNavigatorScopeChanged;

        _vm.ReadingPageKeyPressed -= OnReadingPageKey;

        // 자기가 건 훅일 때만 지운다.
        if (ReferenceEquals(_vm.AnimateRowRemovalAsync, _rowRemovalHook))
        {
            _vm.AnimateRowRemovalAsync = null;
            _rowRemovalHook = null;
        }

        if (ReferenceEquals(_vm.CancelRowRemovalAnimation, _rowRemovalCancelHook))
        {
            _vm.CancelRowRemovalAnimation = null;
            _rowRemovalCancelHook = null;
        }

        // Any removal still running belongs to the old view model's rows, so it is finished before
        // the new context takes over.
        AbortAllRowRemovals();
    }

    private void OnEmailsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Any change, even to one item, triggers a full rebuild. Selection is resynced because the
        // rebuilt list may no longer contain the selected row.
        Rebuild();
        SyncSelectionFromVm();
    }

    /// <summary>
    /// 평탄 리스트 재구성: 날짜별로 묶어 시작마다 날짜 헤더를 넣고, 보관함에서는 접힌 섹션의 항목을 뺀다.
    /// </summary>
    private void Rebuild()
    {
        _altIndex.Clear();
        _headerFlatIndices.Clear();
        if (_vm is null)
        {
            _flat.ReplaceAll([]);
            QueueStickyHeaderUpdate();
            return;
        }

        var batch = new List<object>(_vm.Emails.Count + 16);
        var src = _vm.Emails;
        var archive = _vm.IsArchiveView;
        var section = 0;
        // Groups runs of consecutive rows that share a day, so rows must arrive grouped by day; a
        // day that reappears after another day gets a second header. Example with days Mon, Mon,
        // Sun outside the archive: _flat becomes [Mon(2), r0, r1, Sun(1), r2], header indices [0,
        // 3], stripe indices r0=0, r1=1, r2=2.
        for (var i = 0; i < src.Count;)
        {
            var date = SectionDateOf(src[i]);
            var end = i;
            while (end < src.Count && SectionDateOf(src[end]) == date) end++;
            var count = end - i;
            // Outside the archive every section is expanded. In the archive the view model
            // decides, and a collapsed section still gets its header carrying the full Count.
            var expanded = !archive || _vm.IsArchiveSectionExpanded(date);

            _headerFlatIndices.Add(batch.Count);
            batch.Add(new EmailDateSection
            {
                Date = date,
                Count = count,
                IsExpanded = expanded,
                IsArchiveView = archive,
            });
            if (expanded)
            {
                for (var j = i; j < end; j++)
                {
                    // The counter runs across sections and skips collapsed rows, so stripes
                    // alternate over visible mail rows no matter how many headers sit between
                    // them.
                    _altIndex[src[j]] = section++;
                    batch.Add(src[j]);
                }
            }

            i = end;
        }

        _flat.ReplaceAll(batch);
        QueueStickyHeaderUpdate();
    }

    /// <summary>
    /// Both the grouping and the header Date use EmailDateSection.DayOf, so a row and its header
    /// always agree on the day.
    /// </summary>
    private static DateTime SectionDateOf(IMailRow row) => EmailDateSection.DayOf(row.Timestamp);

    private int IndexOfRow(IMailRow row)
    {
        // Linear search by reference over headers and rows. Returns -1 for rows hidden in a
        // collapsed section or not in the list at all.
        for (var i = 0; i < _flat.Count; i++)
        {
            if (ReferenceEquals(_flat[i], row)) return i;
        }

        return -1;
    }

    private Control? ContainerOf(IMailRow row)
    {
        var i = IndexOfRow(row);
        // ContainerFromIndex gives null when no container is realized for that index.
        return i < 0 ? null : EmailListBox.ContainerFromIndex(i);
    }

    private void OnListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changes caused by SyncSelectionFromVm are ignored here, which prevents a feedback loop
        // between list and view model.
        if (_syncingSelection || _vm is null) return;

        var selected = EmailListBox.SelectedItem;
        if (selected is IMailRow row)
        {
            // The view model gets its own instance from Emails, or null when the row is no longer
            // in the collection.
            _vm.SelectedEmail = _vm.Emails.FirstOrDefault(x => ReferenceEquals(x, row));
            return;
        }

        // 날짜 헤더는 선택 대상이 아니다 — VM 선택으로 되돌린다.
        if (selected is not EmailDateSection)
        {
            // Any other value, including null, leaves the view model's selection as it is.
            return;
        }

        SyncSelectionFromVm();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainUIViewModel.SelectedEmail):
                SyncSelectionFromVm();
                break;
            case nameof(MainUIViewModel.ArchiveFoldRevision):
            case nameof(MainUIViewModel.IsArchiveView):
                Rebuild(); // 접기/펼치기·보관함 전환은 목록 재구성
                SyncSelectionFromVm();
                break;
            case nameof(MainUIViewModel.IsLoading):
                // Restore waits for loading to end, because the saved offset can only be reached
                // once the list has its content.
                if (_vm is { IsLoading: false } && _pendingScrollRestore)
                {
                    Dispatcher.UIThread.Post(TryRestoreScroll, DispatcherPriority.Loaded);
                }

                break;
        }
    }

    /// <summary>
    /// VM 선택을 리스트에 반영한다 — 평탄 리스트에 없는(숨겨진) 항목이면 리스트 선택을 비운다.
    /// </summary>
    private void SyncSelectionFromVm()
    {
        if (_vm is null) return;

        _syncingSelection = true;
        try
        {
            // Rows hidden in collapsed archive sections are not in _flat, so the list shows no
            // selection while the view model keeps that row selected.
            EmailListBox.SelectedItem =
                _vm.SelectedEmail is { } sel && _flat.Contains(sel) ? sel : null;
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    // ===================== 스크롤 위치 보존 =====================

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv || _vm is null)
        {
            return;
        }

        MarkScrolling();
        UpdateStickyHeader();

        // Offsets are stored per ScrollStateKey, so each scope keeps its own position.
        if (!_suppressScrollSave && !_vm.IsLoading)
        {
            _vm.ScrollOffsets[_vm.ScrollStateKey] = sv.Offset.Y;
        }

        // 하단 ~3줄 안이면 추가 로드
        var remaining = sv.Extent.Height - sv.Viewport.Height - sv.Offset.Y;
        // 평균 행 높이(Extent / 항목 수)의 3배를 문턱으로 쓴다.
        var itemNgt = _flat.Count > 0 ? sv.Extent.Height / _flat.Count : 0;
        // Headers count toward the average too. Example: an extent of 3000 px over 50 items gives
        // 60 px per item and a 180 px threshold. With an empty list the per-item value is 0, so
        // 240 px is used.
        var threshold = itemNgt > 1 ? itemNgt * 3 : 240; // 폴백: 실측 불가 시 240px
        if (remaining <= threshold && _vm.HasMoreEmails && _vm.LoadMoreCommand.CanExecute(null))
        {
            // The load is started and not awaited, since this handler runs on every scroll event.
            _ = _vm.LoadMoreCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// MarkScrolling, UpdateStickyHeader and HideStickyHeader share one lazily created
    /// StickyDateHeader bound to the list box and the StickyHeader element.
    /// </summary>
    private void MarkScrolling()
        => (_sticky ??= new StickyDateHeader(EmailListBox, StickyHeader)).MarkScrolling();

    private void QueueStickyHeaderUpdate()
    {
        if (_stickyUpdateQueued)
        {
            return;
        }

        _stickyUpdateQueued = true;
        // Loaded priority lets the rebuilt items get containers and layout before the header is
        // updated.
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before the update runs, so later rebuilds can queue another
            // refresh.
            _stickyUpdateQueued = false;
            UpdateStickyHeader();
        }, DispatcherPriority.Loaded);
    }

    private void UpdateStickyHeader()
        => (_sticky ??= new StickyDateHeader(EmailListBox, StickyHeader))
            .Update(_scrollViewer, _headerFlatIndices, _flat);

    private void HideStickyHeader()
        => (_sticky ??= new StickyDateHeader(EmailListBox, StickyHeader)).Hide();

    private void OnStickyHeaderWheel(object? sender, PointerWheelEventArgs e)
    {
        // Wheel input over the sticky header is passed to the list's scroll viewer, so scrolling
        // keeps working while the pointer is over it.
        StickyDateHeader.ForwardWheel(_scrollViewer, e);
    }

    private void OnNavigatorScopeChanged(object? sender, EventArgs e)
    {
        // Saving is paused so the old scope's offset is not stored under the new scope's key while
        // the list changes.
        _suppressScrollSave = true;
        _pendingScrollRestore = true;

        // 범위가 바뀌면 인트로를 다시 돈다
        _pendingIntro = true;
        _introIndex = 0;
        if (_vm is { IsLoading: false })
        {
            Dispatcher.UIThread.Post(TryRestoreScroll, DispatcherPriority.Loaded);
        }
    }

    private void TryRestoreScroll()
    {
        if (!_pendingScrollRestore || _scrollViewer is null || _vm is null)
        {
            return;
        }

        _pendingScrollRestore = false;
        // When nothing was saved for this key, saved stays 0 and the list goes to the top.
        _ = _vm.ScrollOffsets.TryGetValue(_vm.ScrollStateKey, out var saved);
        var sv = _scrollViewer;
        sv.Offset = sv.Offset.WithY(saved);

        // 복원 스크롤이 ScrollChanged 를 한 박자 늦게 발화하므로, 저장 재개는 그 이후로 넘긴다.
        Dispatcher.UIThread.Post(() => _suppressScrollSave = false, DispatcherPriority.Background);
    }

    // ===================== 키보드 =====================
    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is not { } vm)
        {
            return;
        }

        // During the tour every other key is marked handled here in the tunnel, so no control
        // below sees it.
        if (vm.IsTourBlockingKeys)
        {
            // 투어 중에는 Enter/Escape·수식키·시스템 창 단축키만 통과시킨다.
            if (e.Key is Key.Enter or Key.Escape ||
                IsModifierOnlyKey(e.Key) ||
                SystemWindowChord.Matches(e))
            {
                return;
            }

            e.Handled = true;
            return;
        }

        var surface = SurfaceOf(e.Source);
        if (surface is KeySurface.Foreign)
        {
            // Keys from hidden screens or unrelated popups are left alone entirely, not even
            // marked handled.
            return;
        }

        // A text box keeps its keys whether the key came from it or it merely holds focus.
        if (e.Source is TextBox)
        {
            return;
        }

        if (_keyHost?.FocusManager?.GetFocusedElement() is TextBox)
        {
            return;
        }

        // 페이지가 넘긴 키는 페이지가 알린 반복 여부를 쓴다.
        bool isRepeat = IsAutoRepeat(e.Key);
        _keyIsRepeat = _pageKeyRepeat ?? isRepeat;

        // Overlay and popover state is read once per key and drives both the Escape branch and the
        // blocking branch below.
        var isOverlay = WindowOverlayHost.IsShowing(this);
        var popoverOpen = MailApprovalCapsule.Shared.IsPopoverOpen;

        // 오버레이·승인 팝오버가 열려 있으면 Escape 는 그것을 닫는다.
        if (e.Key == Key.Escape && (isOverlay || popoverOpen))
        {
            if (isOverlay)
            {
                WindowOverlayHost.TryHandleEscape(this);
            }
            else
            {
                MailApprovalCapsule.Shared.RequestClosePopover();
            }

            e.Handled = true;
            return;
        }

        // 명령 키 + Z: 보관 되돌리기.
        if ((e.Key == Key.Z || e.PhysicalKey == PhysicalKey.Z) &&
            IsCommandChord(e.KeyModifiers))
        {
            // 꾹 누른 키가 되돌리기를 여러 번 돌리지 않게 한다.
            if (_keyIsRepeat)
            {
                // Repeats return without being marked handled, so they continue to whatever
                // control would get them next.
                return;
            }

            // Undo is checked before the overlay block below, so the command chord works even
            // while an overlay or popover is open, as long as the key did not come from a text box
            // or a foreign surface.
            if (vm.LastUndoArchive is not null && vm.UndoArchiveCommand.CanExecute(null))
            {
                _ = vm.UndoArchiveCommand.ExecuteAsync(null);
                e.Handled = true;
            }

            return;
        }

        if (isOverlay || popoverOpen)
        {
            // 오버레이 안에서 온 키는 오버레이가 처리한다.
            if (surface is KeySurface.Overlay)
            {
                return;
            }

            // Tab·수식키·단축키 조합은 통과시키고, 나머지는 목록에 닿지 않게 막는다.
            if (e.Key == Key.Tab || IsModifierOnlyKey(e.Key))
            {
                return;
            }

            // The mask 0b1011 covers Alt, Control and Meta in Avalonia's KeyModifiers but not
            // Shift. Chords with those keys pass through, while plain and Shift-only keys are
            // blocked.
            if (((int)e.KeyModifiers & 0b1011) != 0)
            {
                return;
            }

            e.Handled = true;
            return;
        }

        // Keys from an overlay surface when nothing is open leave here without being handled.
        if (surface is not KeySurface.Mail)
        {
            return;
        }

        // System actions are matched before pane routing, so refresh and find work whichever pane
        // holds keyboard focus.
        switch (PlatformKeyboard.Current.MatchSystemAction(e.Key, e.KeyModifiers))
        {
            case SystemAction.Refresh:
                // Held refresh keys are still marked handled, so they do nothing instead of
                // reaching other controls.
                if (!_keyIsRepeat && vm.RefreshCommand.CanExecute(null))
                {
                    _ = vm.RefreshCommand.ExecuteAsync(null);
                }

                e.Handled = true;
                return;
            case SystemAction.Find:
                // Find always consumes the key, held or not.
                vm.RequestSearchFocus();
                e.Handled = true;
                return;
            default:
                break;
        }

        // 읽기 페이지에 들어가 있으면 위/아래는 본문 스크롤, 왼쪽은 페이지에서 나온다.
        if (vm.IsReadingPageEntered && vm.FocusedPane is not MainUIViewModel.KeyboardPane.ReadingPane &&
            ((int)e.KeyModifiers & 0b1011) == 0)
        {
            // Only keys without Alt, Control or Meta reach this switch; Shift is allowed. Right,
            // Enter, Shift+Left and all other keys fall through to the pane switch.
            switch (e.Key)
            {
                case Key.Up or Key.Down:
                    vm.ScrollReadingPane(e.Key is Key.Down ? 1 : -1);
                    e.Handled = true;
                    return;
                case Key.Left when (e.KeyModifiers & KeyModifiers.Shift) == 0:
                    vm.LeaveReadingPage();
                    vm.FocusedPane = MainUIViewModel.KeyboardPane.MailList;
                    ScrollSelectionIntoView(vm);
                    e.Handled = true;
                    return;
            }
        }

        // Any pane value other than Navigator and ReadingPane, including MailList, goes to the
        // list handler.
        switch (vm.FocusedPane)
        {
            case MainUIViewModel.KeyboardPane.Navigator:
                HandleNavigatorKey(vm, e);
                break;
            case MainUIViewModel.KeyboardPane.ReadingPane:
                HandleReadingPaneKey(vm, e);
                break;
            default:
                HandleListKey(vm, e);
                break;
        }
    }

    /// <summary>
    /// 자동 반복 판정 — 같은 키가 40ms 안에 다시 오면 반복으로 본다.
    /// </summary>
    private bool IsAutoRepeat(Key key)
    {
        DateTime now = DateTime.UtcNow;
        // Example: Down at 0 ms and Down again at 30 ms counts as a repeat; a further Down at 75
        // ms does not, since only the gap to the previous key is measured. Any other key in
        // between breaks the chain. Forwarded page keys also update these fields, but their own
        // flag wins in OnTunnelKeyDown.
        bool repeat = key == _lastKey && (now - _lastKeyAtUtc).TotalMilliseconds < RepeatWindowMs;
        _lastKey = key;
        _lastKeyAtUtc = now;
        return repeat;
    }

    /// <summary>
    /// 읽기 페이지가 넘긴 키를 터널 핸들러로 보낸다 — 반복 여부는 _pageKeyRepeat 로 싣는다.
    /// </summary>
    private void OnReadingPageKey(Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey k, bool isRepeat)
    {
        // Maps the page's key to both the logical and the physical key, so handlers that test
        // either one react the same way. Unknown values map to None and are dropped.
        var (key, physical) = k switch
        {
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.Left => (Key.Left, PhysicalKey.ArrowLeft),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.Right => (Key.Right, PhysicalKey.ArrowRight),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.Enter => (Key.Enter, PhysicalKey.Enter),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.Escape => (Key.Escape, PhysicalKey.Escape),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.Delete => (Key.Delete, PhysicalKey.Delete),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.D => (Key.D, PhysicalKey.D),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.A => (Key.A, PhysicalKey.A),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.V => (Key.V, PhysicalKey.V),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.F => (Key.F, PhysicalKey.F),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.S => (Key.S, PhysicalKey.S),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.R => (Key.R, PhysicalKey.R),
            Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPageKey.C => (Key.C, PhysicalKey.C),
            _ => (Key.None, PhysicalKey.None),
        };

        if (key is Key.None)
        {
            return;
        }

        // The flag is set only for the synchronous call below and reset in finally, so real
        // keyboard events never inherit it.
        _pageKeyRepeat = isRepeat;
        try
        {
            // The synthetic event carries no modifiers and has this view as its source. It is
            // passed straight to the handler, not routed through the tree.
            OnTunnelKeyDown(this, new KeyEventArgs
            {
                RoutedEvent = KeyDownEvent,
                Key = key,
                PhysicalKey = physical,
                KeyModifiers = KeyModifiers.None,
                Source = this,
            });
        }
        finally
        {
            _pageKeyRepeat = null;
        }
    }

    /// <summary>
    /// 키가 온 표면을 분류한다.
    /// Mail: 이 메일 화면이 살아 있고, 키의 출처가 탑레벨이거나 이 뷰와 같은 갈래에 서 있다.
    /// Overlay: 창 오버레이(또는 그 팝업)나, 이 뷰 위에 겹친 형제에서 왔다.
    /// Foreign: 그 밖 — 화면이 가려졌거나 다른 팝업에서 왔다.
    /// </summary>
    private KeySurface SurfaceOf(object? source)
    {
        // 탑레벨이 아직 없으면 이 뷰에 건 터널이므로 목록이 받는다.
        if (_keyHost is null)
        {
            // Without a top level the handler sits on this view itself, so every key seen here
            // already came through the list.
            return KeySurface.Mail;
        }

        // A hidden or hit-test-disabled ancestor means the mail screen is not in use, so the list
        // ignores keys entirely.
        if (!IsMailScreenLive())
        {
            return KeySurface.Foreign;
        }

        // Keys whose source is the top level itself belong to the list.
        if (ReferenceEquals(source, _keyHost))
        {
            return KeySurface.Mail;
        }

        if (source is not Visual v)
        {
            return KeySurface.Foreign;
        }

        // 이 뷰에서 루트까지의 경로: 조상 → 그 아래 경로상의 자식.
        var listPath = new Dictionary<Visual, Visual?>(ReferenceEqualityComparer.Instance);
        Visual? below = null;
        AncestorWalk.AnyAncestor<Visual>(
            this,
            visual =>
            {
                below = visual;
                return visual.GetVisualParent();
            },
            visual =>
            {
                listPath[visual] = below;
                return false;
            },
            null,
            256);

        // Walks up from the key source and stops at the first overlay host, popup root or visual
        // shared with this view's ancestor map. If none is met, the key stays Foreign.
        var result = KeySurface.Foreign;
        Visual? prev = null;
        AncestorWalk.AnyAncestor<Visual>(
            v,
            visual =>
            {
                prev = visual;
                return visual.GetVisualParent();
            },
            cur =>
            {
                if (cur is WindowOverlayHost)
                {
                    result = KeySurface.Overlay;
                    return true;
                }

                // 팝업은 창 오버레이에 속한 것만 Overlay 로 보고, 나머지는 돌려보낸다.
                if (cur is PopupRoot or OverlayPopupHost)
                {
                    // A popup counts as overlay only when its Popup's parent is the
                    // WindowOverlayHost. Any other popup sends the key away as Foreign.
                    result = cur.Parent is Popup { Parent: WindowOverlayHost } ? KeySurface.Overlay : KeySurface.Foreign;
                    return true;
                }

                if (listPath.TryGetValue(cur, out var owner))
                {
                    // 공통 조상에서 키 쪽 갈래가 이 뷰 쪽 갈래를 덮고 있으면 목록이 받지 않는다.
                    result = owner is not null && prev is not null && IsLayeredOver(cur, prev, owner)
                        ? KeySurface.Foreign
                        : KeySurface.Mail;
                    return true;
                }

                return false;
            },
            null,
            256);

        return result;
    }

    /// <summary>
    /// 이 뷰부터 탑레벨 아래까지 모든 조상이 보이고 히트 테스트 가능한지.
    /// </summary>
    private bool IsMailScreenLive()
        => !AncestorWalk.AnyAncestor<Visual>(
            this,
            v =>
            {
                var p = v.GetVisualParent();
                // The walk stops below the top level, so the window's own visibility is not part
                // of the check.
                return p is null or TopLevel ? null : p;
            },
            v => !v.IsVisible || v is InputElement { IsHitTestVisible: false },
            null,
            256);

    /// <summary>
    /// 겹침 판정: 두 형제가 겹치고, 앞에 오는 쪽(ZIndex → 같으면 그리기 순서)이 over 일 때 참.
    /// </summary>
    private static bool IsLayeredOver(Visual parent, Visual over, Visual under)
    {
        // Sibling Bounds share the parent's coordinates, so this tests whether the two layout
        // rectangles overlap.
        if (!over.Bounds.Intersects(under.Bounds))
        {
            return false;
        }

        if (over.ZIndex != under.ZIndex)
        {
            return over.ZIndex > under.ZIndex;
        }

        // With equal ZIndex the later visual child draws on top. Example: children [list, banner]
        // with banner as over gives io=1 and iu=0, so the result is true. A child that is not
        // found keeps -1.
        int io = -1, iu = -1, i = 0;
        foreach (var c in parent.GetVisualChildren())
        {
            if (ReferenceEquals(c, over))
            {
                io = i;
            }
            else if (ReferenceEquals(c, under))
            {
                iu = i;
            }

            i++;
        }

        return io > iu;
    }

    /// <summary>
    /// 플랫폼의 명령 수식키(Ctrl/Cmd)가 눌렸는지 — 설정이 없으면 Ctrl 또는 Meta.
    /// </summary>
    private bool IsCommandChord(KeyModifiers mods)
    {
        // Without platform settings, either Ctrl or Meta counts. With settings, every configured
        // modifier bit must be present, and extra modifiers are allowed.
        var command = this.GetPlatformSettings()?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.None;
        return command == KeyModifiers.None
            ? (mods & (KeyModifiers.Control | KeyModifiers.Meta)) != 0
            : (mods & command) == command;
    }

    private void HandleNavigatorKey(MainUIViewModel vm, KeyEventArgs e)
    {
        // Shift passes this filter, because Shift+Left closes the navigator below.
        if ((e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                vm.Navigator.MoveInboxSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                vm.Navigator.MoveInboxSelection(-1);
                e.Handled = true;
                break;
            case Key.Left:
                // Plain Left is consumed without effect.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0)
                {
                    vm.IsNavigatorOpen = false;
                    vm.FocusedPane = MainUIViewModel.KeyboardPane.MailList;
                }

                e.Handled = true;
                break;
            case Key.Enter or Key.Right:
                vm.FocusedPane = MainUIViewModel.KeyboardPane.MailList;
                // Entering the list with nothing selected picks the first row, or stays null when
                // the list is empty. ScrollSelectionIntoView then moves the list and focus to that
                // row.
                vm.SelectedEmail ??= vm.Emails.FirstOrDefault();
                ScrollSelectionIntoView(vm);
                e.Handled = true;
                break;
        }
    }

    private void HandleReadingPaneKey(MainUIViewModel vm, KeyEventArgs e)
    {
        // Alt, Control and Meta chords are left to other handlers; Shift passes.
        if (((int)e.KeyModifiers & 0b1011) != 0)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                vm.ScrollReadingPane(1);
                e.Handled = true;
                break;
            case Key.Up:
                vm.ScrollReadingPane(-1);
                e.Handled = true;
                break;
            case Key.Left:
                vm.LeaveReadingPage();
                vm.FocusedPane = MainUIViewModel.KeyboardPane.MailList;
                ScrollSelectionIntoView(vm);
                e.Handled = true;
                break;
            case Key.Enter:
                // A held Enter opens the workspace only once; its repeats are swallowed.
                if (!_keyIsRepeat)
                {
                    vm.OpenReadingPaneSelectionInWorkspace();
                }

                e.Handled = true;
                break;
            case Key.Right:
                // 읽기 페이지가 가장 오른쪽이다.
                e.Handled = true;
                break;
        }
    }

    /// <summary>키보드 잠금이 풀린 뒤 목록 위에서 포인터가 움직이면 마우스 조작으로 본다.</summary>
    private void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        // Only the first qualifying move after the lock counts. The flag then stays set until the
        // next list key clears it.
        if (_mouseInteraction || DateTime.UtcNow < _keyboardLockUntilUtc)
        {
            return;
        }

        // The position is tested against the list's own size, so movement outside the list area
        // does not count.
        if (new Rect(EmailListBox.Bounds.Size).Contains(e.GetPosition(EmailListBox)))
        {
            _mouseInteraction = true;
        }
    }

    /// <summary>
    /// Covers the Windows keys plus the Shift, Ctrl and Alt keys, which occupy the LeftShift to
    /// RightAlt range of Avalonia's Key enum.
    /// </summary>
    private static bool IsModifierOnlyKey(Key key)
        => key is Key.LWin or Key.RWin or (>= Key.LeftShift and <= Key.RightAlt);

    /// <summary>
    /// 행 단축키를 물리 키에서 푼다 — IME 합성 중에도 PhysicalKey 는 일정하다(없으면 e.Key 로 폴백).
    /// </summary>
    private static char? MailShortcutOf(KeyEventArgs e)
        => e.PhysicalKey switch
        {
            PhysicalKey.D => 'd',
            PhysicalKey.A => 'a',
            PhysicalKey.V => 'v',
            PhysicalKey.F => 'f',
            PhysicalKey.S => 's',
            PhysicalKey.R => 'r',
            _ => e.Key switch
            {
                Key.D => 'd',
                Key.A => 'a',
                Key.V => 'v',
                Key.F => 'f',
                Key.S => 's',
                Key.R => 'r',
                _ => (char?)null,
            },
        };

    /// <summary>
    /// Checks a list-focused key in a fixed order: the C popover, letter shortcuts, Shift+Enter,
    /// then navigation and Delete.
    /// </summary>
    private void HandleListKey(MainUIViewModel vm, KeyEventArgs e)
    {
        // Escape and bare modifiers return before the hover lock is set, so pressing Shift alone
        // neither freezes hover nor resets the mouse flag.
        if (e.Key == Key.Escape || IsModifierOnlyKey(e.Key))
        {
            return;
        }

        // 키 입력 동안은 호버를 잠그고, 직전이 마우스 조작이었는지를 선택 보정에 넘긴다.
        _keyboardLockUntilUtc = DateTime.UtcNow.AddMilliseconds(KeyboardLockMs);
        var wasMouse = _mouseInteraction;
        _mouseInteraction = false;
        // EnsureKeyboardSelection runs before any action below, so each key acts on the selection
        // the view model settles on.
        vm.EnsureKeyboardSelection(wasMouse);

        // C: 키보드 대상 메일의 승인 팝오버를 연다.
        if (e.PhysicalKey == PhysicalKey.C || e.Key == Key.C)
        {
            // Only an unmodified C opens the popover. Shift+C is not one of the mapped shortcuts
            // either, so it falls through and ends up unhandled.
            if (e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                if (_keyIsRepeat)
                {
                    return;
                }

                if (MailApprovalCapsule.KeyboardTarget(vm) is { } target)
                {
                    OpenApprovalPopoverFor(target);
                }

                return;
            }
        }

        // Shift is not in this mask, so Shift+D and similar keys still run the same shortcut.
        if ((e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) == 0)
        {
            var shortcut = MailShortcutOf(e);
            if (shortcut is not null)
            {
                char s = shortcut.Value;

                e.Handled = true;

                // Shortcut keys are marked handled even when held or when the list is empty, so
                // they never reach other controls.
                if (_keyIsRepeat || vm.Emails.Count == 0)
                {
                    return;
                }

                switch (s)
                {
                    case 'd':
                        if (vm.DeleteTargetsCommand.CanExecute(null))
                        {
                            _ = vm.DeleteTargetsCommand.ExecuteAsync(null);
                        }

                        break;
                    case 'a':
                        if (vm.ArchiveToggleKeyboardCommand.CanExecute(null))
                        {
                            _ = vm.ArchiveToggleKeyboardCommand.ExecuteAsync(null);
                        }

                        break;
                    case 'f':
                        if (vm.MarkSeenKeyboardCommand.CanExecute(null))
                        {
                            _ = vm.MarkSeenKeyboardCommand.ExecuteAsync(null);
                        }

                        break;
                    case 's':
                        vm.RequestKeyboardActionPanel(MainUIViewModel.MailActionPanel.Share);
                        break;
                    case 'r':
                        vm.RequestKeyboardActionPanel(MainUIViewModel.MailActionPanel.Remind);
                        break;
                    case 'v':
                        vm.RequestKeyboardActionPanel(MainUIViewModel.MailActionPanel.Label);
                        break;
                }

                return;
            }
        }

        // Shift+Enter: 검색 상자로.
        if (e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Shift) != 0)
        {
            if (!_keyIsRepeat)
            {
                vm.RequestSearchFocus();
            }

            e.Handled = true;
            return;
        }

        // Arrows, Enter and Delete need a row. With an empty list they are left unhandled.
        if (vm.Emails.Count == 0)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                MoveSelection(vm, +1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveSelection(vm, -1);
                e.Handled = true;
                break;
            case Key.Enter:
                if (!_keyIsRepeat)
                {
                    vm.OpenSelectedInWorkspace();
                }

                e.Handled = true;
                break;
            case Key.Left:
                // Shift+Left closes the navigator. Plain Left moves focus to the navigator only
                // when it is open, and clears the hover. Either way the key is consumed.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0)
                {
                    if (vm.IsNavigatorOpen)
                    {
                        vm.IsNavigatorOpen = false;
                    }
                }
                else if (vm.IsNavigatorOpen)
                {
                    vm.FocusedPane = MainUIViewModel.KeyboardPane.Navigator;
                    vm.HoveredEmail = null;
                }

                e.Handled = true;
                break;
            case Key.Right:
                // Shift+Right reopens a closed navigator. Otherwise, including Shift+Right with
                // the navigator open, focus moves to the reading pane, and the first row is
                // selected if none is.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0 && !vm.IsNavigatorOpen)
                {
                    vm.IsNavigatorOpen = true; // 네비 다시 열기
                }
                else
                {
                    vm.SelectedEmail ??= vm.Emails.FirstOrDefault();
                    vm.FocusedPane = MainUIViewModel.KeyboardPane.ReadingPane;
                }

                e.Handled = true;
                break;
            // Unlike the letter shortcuts, Delete is marked handled only when it actually runs the
            // command.
            case Key.Delete:
                if (!_keyIsRepeat && vm.DeleteTargetsCommand.CanExecute(null))
                {
                    _ = vm.DeleteTargetsCommand.ExecuteAsync(null);
                    e.Handled = true;
                }

                break;
        }
    }

    /// <summary>
    /// 방향키 이동 — 첫 항목에서 위로 가면 검색 상자로 포커스를 넘긴다.
    /// </summary>
    private void MoveSelection(MainUIViewModel vm, int offset)
    {
        var list = vm.Emails;
        if (list.Count == 0)
        {
            return;
        }

        // Positions are indices in vm.Emails, not _flat, so headers never take a step. A selection
        // missing from the list counts as -1.
        var current = vm.SelectedEmail is { } sel ? list.IndexOf(sel) : -1;

        // Example: Up at index 0 gives -1, so focus goes to the search box instead of staying on
        // row 0. With no selection, either direction selects index 0.
        if (current >= 0 && current + offset < 0)
        {
            vm.RequestSearchFocus();
            return;
        }

        var tentative = current < 0 ? 0 : Math.Clamp(current + offset, 0, list.Count - 1);

        // 보관함에서는 접힌 섹션의 항목을 건너뛴다. 위쪽으로 보이는 항목이 더 없으면 검색 상자로 넘긴다.
        if (vm.IsArchiveView)
        {
            var step = offset >= 0 ? 1 : -1;
            var i = tentative;
            // Example: five rows, with rows 2 and 3 in a collapsed section; Down from 1 tries 2,
            // skips to 4 and selects it. If the scan runs off the end and the current row is
            // visible, nothing changes. If the current row is itself hidden, the first computed
            // index is selected.
            while (i >= 0 && i < list.Count && !IsRowVisibleInArchive(vm, list[i]))
            {
                i += step;
            }

            if (i >= 0 && i < list.Count)
            {
                tentative = i;
            }
            else if (i < 0 && current >= 0)
            {
                vm.RequestSearchFocus();
                return;
            }
            else if (current >= 0 && IsRowVisibleInArchive(vm, list[current]))
            {
                return; // 현재 항목이 보이는 채로 갈 곳이 없으면 변경 없음
            }
        }

        vm.SelectedEmail = list[tentative];
        // Hover is set to the same row, so hover styling follows the keyboard rather than the last
        // pointer position.
        vm.HoveredEmail = list[tentative];
        ScrollSelectionIntoView(vm);
    }

    private void ScrollSelectionIntoView(MainUIViewModel vm)
    {
        if (vm.SelectedEmail is not { } sel)
        {
            return;
        }

        var index = IndexOfRow(sel);
        if (index < 0)
        {
            return;
        }

        // The index comes from _flat, so a row hidden in a collapsed section is skipped above.
        // Focus is attempted only if a container exists after the scroll.
        EmailListBox.ScrollIntoView(index);
        EmailListBox.ContainerFromIndex(index)?.Focus();
    }

    /// <summary>행을 스크롤해 보이게 한 뒤 그 셀의 승인 팝오버를 연다.</summary>
    private void OpenApprovalPopoverFor(IMailRow row)
    {
        var index = IndexOfRow(row);
        if (index < 0)
        {
            return;
        }

        EmailListBox.ScrollIntoView(index);
        // ContainerOf runs inside the posted action, so the lookup happens after the scroll has
        // been laid out.
        Dispatcher.UIThread.Post(() =>
            MailRowCell.OpenApprovalPopoverIn(ContainerOf(row)), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A row counts as visible in the archive only when its day's section is expanded.
    /// </summary>
    private static bool IsRowVisibleInArchive(MainUIViewModel vm, IMailRow row)
        => vm.IsArchiveSectionExpanded(SectionDateOf(row));

    #region — 컨테이너·행 연출 —

    private void OnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        // 재사용된 컨테이너에 남은 제거 연출은 끝내고 축소 상태를 치운다.
        var container = e.Container;
        // A recycled container may still carry a removal from its previous row. Finishing it first
        // resolves the waiting task before the container shows new data.
        if (_rowRemovalsInFlight.TryGetValue(container, out var inflight))
        {
            CompleteRowRemoval(inflight);
        }

        if (_rowsAwaitingReset.Remove(container, out var pendingAnim))
        {
            ResetRowRemovalVisuals(container, pendingAnim);
        }

        // Every class this view adds is removed before reapplying, because a recycled container
        // may have shown a header before and a row now, or the other way round.
        e.Container.Classes.Remove("arrived");
        e.Container.Classes.Remove("arrivedInstant");
        e.Container.Classes.Remove("emailRow");
        e.Container.Classes.Remove("emailRowAlt");
        e.Container.Classes.Remove("dateHeaderRow");
        e.Container.Classes.Remove("firstHeader");
        if (e.Container.DataContext is EmailDateSection)
        {
            e.Container.Classes.Add("dateHeaderRow");
            // firstHeader marks only the header at flat index 0.
            if (e.Index == 0)
            {
                e.Container.Classes.Add("firstHeader");
            }
        }
        else if (e.Container.DataContext is IMailRow row)
        {
            e.Container.Classes.Add("emailRow");
            // Rows without a stripe entry, or with an even one, keep the plain emailRow style.
            if (_altIndex.TryGetValue(row, out var idx) && idx % 2 == 1)
            {
                e.Container.Classes.Add("emailRowAlt");
            }
        }

        QueueContainersGenerated();
    }

    private void OnContainerClearing(object? sender, ContainerClearingEventArgs e)
    {
        // 치워지는 컨테이너의 제거 연출·하이라이트 정리
        var container = e.Container;
        if (_rowRemovalsInFlight.TryGetValue(container, out var inflight))
        {
            CompleteRowRemoval(inflight);
        }

        if (_rowsAwaitingReset.Remove(container, out var pendingAnim))
        {
            ResetRowRemovalVisuals(container, pendingAnim);
        }

        e.Container.Classes.Remove("arrived");
        e.Container.Classes.Remove("arrivedInstant");
    }

    /// <summary>
    /// 컨테이너 준비가 몰려 와도 후처리(인트로·도착 하이라이트)는 Loaded 우선순위로 한 번만 돈다.
    /// </summary>
    private void QueueContainersGenerated()
    {
        if (_containersPostQueued)
        {
            return;
        }

        _containersPostQueued = true;
        Dispatcher.UIThread.Post(OnContainersGenerated, DispatcherPriority.Loaded);
    }

    private void OnCellHoverChanged(object? sender, MailCellHoverEventArgs e)
    {
        e.Handled = true;
        // Hover changes inside the keyboard lock are dropped but still marked handled, so the row
        // the keyboard chose stays hovered.
        if (DateTime.UtcNow < _keyboardLockUntilUtc)
        {
            return;
        }

        if (e.IsEntering)
        {
            _mouseInteraction = true;
            _vm?.SetHovered(e.Row, true);
        }
        else
        {
            _vm?.SetHovered(e.Row, false);
        }
    }

    /// <summary>보관함 날짜 헤더 클릭 — 섹션을 토글하고, 펼쳤으면 연출을 돈다.</summary>
    private void OnDateHeaderClicked(object? sender, MailDateHeaderClickedEventArgs e)
    {
        var vm = _vm;
        // Header clicks outside the archive are not handled and keep bubbling.
        if (vm is not { IsArchiveView: true })
        {
            return;
        }

        var section = e.Section.Date;
        vm.ToggleArchiveSection(section);
        // The expand animation is posted at Loaded priority, so the newly shown rows have
        // containers when it looks for them. Nothing plays when reduced motion is on.
        if (vm.IsArchiveSectionExpanded(section) && !ScreenSettings.ReduceMotion)
        {
            Dispatcher.UIThread.Post(
                () => PlaySectionExpandAnimation(section),
                DispatcherPriority.Loaded);
        }

        e.Handled = true;
    }

    private void OnContainersGenerated()
    {
        // Cleared first, so containers prepared during this pass queue a fresh one.
        _containersPostQueued = false;

        // Leftover collapsed states are cleared first, so the intro and highlight work on rows at
        // normal size.
        FlushRowRemovalResets();
        var vm = _vm;
        if (vm is null)
        {
            return;
        }

        // 로딩이 끝나고 보이는 행이 생기면 인트로를 한 번 돈다.
        if (_pendingIntro && vm.IsLoading is false && vm.Emails.Count > 0 &&
            vm.Emails.Any(m => ContainerOf(m) is not null))
        {
            // The intro is used up once the list has a realized row, even when reduced motion
            // skips the animation, so it does not fire on a later batch.
            _pendingIntro = false;
            if (!ScreenSettings.ReduceMotion)
            {
                PlayIntroAnimation();
            }
        }

        if (vm.RecentlyArrivedEmailIds.Count == 0)
        {
            return;
        }

        // The matching rows are copied to a list before their ids are removed from
        // RecentlyArrivedEmailIds inside the loop.
        foreach (var item in vm.Emails.Where(m => vm.RecentlyArrivedEmailIds.Contains(m.Id)).ToList())
        {
            var container = ContainerOf(item);
            if (container is null)
            {
                continue; // 아직 컨테이너가 없으면 다음 준비 때 처리
            }

            // An id is dropped only once its row is highlighted, so arrivals without a container
            // wait for a later pass.
            vm.RecentlyArrivedEmailIds.Remove(item.Id);
            HighlightCell(container);
        }
    }

    /// <summary>
    /// 도착 하이라이트: arrivedInstant 는 다음 틱에, arrived 는 1.5초 뒤에 뗀다.
    /// </summary>
    private void HighlightCell(Control item)
    {
        item.Classes.Add("arrivedInstant");
        item.Classes.Add("arrived");
        Dispatcher.UIThread.Post(() => item.Classes.Remove("arrivedInstant"),
            DispatcherPriority.Background);
        // Each call creates its own timer, which stops itself on its first tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            item.Classes.Remove("arrived");
        };
        timer.Start();
    }

    // ===================== 건 간격 연출 =====================

    /// <summary>보이는 행마다 순서대로 어긋난 지연을 주어 인트로를 돈다.</summary>
    private void PlayIntroAnimation()
    {
        var vm = _vm;
        if (vm is null)
        {
            return;
        }

        foreach (var em in vm.Emails)
        {
            if (ContainerOf(em) is { } container && FindCellRoot(container) is { } card)
            {
                // The delay grows with _introIndex but is capped at index 24: row 5 starts after
                // 0.11 s, and every row from 24 on starts after 0.528 s.
                PlayIntroOn(card, Math.Min(_introIndex, 24));
                _introIndex++;
            }
        }
    }

    /// <summary>
    /// 펼친 보관 날짜 섹션의 항목에만 같은 인트로 연출을 돈다.
    /// </summary>
    private void PlaySectionExpandAnimation(DateTime sectionDate)
    {
        var vm = _vm;
        if (vm is null)
        {
            return;
        }

        var staggerIndex = 0;

        foreach (var em in vm.Emails)
        {
            // Rows are compared with the header's date by day. Rows from other days, including
            // neighbouring expanded sections, are skipped.
            if (SectionDateOf(em) != sectionDate.Date)
            {
                continue;
            }

            if (ContainerOf(em) is { } container && FindCellRoot(container) is { } card)
            {
                PlayIntroOn(card, Math.Min(staggerIndex, 24));
                staggerIndex++;
            }
        }
    }

    /// <summary>한 행의 인트로(왼쪽에서 미끄러지며 나타남) — 셀 루트의 RenderTransform 을 쓴다.</summary>
    private static void PlayIntroOn(Control root, int staggerIndex)
    {
        // A transform of any other type is replaced, so the X animation has a TranslateTransform
        // to drive.
        if (root.RenderTransform is not TranslateTransform)
        {
            root.RenderTransform = new TranslateTransform();
        }

        // FillMode.Backward holds the first keyframe during the delay. Later rows therefore stay
        // transparent and 24 px to the left until their turn, instead of showing at full opacity
        // first.
        var delay = TimeSpan.FromSeconds(0.022 * staggerIndex);
        var span = TimeSpan.FromSeconds(0.42);
        var translate = new Animation
        {
            Duration = span,
            Delay = delay,
            Easing = IntroEase,
            FillMode = FillMode.Backward,
            Children =
            {
                Frame(0, TranslateTransform.XProperty, -24d),
                Frame(1, TranslateTransform.XProperty, 0d),
            },
        };
        var fade = new Animation
        {
            Duration = span,
            Delay = delay,
            Easing = IntroEase,
            FillMode = FillMode.Backward,
            Children =
            {
                Frame(0, Visual.OpacityProperty, 0d),
                Frame(1, Visual.OpacityProperty, 1d),
            },
        };
        // Both animations share delay, duration and easing, so slide and fade stay in step. Their
        // tasks are not awaited.
        _ = translate.RunAsync(root);
        _ = fade.RunAsync(root);
    }

    /// <summary>컨테이너 안에서 이름이 CellRoot 인 셀 루트를 찾는다.</summary>
    private static Control? FindCellRoot(Control container)
        => container.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => c.Name == "CellRoot");

    /// <summary>
    /// The control points match the CSS ease-out curve: a fast start that settles gently.
    /// </summary>
    private static readonly Easing IntroEase = new SplineEasing(new KeySpline(0.0, 0.0, 0.58, 1.0));

    private static KeyFrame Frame(double cue, AvaloniaProperty property, object value)
        => new()
        {
            Cue = new Cue(cue),
            Setters = { new Setter(property, value) },
        };

    // ===================== 행 제거 연출 =====================

    /// <summary>
    /// 행을 왼쪽으로 밀어내며 높이를 접는다. 연출이 끝나거나 상한 시간이 지나면 완료된다.
    /// 보이지 않는 행이면 곧바로 끝난다.
    /// </summary>
    private Task PlayRowRemovalAsync(IMailRow email)
    {
        RowRemovalOp? op = null;
        try
        {
            // A completed task lets the caller go on at once when there is nothing on screen to
            // animate.
            if (TopLevel.GetTopLevel(this) is null)
            {
                return Task.CompletedTask;
            }

            var item = ContainerOf(email);
            if (item is null)
            {
                return Task.CompletedTask;
            }

            if (!item.IsVisible || item.Bounds.Height <= 0 || item.Bounds.Width <= 0)
            {
                return Task.CompletedTask;
            }

            // A second request for the same row on the same container joins the running animation.
            // A different row on that container finishes the old removal first.
            if (_rowRemovalsInFlight.TryGetValue(item, out var existing))
            {
                if (ReferenceEquals(existing.Email, email))
                {
                    return existing.Tcs.Task;
                }

                CompleteRowRemoval(existing);
            }

            var height = item.Bounds.Height;
            var margin = item.Margin;
            // Moves the row fully past the list's left edge. Example: width 400, left margin 8 and
            // list padding 4 give endX -412.
            var endX = -(item.Bounds.Width + margin.Left + EmailListBox.Padding.Left);
            // Top and bottom margins shrink along with the height, so no gap is left where the row
            // was.
            var endMargin = new Thickness(margin.Left, 0, margin.Right, 0);
            op = new RowRemovalOp(item, email) { EndX = endX, EndMargin = endMargin };
            _rowRemovalsInFlight[item] = op;

            var anim = new CancellationTokenSource();
            op.Anim = anim;
            // The container is registered for reset right away, so its collapsed local values get
            // cleared on a later flush or recycle.
            _rowsAwaitingReset[item] = anim;

            var duration = TimeSpan.FromSeconds(0.25);
            var easing = new QuadraticEaseInOut();

            if (item.RenderTransform is not TranslateTransform)
            {
                item.RenderTransform = new TranslateTransform();
            }

            // Clipping keeps the content from drawing outside the row while its height shrinks.
            item.ClipToBounds = true;

            var slide = new Animation
            {
                Duration = duration,
                Easing = easing,
                FillMode = FillMode.Forward,
                Children =
                {
                    Frame(0, TranslateTransform.XProperty, 0d),
                    Frame(1, TranslateTransform.XProperty, endX),
                },
            };
            // Starting values are the measured height and margin, so the shrink starts from the
            // current layout. MinHeight shrinks too, so a style minimum cannot hold the row open.
            var collapse = new Animation
            {
                Duration = duration,
                Easing = easing,
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame
                    {
                        Cue = new Cue(0),
                        Setters =
                        {
                            new Setter(Layoutable.HeightProperty, height),
                            new Setter(Layoutable.MinHeightProperty, height),
                            new Setter(Layoutable.MarginProperty, margin),
                        },
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1),
                        Setters =
                        {
                            new Setter(Layoutable.HeightProperty, 0d),
                            new Setter(Layoutable.MinHeightProperty, 0d),
                            new Setter(Layoutable.MarginProperty, endMargin),
                        },
                    },
                },
            };

            // The 420 ms cap is longer than the 250 ms animation, so it ends a removal whose
            // animation task has not finished by then. It runs at Send priority.
            var cap = new DispatcherTimer(DispatcherPriority.Send)
            {
                Interval = TimeSpan.FromMilliseconds(RowRemovalCapMs),
            };
            cap.Tick += (_, _) => CompleteRowRemoval(op);
            op.Cap = cap;
            cap.Start();

            _ = slide.RunAsync(item, anim.Token);
            // The continuation can run on whichever thread completes the animation task, so
            // completion is sent to the UI thread when needed. The cap may also call
            // CompleteRowRemoval for the same op.
            _ = collapse.RunAsync(item, anim.Token).ContinueWith(_ =>
            {
                if (Dispatcher.UIThread.CheckAccess())
                {
                    CompleteRowRemoval(op);
                    return;
                }

                Dispatcher.UIThread.Post(() => CompleteRowRemoval(op));
            }, TaskContinuationOptions.ExecuteSynchronously);

            // The task completes through op.Tcs when the animation ends, the cap fires, the
            // container is recycled, the row is cancelled or everything is aborted, whichever
            // comes first.
            return op.Tcs.Task;
        }
        catch (Exception)
        {
            // On any failure the row is forced to its end state if an op exists, and the caller
            // gets a completed task.
            if (op is not null)
            {
                CompleteRowRemoval(op);
            }

            Dispatcher.UIThread.Post(FlushRowRemovalResets, DispatcherPriority.Background);
            return Task.CompletedTask;
        }
    }

    /// <summary>제거 연출을 끝 상태로 고정하고 기다리는 쪽에 완료를 알린다.</summary>
    private void CompleteRowRemoval(RowRemovalOp op)
    {
        // Can run more than once for the same op: the timer is already null by then, and
        // TrySetResult does nothing the second time.
        op.Cap?.Stop();
        op.Cap = null;
        op.Anim?.Cancel();

        // The end values are written as local values, so the row stays collapsed after the
        // animation is cancelled. ResetRowRemovalVisuals clears them later.
        op.Item.Height = 0;
        op.Item.MinHeight = 0;
        op.Item.Margin = op.EndMargin;
        op.Item.RenderTransform = new TranslateTransform { X = op.EndX };

        // The map entry is removed only if it still points at this op, so a newer removal on the
        // same container stays tracked.
        if (_rowRemovalsInFlight.TryGetValue(op.Item, out var current) && ReferenceEquals(current, op))
        {
            _rowRemovalsInFlight.Remove(op.Item);
        }

        // Tcs uses RunContinuationsAsynchronously, so awaiting code does not run inside this
        // method.
        op.Tcs.TrySetResult();
        Dispatcher.UIThread.Post(FlushRowRemovalResets, DispatcherPriority.Background);
    }

    /// <summary>낙관적 제거가 되돌려질 때 해당 행의 연출을 끝내고 모양을 원래대로 되돌린다.</summary>
    private void CancelRowRemovalAnimated(IMailRow email)
    {
        try
        {
            RowRemovalOp? found = null;
            foreach (var candidate in _rowRemovalsInFlight.Values)
            {
                if (ReferenceEquals(candidate.Email, email))
                {
                    found = candidate;
                    break;
                }
            }

            if (found is not null)
            {
                CompleteRowRemoval(found);
            }

            // Flushing at once clears the collapsed state of the now finished row, along with any
            // others no longer in flight.
            FlushRowRemovalResets();
        }
        catch (Exception ex)
        {
            // A failure here is only logged, and the row's appearance is left as it is.
            Log.Debug("[메일목록/제거애니] 슬라이드아웃 취소 실패 — 원복만 건너뜀 kind={Kind} inFlight={N}",
                ex.GetType().Name, _rowRemovalsInFlight.Count);
        }
    }

    private void AbortAllRowRemovals()
    {
        if (_rowRemovalsInFlight.Count > 0)
        {
            // The values are copied because each CompleteRowRemoval removes its own entry from the
            // dictionary.
            foreach (var op in _rowRemovalsInFlight.Values.ToArray())
            {
                CompleteRowRemoval(op);
            }
        }

        FlushRowRemovalResets();
    }

    /// <summary>연출이 끝난 행의 축소 상태를 치운다 — 아직 진행 중인 행은 남겨 둔다.</summary>
    private void FlushRowRemovalResets()
    {
        if (_rowsAwaitingReset.Count == 0)
        {
            return;
        }

        // The map is copied and cleared, then rows whose removal is still running are put back for
        // a later flush.
        var pending = _rowsAwaitingReset.ToArray();
        _rowsAwaitingReset.Clear();
        foreach (var entry in pending)
        {
            if (_rowRemovalsInFlight.ContainsKey(entry.Key))
            {
                _rowsAwaitingReset[entry.Key] = entry.Value;
            }
            else
            {
                ResetRowRemovalVisuals(entry.Key, entry.Value);
            }
        }
    }

    private static void ResetRowRemovalVisuals(Control item, CancellationTokenSource? anim)
    {
        // Any animation still driving the row is stopped before its local values are cleared, so
        // styles and templates decide the row's look again.
        anim?.Cancel();
        anim?.Dispose();
        item.ClearValue(Layoutable.HeightProperty);
        item.ClearValue(Layoutable.MinHeightProperty);
        item.ClearValue(Layoutable.MarginProperty);
        item.ClearValue(Visual.RenderTransformProperty);
        item.ClearValue(Visual.ClipToBoundsProperty);
    }

    /// <summary>
    /// State of one removal: the container, the row it was showing, the cap timer, the cancellation
    /// source, and the end values CompleteRowRemoval writes.
    /// </summary>
    private sealed class RowRemovalOp
    {
        internal RowRemovalOp(Control item, IMailRow email)
        {
            Item = item;
            Email = email;
        }

        internal TaskCompletionSource Tcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Control Item { get; }

        internal IMailRow Email { get; }

        /// <summary>
        /// Set to null on completion, so a later completion call finds no timer to stop.
        /// </summary>
        internal DispatcherTimer? Cap { get; set; }

        internal CancellationTokenSource? Anim { get; set; }

        internal double EndX { get; init; }

        internal Thickness EndMargin { get; init; }
    }

    #endregion
}
