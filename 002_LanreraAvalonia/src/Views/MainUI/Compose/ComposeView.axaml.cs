using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.EmailControl;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.Compose;

namespace Lanrera.Avalonia.Views.MainUI.Compose
{
    /// <summary>
    /// 메일 작성 화면 — v1 ComposeView.xaml(v1.9.5 UI) 패리티.
    ///
    /// 본문 에디터는 Quill(HTML) 그대로 재사용한다. 웹뷰 호스트만 Wpf.WebView2 → HtmlViewHost
    /// (Windows=WebView2, macOS=WKWebView)로 갈아 끼운다. HTML 에디터는 OS 웹뷰가 아니라
    /// 앱이 번들하는 HTML 조각이라(02 명세 2.3) 번들 방식이 그대로 통한다. 에디터 자산은
    /// 프로젝트 _quill_build/dist → Resources/Editor(복사)로 배포한다(04 명세 7.2).
    /// 문서(setContent/getContent)가 호스트 웹메시지로 돌아오고, toolbar.html은 그 메시지를
    /// postMessage(WebView2)·invokeCSharpAction(WKWebView)로 다시 부른다. JS 원인은 WebView2
    /// 전용 window.chrome.webview였고, macOS에서는 래퍼 계약상 설치만 하고 무동작이었다.
    /// JS 쪽 양쪽 경로는 lanreraBridge shim(EditorBridge)에 묶어 두고(다른 호스트에 같은 반쪽을
    /// 베끼지 않는다), 문서가 준비되면 여기서 주입한다.
    ///
    /// 별도 OS 창이 아니라 메인 창 안에 겹쳐 뜨는 화면이다 — 메인 창의 웹뷰가 이미 점유돼 있어
    /// 창을 하나 더 띄우면 플랫폼마다 웹뷰 인스턴스가 겹친다(ADR-009/010). 주입을 받은 쪽에서
    /// 열고 CloseRequested로 닫는다(ComposeWindow가 하던 역할).
    /// </summary>
    public partial class ComposeView : UserControl
    {
        /// <summary>
        /// The view model in use; it may be replaced through DataContext, and hooks always follow
        /// the current instance.
        /// </summary>
        ComposeViewModel _vm;
        readonly List<CardRowItem> _cardRows = new();

        /// <summary>
        /// 붙어 있는 최상위(=메인 창). 화면 밖 클릭으로 팝오버를 닫는 데 쓴다.
        /// ⚠ Avalonia 팝오버 라이트 디스미스는 HostWindow 안에서만 바깥이다(Compose·자식
        ///   팝오버는 메인 창 visual tree에 매달려 있다) — 그래서 프리뷰 포인터 입력을 직접 받는다.
        /// </summary>
        TopLevel _watchedTopLevel;

        /// <summary>확인 대화상자가 어떤 종류로 열렸는지 기억한다.</summary>
        ComposeConfirmKind _confirmKind;

        public event EventHandler CloseRequested;
        public event EventHandler EditorReady;

        public ComposeViewModel ViewModel => _vm;

        /// <summary>
        /// Created in code rather than XAML and placed into EditorHost; every script, navigation
        /// and focus call goes through this host.
        /// </summary>
        readonly HtmlViewHost Editor;

        /// <summary>
        /// Length in milliseconds of the fold-and-fly animation played after sending, before the
        /// screen asks to close.
        /// </summary>
        const int FoldAndFlyMs = 340;
        bool _editorReady;
        /// <summary>초기화를 한 번이라도 시도했는지 — 준비되지 못했으면 다음 작성 세션에서 다시 시도한다.</summary>
        bool _editorInitAttempted;
        /// <summary>초기화 진행 중 — 중복 시도를 막는다.</summary>
        bool _editorInitInProgress;
        /// <summary>네비게이션 핸들러는 한 번만 붙인다 — 중복 부착 금지.</summary>
        bool _editorWired;
        /// <summary>
        /// Set after the first successful editor load so the clean baseline is taken only once,
        /// after signatures and other painting have landed in the editor.
        /// </summary>
        bool _editorBaselineDone;
        /// <summary>우리가 열어 둔 에디터 로컬 파일(Resources/Editor/editor.html) 경로 — 네비게이션 화이트리스트.</summary>
        string _editorLocalPath;
        /// <summary>
        /// Records a focus request made before the editor was ready; navigation completion honours
        /// it once Quill is present.
        /// </summary>
        bool _focusBodyWhenReady;
        /// <summary>
        /// Holds a body that arrived before the editor could accept it, so it can be injected once
        /// Quill is loaded.
        /// </summary>
        string _pendingAgentBodyHtml;
        bool _foldAndFlyPlaying;
        static Action<object> _sharedCallback;

