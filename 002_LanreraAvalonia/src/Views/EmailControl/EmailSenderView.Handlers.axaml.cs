/*
 * Handles pointer, drag-and-drop and click events for the mail compose view, and drives two hosted
 * web views: a Quill editor page and a preview page. Recipient chips become drag sources once the
 * pointer moves 4 pixels, and each To/CC/BCC row accepts only drags started from a chip here, then
 * asks the view model to move the address. Editor startup is a chain: StartEditorInitOnce launches
 * InitEditorAsync and InitPreviewAsync, navigation completion injects a message bridge and checks
 * for window.quill, and only then are the queued body HTML and AI draft preview flushed. Shared
 * flags such as _editorReady, _seedDelivered, _pendingHtml and _htmlApplyInFlight keep body
 * injection, field filling and ghost text in order. JSON messages posted by the page are
 * dispatched by their type string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Serilog;

using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Sys = System;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// 메일 발송 화면.
/// • 편집: Quill 리치 에디터(<see cref="HtmlViewHost"/> 호스팅).
/// • 미리보기: 별도 <see cref="HtmlViewHost"/> 에 HTML 을 렌더.
/// • 주소록 자동완성, 받는이 칩(To/CC/BCC) 끌어놓기, 파일 첨부/드래그앤드롭.
/// </summary>
public partial class EmailSenderView : UserControl
{
    private void OnTopLevelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Acts only while suggestions are shown; a press inside any of the three popover panels
        // keeps them open, and any other press closes them.
        if (_vm is null || !_vm.HasSuggestions) return;
        if (e.Source is not Visual src) return;
        if (IsWithin(src, ToPopoverPanel) || IsWithin(src, CcPopoverPanel) || IsWithin(src, BccPopoverPanel))
            return;
        _vm.DismissSuggestions();
    }

    /// <summary>
    /// Walks up the visual parent chain from node and returns true when root is node itself or one
    /// of its ancestors; a null root gives false, so a missing panel never counts as containing the
    /// press.
    /// </summary>
    private static bool IsWithin(Visual node, Visual? root)
    {
        if (root is null) return false;
        Visual? cur = node;
        while (cur is not null)
        {
            if (ReferenceEquals(cur, root)) return true;
            cur = cur.GetVisualParent();
        }
        return false;
    }

    /// <summary>
    /// Only left-button presses arm a drag; the stored event is later handed to DoDragDropAsync as
    /// the triggering event, and the position is the origin for the move threshold.
    /// </summary>
    private void OnChipPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c) return;
        if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return;
        _chipPress = e;
        _chipPressAt = e.GetPosition(c);
    }

    /// <summary>
    /// Clearing the press means later moves without a new press cannot start a drag.
    /// </summary>
    private void OnChipPointerReleased(object? sender, PointerReleasedEventArgs e) => _chipPress = null;

    private async void OnChipPointerMoved(object? sender, PointerEventArgs e)
    {
        // DoDragDropAsync is awaited while move events keep arriving, so a set _draggingRecipient
        // blocks a second drag from starting inside the first.
        if (_chipPress is null || _draggingRecipient is not null) return;
        if (sender is not Control c
            || c.DataContext is not RecipientChip chip
            || !e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return;

        var p = e.GetPosition(c);
        // The drag starts only when X or Y has moved at least 4 pixels from the press point; press
        // at (10,10) then move to (13,12) gives deltas 3 and 2, so no drag, while (14,10) gives an
        // X delta of 4 and starts one. Plain clicks on a chip therefore stay clicks.
        if (Math.Abs(p.X - _chipPressAt.X) < 4 && Math.Abs(p.Y - _chipPressAt.Y) < 4) return;

        // Set before the drag begins because the row drop handlers read this field, not the
        // transferred data, to learn which address is being dragged.
        _draggingRecipient = chip.Email;
        var data = new DataTransfer();
        // The text item carries the address for targets outside this view; rows here rely on
        // _draggingRecipient instead.
        data.Add(DataTransferItem.CreateText(chip.Email));
        try
        {
            await DragDrop.DoDragDropAsync(_chipPress, data, DragDropEffects.Move);
        }
        catch (Sys.Exception ex)
        {
            // 환경에 따라 드래그가 거절될 수 있다 — 끌기를 시작하지 못해도 칸 안 놓기는 그대로다.
            // 형식 이름만 남긴다 — 메시지에 이메일이 섞일 수 있다.
            Log.Debug("[EmailSender] 받는 사람 끌기 실패 — 무시 error={Error}", ex.GetType().Name);
        }
        finally
        {
            // Reset in finally so that after a drop, a cancel or an exception the rows stop
            // accepting drops and all three drop marks are hidden, even when no DragLeave arrived.
            _draggingRecipient = null;
            _chipPress = null;
            ToDropMark.IsVisible = CcDropMark.IsVisible = BccDropMark.IsVisible = false;
        }
    }

    /// <summary>받는이 칸 한 줄에 끌어놓기 목적지를 묶는다 — 놓인 받는이를 해당 칸(to/cc/bcc)으로 옮긴다.</summary>
    private void WireRecipientDrop(Control row, SuggestionField field, Border mark)
    {
        // Handlers listen on Direct and Bubble routes so drag events raised on the row's child
        // controls are seen as well.
        DragDrop.SetAllowDrop(row, true);
        row.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Drags not started from a chip in this view, such as files or outside text, are left
            // unhandled, so the row shows neither a move effect nor its mark.
            if (DraggedRecipient(e) is null) return;
            e.DragEffects = DragDropEffects.Move;
            mark.IsVisible = true;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.AddHandler(DragDrop.DragLeaveEvent, (_, _) => mark.IsVisible = false,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var email = DraggedRecipient(e);
            if (email is null) return;
            mark.IsVisible = false;
            e.Handled = true;
            // The row only reports which address and which field; what moving means is left to the
            // view model.
            _vm?.MoveRecipient(email, field);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// The event args are not read; the result is the address of the chip drag in progress, or null
    /// when there is none, which is how rows turn away foreign drags.
    /// </summary>
    private string? DraggedRecipient(DragEventArgs e) => _draggingRecipient;

    private void OnSuggestionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string email) return;
        // Addresses already added are skipped, so clicking the same suggestion twice does not add
        // a second chip.
        if (_vm is not null && !_vm.IsRecipientAlreadyAdded(email))
            _vm.AddSuggestionToActiveField(email);
    }

    /// <summary>추천 답장 문구 행 — 그 문구로 AI 초안을 요청한다(자동 발송 없음).</summary>
    private void OnQuickReplyClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string hint) return;
        // The hint is the clicked row's tag text and is passed as the command parameter.
        _vm?.RequestAIDraftCommand.Execute(hint);
    }

    /// <summary>대안 행 — 프롬프트 칸에 제안 문장을 채우고, 요청 대신 포커스를 잡는다.</summary>
    private void OnQuickReplyFill(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string hint || _vm is null) return;
        // The prompt is set through the view model so the bound box shows it, and the caret goes
        // to the end of the hint; a 12-character hint leaves the caret at index 12.
        _vm.AiDraftPromptText = hint;
        var box = this.FindControl<TextBox>("AiPromptBox");
        if (box is null) return;
        box.Focus();
        box.CaretIndex = hint.Length;
    }

    private void OnAiPopupOpened(object? sender, EventArgs e)
    {
        // Focus is posted to the UI dispatcher instead of set directly, so it runs after the
        // current Opened handler has returned.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            this.FindControl<TextBox>("AiPromptBox")?.Focus();
        });
    }

    private void OnAiGenerate(object? sender, RoutedEventArgs e)
    {
        // Whitespace-only prompts trim to empty and are ignored, so blank input never triggers a
        // request.
        var hint = _vm?.AiDraftPromptText?.Trim();
        if (string.IsNullOrEmpty(hint)) return;
        _vm?.RequestAIDraftCommand.Execute(hint);
    }

    private void OnAiCancel(object? sender, RoutedEventArgs e)
    {
        // Only hides the prompt input; nothing already requested is touched.
        if (_vm != null) _vm.IsAIDraftInputPresented = false;
    }

    private async void OnAttachClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        try
        {
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = PersonaLoc.L("compose.attachTitle"),
                AllowMultiple = true,
            });
            // Files without a local path, where TryGetLocalPath gives null or empty, are dropped,
            // so only file-system paths reach the view model; any exception from the picker or
            // path lookup is swallowed.
            var paths = files.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!);
            _vm.AddAttachmentsFromPaths(paths);
        }
        catch { }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when the drag carries files; anything else shows no drop effect.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnFilesDropped(object? sender, DragEventArgs e)
    {
        try
        {
            // The event is marked handled only once file items exist, so non-file drops continue
            // to other handlers.
            var items = e.DataTransfer.TryGetFiles();
            if (items is null) return;
            e.Handled = true;
            var paths = items.Select(i => i.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToArray();
            // An empty path list adds nothing; dropped files pass true as the second argument,
            // while the picker path uses the default.
            if (paths.Length > 0)
                _vm?.AddAttachmentsFromPaths(paths, true);
        }
        catch { }
    }

    /// <summary>뷰가 올라오면 미리보기 모드는 미리보기를, 그 외에는 에디터 초기화를 시작한다.</summary>
    private void OnLoadedAsync(object? sender, RoutedEventArgs e)
    {
        // In preview-HTML mode only the agent preview is set up, and this handler does not start
        // the editor.
        if (_vm?.IsPreviewHtmlMode == true)
        {
            EnsureAgentPreview();
            return;
        }
        StartEditorInitOnce();
    }

    /// <summary>에디터/미리보기 초기화를 단 한 번만 시작한다(멱등).</summary>
    private void StartEditorInitOnce()
    {
        // The flag is set before any task starts, so repeated calls start neither web view a
        // second time.
        if (_editorInitAttempted) return;
        _editorInitAttempted = true;
        // Both tasks are fire-and-forget; each catches and logs its own failures.
        _ = InitEditorAsync();
        _ = InitPreviewAsync();
    }

    // ─── 에디터 초기화 ────────────────────────────────────────────────────

    private async Task InitEditorAsync()
    {
        try
        {
            // Outside drops stay off until EnableBodyDropAsync confirms the page's drop listener.
            Editor.AllowExternalDrop = false;
            // Handlers are attached before EnsureReadyAsync so the very first navigation is
            // already screened.
            Editor.NavigationStarting += OnEditorNavigationStarting;
            Editor.NavigationCompleted += OnEditorNavigationCompleted;
            Editor.PageMessage += OnEditorWebMessage;
            Editor.NewWindowRequested += OnWebViewNewWindowRequested;

            await Editor.EnsureReadyAsync();
            // When the web view cannot start nothing is loaded; GetHtmlAsync then returns VM.Body
            // and ApplyHtmlAsync queues into _pendingHtml.
            if (!Editor.IsReady)
            {
                Log.Warning("[Sender] 웹뷰 미준비 — 본문은 VM.Body 폴백으로 보존");
                return;
            }
            // The editor page is looked up beside the application binaries, and its path is kept
            // in _editorLocalPath so IsEditorDocument can recognise navigations to it.
            var local = Path.Combine(AppContext.BaseDirectory, "Resources", "Editor", "editor.html");
            if (File.Exists(local))
            {
                _editorLocalPath = local;
                Editor.Navigate(new Uri(local).AbsoluteUri);
            }
            else
            {
                // With a null path IsEditorDocument accepts only empty, about:, data: and host
                // documents; the notice page never creates window.quill, so the editor is never
                // marked ready.
                _editorLocalPath = null;
                // 번들이 아직 없으면 안내 화면
                Editor.NavigateToString("<html><body style='background:#1a1a1d;color:#f1f1f2;font-family:\"Pretendard\",sans-serif;padding:16px'>"
                    + System.Net.WebUtility.HtmlEncode(PersonaLoc.L("compose.editorBundleMissing"))
                    + "<br/><code>_quill_build/dist/</code> " + System.Net.WebUtility.HtmlEncode(PersonaLoc.L("compose.editorBundleCopyHint")) + "</body></html>");
            }
        }
        catch (Exception ex) { Log.Warning(ex, "[Sender] 에디터 부트스트랩 실패 — 본문은 VM.Body 폴백으로 보존"); }
    }

    /// <summary>미리보기 웹뷰를 준비한다. 바깥 주소로의 내비게이션은 막는다.</summary>
    private async Task InitPreviewAsync()
    {
        try
        {
            // Outside drops on the preview stay off for its whole life; only the navigation filter
            // and new-window handler are attached.
            Preview.AllowExternalDrop = false;
            Preview.NavigationStarting += OnPreviewNavigationStarting;
            Preview.NewWindowRequested += OnWebViewNewWindowRequested;

            await Preview.EnsureReadyAsync();
            if (!Preview.IsReady) return;
            // Marks the preview usable; the queued HTML is read and cleared in one step so it is
            // rendered only once.
            _previewReady = true;
            // 준비 전에 들어온 SetPreviewHtml 본문을 흘려 넣는다(없으면 마크다운 미리보기 HTML 을 편다).
            var pending = _pendingPreviewHtml;
            _pendingPreviewHtml = null;
            if (pending is not null) Preview.NavigateToString(pending);
            else RenderMarkdownPreview();
        }
        catch (Exception ex) { Log.Warning(ex, "[Sender] 미리보기 부트스트랩 실패 — 마크다운 미리보기만 빈다"); }
    }

    private void OnEditorNavigationStarting(HtmlViewHost.NavStarting e)
    {
        try
        {
            // Allowed pages lock external drop again, because a freshly loaded page has no drop
            // listener until EnableBodyDropAsync runs after load.
            if (IsEditorDocument(e.Uri))
            {
                Editor.AllowExternalDrop = false;
                return;
            }
            // Any other URI, such as an http link clicked in the body, is cancelled so the editor
            // document and its unsent body stay in place.
            e.Cancel = true;
            // The log keeps only the scheme and ActionLog.File's form of the URI, not the full
            // address.
            Log.Warning("[Sender] 에디터 이탈 내비게이션 차단(본문 보호): {Uri}",
                (e.Uri ?? "-").Split(':')[0] + ":" + ActionLog.File(e.Uri));
        }
        catch { }
    }

    private bool IsEditorDocument(string? uri)
    {
        // Empty URIs count as the editor document, like about: and data: pages, so string-loaded
        // and blank pages pass.
        if (string.IsNullOrWhiteSpace(uri)) return true;
        if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return true;
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return true;
        if (HtmlViewHost.IsHostDocument(uri)) return true;

        var local = _editorLocalPath;
        if (string.IsNullOrEmpty(local)) return false;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || !parsed.IsFile) return false;
        try
        {
            return string.Equals(Path.GetFullPath(parsed.LocalPath), Path.GetFullPath(local), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// The same allow-list as the editor without the local editor file; every other URI is
    /// cancelled, so links inside previewed mail never navigate the preview.
    /// </summary>
    private void OnPreviewNavigationStarting(HtmlViewHost.NavStarting e)
    {
        try
        {
            var uri = e.Uri;
            if (string.IsNullOrWhiteSpace(uri)) return;
            if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
            if (HtmlViewHost.IsHostDocument(uri)) return;
            e.Cancel = true;
        }
        catch { }
    }

    private async void OnEditorNavigationCompleted(bool isSuccess)
    {
        // A failed load after the first successful one returns without logging.
        if (!isSuccess)
        {
            if (!_editorFirstLoadDone)
                Log.Warning("[Sender] 에디터 초기 로드 실패 — 본문은 VM.Body 폴백으로 보존");
            return;
        }

        var hasQuill = false;
        try
        {
            // The shim gives the page one post/deliver API over whichever engine channel exists,
            // invokeCSharpAction or chrome.webview, and is injected only when the view is up.
            if (Editor.IsReady)
            {
                // The shim returns early if window.lanreraBridge already exists, so running it
                // again on the same page has no effect. A fresh page gets the bridge again.
                await Editor.ExecuteScriptAsync(
                    "(function(){\n"
                    + "/* ⚠\uFE0F 이 shim 안에서만 엔진 API(window.chrome.webview / invokeCSharpAction)를 직접 부른다.\n"
                    + "   다른 곳에서 부르면 그 HTML 이 엔진에 묶인다. 그리고 여기를 lanreraBridge.post 로 바꾸면\n"
                    + "   자기 자신을 무한 호출한다(2026-09-09 실수 — 일괄 치환이 이 줄까지 건드렸다). */\n"
                    + "if(window.lanreraBridge)return;\n"
                    + "var B={onMessage:null};\n"
                    + "B.post=function(o){try{\n"
                    + "  if(window.invokeCSharpAction){window.invokeCSharpAction(typeof o==='string'?o:JSON.stringify(o));return;}\n"
                    + "  if(window.chrome&&window.chrome.webview){window.chrome.webview.postMessage(o);return;}\n"
                    + "}catch(e){}};\n"
                    + "B.deliver=function(d){try{\n"
                    + "  var o=(typeof d==='string')?JSON.parse(d):d;\n"
                    + "  if(B.onMessage)B.onMessage(o);\n"
                    + "}catch(e){}};\n"
                    + "try{if(window.chrome&&window.chrome.webview){\n"
                    + "  window.chrome.webview.addEventListener('message',function(e){B.deliver(e.data);});\n"
                    + "}}catch(e){}\n"
                    + "window.lanreraBridge=B;\n"
                    + "})();");
            }
            // Readiness rests on the page having created window.quill; any exception leaves
            // hasQuill false.
            hasQuill = Editor.IsReady && await Editor.EvalBoolAsync("!!window.quill");
        }
        catch { }

        if (!hasQuill)
        {
            Log.Warning("[Sender] 내비게이션은 성공했지만 window.quill 부재 — 준비 확정 보류(본문 대기 유지)");
            return;
        }

        // Set on every successful Quill load, and body drop is re-enabled each time, while the
        // flush and the focus happen only on the first load.
        _editorReady = true;
        await EnableBodyDropAsync();
        if (_editorFirstLoadDone) return;
        _editorFirstLoadDone = true;
        // Queued body and ghost text are pushed once, then the caret is placed in Quill.
        await FlushPendingHtmlAsync();
        Editor.FocusContent();
        _ = Editor.ExecuteScriptAsync("window.quill && window.quill.focus();");
    }

    private async Task EnableBodyDropAsync()
    {
        // Options go as a JSON string: inline set to true and a size cap of 25 × 1024 × 1024 =
        // 26,214,400 bytes.
        var options = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["inline"] = true,
            ["maxBytes"] = 25L * 1024 * 1024,
        });
        // External drop is opened only when the page-side call reports success; otherwise it stays
        // locked.
        if (!await InvokeEditorBridgeAsync("__lanreraEnableBodyDrop", new[] { options }))
        {
            Log.Warning("[Sender] 본문 드롭 리스너 확인 실패 — AllowExternalDrop 을 잠근 채로 둔다(본문 보호 우선)");
            return;
        }
        Editor.AllowExternalDrop = true;
    }

    private async Task ResumeEditorAsync()
    {
        // After the first successful body injection this method does nothing.
        if (_seedDelivered) return;
        if (!_editorReady)
        {
            try
            {
                // Re-probes window.quill when a failed injection had cleared _editorReady; an
                // exception ends the attempt without changing state.
                _editorReady = Editor.IsReady && await Editor.EvalBoolAsync("!!window.quill");
            }
            catch { return; }
        }
        if (!_editorReady) return;
        await FlushPendingHtmlAsync();
    }

    private async Task FlushPendingHtmlAsync()
    {
        // The queue is read and cleared first, so the same HTML is not applied twice.
        var html = _pendingHtml;
        _pendingHtml = null;
        // Before any body has been delivered, an empty queue falls back to the view model's Body
        // so the first load shows existing text; after delivery Body is not used here.
        if (!_seedDelivered && string.IsNullOrEmpty(html) && !string.IsNullOrEmpty(_vm?.Body))
            html = _vm!.Body;
        if (!string.IsNullOrEmpty(html))
            await ApplyHtmlAsync(html);

        // Ghost text is shown after the body, so the body paste does not land after the draft
        // preview.
        var ghost = _pendingGhostHtml;
        if (ghost is not null)
        {
            _pendingGhostHtml = null;
            ShowGhostText(ghost);
        }
    }

    private void OnWebViewNewWindowRequested(
        HtmlViewHost.NewWindowRequest e)
    {
        try
        {
            // Always handled, so the web view never opens its own window; only absolute http or
            // https URIs go to the system shell, and other schemes are dropped.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
        }
        catch { }
    }

    // ─── 본문 조회/주입 ───────────────────────────────────────────────────

    private async Task<string> GetHtmlAsync()
    {
        // Before Quill is ready the view model's Body stands in; a script failure returns an empty
        // string.
        if (!_editorReady || !Editor.IsReady) return _vm?.Body ?? string.Empty;
        try { return await Editor.EvalStringAsync("window.quill ? window.quill.root.innerHTML : ''"); }
        catch { return string.Empty; }
    }

    private async void SetHtml(string html)
    {
        // Null becomes an empty string; failures are caught inside ApplyHtmlAsync.
        await ApplyHtmlAsync(html ?? string.Empty);
    }

    private async Task ApplyHtmlAsync(string html)
    {
        // When not ready the HTML replaces any earlier queued body, so only the latest is kept
        // until FlushPendingHtmlAsync applies it.
        if (!_editorReady || !Editor.IsReady) { _pendingHtml = html; return; }
        // A counter, not a flag, so overlapping injections are tracked; StartFieldFill waits while
        // it is above zero.
        _htmlApplyInFlight++;
        try
        {
            // JSON serialisation turns the HTML into a JavaScript string literal with quotes and
            // newlines escaped; a"b becomes "a\"b".
            var lit = JsonSerializer.Serialize(html ?? string.Empty);
            // A running field fill is stopped before the paste, and a missing Quill or a script
            // error returns false.
            var js = "(function(){try{if(!window.quill){return false;}if(window.lanreraFields){window.lanreraFields.stop();}"
                   + "window.quill.clipboard.dangerouslyPasteHTML(" + lit + ");return true;}catch(e){return false;}})()";
            if (await Editor.EvalBoolAsync(js))
            {
                _seedDelivered = true;
                if (_vm is not null) await _vm.RebaselineFromEditorAsync();
                // A fill deferred by StartFieldFill runs right after the body lands.
                if (_fieldFillRequested) { _fieldFillRequested = false; await RunFieldFillAsync(); }
                return;
            }
            // On false the body is requeued and ready is cleared, so the next ResumeEditorAsync
            // re-probes window.quill before trying again.
            _pendingHtml = html;
            _editorReady = false;
            Log.Warning("[Sender] 본문 주입이 Quill 에 닿지 않음 — 대기열로 되돌려 재시도 예약");
        }
        catch { _pendingHtml = html; }
        finally { _htmlApplyInFlight--; }
    }

    /// <summary>칸 채우기 시작 — 본문 주입이 진행 중이거나 대기 중이면
    /// 같은 글자를 덮지 않게 본문 배달 뒤로 시작을 미룬다.</summary>
    private void StartFieldFill()
    {
        // Defers while an injection runs, a body is queued or the editor is not ready; with
        // _htmlApplyInFlight at 1 the fill waits until that injection succeeds, where
        // ApplyHtmlAsync consumes the flag.
        if (_htmlApplyInFlight > 0 || _pendingHtml is not null || !_editorReady || !Editor.IsReady)
        {
            _fieldFillRequested = true;
            Log.Debug("[Sender/Fields] 채우기 시작을 본문 배달 뒤로 미룸 inFlight={InFlight} pending={Pending} ready={Ready}",
                _htmlApplyInFlight, _pendingHtml != null, _editorReady && Editor.IsReady);
            return;
        }
        _ = RunFieldFillAsync();
    }


    /// <summary>칸 채우기를 실제로 시작 — <see cref="StartFieldFill"/> 에서 미룬 요청도 여기로 온다.</summary>
    private async Task RunFieldFillAsync()
    {
        // The script returns -1 when lanreraFields is missing or throws, 1 when a field is
        // active, and 0 when no fields are left. The value is trimmed because it comes back as
        // text.
        var result = await Editor.EvalStringAsync(
            "(function(){try{if(!window.lanreraFields){return -1;}window.lanreraFields.start();"
            + "return window.lanreraFields.active?1:0;}catch(e){return -1;}})()");

        switch (result.Trim())
        {
            case "1":
                // Focus moves into the editor only when a field became active.
                Editor.FocusContent();
                Log.Debug("[Sender/Fields] 채우기 시작 — 첫 칸을 골랐다");
                break;
            case "0":
                Log.Debug("[Sender/Fields] 채우기 시작 — 남은 칸 없음");
                break;
            default:
                // Only the length of the returned text is logged.
                Log.Warning("[Sender/Fields] 채우기를 켜지 못함 — 칠 · 고르기 없이 둔다 reason=no_lanreraFields resultLen={Len}", result.Length);
                break;
        }
    }


    /// <summary>다음 채울 칸으로 포커스를 옮긴다.</summary>
    private async void FocusNextField()
    {
        try
        {
            // focusNext counts as success only when truthy; page exceptions become false.
            if (await Editor.EvalBoolAsync(
                    "(function(){try{return !!(window.lanreraFields && window.lanreraFields.focusNext());}"
                    + "catch(e){return false;}})()"))
            {
                Editor.FocusContent();
                return;
            }
            Log.Debug("[Sender/Fields] 다음 칸 없음 — 그대로 reason=no_field");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sender/Fields] 다음 칸 이동 실패 — 그대로");
        }
    }

    /// <summary>AI 초안 미리보기를 에디터에 띄운다. 에디터가 준비되기 전이면 대기열에 담아 둔다.</summary>
    private async void ShowGhostText(string html)
    {
        // Until ready only the latest draft is kept, and FlushPendingHtmlAsync shows it later.
        if (!_editorReady || !Editor.IsReady) { _pendingGhostHtml = html; return; }
        try
        {
            // The script text comes from RichEditorGhostDraft.ShowScript; on success the editor
            // takes focus.
            if (await Editor.EvalBoolAsync(RichEditorGhostDraft.ShowScript(html)))
            {
                Editor.FocusContent();
                return;
            }
            Log.Warning("[Sender] AI 초안 미리보기를 띄우지 못함 reason=script ready={Ready}", _editorReady);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            Log.Warning("[Sender] AI 초안 미리보기 예외 code={Code}", ex.GetType().Name);
        }
    }


    /// <summary>AI 초안 미리보기를 접는다.</summary>
    private async void DismissGhostText()
    {
        // Cleared first so a queued draft cannot appear later after being dismissed.
        _pendingGhostHtml = null;
        if (!_editorReady || !Editor.IsReady) return;
        try { await Editor.ExecuteScriptAsync("if(window.__owl_dismissGhostText){window.__owl_dismissGhostText();}"); }
        catch (Exception ex) { Log.Debug("[Sender] AI 초안 미리보기 접기 실패 code={Code}", ex.GetType().Name); }
    }

    // ─── 에디터 웹메시지 — HtmlViewHost.PageMessage ───────────────────────

    private void OnEditorWebMessage(string raw)
    {
        try
        {
            // Payloads that are not JSON objects are ignored before parsing, and objects without a
            // string type are ignored after.
            if (string.IsNullOrWhiteSpace(raw) || raw[0] != '{') return;
            using var doc = JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return;

            switch (type.GetString())
            {
                case "lanreraBodyDrop":
                    // Path-based drop messages are only logged; nothing is attached.
                    Log.Warning("[Sender/Drop] 경로 경유 드롭 메시지가 왔다 — 이 엔진에는 경로가 없다. 페이지가 바이트 폴백을 안 탄 것이다");
                    break;
                case "lanreraBodyDropBytes":
                    // Byte payloads are decoded by ReadDroppedBytes and handed off without
                    // awaiting.
                    HandleBodyDropBytesAsync(MainUI.Compose.ComposeView.ReadDroppedBytes(doc.RootElement));
                    break;
                case "lanreraPickImage":
                    // Work that opens UI is posted to the UI thread rather than run inside message
                    // handling.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { PickInlineImagesAsync(); });
                    break;
                case "lanreraFields":
                    // The count must be a JSON number that fits an Int32; anything else is logged
                    // and ignored.
                    if (doc.RootElement.TryGetProperty("remaining", out var remaining)
                        && remaining.ValueKind == JsonValueKind.Number
                        && remaining.TryGetInt32(out var count))
                    {
                        _vm?.ReportFieldsRemaining(count);
                        break;
                    }
                    Log.Debug("[Sender/Fields] 남은 칸 메시지 꼴이 아님 — 무시 kind={Kind}", remaining.ValueKind);
                    break;
                case "lanreraInlineDeleted":
                    if (doc.RootElement.TryGetProperty("cids", out var cids) && cids.ValueKind == JsonValueKind.Array)
                    {
                        var deleted = new List<string>();
                        foreach (var item in cids.EnumerateArray())
                        {
                            // At most 64 ids are kept, each 1 to 256 characters, with non-string
                            // items skipped; a message with 100 valid ids yields the first 64.
                            if (deleted.Count >= 64) break;
                            if (item.ValueKind != JsonValueKind.String) continue;
                            var cid = item.GetString();
                            if (cid is not null && cid.Length > 0 && cid.Length <= 256)
                                deleted.Add(cid);
                        }
                        if (deleted.Count > 0)
                            ReconcileInlineDeletedAsync(deleted);
                        break;
                    }
                    Log.Debug("[Sender/Inline] 지운 그림 메시지 꼴이 아님 — 무시");
                    break;
                case "lanreraLinkPrompt":
                    {
                        // existingURL is used only when it is a string; otherwise the prompt
                        // starts empty.
                        var existing = doc.RootElement.TryGetProperty("existingURL", out var existingUrl)
                                       && existingUrl.ValueKind == JsonValueKind.String
                            ? existingUrl.GetString()
                            : null;
                        global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { _ = PromptLinkAsync(existing); });
                        break;
                    }
                case "lanreraLinkSelectFirst":
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        RichEditorLinkPrompt.InformSelectTextFirst();
                        Editor.FocusContent();
                    });
                    break;
                case "lanreraGhostDismissed":
                    // The page closed its draft preview, so the view model drops the AI draft too.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { _vm?.DismissAIDraft(); });
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sender/Drop] 에디터 WebMessage 처리 실패 — 무시");
        }
    }

    private async Task PromptLinkAsync(string? existingUrl)
    {
        // A null answer applies nothing; readiness is checked after the dialog because the editor
        // may have left the ready state while it was open.
        var url = RichEditorLinkPrompt.AskUrl(existingUrl);
        try
        {
            if (url is not null && _editorReady)
                await Editor.ExecuteScriptAsync(RichEditorLinkPrompt.ApplyScript(url));
            else if (url is not null)
                Log.Warning("[Sender] 편집기 링크 — 창을 닫는 사이 편집기가 준비 상태가 아니다 → 넣지 않음 ready={Ready}", _editorReady);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sender] 편집기 링크 넣기 스크립트 실패 — 본문은 그대로");
        }
        // Focus returns to the editor whatever the outcome.
        Editor.FocusContent();
    }
}
