/*
 * Handles JSON messages from pages running in WindowlessWebViewHost instances inside the email
 * detail view, and turns them into OS link launches, tooltips, tour rectangles, keyboard input and
 * view model commands. Most handlers compare the sending host with _activeHost and drop anything
 * from another host. The key, focus and chord handlers also require ShellModeEnabled, an entry in
 * _shellReadyNav and PageOwnsKeyboard before they act. Tour rectangles are cached per host in
 * _tourRects and later mapped to screen pixels by ResolveTourRect. Tooltips share one lazily
 * created DispatcherTimer plus the _pageTipHost, _pageTipText and _pageTipPoint fields. Attachment
 * work is limited by the view model's AttachmentWork gate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Globalization;
using System.Text.Json;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.Views.Tour;
using Lanrera.Avalonia.Views.Tour;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView : UserControl
{
    /// <summary>페이지의 링크 클릭(rpLink). 활성 페이지의 외부 링크만 OS 로 연다.</summary>
    void OnRpLinkMessage(WindowlessWebViewHost host, JsonElement root)
    {
        // Only the active page may open links, so a message from a background host is ignored
        // without logging.
        if (!ReferenceEquals(host, _activeHost))
        {
            return;
        }

        // href is read only when it is a JSON string; any other kind becomes null and is left for
        // TryExternalLink to reject.
        string? href = root.TryGetProperty("href", out JsonElement hrefEl) && hrefEl.ValueKind == JsonValueKind.String
            ? hrefEl.GetString() : null;
        if (!PageMessageTrust.TryExternalLink(href, out var target, out var reason))
        {
            // Only the rejection reason and the href length are logged, never the URL itself.
            Log.Warning("[리딩펜/링크] 열지 않음 이유={Reason} 길이={Len}", reason, href?.Length ?? 0);
            return;
        }

        // The task is discarded on purpose: OpenExternalLinkAsync catches and logs its own
        // launcher exceptions.
        _ = OpenExternalLinkAsync(host, target);
    }

    /// <summary>페이지가 새 창을 요청했을 때 — 허용된 대상만 OS 로 연다.</summary>
    void OnPaneNewWindow(WindowlessWebViewHost host, string uri)
    {
        // The active flag is passed in so NewWindowTarget can decide; a null result means nothing
        // is opened.
        Uri? target = PageMessageTrust.NewWindowTarget(uri, ReferenceEquals(host, _activeHost));
        if (target != null)
        {
            _ = OpenExternalLinkAsync(host, target);
        }
    }

    static async Task OpenExternalLinkAsync(WindowlessWebViewHost host, Uri target)
    {
        // The launcher comes from the host's TopLevel, so a host that is not attached to a window
        // gets null and the link is dropped.
        ILauncher? launcher = TopLevel.GetTopLevel(host)?.Launcher;
        if (launcher == null)
        {
            Log.Warning("[리딩펜/링크] 열지 못함 → no_launcher scheme={Scheme}", target.Scheme);
            return;
        }

        try
        {
            // A false result means the OS declined the URI; only the scheme and the length are
            // logged.
            if (!await launcher.LaunchUriAsync(target))
            {
                Log.Warning("[리딩펜/링크] OS 가 거절 scheme={Scheme} 길이={Len}",
                    target.Scheme, target.OriginalString.Length);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name and the scheme are logged, so the URI text stays out of
            // the log.
            Log.Warning("[리딩펜/링크] 열기 실패 code={Code} scheme={Scheme}", ex.GetType().Name, target.Scheme);
        }
    }

    /// <summary>페이지가 보고한 투어 링 좌표 테이블을 호스트별로 저장한다(최대 8개, 크기 0 이하는 버림).</summary>
    void OnTourRectsMessage(WindowlessWebViewHost host, JsonElement root)
    {
        // A message without an object-valued rects property leaves this host's previously cached
        // table in place.
        if (!root.TryGetProperty("rects", out JsonElement rectsEl) || rectsEl.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var rects = new Dictionary<string, Rect>(4, StringComparer.Ordinal);
        foreach (JsonProperty prop in rectsEl.EnumerateObject())
        {
            // The cap counts accepted entries only, because invalid entries are never stored. With
            // ten valid, distinct names, the first eight in document order are kept. A repeated
            // name overwrites its entry and does not grow the count.
            if (rects.Count >= 8)
            {
                break;
            }

            // Each entry must be an object with finite numeric x, y, w and h and a positive size.
            // For example, {"x":10,"y":20,"w":0,"h":5} is skipped.
            if (prop.Value.ValueKind == JsonValueKind.Object
                && TryGetFinite(prop.Value, "x", out double x)
                && TryGetFinite(prop.Value, "y", out double y)
                && TryGetFinite(prop.Value, "w", out double w)
                && TryGetFinite(prop.Value, "h", out double h)
                && w > 0 && h > 0)
            {
                rects[prop.Name] = new Rect(x, y, w, h);
            }
        }

        // The whole table for the host is replaced, so keys missing from the latest message
        // disappear.
        _tourRects[host] = rects;
        // The tour is refreshed only while it is showing and only for the active page; other hosts
        // just update their cache.
        if (MainUITour.IsVisible && ReferenceEquals(host, _activeHost))
        {
            TourFrameRegistry.NotifyVirtualChanged();
        }
    }

    /// <summary>페이지가 보고한 titletip 을 지연 후 포인터 곁에 띄운다.</summary>
    void OnRpTipMessage(WindowlessWebViewHost host, JsonElement root)
    {
        // A missing or non-string tip becomes empty, which the next check treats as a close
        // request.
        string tip = root.TryGetProperty("tip", out JsonElement arr) && arr.ValueKind == JsonValueKind.String
            ? arr.GetString() ?? string.Empty : string.Empty;
        // An empty tip, or one over 500 characters, closes any pending or open tip. This is how
        // the page hides its tooltip.
        if (tip.Length == 0 || tip.Length > 500)
        {
            ClosePageTip();
            return;
        }

        // Without finite x and y the message is ignored, and the current tip is left as it is.
        if (!TryGetFinite(root, "x", out double x) || !TryGetFinite(root, "y", out double y))
        {
            return;
        }

        // The point is stored before the move check. A move while the timer is still pending
        // changes where the tip will open, but an already open tip does not follow.
        _pageTipPoint = new Point(x, y);
        // A message with a move property of any value, from the same host and with the same text,
        // keeps the running timer so the delay is not restarted.
        if (root.TryGetProperty("move", out _) && ReferenceEquals(_pageTipHost, host)
            && string.Equals(tip, _pageTipText, StringComparison.Ordinal))
        {
            return;
        }

        // Any other tip restarts the sequence: the old tip is closed, the new host and text are
        // recorded, and the delay begins again.
        ClosePageTip();
        _pageTipHost = host;
        _pageTipText = tip;
        // The timer is created once and reused, and its Tick handler is attached only here, so it
        // is never attached twice.
        if (_pageTipTimer == null)
        {
            _pageTipTimer = new DispatcherTimer();
            _pageTipTimer.Tick += OnPageTipTick;
        }
        // The delay follows the host's ToolTip show delay, but never less than 1 ms; a show delay
        // of 0 gives 1 ms.
        _pageTipTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, ToolTip.GetShowDelay(host)));
        _pageTipTimer.Start();
    }

    void OnPageTipTick(object? sender, EventArgs e)
    {
        // Stopping first makes the timer fire only once per request.
        _pageTipTimer?.Stop();
        // The tip may have been cleared, or the host hidden, while the timer was running; in
        // either case nothing opens.
        if (_pageTipHost is not { } host || _pageTipText.Length == 0 || !host.IsEffectivelyVisible)
        {
            return;
        }

        // The point is copied to a local so the placement callback uses the position at open time,
        // not later updates.
        Point at = _pageTipPoint;
        ToolTip.SetTip(host, _pageTipText);
        ToolTip.SetPlacement(host, PlacementMode.Custom);
        ToolTip.SetCustomPopupPlacementCallback(host, p =>
        {
            // A 1×1 anchor is placed at the page point relative to the host's top-left, and the
            // popup grows down and right from it. With at = (100, 40), the anchor sits 100 px
            // right and 40 px down from the host origin, shifted by the host's tooltip offsets.
            p.AnchorRectangle = new Rect(p.AnchorRectangle.TopLeft + at, new Size(1, 1));
            p.Anchor = PopupAnchor.TopLeft;
            p.Gravity = PopupGravity.BottomRight;
            p.Offset = new Point(ToolTip.GetHorizontalOffset(host), ToolTip.GetVerticalOffset(host));
        });
        ToolTip.SetIsOpen(host, true);
    }

    void ClosePageTip()
    {
        // Stopping the timer prevents a queued tip from opening after it has been replaced or
        // hidden.
        _pageTipTimer?.Stop();
        if (_pageTipHost is { } host)
        {
            ToolTip.SetIsOpen(host, false);
            ToolTip.SetTip(host, null);
        }
        // Clearing the host and the text also makes a late OnPageTipTick return early.
        _pageTipHost = null;
        _pageTipText = string.Empty;
    }

    /// <summary>
    /// 셸 모드 페이지 키를 VM 으로 포워드한다. 활성·완전 로드된 페이지가 키보드를 쥔 동안만.
    /// </summary>
    void OnRpKeyMessage(WindowlessWebViewHost host, JsonElement root)
    {
        // Keys count only from the active page and only when a view model exists to receive them.
        if (!ReferenceEquals(host, _activeHost) || _vm == null)
        {
            return;
        }

        // A host that is not in _shellReadyNav has not finished loading, so its key signals are
        // discarded.
        if (!ShellModeEnabled || !_shellReadyNav.ContainsKey(host))
        {
            return;                                          // 완전 로드되지 않은 창의 신호는 폐기
        }

        // If a list-side control holds focus, that control handles the key itself; forwarding it
        // as well would handle the key twice.
        if (!PageOwnsKeyboard(host))
        {
            return;                                          // 목록 쪽 발화(이중 처리 방지)
        }

        // The key is passed as null unless it is a JSON string, and TryParsePageKey then rejects
        // it.
        if (!ReadingPaneStrip.TryParsePageKey(
                root.TryGetProperty("key", out JsonElement k) && k.ValueKind == JsonValueKind.String
                    ? k.GetString() : null, out ReadingPageKey key))
        {
            return;
        }

        // Only a JSON true literal marks an auto-repeat; "true" as a string or 1 counts as false.
        bool rep = root.TryGetProperty("rep", out JsonElement r) && r.ValueKind == JsonValueKind.True;

        _vm.OnPageKey(key, rep);
    }

    void OnRpPaneFocusMessage(WindowlessWebViewHost host)
    {
        // Focus entry uses the same three gates as key forwarding, so OnPageEntered fires only for
        // the active, loaded page that owns the keyboard.
        if (!ReferenceEquals(host, _activeHost) || _vm == null)
        {
            return;
        }

        if (!ShellModeEnabled || !_shellReadyNav.ContainsKey(host))
        {
            return;
        }

        if (!PageOwnsKeyboard(host))
        {
            return;
        }

        _vm.OnPageEntered();
    }

    /// <summary>페이지 안에 키보드 포커스가 있거나, 윈도우 어디에도 포커스가 없을 때 페이지가 키보드를 쥔다.</summary>
    static bool PageOwnsKeyboard(WindowlessWebViewHost host)
    {
        // The page also owns the keyboard when nothing in the window has focus, for example just
        // after a click into the web surface.
        return host.IsKeyboardFocusWithin
               || TopLevel.GetTopLevel(host)?.FocusManager?.GetFocusedElement() == null;
    }

    /// <summary>
    /// 페이지의 Ctrl/Shift/Alt 단축키를 윈도우의 KeyDown 으로 재발화한다(키 포워드와 같은 방어선).
    /// </summary>
    void OnRpChordMessage(WindowlessWebViewHost host, JsonElement root)
    {
        // Chords pass the same active, loaded and keyboard-owner gates before they are re-raised,
        // so a chord cannot reach the window twice.
        if (!ReferenceEquals(host, _activeHost) || _vm == null)
        {
            return;
        }

        if (!ShellModeEnabled || !_shellReadyNav.ContainsKey(host))
        {
            return;
        }

        if (!PageOwnsKeyboard(host))
        {
            return;
        }

        // code is passed as null unless it is a JSON string; unknown or unmapped codes drop the
        // chord.
        if (!TryParsePageChordKey(
                root.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String
                    ? c.GetString() : null, out Key key))
        {
            return;
        }

        // Each modifier is set only by a JSON true literal. {"code":"KeyS","ctrl":true,"shift":1}
        // yields Key.S with Control only.
        KeyModifiers mods = KeyModifiers.None;
        if (root.TryGetProperty("ctrl", out JsonElement ctrl) && ctrl.ValueKind == JsonValueKind.True)
        {
            mods |= KeyModifiers.Control;
        }

        if (root.TryGetProperty("shift", out JsonElement shift) && shift.ValueKind == JsonValueKind.True)
        {
            mods |= KeyModifiers.Shift;
        }

        if (root.TryGetProperty("alt", out JsonElement alt) && alt.ValueKind == JsonValueKind.True)
        {
            mods |= KeyModifiers.Alt;
        }

        // The host may have left its window between the checks and this point.
        if (TopLevel.GetTopLevel(host) is not { } top)
        {
            return;                                          // 윈도우 라이프타임 레이스 — 삼킨다
        }

        // The event is raised on the TopLevel, so window KeyDown handlers see it as if it had been
        // typed there.
        top.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = mods });
    }

    /// <summary>
    /// 페이지가 보낸 KeyboardEvent.code 를 Key 로 옮긴다. 매핑은 고정 Key enum 조회뿐 —
    /// 문자열을 임의 enum 에 캐스팅하지 않는다.
    ///  - 글자/숫자 코드는 이름 변환(예측 가능 패턴)
    ///  - 펑션키는 1–12 범위만(패턴 변환)
    /// </summary>
    static bool TryParsePageChordKey(string? code, out Key key)
    {
        // key stays Key.None whenever false is returned.
        key = Key.None;
        // Long or empty codes are rejected before any pattern matching.
        if (string.IsNullOrEmpty(code) || code.Length > 16)
        {
            return false;
        }

        // "KeyA" to "KeyZ" map to the letter name. For example, "KeyQ" gives "Q" and then Key.Q.
        if (code.Length == 4 && code.StartsWith("Key", StringComparison.Ordinal) && code[3] is >= 'A' and <= 'Z')
        {
            return Enum.TryParse(code[3].ToString(), out key);
        }

        // "Digit0" to "Digit9" map to the D-prefixed names. For example, "Digit7" gives "D7" and
        // then Key.D7.
        if (code.Length == 6 && code.StartsWith("Digit", StringComparison.Ordinal) && code[5] is >= '0' and <= '9')
        {
            return Enum.TryParse("D" + code[5], out key);
        }

        // F plus an integer from 1 to 12 is parsed by its own name; "F5" gives Key.F5, while "F13"
        // fails the range check and falls through to the table, which yields None.
        if (code[0] == 'F' && int.TryParse(code.AsSpan(1), out int fn) && fn is >= 1 and <= 12)
        {
            return Enum.TryParse(code, out key);             // F1..F12 이름 일치
        }

        // Everything else goes through this fixed table. Codes not listed here, such as "Tab",
        // give None and the result is false.
        key = code switch
        {
            "Enter" or "NumpadEnter" => Key.Return,
            "ArrowLeft"  => Key.Left,
            "ArrowRight" => Key.Right,
            "ArrowUp"    => Key.Up,
            "ArrowDown"  => Key.Down,
            "Escape"     => Key.Escape,
            "Delete"     => Key.Delete,
            "Backspace"  => Key.Back,
            "Equal"      => Key.OemPlus,
            "Minus"      => Key.OemMinus,
            _            => Key.None,
        };
        return key != Key.None;
    }

    /// <summary>키 다운 자동 반복 플래그(rpKey.rep) 판독.</summary>
    static bool IsPageKeyRepeat(string? raw)
    {
        // Works on the raw message text rather than parsed JSON. It requires the text to start
        // exactly with the rpKey type property and to contain "rep":true anywhere.
        return raw != null && raw.StartsWith("{\"type\":\"rpKey\"", StringComparison.Ordinal)
               && raw.Contains("\"rep\":true", StringComparison.Ordinal);
    }

    /// <summary>
    /// 유한 수치 읽기: 숫자형이고 유한한 값만 받는다(true/false/문자열은 거부).
    /// </summary>
    static bool TryGetFinite(JsonElement obj, string name, out double value)
    {
        // value is preset to 0, so callers should rely on the return value, not on value, when
        // false is returned.
        value = 0;
        return obj.TryGetProperty(name, out JsonElement el)
               && el.ValueKind == JsonValueKind.Number
               && el.TryGetDouble(out value)
               && double.IsFinite(value);
    }

    /// <summary>호스트의 투어 좌표 캐시를 버린다.</summary>
    void InvalidateTourRects(WindowlessWebViewHost host)
    {
        // After removal, ResolveTourRect returns null for this host until the page sends a new
        // rectangle table.
        _tourRects.Remove(host);
    }

    /// <summary>활성 페이지가 바뀌었음을 투어에 알린다.</summary>
    void NotifyTourActivePageChanged()
    {
        // 투어 시트가 열려 있을 때만 — 닫힌 상태의 페이지 전환은 구독자가 없다.
        if (MainUITour.IsVisible)
        {
            TourFrameRegistry.NotifyVirtualChanged();
        }
    }

    /// <summary>활성 페이지의 좌표 테이블에서 키로 사각형을 찾아 화면 좌표로 옮긴다.
    /// null 은 실패(미로드/숨김/테이블·키 없음/너무 작음).</summary>
    Rect? ResolveTourRect(string key)
    {
        // The active host must be loaded, effectively visible and showing its content; otherwise
        // no tour rectangle is produced.
        if (_activeHost is not { } host || !host.IsLoaded || !host.IsEffectivelyVisible
            || !host.ContentVisible)
        {
            return null;                                     // 타일이 숨김/접힘
        }

        if (TopLevel.GetTopLevel(host) is not { } top)
        {
            return null;
        }

        // A missing table, or a key not present in it, both give null.
        if (!_tourRects.TryGetValue(host, out var rects) || !rects.TryGetValue(key, out Rect r))
        {
            return null;
        }

        try
        {
            // 호스트 원점(화면) + 페이지 좌표 × 윈도우 배율로 화면좌표를 직접 만든다.
            double rawScaling = top is WindowBase wb && wb.DesktopScaling > 0
                ? wb.DesktopScaling : 1.0;
            // origin is in device pixels, which is why the page values are multiplied by
            // DesktopScaling rather than converted through PointToScreen.
            PixelPoint origin = host.PointToScreen(new Point(0, 0));
            // VisualOffsetYPx is added to the page Y before scaling. Example: scaling 1.5, origin
            // (200, 300), r = (10, 20, 40, 10) and an offset of 4 give x = 215, y = 336, width 60
            // and height 15.
            Rect sr = new Rect(origin.X + r.X * rawScaling,
                (r.Y + host.VisualOffsetYPx) * rawScaling + origin.Y,
                r.Width * rawScaling, r.Height * rawScaling);

            // 호스트 경계와 교집합 — 형제 카드 위로 번지지 않도록.
            PixelPoint bottomRight = host.PointToScreen(new Point(host.Bounds.Width, host.Bounds.Height));
            // The host's own screen rectangle, built from its top-left and bottom-right corners in
            // device pixels.
            var hostScreen = new Rect(new Point(origin.X, origin.Y),
                new Point(bottomRight.X, bottomRight.Y));
            // Clipping to the host keeps the ring from spreading over neighbouring cards.
            sr = sr.Intersect(hostScreen);
            // A result narrower or shorter than 1 pixel, such as a target scrolled out of the
            // host, counts as not found.
            return sr is { Width: >= 1, Height: >= 1 } ? sr : null;
        }
        catch (InvalidOperationException)
        {
            return null;                                     // 윈도우 분리 라이프타임 레이스
        }
    }

    /// <summary>페이지의 rpAction 메시지를 VM 명령으로 잇는다.</summary>
    void OnRpActionMessage(WindowlessWebViewHost host, JsonElement root)
    {
        // action is read here only for the drop log, before the active-host check.
        string? diagAction = root.TryGetProperty("action", out JsonElement diagEl)
            ? diagEl.GetString() : null;
        if (!ReferenceEquals(host, _activeHost) || _vm == null)
        {
            Log.Warning(
                "[리딩펜/rpAction] 폐기 action={Action} 활성호스트={Active} vm={Vm}",
                diagAction ?? "-", ReferenceEquals(host, _activeHost), !ReferenceEquals(_vm, null));
            return;
        }

        string? action = root.TryGetProperty("action", out JsonElement actEl) ? actEl.GetString() : null;
        // retrySummary is logged at Debug and all other actions at Verbose.
        if (string.Equals(action, "retrySummary", StringComparison.Ordinal))
        {
            Log.Debug("[리딩펜/rpAction] 수신 action={Action}", action);
        }
        else
        {
            Log.Verbose("[리딩펜/rpAction] 수신 action={Action}", action ?? "-");
        }

        // Approval actions must carry a runId that _pageTrust maps to an owner; a page cannot name
        // the owner directly.
        if (action == "approve" || action == "reject" || action == "rejectStart" || action == "rejectReason")
        {
            string? owner = _pageTrust.RunForHandle(
                root.TryGetProperty("runId", out JsonElement runEl) && runEl.ValueKind == JsonValueKind.String
                    ? runEl.GetString() : null);
            if (owner == null)
            {
                // The log records only whether a runId was present, not its value.
                Log.Warning(
                    "[리딩펜/rpAction] 폐기 — 모르는 실행 표식 action={Action} 있음={Has}",
                    action, !string.IsNullOrEmpty(
                        root.TryGetProperty("runId", out JsonElement vEl) && vEl.ValueKind == JsonValueKind.String
                            ? vEl.GetString() : null));
                return;
            }

            // approve and reject share one handler, which receives a flag that is true only for
            // approve.
            if (action == "approve" || action == "reject")
            {
                OnRpApprovalMessage(owner, action == "approve");
            }
            else if (action == "rejectStart")
            {
                OnRpRejectStartMessage(owner);
            }
            else
            {
                string? chip = root.TryGetProperty("chip", out JsonElement cEl) && cEl.ValueKind == JsonValueKind.String
                    ? cEl.GetString() : null;
                OnRpRejectReasonMessage(owner, chip);
            }

            return;
        }

        // requestSummary and unsubscribe run only when CanExecute allows, and they need no card
        // row.
        if (action == "requestSummary")
        {
            if (_vm.RequestSummaryCommand.CanExecute(null))
            {
                _vm.RequestSummaryCommand.Execute(null);
            }

            return;                                          // 행 없는 명령 — mid 경로와 분리
        }

        if (action == "unsubscribe")
        {
            if (_vm.UnsubscribeCommand.CanExecute(null))
            {
                _vm.UnsubscribeCommand.Execute(null);
            }

            return;
        }

        // retrySummary calls the view model directly, with no CanExecute check.
        if (action == "retrySummary")
        {
            _vm.RetrySummaryFromUi();
            return;
        }

        // setFold passes the part as null when it is not a string, and open is true only for a
        // JSON true literal.
        if (action == "setFold")
        {
            var part = root.TryGetProperty("part", out JsonElement pEl) && pEl.ValueKind == JsonValueKind.String
                ? pEl.GetString() : null;
            _vm.SetCardFold(part,
                root.TryGetProperty("open", out JsonElement oEl) && oEl.ValueKind == JsonValueKind.True);
            return;
        }

        // With no mid, the focused row is used, or else the first row. With a mid, only an exact
        // ordinal EmailId match counts, and there is no fallback.
        string? mid = root.TryGetProperty("mid", out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;
        ThreadRowViewModel? row = string.IsNullOrEmpty(mid)
            ? _vm.Rows.FirstOrDefault(r => r.IsFocused) ?? _vm.Rows.FirstOrDefault()
            : _vm.Rows.FirstOrDefault(r => string.Equals(r.EmailId, mid, StringComparison.Ordinal));
        // Row-based actions cannot run without a row; the mid is logged only through
        // LogPrivacy.MailTag.
        if (row == null)
        {
            Log.Warning("[리딩펜/rpAction] 폐기 — 카드 행 없음 action={Action} mid={Mid} 행수={N}",
                action ?? "-", LogPrivacy.MailTag(mid), _vm.Rows.Count);
            return;
        }

        // Unknown action names reach this switch and do nothing.
        switch (action)
        {
            case "reply":
                _vm.ReplyCommand.Execute(row);
                break;
            case "replyAll":
                _vm.ReplyAllCommand.Execute(row);
                break;
            case "forward":
                _vm.ForwardCommand.Execute(row);
                break;
            case "open":
                OpenFocusedEmail(row);
                break;
            case "toggleFlag":
                if (_vm.ToggleFlagCommand.CanExecute(row))
                {
                    // The flag toggle is started without awaiting, after a CanExecute check on the
                    // same row.
                    _ = _vm.ToggleFlagCommand.ExecuteAsync(row);
                }
                break;
            case "setDetails":
                // The details state is always written: anything other than a JSON true literal
                // closes the details.
                row.ShowDetails = root.TryGetProperty("open", out JsonElement dEl)
                    && dEl.ValueKind == JsonValueKind.True;
                break;
            case "setExpanded":
                row.IsExpanded = root.TryGetProperty("expanded", out JsonElement xEl)
                    && xEl.ValueKind == JsonValueKind.True;
                break;
            // When selection leaves the row unfocused, EnsureSiblingTail is called for it.
            case "selectCard":
                _vm.SelectCard(row);
                if (!row.IsFocused)
                {
                    EnsureSiblingTail(row);
                }
                break;
        }
    }

    /// <summary>행의 메일을 상세 보기로 연다(출처 = reading_pane).</summary>
    void OpenFocusedEmail(ThreadRowViewModel row)
    {
        // A row without a loaded email cannot be opened.
        if (row.Email is not { } mail)
        {
            return;
        }

        (App.Services?.GetService(typeof(AppStateViewModel)) as AppStateViewModel)
            ?.OpenEmailDetail(mail, source: "reading_pane");
    }

    /// <summary>
    /// 첨부 행 클릭(열기/저장): 출처 확인 → 행/첨부 확정 → 작업 게이트 → 다운로드 중 표식 → 실제 동작.
    /// 로그에는 첨부명을 그대로 넣지 않는다(LogPrivacy 로 가린다).
    /// </summary>
    void OnRpAttachmentMessage(WindowlessWebViewHost host, JsonElement root)
    {
        // int.MinValue marks a missing index, a non-number or a value outside Int32 such as 1.5.
        // The idx < 0 check below rejects it.
        int idx = root.TryGetProperty("idx", out JsonElement ie) && ie.ValueKind == JsonValueKind.Number
                  && ie.TryGetInt32(out int idxVal) ? idxVal : int.MinValue;
        // A missing action defaults to "open". Any value other than "save" follows the open path
        // below.
        string? action = root.TryGetProperty("action", out JsonElement ae) ? ae.GetString() : "open";

        // 출처 확인이 다른 검사보다 앞이다.
        bool owner = ReferenceEquals(host, _activeHost);
        string actionLabel = action ?? "(없음)";
        Log.Debug(
            "[리딩펜/첨부열기] 수신 idx={Idx} action={Action} host활성={Active} host={Host} 활성호스트={ActiveHost} vm={Vm}",
            idx == int.MinValue ? "(파싱실패)" : idx.ToString(CultureInfo.InvariantCulture), actionLabel,
            owner, HostTag(host), HostTag(_activeHost), _vm == null ? "없음" : "있음");
        // The sender check runs before any row or index work, so a background page cannot trigger
        // file operations.
        if (!owner)
        {
            Log.Warning("[리딩펜/첨부열기] 드롭 — 사유=비활성 호스트 발신(host≠_activeHost) host={Host} 활성호스트={ActiveHost} action={Action}",
                HostTag(host), HostTag(_activeHost), actionLabel);
            return;
        }

        if (_vm is not { } vm)
        {
            Log.Warning("[리딩펜/첨부열기] 드롭 — 사유=VM 없음(_vm is null) action={Action}", actionLabel);
            return;
        }

        string? mid = root.TryGetProperty("mid", out JsonElement me) && me.ValueKind == JsonValueKind.String
                      ? me.GetString() : null;
        // Row lookup follows the same rules as OnRpActionMessage: focused or first row when mid is
        // empty, exact match otherwise.
        ThreadRowViewModel? row = string.IsNullOrEmpty(mid)
            ? vm.Rows.FirstOrDefault(r => r.IsFocused) ?? vm.Rows.FirstOrDefault()
            : vm.Rows.FirstOrDefault(r => r.EmailId == mid);
        if (row == null)
        {
            Log.Warning("[리딩펜/첨부열기] 드롭 — 사유=대상 행 없음 mid={Mid} Rows={N}",
                LogPrivacy.MailTag(mid), vm.Rows.Count);
            return;
        }

        if (row.Email is not { } mail)
        {
            Log.Warning("[리딩펜/첨부열기] 드롭 — 사유=행에 메일 없음(row.Email is null)");
            return;
        }

        if (idx < 0)
        {
            Log.Warning("[리딩펜/첨부열기] 드롭 — 사유=idx 파싱 실패/음수 mail={Mail}",
                LogPrivacy.MailTag(mail.Id));
            return;
        }

        // 인덱스는 렌더 시점의 VisibleAttachments 와 맞아야 한다 — 범위를 확인한다.
        var atts = row.VisibleAttachments;
        // The page's index refers to VisibleAttachments as rendered. If the list has since shrunk,
        // the request is dropped instead of acting on another attachment.
        if (idx >= atts.Count)
        {
            Log.Warning("[리딩펜/첨부열기] 드롭 — 사유=idx 범위 밖(렌더 시점 목록과 불일치) idx={Idx} VisibleAttachments.Count={N} mail={Mail} 계정={Acct}",
                idx, atts.Count, LogPrivacy.MailTag(mail.Id), ActionLog.Account(mail.AccountEmail));
            return;
        }

        EmailAttachmentEntity att = atts[idx];
        // Without inline data the attachment must be fetched, so the gate is told it is a download
        // and the card shows a busy marker.
        bool hasData = att.Data is { Length: > 0 };
        int partLen = (att.PartID ?? string.Empty).Trim().Length;
        int cidLen = (att.ContentID ?? string.Empty).Trim().Length;
        bool save = action == "save";
        Log.Debug(
            "[리딩펜/첨부열기] 첨부 해석 성공 idx={Idx} 파일={File} PartID길이={PartLen} ContentID길이={CidLen} Data={Data} 크기={Size} attId={AttId} mail={Mail} 계정={Acct} → {Route} 호출",
            idx, LogPrivacy.ContentOrShape(att.Filename, 120), partLen, cidLen,
            hasData ? "있음" : "없음", att.Size, att.Id,
            LogPrivacy.MailTag(mail.Id), ActionLog.Account(mail.AccountEmail),
            save ? "Save" : "Open");

        // 한 번에 한 항목 — 진행 중인 첨부 작업이 있으면 새 요청은 무시한다.
        var gate = _vm.AttachmentWork;
        string busyMid = row.EmailId;
        // The gate is keyed by mail id and index; while another attachment task runs, the request
        // is dropped silently.
        if (!gate.TryBegin(busyMid, idx, !hasData, action))
        {
            return;
        }

        if (!hasData)
        {
            PostAttachmentBusy(busyMid, idx, true);      // 다운로드 중 표시
        }

        (save ? SaveAttachmentAsync(att, mail, OnDone) : OpenAttachmentAsync(att, mail, OnDone))
            .ContinueWith(t => { if (t.IsFaulted) { OnDone(); } }, TaskScheduler.Default);
        // The chosen method receives OnDone as its completion callback. The continuation calls
        // OnDone only when the returned task faults, and it runs on the default scheduler, which
        // may be off the UI thread.
        return;

        void OnDone()
        {
            // End uses the same mid and idx as TryBegin, and the busy marker is cleared only if it
            // was set.
            gate.End(busyMid, idx);
            if (!hasData)
            {
                PostAttachmentBusy(busyMid, idx, false);
            }
        }
    }

    /// <summary>카드의 첨부 다운로드 중 표식을 페이지로 보낸다(rpCard attBusy).</summary>
    void PostAttachmentBusy(string mid, int idx, bool on)
    {
        // mid goes through JsonSerializer so quotes inside it are escaped, and idx uses the
        // invariant culture. This gives, for example,
        // {"type":"rpCard","op":"attBusy","mid":"m1","idx":2,"on":true}.
        PostCardPatch("{\"type\":\"rpCard\",\"op\":\"attBusy\",\"mid\":"
                      + JsonSerializer.Serialize(mid ?? string.Empty)
                      + ",\"idx\":" + idx.ToString(CultureInfo.InvariantCulture)
                      + ",\"on\":" + (on ? "true" : "false") + "}");
    }
}
