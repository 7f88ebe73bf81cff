/*
 * Runs a two-step export. RequestCodeAsync asks the server to mail a code. DownloadAsync then
 * fetches the archive with that code into a temporary file, asks where to save it, writes it
 * there, and confirms delivery. Busy disables both commands while one runs. _cts lets
 * CancelCommand abort the running request; when nothing is running, Cancel resets instead. Session
 * end, a new login and a cancelled save dialog all return the screen to its start through Reset.
 * Texts are looked up by localization key, fall back to the key itself, and are re-raised when the
 * language changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Settings;

/// <summary>
/// 설정의 "내 자료 내려받기" — 메일로 코드를 받아, 그 코드로 자료 묶음을 받아 고른 곳에 저장한다.
/// 저장까지 끝나면 서버에 받았다고 알린다. 로그인이 바뀌거나 세션이 끝나면 처음으로 돌아간다.
/// </summary>
public sealed partial class DataExportViewModel : ObservableObject
{
    /// <summary>
    /// Called at the start of each command; a null result means there is no client, and an offline
    /// error is shown.
    /// </summary>
    private readonly Func<DataExportClient?> _client;
    /// <summary>진행 중인 코드 요청·받기를 끊는다(취소 단추).</summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Every change to Busy re-evaluates CanExecute for both commands.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RequestCodeCommand), nameof(DownloadCommand))]
    private bool _busy;

    /// <summary>코드를 보냈는지 — 코드 입력 칸을 보인다.</summary>
    [ObservableProperty] private bool _codeSent;

    [ObservableProperty] private string? _sentTo;

    /// <summary>
    /// Download needs a non-blank code, so typing re-evaluates its CanExecute.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    private string _code = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))] private string? _noticeText;

    /// <summary>받은 바이트 수(진행 표시).</summary>
    [ObservableProperty] private long _receivedBytes;

    public bool HasError => ErrorText is not null;
    public bool HasNotice => NoticeText is not null;

    public string TitleText => L("dataExport.title");

    public string DescText => L("dataExport.desc");

    public string RequestCodeText => L("dataExport.requestCode");

    public string CodePlaceholderText => L("dataExport.codePlaceholder");

    public string DownloadText => L("dataExport.download");

    public string CancelText => L("common.cancel");

    public IAsyncRelayCommand RequestCodeCommand { get; }
    public IAsyncRelayCommand DownloadCommand { get; }
    /// <summary>받는 중이면 그 요청을 끊고(받던 묶음은 버려진다), 아니면 보낸 코드 상태를 비운다.</summary>
    public IRelayCommand CancelCommand { get; }

    /// <summary>
    /// Looked up on each use; when no manager is registered, L returns the key unchanged.
    /// </summary>
    private static LocalizationManager? Loc => AppServices.Get<LocalizationManager>();
    private static string L(string key) => Loc?.L(key) ?? key;
    private static string L(string key, params object[] args) => Loc?.L(key, args) ?? key;

    public DataExportViewModel(Func<DataExportClient?> client, EventBus bus)
    {
        _client = client;
        RequestCodeCommand = new AsyncRelayCommand(RequestCodeAsync, () => !Busy);
        // Download is allowed only when idle, after a code was sent, and with a non-blank code
        // typed in.
        DownloadCommand = new AsyncRelayCommand(DownloadAsync, () => !Busy && CodeSent && !string.IsNullOrWhiteSpace(Code));
        // While busy, Cancel only signals the token; the running command handles
        // OperationCanceledException and clears Busy itself.
        CancelCommand = new RelayCommand(() => { if (Busy) _cts?.Cancel(); else Reset(); });
        // 자료는 로그인한 사람의 것이다 — 세션이 끝나거나 다른 로그인이 되면 진행 중인 상태를 버린다.
        bus.On<SessionEndNotice>().Subscribe(_ => UiThread.Post(Reset));
        // Events may arrive off the UI thread, so Reset is posted back to it.
        bus.On<LoginCompleted>().Subscribe(_ => UiThread.Post(Reset));
        // 언어가 바뀌면 문구를 모두 다시 읽게 한다.
        if (Loc is { } loc) loc.LanguageDidChange += (_, _) => OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// CodeSent is not listed on its field attribute, so this handler re-evaluates Download by
    /// hand.
    /// </summary>
    partial void OnCodeSentChanged(bool value) => DownloadCommand.NotifyCanExecuteChanged();

    private async Task RequestCodeAsync()
    {
        // The offline check happens before Busy is set, so only the error text changes.
        if (_client() is not { } client)
        {
            ErrorText = L("dataExport.error.offline");
            return;
        }
        Busy = true;
        ErrorText = null;
        NoticeText = null;
        _cts = new CancellationTokenSource();
        try
        {
            var result = await client.RequestCodeAsync(_cts.Token);
            // A successful send shows the code field and clears any previously typed code.
            if (result.Outcome == DataExportOutcome.Sent)
            {
                CodeSent = true;
                SentTo = result.SentTo;
                Code = string.Empty;
                // The notice names the address only when the server returned a non-empty one.
                NoticeText = result.SentTo is { Length: > 0 } to
                    ? L("dataExport.codeSentTo", to)
                    : L("dataExport.codeSent");
            }
            else
            {
                ErrorText = ErrorFor(result.Outcome);
            }
            Log.Information("[Settings] 자료 내려받기 코드 요청 → {Outcome}", result.Outcome);
        }
        catch (OperationCanceledException)
        {
            // Cancelling leaves CodeSent and any earlier code state as they were.
            Log.Information("[Settings] 자료 내려받기 코드 요청 → 취소");
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task DownloadAsync()
    {
        if (_client() is not { } client)
        {
            ErrorText = L("dataExport.error.offline");
            return;
        }
        Busy = true;
        ErrorText = null;
        NoticeText = null;
        // Resets the progress count so it does not show a number left over from an earlier
        // download.
        ReceivedBytes = 0;
        _cts = new CancellationTokenSource();
        try
        {
            // The code is trimmed. Each progress value is posted to the UI thread before it is
            // assigned.
            var download = await client.DownloadAsync(Code.Trim(), bytes => UiThread.Post(() => ReceivedBytes = bytes), _cts.Token);
            // A missing temporary path is treated as failure even when the outcome is Ok; the
            // error key is then "dataExport.error.ok".
            if (download.Outcome != DataExportOutcome.Ok || download.TempPath is null)
            {
                ErrorText = ErrorFor(download.Outcome);
                Log.Information("[Settings] 자료 내려받기 → {Outcome}", download.Outcome);
                return;
            }

            // The suggested name carries the local date and time to the minute.
            var fileName = "lanrera-export-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip";
            // A null result means the user closed the save dialog.
            var destination = await UserShell.AskSavePathAsync(fileName, "ZIP (*.zip)", "zip");
            if (destination is null)
            {
                // 저장을 취소하면 받은 묶음은 버린다 — 다시 받으려면 새 코드를 받는다.
                client.Discard(download.TempPath);
                Reset();
                Log.Information("[Settings] 자료 내려받기 → 저장 취소");
                return;
            }
            // On a failed write the state is not reset, so CodeSent and Code stay as they were.
            if (!client.SaveTo(download.TempPath, destination))
            {
                ExportNotice.SaveFailed();
                ErrorText = ErrorFor(DataExportOutcome.WriteFailed);
                return;
            }
            // Delivery is confirmed only when both a request id and a manifest hash came back, and
            // before the screen resets.
            if (download.RequestId is { } requestId && download.ManifestSha256 is { } sha)
                await client.ConfirmDeliveredAsync(requestId, sha);
            // Reset clears NoticeText, so the saved notice is set after it.
            Reset();
            NoticeText = L("dataExport.saved");
            Log.Information("[Settings] 자료 내려받기 → 저장함 bytes={Bytes}", download.Bytes);
        }
        catch (OperationCanceledException)
        {
            // 받던 임시 본은 클라이언트가 이미 지웠다 — 다시 받으려면 새 코드를 받는다.
            Reset();
            Log.Information("[Settings] 자료 내려받기 → 취소");
        }
        finally
        {
            Busy = false;
        }
    }

    private void Reset()
    {
        // Reset does not touch Busy or _cts; the commands' finally blocks handle Busy.
        CodeSent = false;
        SentTo = null;
        Code = string.Empty;
        ReceivedBytes = 0;
        ErrorText = null;
        NoticeText = null;
    }

    /// <summary>결과마다 보일 문구 — "dataExport.error.&lt;결과&gt;" 키.</summary>
    private static string ErrorFor(DataExportOutcome outcome)
    {
        var name = outcome.ToString();
        // Lower-cases the first letter of the outcome name; for example, WriteFailed gives
        // "dataExport.error.writeFailed".
        return L("dataExport.error." + char.ToLowerInvariant(name[0]) + name[1..]);
    }
}
