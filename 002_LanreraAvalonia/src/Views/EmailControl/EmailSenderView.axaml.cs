using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Views.EmailControl;
using Serilog;
using System.ComponentModel;
using System.IO;
using System.Text.Json;

namespace Lanrera.Avalonia.Views.EmailControl
{
    public partial class EmailSenderView : UserControl
    {
        private EmailSenderViewModel? _vm;
        private TopLevel? _watchedTopLevel;
        private bool _committingDelimited;
        private bool _editorReady;
        private string? _pendingHtml;
        private string? _pendingGhostHtml;
        private HtmlViewHost Editor { get; }
        private HtmlViewHost Preview { get; }
        private bool _previewReady;
        private string? _pendingPreviewHtml;
        private bool _editorInitAttempted;
        private bool _editorFirstLoadDone;
        private string? _editorLocalPath;
        private bool _seedDelivered;
        private bool _fieldFillRequested;
        private int _htmlApplyInFlight;
        private HtmlViewHost? _agentPreview;
        private WebFlightCover? _flightEditor;
        private WebFlightCover? _flightPreview;
        private PointerPressedEventArgs? _chipPress;
        private Point _chipPressAt;
        private string? _draggingRecipient;

        public EmailSenderView()
        {
            // Added before InitializeComponent so styles scoped to this class apply while the XAML
            // loads.
            Classes.Add("lanreraProductThemeScope");
            InitializeComponent();
            Editor = new HtmlViewHost();
            EditorHost.Content = Editor;
            Preview = new HtmlViewHost();
            PreviewHost.Content = Preview;
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoadedAsync;

            AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DropEvent, OnFilesDropped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // 스크롤러 뷰포트가 커진 만큼 본문을 채워 넓혀 둔다 — 아래가 비지 않음
            ComposeScroller.SizeChanged += (_, e) => SyncComposeMinHeight(e.NewSize.Height);

            // ↑/↓/Enter는 제안 목록이 먼저 받는다 (Tunnel)
            foreach (var f in new[] { ToInput, CcInput, BccInput })
                f.AddHandler(InputElement.KeyDownEvent, OnSuggestionNavKeyDown, RoutingStrategies.Tunnel);

            WireRecipientDrop(RecipientRow, SuggestionField.To, ToDropMark);
            WireRecipientDrop(CcRow, SuggestionField.Cc, CcDropMark);
            WireRecipientDrop(BccRow, SuggestionField.Bcc, BccDropMark);

            // 껐을 때 입력해 둔 참조·숨은참조는 Send에 실리지 않게 비운다
            CcBccToggle.IsCheckedChanged += (_, _) =>
            {
                // Only an explicit uncheck resets, because IsChecked can also be null.
                if (CcBccToggle.IsChecked != true) _vm?.ResetCcBccExpansion();
            };
        }

        // ─────────────────────────────────────────────────────
        // ComposeScroller — 스크롤러 쪽으로 커지지 않는다
        // ─────────────────────────────────────────────────────
        // 부풀리지 않는다 = 스크롤러의 보이는 높이만 받아서 맞춘다.
        /// <summary>스크롤러 보이는 높이에서 폼 Margin(상·하)만 뺀다.</summary>
        private void SyncComposeMinHeight(double viewportHeight)
        {
            var m = ComposeRoot.Margin;
            // Clamped at 0 so a viewport smaller than the margins never gives a negative
            // MinHeight.
            var h = Math.Max(0, viewportHeight - m.Top - m.Bottom);
            // A half-pixel tolerance avoids re-setting MinHeight on sub-pixel size jitter, which
            // would trigger another layout pass.
            if (Math.Abs(ComposeRoot.MinHeight - h) > 0.5)
                ComposeRoot.MinHeight = h;
        }

        // ─────────────────────────────────────────────────────
        // DataContext wiring — split editor-bridge ownership
        // ─────────────────────────────────────────────────────
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // The old view model's handler is detached first, so a replaced DataContext stops
            // driving this view.
            if (_vm is not null)
                _vm.PropertyChanged -= OnVmPropertyChanged;

            _vm = DataContext as EmailSenderViewModel;
            if (_vm is null) return;

            _vm.SetEditorBridge(GetHtmlAsync, SetHtml, ShowGhostText, RemoveInlineImageFromEditor);
            _vm.SetGhostDismisser(DismissGhostText);
            _vm.SetFieldFillBridge(StartFieldFill, FocusNextField);
            _vm.PropertyChanged += OnVmPropertyChanged;