        /// <summary>엔진별 메시지 경로(invokeCSharpAction / chrome.webview)를 묶는 lanreraBridge shim.</summary>
        const string EditorBridge =
            "(function(){\n" +
            "/* ⚠\uFE0F 이 shim 안에서만 엔진 API(window.chrome.webview / invokeCSharpAction)를 직접 부른다.\n" +
            "   다른 곳에서 부르면 그 HTML 이 엔진에 묶인다. 그리고 여기를 lanreraBridge.post 로 바꾸면\n" +
            "   자기 자신을 무한 호출한다(2026-09-09 실수 — 일괄 치환이 이 줄까지 건드렸다). */\n" +
            "if(window.lanreraBridge)return;\n" +
            "var B={onMessage:null};\n" +
            "B.post=function(o){try{\n" +
            "  if(window.invokeCSharpAction){window.invokeCSharpAction(typeof o==='string'?o:JSON.stringify(o));return;}\n" +
            "  if(window.chrome&&window.chrome.webview){window.chrome.webview.postMessage(o);return;}\n" +
            "}catch(e){}};\n" +
            "B.deliver=function(d){try{\n" +
            "  var o=(typeof d==='string')?JSON.parse(d):d;\n" +
            "  if(B.onMessage)B.onMessage(o);\n" +
            "}catch(e){}};\n" +
            "try{if(window.chrome&&window.chrome.webview){\n" +
            "  window.chrome.webview.addEventListener('message',function(e){B.deliver(e.data);});\n" +
            "}}catch(e){}\n" +
            "window.lanreraBridge=B;\n" +
            "})();";

        /// <summary>
        /// Order matters: the editor host must exist before anything hooks the view model, because
        /// the view model receives delegates that script the editor.
        /// </summary>
        public ComposeView()
        {
            InitializeComponent();
            ApplyItemTemplates();
            Editor = new HtmlViewHost();
            EditorHost.Content = Editor;

            _vm = AppServices.Get<ComposeViewModel>();
            // The service lookup may return nothing; in that case DataContext is left for the host
            // to set, and OnDataContextChanged picks it up.
            if (_vm is not null)
                DataContext = _vm;
            DataContextChanged += OnDataContextChanged;

            // 폴더접기 3개 — 열림/닫힘 애니메이션은 XAML 트리거가 한다(SetOpen이 open 클래스만 바꾼다).
            ExtraFieldsToggle.IsCheckedChanged += delegate { SetOpen(ExtraFields, ExtraFieldsToggle.IsChecked == true); };
            // Each toggle drives its panel through the open class only; the three SetOpen calls
            // after the handlers bring the panels in line with the toggles' initial checked state.
            AttachToggle.IsCheckedChanged += delegate { SetOpen(AttachBody, AttachToggle.IsChecked == true); };
            CardToggle.IsCheckedChanged += delegate { SetOpen(CardBody, CardToggle.IsChecked == true); };
            SetOpen(ExtraFields, ExtraFieldsToggle.IsChecked == true);
            SetOpen(AttachBody, AttachToggle.IsChecked == true);
            SetOpen(CardBody, CardToggle.IsChecked == true);

            AccountToggle.IsCheckedChanged += delegate { AccountPopup.IsOpen = AccountToggle.IsChecked == true; };
            // Keeps the toggle in step when the popup closes by itself, for example through light
            // dismiss, so the next click opens it again instead of needing two clicks.
            AccountPopup.Closed += delegate { AccountToggle.IsChecked = false; };

            // AI 초안 패널 — 계정 팝오버와 같은 토글/닫힘 패턴.
            AiDraftToggle.IsCheckedChanged += delegate { AiDraftPopup.IsOpen = AiDraftToggle.IsChecked == true; };
            AiDraftPopup.Closed += delegate { AiDraftToggle.IsChecked = false; };

            // 화면으로 끌어온 파일을 받는다. 본문은 에디터 브리지가 맡는다.
            DragDrop.SetAllowDrop(this, true);
            // Direct and Bubble together catch drops aimed at the control itself as well as those
            // rising from child controls.
            AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DropEvent, OnFilesDropped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // 본문 편집 중 Escape는 에디터 훅(editor-escape)이 받는다(키 포커스가 거기 있다).
            // 여기는 주소 입력 등 나머지 영역의 키 몫 — Tunnel이라 자식 컨트롤보다 먼저 받는다.
            AddHandler(InputElement.KeyDownEvent, OnComposeKeyDown, RoutingStrategies.Tunnel);

            // 주소 입력 칸의 제안 목록 키보드 탐색.
            foreach (var input in new[] { ToInput, CcInput, BccInput })
                input.AddHandler(InputElement.KeyDownEvent, OnSuggestionNavKeyDown, RoutingStrategies.Tunnel);

            // Outside-click watching and editor start-up wait for Loaded, because the top-level
            // window is known only once the view is attached.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            HookViewModel();
            RebuildCardRows();
        }

