/*
 * Connects the compose form to an embedded rich-text editor page and to the compose view model.
 * Files dropped on the body reach the view model in stages. EnableBodyDropAsync opens external
 * drops only after the page acknowledges its drop bridge. The page then posts a bytes message,
 * which OnEditorWebMessage hands to ReadDroppedBytes, DecodeDataUrl, WriteDropTempFileAsync and
 * finally AddAttachmentFromPath. The remaining handlers drive recipient entry and suggestions, a
 * layered Escape order, click-away dismissal through a tunnelling handler on the top level, file
 * pickers, window drops and attachment preview. They share _vm, _editorReady, _confirmKind and
 * _watchedTopLevel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.EmailControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Globalization;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.MainUI.Compose;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

public partial class ComposeView : UserControl
{
    /// <summary>
    /// AllowExternalDrop is set to true only on a positive acknowledgement from the page; every
    /// failure path, including exceptions, returns without touching it.
    /// </summary>
    private async Task EnableBodyDropAsync()
    {
        try
        {
            // IsReady 만 쓴다.
            if (!Editor.IsReady) return;

            // 핸들러·상한을 반드시 정책 스크립트의 검증된 등록 경로로 보낸다 — 임의 스크립트 본문 금지.
            string optsJson = JsonSerializer.Serialize(
                JsonSerializer.Serialize(new { inline = false, maxBytes = 26214400L }));
            // optsJson is serialized twice, so the script receives a JSON string literal rather
            // than an object: the inner call yields {"inline":false,"maxBytes":26214400} and the
            // outer call wraps that in quotes with the inner quotes escaped. If the bridge
            // function is absent, the script returns its own {ok:false,reason:'no_bridge'}
            // acknowledgement, so the check below takes the failure path.
            string ack = await Editor.EvalStringAsync(
                "(window.__lanreraEnableBodyDrop ? window.__lanreraEnableBodyDrop(" + optsJson + ") : JSON.stringify({ok:false,reason:'no_bridge'}))");
            bool ok = false;
            if (!string.IsNullOrEmpty(ack))
            {
                using var doc = JsonDocument.Parse(ack);
                // Only a JSON true counts, so "ok":"true" or "ok":1 leaves ok false. An empty
                // acknowledgement also leaves ok false, and text that is not JSON makes Parse
                // throw into the catch below.
                ok = doc.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            }
            if (!ok)
            {
                // 등록 확인 실패 — 본문 드롭을 열지 않는다(본문 보호 우선).
                Serilog.Log.Warning("[Compose] 본문 드롭 리스너 확인 실패 — AllowExternalDrop 을 잠근 채로 둔다(본문 보호 우선)");
                return;
            }

            Editor.AllowExternalDrop = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Compose] 본문 드롭 개방 실패 — 드롭은 계속 불가(본문은 보호됨)");
        }
    }

    /// <summary>
    /// Handles messages posted by the editor page. Text starting with '{' is parsed as a JSON event
    /// and dispatched on its "type" string; any other text is matched as a bare signal word.
    /// Unknown types and signals fall through silently.
    /// </summary>
    private void OnEditorWebMessage(string raw)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(raw)) return;

            // JSON 메시지(드롭/이미지/링크 이벤트)
            if (raw[0] == '{')
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                // A message without a string "type" is dropped.
                if (!root.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String) return;
                var type = t.GetString();

                switch (type)
                {
                    case "lanreraBodyDrop":
                    {
                        // 경로 경유 드롭: 이 엔진에는 파일 경로가 없으므로 로그만 남긴다.
                        Serilog.Log.Warning("[Compose] 경로 경유 드롭 메시지가 왔다 — 이 엔진에는 경로가 없다. 페이지가 바이트 폴백을 안 탄 것이다");
                        break;
                    }
                    case "lanreraBodyDropBytes":
                    {
                        // The payload is copied into plain lists while root is still valid,
                        // because doc is disposed when this method returns. The fire-and-forget
                        // attach task below must therefore only see the copies. Despite its name,
                        // the first list holds name and data-URL pairs.
                        var (paths, failed) = ReadDroppedBytes(root);
                        _ = AttachDroppedBytesAsync((paths, failed));
                        break;
                    }
                    case "lanreraPickImage":
                        // "이미지 삽입" 툴바 버튼은 본문에 이미지를 넣지 않고 첨부 파일 선택창을 연다.
                        Dispatcher.UIThread.Post(
                            () => { _ = PickImagesAsAttachmentsAsync(); },
                            DispatcherPriority.Background);
                        break;
                    case "lanreraLinkPrompt":
                    {
                        // The current link is passed on only when the page sent it as a string;
                        // otherwise the prompt gets null.
                        string? existing = root.TryGetProperty("existingURL", out var el)
                                           && el.ValueKind == JsonValueKind.String
                                               ? el.GetString() : null;
                        Dispatcher.UIThread.Post(
                            () => { _ = PromptLinkAsync(existing); },
                            DispatcherPriority.Background);
                        break;
                    }
                    case "lanreraLinkSelectFirst":
                        // 링크 버튼을 선택 없이 눌렀다 — 안내 후 본문으로 포커스를 돌린다.
                        Dispatcher.UIThread.Post(() =>
                        {
                            // These two calls run together on the UI thread: the notice is shown
                            // first, then focus goes back to the editor body.
                            RichEditorLinkPrompt.InformSelectTextFirst();
                            Editor.FocusContent();
                        }, DispatcherPriority.Background);
                        break;
                    case "lanreraGhostDismissed":
                        // AI 초안 미리보기가 채택되지 않고 걷혔다 — 초안 문맥만 폐기한다.
                        Dispatcher.UIThread.Post(() => { _vm?.DismissAIDraft(); }, DispatcherPriority.Background);
                        break;
                }
                return;
            }

            // Bare signals arrive only as the exact words below; any other plain text is ignored.
            switch (raw)
            {
                case "body-dirty":
                    _vm?.MarkBodyDirty();
                    break;

                case "editor-escape":
                    // 본문이 포커스를 가진 동안 창 Esc 핸들러는 키 이벤트를 받지 못하므로
                    // 본문의 Esc 신호를 받아 같은 경로로 닫는다.
                    if (this.IsVisible)
                        Dispatcher.UIThread.Post(HandleEscape, DispatcherPriority.Background);
                    break;
            }
        }
        catch
        {
            // 본문 에코는 부가 기능 — 파싱 실패는 조용히 무시
        }
    }

    /// <summary>
    /// Splits a bytes-drop message into usable items and failed names. For
    /// {"items":[{"name":"a.png","dataUrl":"data:image/png;base64,AAAA"},{"name":"b.txt"}],"tooLarge":["c.zip"],"failed":[""]}
    /// the result is Items=[("a.png", that URL)] and Failed=["b.txt","c.zip"]. Absent or non-array
    /// keys simply add nothing.
    /// </summary>
    internal static (List<(string Name, string DataUrl)> Items, List<string> Failed) ReadDroppedBytes(JsonElement root)
    {
        var items = new List<(string Name, string DataUrl)>();
        var failed = new List<string>();

        if (root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                string? name = el.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() : null;
                string? dataUrl = el.TryGetProperty("dataUrl", out var d) && d.ValueKind == JsonValueKind.String
                    ? d.GetString() : null;

                // An item with no data URL counts as failed. A missing name becomes an empty
                // string here, unlike the name arrays below, which skip empty names.
                if (string.IsNullOrEmpty(dataUrl)) { failed.Add(name ?? string.Empty); continue; }
                items.Add((name ?? string.Empty, dataUrl!));
            }
        }

        // Names from tooLarge are appended before names from failed, after any failed items above.
        foreach (var key in new[] { "tooLarge", "failed" })
        {
            if (!root.TryGetProperty(key, out var names) || names.ValueKind != JsonValueKind.Array) continue;
            foreach (var el in names.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.String) continue;
                var name = el.GetString();
                if (!string.IsNullOrEmpty(name)) failed.Add(name!);
            }
        }

        return (items, failed);
    }

    /// <summary>
    /// The view model attaches each path in turn. An exception from any path ends the loop, so
    /// later paths in the list are not attached, and the warning is logged once.
    /// </summary>
    private async Task AttachDroppedPathsAsync(List<string> paths)
    {
        if (_vm == null || paths.Count == 0) return;

        try
        {
            foreach (var path in paths)
                await _vm.AddAttachmentFromPath(path);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Compose/Drop] 본문 드롭 첨부 실패");
        }
    }

    private async Task AttachDroppedBytesAsync(
        (List<(string Name, string DataUrl)> Items, List<string> Failed) payload)
    {
        // Each failed name is logged on its own, passed through LogPrivacy.ShapeFiles rather than
        // written raw.
        foreach (var name in payload.Failed)
            Serilog.Log.Warning("[Compose/Drop] 드롭 파일을 읽지 못했거나 상한 초과 — 건너뜀: {File}",
                LogPrivacy.ShapeFiles(new[] { name }));

        var paths = new List<string>();
        foreach (var (name, dataUrl) in payload.Items)
        {
            var bytes = DecodeDataUrl(dataUrl);
            // An empty decode is treated like a failed one, so zero-byte drops are logged and
            // never written to disk.
            if (bytes == null || bytes.Length == 0)
            {
                Serilog.Log.Warning("[Compose/Drop] data:URL 디코딩 실패 — 건너뜀: {File}",
                    LogPrivacy.ShapeFiles(new[] { name }));
                continue;
            }

            // Files are written one at a time. A null path means the write failed and was already
            // logged, so that item is just left out.
            var path = await WriteDropTempFileAsync(name, bytes);
            if (path != null) paths.Add(path);
        }

        // Only the files that were written successfully reach the view model, all in one batch.
        await AttachDroppedPathsAsync(paths);
    }

    /// <summary>
    /// Takes everything after the first "base64," marker, matched case-insensitively, and decodes
    /// it. For "data:text/plain;base64,QUJD" the payload after the comma is decoded.
    /// "data:text/plain,hi" has no marker and returns null, and malformed base64 makes
    /// FromBase64String throw, which also returns null.
    /// </summary>
    internal static byte[]? DecodeDataUrl(string dataUrl)
    {
        if (string.IsNullOrEmpty(dataUrl)) return null;

        int idx = dataUrl.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;

        try
        {
            return Convert.FromBase64String(dataUrl.Substring(idx + "base64,".Length));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes one dropped file into its own new folder under the app temp root, keeping the dropped
    /// name. Two drops both called "a.png" therefore land in different folders and neither
    /// overwrites the other. Returns the full path, or null after logging when any step throws.
    /// </summary>
    internal static async Task<string?> WriteDropTempFileAsync(string name, byte[] data)
    {
        try
        {
            // 원본 파일명을 유지하되 경로 분리자/금지문자는 떼어낸다.
            var safe = Path.GetFileName(name ?? string.Empty);
            if (string.IsNullOrWhiteSpace(safe)) safe = "dropped";
            foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');

            // The "N" format gives 32 hex digits with no hyphens, which makes a single folder-safe
            // path segment.
            var dir = Path.Combine(AppDataFolder.TempRoot, "BodyDrop", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            var full = Path.Combine(dir, safe);
            await File.WriteAllBytesAsync(full, data);
            return full;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Compose/Drop] 드롭 바이트 임시 파일 기록 실패: {File}", LogPrivacy.ShapeFiles(new[] { name }));
            return null;
        }
    }

    private async Task<string> GetHtmlAsync()
    {
        // Returns an empty string when the editor is not ready, when window.quill is absent, or
        // when the script call throws.
        if (!_editorReady || !Editor.IsReady)
            return string.Empty;

        try
        {
            return await Editor.EvalStringAsync("window.quill ? window.quill.root.innerHTML : ''");
        }
        catch
        {
            return string.Empty;
        }
    }

    /// Shows the AI draft as a *preview* in the editor and focuses it. Returns false while
    /// the editor isn't ready.
    private async Task<bool> ShowGhostText(string html)
    {
        // Both the view's _editorReady flag and the control's IsReady must be set, the same gate
        // the editor helpers below use. Script errors from EvalBoolAsync are not caught here and
        // reach the caller.
        if (!_editorReady || !Editor.IsReady)
            return false;

        var ok = await Editor.EvalBoolAsync(RichEditorGhostDraft.ShowScript(html));
        // Focus moves to the body only when the page reports that the preview was shown.
        if (ok) Editor.FocusContent();
        return ok;
    }

    /// Hides the preview.
    private async void DismissGhostText()
    {
        // Being async void, the method is awaited by no one, so its own catch is the only error
        // handling. The script checks that the dismiss hook exists, so calling it with no preview
        // is a no-op.
        if (!_editorReady || !Editor.IsReady) return;
        try
        {
            await Editor.ExecuteScriptAsync("if(window.__owl_dismissGhostText){window.__owl_dismissGhostText();}");
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, at Debug level.
            Serilog.Log.Debug("[Compose] AI 초안 미리보기 접기 실패 code={Code}", ex.GetType().Name);
        }
    }

    /// Clears the editor's contents.
    private async void ClearEditorBody()
    {
        if (!_editorReady || !Editor.IsReady) return;
        try
        {
            // setContents([]) replaces the Quill document with an empty one; any failure is
            // swallowed.
            await Editor.ExecuteScriptAsync("if(window.quill){window.quill.setContents([]);}");
        }
        catch { }
    }

    /// Queues the agent's draft body for the editor and flushes it.
    public void ApplyAgentDraftBody(string htmlBody)
    {
        // An empty body is ignored, which leaves any earlier queued body in place. Otherwise the
        // new body replaces what was queued, and the flush is started without awaiting it.
        if (string.IsNullOrEmpty(htmlBody)) return;
        _pendingAgentBodyHtml = htmlBody;
        _ = FlushPendingAgentBodyAsync();
    }

    // ═══════════ UI sync ═══════════

    private void SyncEditorHostVisibility()
    {
        if (EditorHostFrame == null) return;
        // The editor host is hidden while an exit confirmation is pending or while the
        // fold-and-fly animation plays.
        EditorHostFrame.IsVisible = _confirmKind == ComposeConfirmKind.None
                                    && !_foldAndFlyPlaying;
    }

    /// <summary>
    /// Puts the controls back to their defaults: the attachment and card toggles on, the AI draft,
    /// extra fields and account toggles off, no confirmation showing, and a fresh date. An
    /// exception partway through is swallowed, so controls after the failing step keep their old
    /// values.
    /// </summary>
    private void ResetViewState()
    {
        try
        {
            AiPromptBox.Text = string.Empty;
            AiDraftToggle.IsChecked = false;
            ExtraFieldsToggle.IsChecked = false;
            AttachToggle.IsChecked = true;
            CardToggle.IsChecked = true;
            AccountToggle.IsChecked = false;
            HideConfirm();
            BarDateText.Text = FormatBarDate();
        }
        catch { }
    }

    /// Info button: toggles the popup with the email's details and fills the icon while open.
    private void OnHeaderInfoClick(object? sender, RoutedEventArgs e)
    {
        // The popup reads DataContext rather than _vm, so it does nothing unless a
        // ComposeViewModel is the data context.
        if (DataContext is not ComposeViewModel vm) return;

        if (HeaderInfoPopup.IsOpen)
        {
            HeaderInfoPopup.IsOpen = false;
            return;
        }

        // The details row is rebuilt on each opening, so the popup reflects the draft as it is
        // now.
        HeaderDetails.Email = vm.HeaderDetailsRow();
        HeaderInfoIcon.Symbol = "info.circle.fill";
        HeaderInfoPopup.IsOpen = true;
    }

    private void OnHeaderInfoClosed(object? sender, EventArgs e)
    {
        // Runs however the popup closed, whether by a second click or a light dismiss, and always
        // restores the outline icon.
        HeaderInfoIcon.Symbol = "info.circle";
    }

    /// Formats the bar's date through the app's email locale, falling back to plain
    /// formatting in the current culture.
    private static string FormatBarDate()
    {
        // Uses the "f" pattern, full date with short time. The plain culture format is the
        // fallback when the locale service is missing or throws.
        var now = DateTimeOffset.Now;
        try
        {
            var formatter = AppServices.Get<EmailLocale>();
            if (formatter != null)
                return formatter.Format(now, "f");
        }
        catch { }
        return now.LocalDateTime.ToString("f", CultureInfo.CurrentCulture);
    }

    private void ApplyInfoToggleState()
    {
        // Comparing with true also covers a null view model, which removes the "open" class.
        if (_vm?.ShowInfoPanel == true)
            InfoToggleButton.Classes.Add("open");
        else
            InfoToggleButton.Classes.Remove("open");
    }

    private void OnToKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter commits the field's typed text. The Cc and Bcc handlers below differ only in the
        // field key they pass.
        if (e.Key == Key.Enter)
        {
            _vm?.CommitRecipient("to");
            e.Handled = true;
        }
    }

    private void OnCcKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _vm?.CommitRecipient("cc");
            e.Handled = true;
        }
    }

    private void OnBccKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _vm?.CommitRecipient("bcc");
            e.Handled = true;
        }
    }

    /// <summary>
    /// Acts only while suggestions are shown, and only on Up, Down and Enter. When
    /// CommitHighlightedSuggestion returns false, Enter is left unhandled, so the event keeps
    /// routing to other handlers.
    /// </summary>
    private void OnSuggestionNavKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = _vm;
        if (vm == null || !vm.HasSuggestions) return;

        switch (e.Key)
        {
            case Key.Up:
                vm.MoveSuggestionHighlight(-1);
                break;
            case Key.Down:
                vm.MoveSuggestionHighlight(1);
                break;
            case Key.Enter:
                if (!vm.CommitHighlightedSuggestion()) return;
                break;
            default:
                return;
        }

        e.Handled = true;
        // The list is scrolled after every handled key, Enter included.
        BringHighlightedSuggestionIntoView();
    }

    private void BringHighlightedSuggestionIntoView()
    {
        // With no view model the index is -1, and nothing is scrolled.
        var index = _vm?.HighlightedSuggestionIndex ?? -1;
        if (index < 0 || _vm == null) return;

        // Any suggestion field other than Cc or Bcc falls back to the To list.
        ItemsControl list = _vm.ActiveSuggestionField switch
        {
            SuggestionField.Cc => CcSuggestionsList,
            SuggestionField.Bcc => BccSuggestionsList,
            _ => ToSuggestionsList,
        };

        // Posted at Loaded priority so the list's containers exist after layout.
        // ContainerFromIndex can still return null, hence the null-conditional call.
        Dispatcher.UIThread.Post(() =>
        {
            var container = list.ContainerFromIndex(index);
            container?.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private void OnToTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_vm == null || sender is not TextBox tb) return;
        // The view model refreshes suggestions from the raw text before the delimiter check below
        // can rewrite the buffer.
        _vm.RecipientTextChanged(tb.Text ?? string.Empty);
        TryCommitDelimited(tb, "to");
    }

    private void OnCcTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_vm == null || sender is not TextBox tb) return;
        _vm.CcBccTextChanged(tb.Text ?? string.Empty, SuggestionField.Cc);
        TryCommitDelimited(tb, "cc");
    }

    private void OnBccTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_vm == null || sender is not TextBox tb) return;
        _vm.CcBccTextChanged(tb.Text ?? string.Empty, SuggestionField.Bcc);
        TryCommitDelimited(tb, "bcc");
    }

    /// <summary>
    /// A trailing comma or space commits the text before it. "ann," sets the buffer to "ann" and
    /// commits it, while " ," only clears the buffer. The check is skipped while suggestions are
    /// showing, so a space typed during a search stays in the text.
    /// </summary>
    private void TryCommitDelimited(TextBox tb, string field)
    {
        if (_vm == null || _vm.HasSuggestions) return;

        var t = tb.Text ?? string.Empty;
        if (t.Length == 0) return;

        char last = t[^1];
        if (last != ',' && last != ' ') return;

        var raw = t.Substring(0, t.Length - 1).Trim();
        if (raw.Length == 0)
        {
            SetBuffer(field, string.Empty);
            return;
        }

        SetBuffer(field, raw);
        _vm.CommitRecipient(field);
    }

    /// <summary>
    /// Any field key other than "cc" or "bcc" writes the To buffer.
    /// </summary>
    private void SetBuffer(string field, string value)
    {
        if (_vm == null) return;
        switch (field)
        {
            case "cc": _vm.Cc = value; break;
            case "bcc": _vm.Bcc = value; break;
            default: _vm.To = value; break;
        }
    }

    private void OnToFocused(object? sender, FocusChangedEventArgs e)
    {
        // Each field loads its own frequent contacts when it gains focus, so suggestions can
        // appear before anything is typed.
        _vm?.LoadFrequentContacts(SuggestionField.To);
    }

    private void OnCcFocused(object? sender, FocusChangedEventArgs e)
    {
        _vm?.LoadFrequentContacts(SuggestionField.Cc);
    }

    private void OnBccFocused(object? sender, FocusChangedEventArgs e)
    {
        _vm?.LoadFrequentContacts(SuggestionField.Bcc);
    }

    private void OnToLostFocus(object? sender, RoutedEventArgs e)
    {
        // Leaving the field commits the typed text only when no suggestions are showing; otherwise
        // the text stays for the suggestion list.
        if (_vm is { HasSuggestions: false })
            _vm.CommitRecipient("to");
    }

    private void OnCcLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_vm is { HasSuggestions: false })
            _vm.CommitRecipient("cc");
    }

    private void OnBccLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_vm is { HasSuggestions: false })
            _vm.CommitRecipient("bcc");
    }

    private void OnComposeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HandleEscape();
        }
    }

    /// <summary>
    /// Each Esc closes one layer, in this order: the AI draft popup, then the account popup, then a
    /// pending confirmation, then the suggestions. Only when none of these is open does it close
    /// the compose view. The popups are closed by unchecking their toggles.
    /// </summary>
    private void HandleEscape()
    {
        if (AiDraftPopup.IsOpen)
        {
            AiDraftToggle.IsChecked = false;
            return;
        }

        if (AccountPopup.IsOpen)
        {
            AccountToggle.IsChecked = false;
            return;
        }

        // Exit confirm pending: Esc cancels it and returns to editing.
        if (_confirmKind != ComposeConfirmKind.None)
        {
            CancelConfirm();
            return;
        }

        if (_vm is { HasSuggestions: true })
        {
            _vm.ClearSuggestionsPublic();
            return;
        }

        RequestClose();
    }

    // ═══════════ Click-away dismissal ═══════════

    private void AttachOutsideClickWatch()
    {
        // Moves the press watcher to the current top level and unhooks any previous one. Removing
        // before adding keeps repeated attaches from registering the handler twice. The tunnel
        // strategy with handled events included means the watcher sees every press before child
        // controls can swallow it.
        var tl = TopLevel.GetTopLevel(this);
        if (tl == null) return;

        if (_watchedTopLevel != null && !ReferenceEquals(_watchedTopLevel, tl))
            _watchedTopLevel.RemoveHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed);

        _watchedTopLevel = tl;
        tl.RemoveHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed);
        tl.AddHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed, RoutingStrategies.Tunnel, true);
    }

    private void DetachOutsideClickWatch()
    {
        if (_watchedTopLevel == null) return;
        _watchedTopLevel.RemoveHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed);
        _watchedTopLevel = null;
    }

    /// <summary>
    /// A press anywhere outside the three suggestion panels and the three recipient inputs clears
    /// the suggestions.
    /// </summary>
    private void OnTopLevelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is not { HasSuggestions: true }) return;
        if (e.Source is not Visual src) return;

        if (IsWithin(src, ToSuggestionsPanel) || IsWithin(src, CcSuggestionsPanel) || IsWithin(src, BccSuggestionsPanel)) return;
        if (IsWithin(src, ToInput) || IsWithin(src, CcInput) || IsWithin(src, BccInput)) return;

        _vm.ClearSuggestionsPublic();
    }

    /// <summary>
    /// Walks up the visual parents from node; a null root is never matched.
    /// </summary>
    private static bool IsWithin(Visual node, Visual? root)
    {
        if (root == null) return false;
        for (Visual? v = node; v != null; v = v.GetVisualParent())
            if (ReferenceEquals(v, root)) return true;
        return false;
    }

    // ═══════════ Add Attachment ═══════════

    /// <summary>
    /// Native file picker for the message body's "Image" toolbar button. The chosen images join
    /// the attachment strip through the same path the paperclip flow uses; nothing is inserted
    /// into the body.
    /// </summary>
    private async Task PickImagesAsAttachmentsAsync()
    {
        // Images go through the same AddAttachmentFromPath call as the paperclip. Picked items
        // without a local file path are skipped. Exceptions are swallowed, so attachments added
        // before a failure stay.
        if (_vm == null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;

        try
        {
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = true,
                Title = AppCopy.L("compose.insertImage"),
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(AppCopy.L("card.image"))
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp", "*.tif", "*.tiff", "*.svg" }
                    }
                }
            });

            foreach (var file in files)
            {
                var localPath = file.TryGetLocalPath();
                if (string.IsNullOrEmpty(localPath)) continue;
                await _vm.AddAttachmentFromPath(localPath);
            }
        }
        catch { }
    }

    private async void OnAttachClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;

        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;

        try
        {
            // Same flow as the image picker, but with no type filter, so any file can be chosen.
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = true,
                Title = AppCopy.L("compose.attachFile")
            });

            foreach (var file in files)
            {
                var localPath = file.TryGetLocalPath();
                if (string.IsNullOrEmpty(localPath)) continue;
                await _vm.AddAttachmentFromPath(localPath);
            }
        }
        catch { }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when the drag carries files; anything else shows no drop effect.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private async void OnFilesDropped(object? sender, DragEventArgs e)
    {
        if (_vm == null) return;

        try
        {
            // A null file list leaves the event unhandled. Handled is set before the await, while
            // the drop event is still being routed.
            var items = e.DataTransfer.TryGetFiles();
            if (items == null) return;
            e.Handled = true;

            foreach (var item in items)
            {
                var localPath = item.TryGetLocalPath();
                if (string.IsNullOrEmpty(localPath)) continue;
                await _vm.AddAttachmentFromPath(localPath);
            }
        }
        catch { }
    }

    private void OnAttachmentChipClick(object? sender, RoutedEventArgs e)
    {
        // sender 가 캡슐(버튼) 자체일 때만 — ×(삭제) 버튼으로 버블된 클릭은 여기서 거른다.
        if (!ReferenceEquals(e.Source, sender)) return;
        if (sender is not Control c || c.DataContext is not AttachmentItem item) return;

        // 보낼 때 쓰는 SandboxPath(없으면 원본) — 전송 정본 파일을 미리본다.
        var path = string.IsNullOrEmpty(item.SandboxPath) ? item.Path : item.SandboxPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Serilog.Log.Information("[Compose] 첨부 미리보기 건너뜀 — 파일 없음");
            return;
        }

        // 첨부 미리보기는 별도 창으로 띄운다.
        if (!Lanrera.Avalonia.Views.EmailControl.AttachmentPreviewSheet.Present(this, path))
            Serilog.Log.Warning("[Compose] 첨부 미리보기 창을 못 띄움");
    }
}