            if (_vm.IsPreviewHtmlMode)
                EnsureAgentPreview();
            SyncEditorHostVisibility();

            // If the editor finished loading before a view model was attached, its pending HTML is
            // delivered now that the bridge exists.
            if (_editorReady && !_seedDelivered)
                FlushPendingHtmlAsync();
        }

        private void OnVmPropertyChanged(object? s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(EmailSenderViewModel.RenderedHtmlPreview) or nameof(EmailSenderViewModel.IsMarkdown))
                RenderMarkdownPreview();
            if (e.PropertyName == nameof(EmailSenderViewModel.IsPreviewHtmlMode))
            {
                if (_vm?.IsPreviewHtmlMode == true) EnsureAgentPreview();
                // HTML로 자리를 다시 넘기면 Ghost는 에디터로 돌아왔으니 그 자리에서 꺼낸다
                else if (IsLoaded) StartEditorInitOnce();
            }
            if (e.PropertyName == nameof(EmailSenderViewModel.PreviewHtml)) RenderAgentPreview();
            if (e.PropertyName is nameof(EmailSenderViewModel.IsMarkdown) or nameof(EmailSenderViewModel.IsPreviewHtmlMode))
                SyncEditorHostVisibility();
        }

        /// <summary>
        /// 에디터(EditorHost) 가시성 — 자리는 True HTML(에디터)로 되돌아왔을 때만 에디터 호스트를 보인다.
        /// 그 외(Markdown / Rendered / Raw HTML)는 숨긴다. (B-요소2 1-(2) / B-3 2-(5))
        /// </summary>
        private void SyncEditorHostVisibility()
        {
            if (EditorHostFrame is null) return;
            // 본문 화면은 Agent — Designer가 왔으면 Designer, 아니면 Editor
            if (AgentPreviewFrame is not null)
                AgentPreviewFrame.IsVisible = _vm is { IsPreviewHtmlMode: true };
            var show = _vm is { IsMarkdown: false, IsPreviewHtmlMode: false };
            var wasHidden = !EditorHostFrame.IsVisible;
            EditorHostFrame.IsVisible = show;
            // 숨겨진 동안 시드가 도착하지 못했다 — 여기서 깨우지 않으면 보낸 HTML이 빈 채로 가
            if (show && wasHidden && !_seedDelivered) ResumeEditorAsync();
        }

        /// <summary>
        /// 이륙 — 자리를 옮기기 전에 본다(HANDOFF "@보고가 날면 이륙도 날린다").
        /// 여행하는 것은 이 화면이 아니라 인스턴스 — 비트맵 한 장(전송 페이드와 같은 방식).
        /// 보낸 뒤 뷰어는 사라지므로 내릴 자리가 없고, 붙은 자리에서 걷는다.
        /// </summary>
        public async Task BeginFlightAsync()
        {
            // Any earlier covers are removed first, so repeated calls don't stack bitmaps over the
            // hosts.
            EndFlight();
            _flightEditor = await WebFlightCover.CoverAsync(Editor, EditorHostFrame);
            _flightPreview = await WebFlightCover.CoverAsync(_agentPreview, AgentPreviewFrame);
        }

        public void EndFlight()
        {
            _flightEditor?.Remove();
            _flightEditor = null;
            _flightPreview?.Remove();
            _flightPreview = null;
        }

        private void RenderMarkdownPreview()
        {
            if (_vm is null) return;
            // 한 층이 아니라 머리말·보낸 사람이 붙은 문서 — 에이전트·속성창과 같은 모양
            var doc = _vm.PreviewDocument;
            // Until the preview host is ready, only the latest document is kept; it overwrites
            // earlier pending ones.
            if (!_previewReady) { _pendingPreviewHtml = doc; return; }
            // Navigation failures are swallowed so a preview error doesn't break compose.
            try { Preview.NavigateToString(doc); } catch { }
        }

        /// <summary>Designer 자리를 지금 처음 연다 — PreviewHtmlDocument는 DesignerPath가(쓸 때도, 드래그할 때도) 쓰는 바로 그 문서</summary>
        private void EnsureAgentPreview()
        {
            // Created once, on first use; later mode switches reuse the same host.
            if (_agentPreview is not null) return;
            _agentPreview = new HtmlViewHost { AllowExternalDrop = false };
            // 링크·type=email 단추 클릭을 기본 브라우저로 보낸다 — Designer 쪽도 우리가 이미 읽고 있다(보내면 Lanrera.Mail이 뜬다)
            _agentPreview.NavigationStarting += OnPreviewNavigationStarting;
            _agentPreview.NewWindowRequested += OnWebViewNewWindowRequested;
            AgentPreviewHost.Content = _agentPreview;
            RenderAgentPreview();
        }

        private void RenderAgentPreview()
        {
            // Nothing is navigated until both the host exists and a document is available.
            if (_agentPreview is null || _vm?.PreviewHtmlDocument is not { } html) return;
            _agentPreview.NavigateToString(html);
        }

        private void OnAttachmentRowTap(object? sender, PointerReleasedEventArgs e)
        {
            // 오른쪽 클릭은 빼낸다 — 행 전체를 잡으면 안에 둔 기본 메뉴(미리보기를 뺀)는 어떤 동작도 못 받는다.
            // 왼쪽 OnAttachmentOpenClick(기본 연결앱)과 같은 제외 — 둘이 따로 놀지 않으려면 같은 조건이다
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            // Tag carries the attachment's file path. A missing or deleted file is logged and
            // skipped rather than opened.
            if (sender is not Control { Tag: string path } || string.IsNullOrEmpty(path) || !File.Exists(path))
            { Log.Information("[작성뷰] 첨부 미리보기 건너뜀 — 파일 없음"); return; }
            // 미리보기는 리더와 한자리다 — 그림·표·PDF를 실제로 그리는 2번 창으로 간다
            if (!AttachmentPreviewSheet.Present(this, path))
                Log.Warning("[작성뷰] 첨부 미리보기 창을 못 띄움");
        }

        // ─────────────────────────────────────────────────────
        // TopLevel pointer watch
        // ─────────────────────────────────────────────────────
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (_vm is null) _vm = DataContext as EmailSenderViewModel;

            var top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            // A different TopLevel means the view was re-parented. The old handler is removed so
            // one press doesn't reach two windows' handlers.
            if (_watchedTopLevel is not null && !ReferenceEquals(_watchedTopLevel, top))
                _watchedTopLevel.RemoveHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed);
            _watchedTopLevel = top;
            // Tunnel lets this view see every press in the window before the control that was
            // pressed does.
            top.AddHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed, RoutingStrategies.Tunnel);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (_watchedTopLevel is not null)
            {
                _watchedTopLevel.RemoveHandler(InputElement.PointerPressedEvent, OnTopLevelPointerPressed);
                _watchedTopLevel = null;
            }
            base.OnDetachedFromVisualTree(e);
        }

        // ─────────────────────────────────────────────────────
        // Mode chip (HTML | Markdown | PreviewHTML) / account chip
        // ─────────────────────────────────────────────────────
        private void OnModeSelected(object? sender, RoutedEventArgs e)
        {
            if (sender is Control { Tag: string key } && Enum.TryParse<SenderMode>(key, out var mode))
                _vm?.SwitchModeCommand.Execute(mode);
        }

        private void OnAccountSelected(object? sender, RoutedEventArgs e)
        {
            if (sender is Control { Tag: string email })
                _vm?.SelectAccountCommand.Execute(email);
        }

        /// <summary>연락처·경로 제안이 떠 있으면 첫 Esc로 그것부터 닫는다 — 칸도 편지지도 그대로
        /// (key_input_layered.md §5: 팝업을 닫는 Esc는 Input이 소비, 창은 언어에 없다).
        /// 닫았으면 true — 호출한 쪽은 그 Esc를 더는 쓰지 않는다.</summary>
        private bool TryDismissSuggestionsOnEscape(KeyEventArgs e)
        {
            // Only Escape while suggestions are showing is consumed. Any other key returns false
            // so the caller handles it normally.
            if (e.Key != Key.Escape || _vm is not { HasSuggestions: true }) return false;
            _vm.DismissSuggestions();
            e.Handled = true;
            return true;
        }

        private void OnToKeyDown(object? sender, KeyEventArgs e)
        {
            if (TryDismissSuggestionsOnEscape(e)) return;
            if (e.Key == Key.Enter)
            {
                _vm?.CommitRecipient("to");
                e.Handled = true;
            }
        }

        private void OnCcKeyDown(object? sender, KeyEventArgs e)
        {
            if (TryDismissSuggestionsOnEscape(e)) return;
            if (e.Key == Key.Enter)
            {
                _vm?.CommitRecipient("cc");
                e.Handled = true;
            }
        }

        private void OnBccKeyDown(object? sender, KeyEventArgs e)
        {
            if (TryDismissSuggestionsOnEscape(e)) return;
            if (e.Key == Key.Enter)
            {
                _vm?.CommitRecipient("bcc");
                e.Handled = true;
            }
        }

        // ↑/↓/Enter → 제안 목록, Tunnel — 같은 칸에 이미 Enter 핸들러(칸 확정)가 붙어 있으니
        // 목록이 열렸을 때만 하이라이트 이동, 닫혀 있으면 건드리지 않는다. WorkspaceView의
        // OnInputKeyDown과 같은 모양(Tunnel + Handled).
        private void OnSuggestionNavKeyDown(object? sender, KeyEventArgs e)
        {
            // This runs in the Tunnel phase, ahead of the field's own KeyDown. It handles keys
            // only while suggestions are shown, so with the list closed, Enter reaches
            // OnToKeyDown/OnCcKeyDown/OnBccKeyDown and commits the typed text.
            if (_vm is not { HasSuggestions: true }) return;
            switch (e.Key)
            {
                case Key.Up: _vm.MoveSuggestionHighlight(-1); break;
                case Key.Down: _vm.MoveSuggestionHighlight(+1); break;
                // If nothing is highlighted to commit, the Enter is left unhandled so the field's
                // own Enter handler still commits the raw text.
                case Key.Enter: if (!_vm.CommitHighlightedSuggestion()) return; break;
                default: return;
            }
            e.Handled = true;
            BringHighlightedSuggestionIntoView();
        }

        private void BringHighlightedSuggestionIntoView()
        {
            var index = _vm?.HighlightedSuggestionIndex ?? -1;
            if (index < 0) return;
            // 보이는 드롭다운의 목록에서만 찾는다 — 닫힌 쪽의 같은 index를 건드리지 않으려고
            var list = CcPopover.IsOpen ? CcSuggestionsList : BccPopover.IsOpen ? BccSuggestionsList : ToSuggestionsList;
            // Posting at Loaded priority gives the list time to realise the item container, since
            // ContainerFromIndex returns null for items not yet generated.
            Dispatcher.UIThread.Post(() => list.ContainerFromIndex(index)?.BringIntoView(), DispatcherPriority.Loaded);
        }

        private void OnToLostFocus(object? sender, RoutedEventArgs e)
            => _vm?.CommitRecipientIfNeeded("to");

        // + 클릭 → 아래로 여는 칸 팝오버 (누적)
        private void OnAddRecipientClick(object? sender, RoutedEventArgs e)
        {
            var popover = PopoverFor((sender as Control)?.Tag as string);
            // The same + button toggles its popover, so a second click closes it, and closing then
            // commits through OnPopoverClosed.
            popover.IsOpen = !popover.IsOpen;
        }

        private Popup PopoverFor(string? field) => field switch
        {
            "cc" => CcPopover,
            "bcc" => BccPopover,
            _ => ToPopover,
        };

        private TextBox InputFor(string? field) => field switch
        {
            "cc" => CcInput,
            "bcc" => BccInput,
            _ => ToInput,
        };

        // 팝오버가 열리면 안쪽 입력칸을 바로 받아 적을 수 있게 한다
        private void OnPopoverOpened(object? sender, EventArgs e)
        {
            var input = InputFor((sender as Control)?.Tag as string);
            Dispatcher.UIThread.Post(
                () => input.Focus(NavigationMethod.Unspecified, KeyModifiers.None),
                DispatcherPriority.Loaded);
        }

        // 팝오버를 닫을 때 입력 중이던 주소를 받아 적는다(열어만 두고 놓쳐도 남게).
        private void OnPopoverClosed(object? sender, EventArgs e)
        {
            if (_vm is null) return;
            // A popover without a string Tag is treated as To, which matches PopoverFor and
            // InputFor.
            _vm.CommitRecipientIfNeeded(((sender as Control)?.Tag as string) ?? "to");
            _vm.DismissSuggestions();
        }

        private void OnCcLostFocus(object? sender, RoutedEventArgs e)
            => _vm?.CommitRecipientIfNeeded("cc");

        private void OnBccLostFocus(object? sender, RoutedEventArgs e)
            => _vm?.CommitRecipientIfNeeded("bcc");

        private void OnToTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            _vm?.RecipientTextChanged(tb.Text ?? string.Empty);
            TryCommitDelimited(tb, "to");
        }

        private void OnCcTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            _vm?.CcBccTextChanged(tb.Text ?? string.Empty, SuggestionField.Cc);
            TryCommitDelimited(tb, "cc");
        }

        private void OnBccTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            _vm?.CcBccTextChanged(tb.Text ?? string.Empty, SuggestionField.Bcc);
            TryCommitDelimited(tb, "bcc");
        }

        // Thunderbird처럼 콤마·세미콜론·스페이스가 들어오면 주소를 확정한다 —
        // 같은 문장에 주소가 둘 이상이어도(각각 커밋) 다음 주소로 몰아가지 않는다
        private void TryCommitDelimited(TextBox tb, string field)
        {
            if (_vm is null || _committingDelimited) return;
            var text = tb.Text ?? string.Empty;
            // With no delimiter present the text is left to the suggestion logic alone. text[^1]
            // below is reached only when the text is non-empty, since an empty string cannot
            // contain a delimiter.
            if (text.IndexOfAny(RecipientDelimiters) < 0) return;

            // 주소 하나를 '끝까지' 적은 뒤에만 확정한다
            var endsWithDelimiter = text[^1] is ' ' or ',' or ';';
            var tokens = text.Split(RecipientDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var commitUpTo = endsWithDelimiter ? tokens.Length : tokens.Length - 1;   // 마지막 토큰이 미완이면 남겨 둔다
            // Zero tokens to commit means either a single unfinished token or only delimiters. In
            // the delimiter-only case the buffer is cleared so a leftover "," or " " doesn't keep
            // suggestions alive.
            if (commitUpTo <= 0)
            {
                // 쓰던 주소를 지운 토큰은 돌려보낸다 — 남기면 지워도 제안이 되살아나
                if (tokens.Length == 0) SetRecipientBuffer(field, string.Empty);
                return;
            }

            var remainder = endsWithDelimiter ? string.Empty : tokens[^1];
            var committedRaw = new List<string>();
            // The guard is set before the view model's text properties are written, because
            // SetRecipientBuffer changes the bound TextBox. That fires TextChanged again, and
            // without the guard this method would re-enter on its own writes.
            _committingDelimited = true;
            try
            {
                for (int i = 0; i < commitUpTo; i++)
                {
                    // Each token is fed through the view model's buffer one at a time, so the same
                    // CommitRecipient path used by Enter handles it.
                    SetRecipientBuffer(field, tokens[i]);
                    _vm.CommitRecipient(field);
                    // After a commit, whatever is still in the buffer is a token that
                    // CommitRecipient did not take. It is collected so the user's text is handed
                    // back instead of being dropped.
                    var back = GetRecipientBuffer(field);          // 확정되지 못한 토큰은 돌아온다
                    if (back.Length > 0) committedRaw.Add(back);
                }
                // 확정되지 못하고 돌아온 토큰이 있는지
                var fellBack = committedRaw.Count > 0;
                if (remainder.Length > 0) committedRaw.Add(remainder);
                // Rejected tokens and the unfinished remainder are rejoined with ", " so the field
                // shows them as one delimited list, followed by the part still being typed.
                SetRecipientBuffer(field, string.Join(", ", committedRaw));
                // 주소 토큰이 없는 꼬리(완성된 이름)는 '끝까지 적은 구분자'가 확정한다
                if (fellBack && remainder.Length == 0)
                    _vm.CommitRecipient(field);
            }
            finally
            {
                _committingDelimited = false;
            }
            // The caret goes to the end because the buffer was rewritten under the user, and
            // typing should continue after the rebuilt text.
            tb.CaretIndex = tb.Text?.Length ?? 0;
        }

        private string GetRecipientBuffer(string field) => (field switch
        {
            "cc" => _vm?.CcText,
            "bcc" => _vm?.BccText,
            _ => _vm?.RecipientText,
        }) ?? string.Empty;

        private void SetRecipientBuffer(string field, string value)
        {
            if (_vm is null) return;
            switch (field)
            {
                case "cc": _vm.CcText = value; break;
                case "bcc": _vm.BccText = value; break;
                default: _vm.RecipientText = value; break;
            }
        }

        // 포커스가 닿은 칸의 추천 연락처를 불러온다(Inputs.md P2)
        private void OnToFocused(object? sender, FocusChangedEventArgs e)
            => _vm?.LoadFrequentContacts(SuggestionField.To);

        private void OnCcFocused(object? sender, FocusChangedEventArgs e)
            => _vm?.LoadFrequentContacts(SuggestionField.Cc);

        private void OnBccFocused(object? sender, FocusChangedEventArgs e)
            => _vm?.LoadFrequentContacts(SuggestionField.Bcc);
    }
}