        void OnDataContextChanged(object sender, EventArgs e)
        {
            // Ignores non-compose contexts and a re-set of the same instance, so handlers are
            // never attached twice.
            if (DataContext is not ComposeViewModel vm || ReferenceEquals(vm, _vm))
                return;
            // The old view model is unhooked first so its events no longer reach this view.
            UnhookViewModel();
            _vm = vm;
            HookViewModel();
            RebuildCardRows();
        }

        /// <summary>
        /// Hands the view model its editor callbacks and subscribes to it. Every subscription here
        /// must be undone in UnhookViewModel.
        /// </summary>
        void HookViewModel()
        {
            if (_vm is null) return;
            _vm.SetEditorBridge(GetHtmlAsync, ShowGhostText, ClearEditorBody);
            _vm.SetGhostDismisser(DismissGhostText);
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.OnSent += OnSentFromVm;
            // The card store is shared and outlives this view, so this handler must be removed on
            // unhook or it keeps the view alive.
            BusinessCardStore.Shared.Cards.CollectionChanged += OnCardsChanged;
            ApplyInfoToggleState();
        }

        void UnhookViewModel()
        {
            if (_vm is null) return;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.OnSent -= OnSentFromVm;
            BusinessCardStore.Shared.Cards.CollectionChanged -= OnCardsChanged;
        }

        void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 명함 풀 자체의 변화는 Cards.CollectionChanged가 맡는다.
            switch (e.PropertyName)
            {
                case nameof(ComposeViewModel.InsertedBusinessCard):
                    RebuildCardRows();
                    break;
                case nameof(ComposeViewModel.ShowInfoPanel):
                    ApplyInfoToggleState();
                    break;
            }
        }

        void OnCardsChanged(object sender, EventArgs e) => RebuildCardRows();

        /// <summary>폴더접기(0.18s easeOut)는 XAML 트리거가 — 코드가 여는 쪽에서 Height를 손대지 않는다(autosize Height와 충돌).</summary>
        static void SetOpen(Control panel, bool open) => panel.Classes.Set("open", open);



        // ── 보내기 종료 — 접기 → 비행 → 닫기 ──

        void OnSentFromVm() => Dispatcher.UIThread.Post(PlayFoldAndFlyThenClose);

        /// <summary>
        /// Clears transitions before the transform and opacity, so the reset snaps into place
        /// instead of animating back.
        /// </summary>
        static void ResetFoldAndFly(Control target)
        {
            target.Transitions = null;
            target.RenderTransform = null;
            target.Opacity = 1;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            AttachOutsideClickWatch();
            _ = EnsureEditorAsync();
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            DetachOutsideClickWatch();
        }

        /// <summary>
        /// Starts a fresh compose session on a reused view. The view model is reset before any
        /// prefill, so nothing from the previous message carries over.
        /// </summary>
        public void BeginSession(ComposeRequested request)
        {
            if (_vm is null)
                return;
            _vm.Reset();
            ResetViewState();

            // Retries only when an earlier attempt finished without becoming ready; a start still
            // in progress is left alone by EnsureEditorAsync's own guard.
            if (_editorInitAttempted && !_editorReady)
                _ = EnsureEditorAsync();// 이전 세션 초기화가 실패했었다면 이 세션에서 다시 시도한다.

            // The account is resolved before prefilling, so replies and forwards are built against
            // the chosen sender.
            _vm.ResolveSessionAccount(request?.AccountEmail);

            var src = request?.Source;
            if (src is not null)
            {
                switch (request.Mode)
                {
                    case ComposeMode.Reply:
                        _vm.PrefillReply(src, replyAll: false);
                        break;
                    case ComposeMode.ReplyAll:
                        _vm.PrefillReply(src, replyAll: true);
                        break;
                    case ComposeMode.Forward:
                        _vm.PrefillForward(src);
                        break;
                    case ComposeMode.Draft:
                        // Not awaited; the draft body may arrive after this method returns, which
                        // is why MarkClean below covers only the fields set synchronously.
                        _ = SeedDraftAsync(request); // 저장된 초안 본문을 불러와 에디터에 넣는다
                        break;
                }
            }
            _ = _vm.LoadAccountsAsync();// 다른 메일 계정 목록 = "보내는 사람" 선택지

            // 명함 기본값 — 기본 명함이 있으면 붙인다.
            if (_vm.InsertedBusinessCard is null)
            {
                var def = BusinessCardStore.Shared.DefaultCard;
                if (def is not null)
                    _vm.InsertBusinessCard(def);
            }

            _ = _vm.LoadInfoForComposeAsync();
            // Marks the prefilled state as unchanged, so closing an untouched reply does not ask
            // to discard it.
            _vm.MarkClean();
            // Posted at Input priority so focus moves after layout of the reset fields has run.
            Dispatcher.UIThread.Post(FocusBodyEditor, DispatcherPriority.Input);
        }

        async Task SeedDraftAsync(ComposeRequested request)
        {
            if (_vm is null) return;
            var h = await _vm.PrefillDraftAsync(request);
            if (!string.IsNullOrEmpty(h))
                ApplyAgentDraftBody(h); // 에디터 준비 전이면 보류했다가 준비 시 주입된다
        }

        void FocusBodyEditor()
        {
            if (!_editorReady)
            {
                _focusBodyWhenReady = true;
                return;
            }
            _focusBodyWhenReady = false;
            Editor.FocusContent();
            _ = Editor.ExecuteScriptAsync("window.quill && window.quill.focus();");
        }

        async Task EnsureEditorAsync()
        {
            // Re-entry guard: once ready, or while a start is in flight, further calls return at
            // once.
            if (_editorReady || _editorInitInProgress) return;
            _editorInitInProgress = true;
            _editorInitAttempted = true;
            try
            {
                // ⚠ 에디터 문서 위로 떨어진 파일 때문에 엔진이 다른 문서로 이동하지 않게 외부 드롭을 끈다.
                Editor.AllowExternalDrop = false;

                // The host instance lives as long as the view, so events are wired only once even
                // across retries.
                if (!_editorWired)
                {
                    Editor.PageMessage += OnEditorWebMessage;
                    Editor.NavigationCompleted += OnEditorNavigationCompleted;
                    Editor.NavigationStarting += OnEditorNavigationStarting;
                    Editor.NewWindowRequested += OnEditorNewWindowRequested;
                    _editorWired = true;
                }
                try
                {
                    await Editor.EnsureReadyAsync();
                }
                catch (Exception e) // 웹뷰 런타임 비정상 — 창은 열리게 둔다.
                {
                    Serilog.Log.Warning(e, "[Compose] 웹뷰 초기화 실패 — 다음 작성 세션에서 재시도");
                    _editorInitInProgress = false;// 진행 중 표시를 내린다 → 다음 세션에서 다시 시도한다.
                    _vm?.SetEditorReady(false);
                    EditorReady?.Invoke(this, EventArgs.Empty);
                    return;
                }
                if (!Editor.IsReady)
                {
                    // 웹뷰가 준비되지 않았다(타임아웃/만들기 실패).
                    Serilog.Log.Warning("[Compose] 웹뷰 미준비 — 다음 작성 세션에서 재시도");
                    _editorInitInProgress = false;// 진행 중 표시를 내린다 → 다음 세션에서 다시 시도한다.
                    _vm?.SetEditorReady(false);
                    EditorReady?.Invoke(this, EventArgs.Empty);
                    return;
                }
                // 번들된 에디터(Resources/Editor/editor.html)를 로컬 파일로 연다. 없으면 안내 문구를 띄운다.
                // 도착 판별은 이탈만 막는 화이트리스트로(OnEditorNavigationStarting).
                string localEditor = Path.Combine(AppContext.BaseDirectory, "Resources", "Editor", "editor.html");
                // A missing bundle shows a help page instead of the editor. _editorLocalPath stays
                // null, so IsEditorDocument accepts no file address at all.
                if (File.Exists(localEditor))
                {
                    _editorLocalPath = localEditor;
                    Editor.Navigate(new Uri(localEditor).AbsoluteUri);
                }
                else
                {
                    _editorLocalPath = null;
                    Editor.NavigateToString(
                        "<html><body style='background:#1C1C1E;color:#E8E8EC;font-family:\"Pretendard\",sans-serif;padding:16px'>"
                        + System.Net.WebUtility.HtmlEncode(AppCopy.L("compose.editorBundleMissing")) + "<br/><code>_quill_build/dist/</code> "
                        + System.Net.WebUtility.HtmlEncode(AppCopy.L("compose.editorBundleCopyHint")) + "</body></html>");
                }
            }
            catch (Exception e) // 파일 해소/내비게이션 실패 — 창은 열리게 둔다(제목·받는 사람·명함은 동작).
            {
                Serilog.Log.Warning(e, "[Compose] 에디터 내비게이션 실패 — 다음 작성 세션에서 재시도");
                _editorInitInProgress = false;// 진행 중 표시를 내린다 → 다음 세션에서 다시 시도한다.
                _vm?.SetEditorReady(false);
                EditorReady?.Invoke(this, EventArgs.Empty);
            }
        }

        // ── 본문 보호: 에디터 이탈 내비게이션 차단 ──

        void OnEditorNavigationStarting(HtmlViewHost.NavStarting e)
        {
            try
            {
                // An empty address, about:, data:, host documents and the exact bundled file pass;
                // every other navigation is cancelled so the typed body cannot be lost.
                if (IsEditorDocument(e.Uri))
                {
                    // 에디터 문서 안에서는 엔진 드롭을 꺼 둔다 — 본문 드롭은 에디터 브리지가 맡는다.
                    Editor.AllowExternalDrop = false;
                    return;
                }
                e.Cancel = true;
                // Only the scheme and a file part reach the log, not the full address.
                Serilog.Log.Warning("[Compose] 에디터 이탈 내비게이션 차단(본문 보호): {Uri}", (e.Uri ?? "-").Split(':')[0] + ":" + ActionLog.File(e.Uri));
            }
            catch { /* 판정 실패 — 내비게이션을 건드리지 않는다 */ }
        }

        /// <summary>새 창 요청 — 웹 링크는 기본 브라우저로 열고 나머지는 버린다. 요청은 항상 처리된 것으로 표시한다.</summary>
        void OnEditorNewWindowRequested(HtmlViewHost.NewWindowRequest e)
        {
            try
            {
                // Marked handled before any check, so the engine never opens a window of its own,
                // even when launching the browser throws.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = u.AbsoluteUri, UseShellExecute = true }); // 기본 브라우저로 연다 — 무시하지 않는다
                else
                    Serilog.Log.Warning("[Compose] 새 창 요청 버림 이유=scheme scheme={Scheme}", u?.Scheme ?? "-");
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning("[Compose] 새 창 요청 처리 실패 code={Code}", ex.GetType().Name);
            }
        }

        /// <summary>우리가 여는 에디터 문서인지 — 로컬 editor.html 파일 / about: / data: / 호스트 문서만 통과시킨다.</summary>
        bool IsEditorDocument(string uri)
        {
            // An empty address is treated as the current document.
            if (string.IsNullOrWhiteSpace(uri)) return true;
            if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return true;
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return true;
            if (HtmlViewHost.IsHostDocument(uri)) return true;
            var expected = _editorLocalPath;
            if (string.IsNullOrEmpty(expected)) return false;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || !u.IsFile) return false;
            try
            {
                // Both sides are normalised to full paths and compared without case, so different
                // spellings of the same file still match.
                return string.Equals(Path.GetFullPath(u.LocalPath), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// async void because it is an event handler; every failure below is caught, so the ready
        /// state is always set afterwards.
        /// </summary>
        async void OnEditorNavigationCompleted(bool isSuccess)
        {
            bool hasQuill = false;
            try
            {
                if (Editor.IsReady)
                {
                    // 엔진별 메시지 경로를 묶는 브리지 shim을 먼저 주입한다.
                    await Editor.ExecuteScriptAsync(EditorBridge);
                    // 본문 편집을 호스트에 알린다. text-change source=user만 통지한다(포맷·시스템 변경 제외).
                    await Editor.ExecuteScriptAsync(
                        "if(window.quill&&!window.__lanreraDirtyHook){window.__lanreraDirtyHook=1;" +
                        "window.quill.on('text-change',function(_d,_o,src){if(src==='user'&&window.lanreraBridge){lanreraBridge.post('body-dirty');}});}" +
                        // Esc는 엔진·플랫폼별로 처리가 다르다 — 캡처 단계에서 받아 호스트로 넘긴다.
                        "if(!window.__lanreraEscHook){window.__lanreraEscHook=1;document.addEventListener('keydown',function(ev){" +
                        "if(ev.key==='Escape'&&window.lanreraBridge){lanreraBridge.post('editor-escape');}" +
                        "},true);}");
                    // Readiness means Quill actually loaded, not just that navigation finished; a
                    // help page or failed script leaves the editor not ready and sending blocked.
                    hasQuill = await Editor.EvalBoolAsync("!!window.quill");
                }
            }
            catch { /* 웹뷰 통신 실패 — 준비되지 않은 상태로 */ }
            // Cleared on every outcome so a later session can retry.
            _editorInitInProgress = false;
            _editorReady = hasQuill;
            _vm?.SetEditorReady(hasQuill);
            if (!hasQuill)
                Serilog.Log.Warning("[Compose] Quill 미탑재 — 본문 회수 불가. 전송을 막고 다음 세션에서 재시도한다.");
            if (hasQuill)
                FlushPendingAgentBodyAsync();// 에이전트 본문이 에디터 로딩보다 먼저 도착한 경우 여기서 주입한다.
            if (hasQuill && _focusBodyWhenReady)
                FocusBodyEditor();
            // The baseline is taken once, after the editor holds its painted HTML, so signature
            // insertion does not count as an edit.
            if (hasQuill && !_editorBaselineDone)
            {
                // 페인팅(서명 등) 이후의 에디터 HTML을 기준선으로 찍는다.
                _vm?.MarkClean();
                _editorBaselineDone = true;
            }
            if (hasQuill)
            {
                try
                {
                    // The theme is read each time the document loads, so a reload picks up the
                    // current light or dark mode.
                    var theme = global::Avalonia.Application.Current?.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Dark ? "dark" : "light";
                    _ = Editor.ExecuteScriptAsync("window.__lanreraSetTheme && window.__lanreraSetTheme('" + theme + "')");
                }
                catch { }
            }
            EditorReady?.Invoke(this, EventArgs.Empty);
            // Body drops are enabled last, only after the ready event has been raised and Quill is
            // present.
            if (hasQuill)
                await EnableBodyDropAsync();
        }

    }
}
