/*
 * Drives the problem-report window. The user picks when the problem happened, writes a
 * description, toggles extra content and attaches up to three images. Each of these changes starts
 * a debounced preview that composes a draft through the same DiagnosticBundleBuilder path used for
 * sending. Send and save-to-file both snapshot the current options, compose the bundle and save it
 * as a zip on the device, then either upload it with DiagnosticReportUploader or copy it to a
 * stream or path the window chose. A three-step phase (Editing, Working, Done) decides which
 * commands can run, and entering Working cancels any preview still in flight. After a stored
 * upload the user can delete the report on the server, which also tries to remove the local zip.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Settings;

/// <summary>
/// 문제 보고 창의 화면 단계. 편집 → 만드는 중/보내는 중 → 끝(보고 번호 또는 저장한 곳).
/// 만드는 값은 항상 진단 묶음이 갖고, 보내기와 파일로 저장은 그 만들어 둔 값을 고른다
/// </summary>
public sealed partial class ProblemReportViewModel : ObservableObject
{
    /// <summary>
    /// Resolved once when the type is initialized and may be null; L and LF then fall back to
    /// returning the key.
    /// </summary>
    static readonly LocalizationManager Loc = AppServices.Get<LocalizationManager>();
    /// <summary>
    /// Holds the report's state (report id, opened time, chosen incident time) across preview, send
    /// and save.
    /// </summary>
    private readonly DiagnosticBundleBuilder _builder;
    /// <summary>
    /// Null when no ApiClient is registered, which keeps the send command disabled and switches the
    /// consent hint text.
    /// </summary>
    private readonly DiagnosticReportUploader? _uploader;
    private readonly DiagnosticPendingReports? _pending;
    /// <summary>
    /// The last save whose status was Ok; ExportAsync and remote delete read its zip path.
    /// </summary>
    private DiagnosticSaveResult? _saved;
    /// <summary>
    /// Incremented by each preview run; only the run holding the latest number may write results.
    /// </summary>
    private int _previewSeq;
    /// <summary>
    /// Set once a send or save has produced an outcome, so closing afterwards is not logged as a
    /// cancellation.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Holds only a capture that CheckImage accepted; anything else leaves it null.
    /// </summary>
    private byte[]? _screenCapture;

    /// <summary>'직접 입력…' 항목의 분 값</summary>
    public const int CustomMinutes = -1;

    /// <summary>화면 캡처 한 장의 크기 상한</summary>
    public const int MaxImageBytes = 5242880;

    /// <summary>
    /// Never returns null: with no LocalizationManager, or a null lookup, the key itself is shown.
    /// </summary>
    static string L(string key)
        => Loc?.L(key) ?? key;

    /// <summary>
    /// Same fallback as L. Its shape matches the Func&lt;string, object[], string&gt; parameter of
    /// LogWindowText.
    /// </summary>
    static string LF(string key, params object[] args)
        => Loc?.L(key, args) ?? key;

    /// <summary>
    /// Label properties look up the localized text on every read.
    /// </summary>
    public string TitleText => L("problemReport.title");
    public string DescText => L("problemReport.desc");
    public string WhenText => L("problemReport.when");
    public string DescriptionText => L("problemReport.description");
    public string DescriptionPlaceholder => L("problemReport.descriptionPlaceholder");
    public string IncludeDetailText => L("problemReport.includeDetail");
    public string IncludeDetailDescText => L("problemReport.includeDetailDesc");
    public string IncludeOrgTraceText => L("problemReport.includeOrgTrace");
    public string IncludeOrgTraceDescText => L("problemReport.includeOrgTraceDesc");
    public string IncludeScreenCaptureText => L("problemReport.includeScreen");
    public string IncludeScreenCaptureDescText => L("problemReport.includeScreenDesc");
    /// <summary>같이 보낼 그림을 고르는 단추. 직접 쓴 글과 화면 캡처처럼 스스로 붙이는 선택 첨부다</summary>
    public string AttachImageText => L("problemReport.attachImage");
    public string RemoveImageText => L("problemReport.removeImage");

    /// <summary>표시만 줄인 보내는 항목이다. 보내는 이름·크기는 DiagnosticBundleBuilder가 정한다</summary>
    public ObservableCollection<ProblemReportImageRow> AttachedImages { get; } = [];

    /// <summary>
    /// Raw image bytes in the same order as AttachedImages, so RemoveImage can drop both at one
    /// index. These bytes, not the display rows, go into the bundle options.
    /// </summary>
    private readonly List<byte[]> _images = [];
    /// <summary>
    /// One-line notice for a rejected or unreadable image. It is cleared after a successful add or
    /// remove.
    /// </summary>
    [ObservableProperty] private string _imageNoticeText = string.Empty;

    public string PreviewText => L("problemReport.preview");
    public string PreviewSampleText => L("problemReport.previewSample");
    /// <summary>읽기 전용 값 뷰가 내용을 실제로 그릴 때만 나타나는 제목이다(보내기 묶음의 그 항목과 같은 내용)</summary>
    public string PreviewValuesText => L("problemReport.previewValues");
    public string ConsentText => L("problemReport.consent");
    /// <summary>보낼 수 없을 때(업로더 없음)는 보내기를 쓸 수 없다는 안내를 보인다</summary>
    public string ConsentHintText => _uploader != null ? L("problemReport.consentHint") : L("problemReport.sendUnavailable");

    public string SendText => L("compose.send");
    public string SaveFileText => L("problemReport.saveFile");
    public string CancelText => L("common.cancel");
    public string CloseText => L("common.close");
    public string ReportIdLabel => L("problemReport.reportId");
    public string CopyText => L("common.copy");
    public string SavedPathLabel => L("problemReport.savedPath");
    public string ExportText => L("problemReport.export");
    public string DeleteRemoteText => L("problemReport.deleteRemote");

    /// <summary>설정 → 도움말에서 그냥 여는 창이다(발생한 오류 없이)</summary>
    public ProblemReportViewModel() : this(ProblemReportOrigin.Settings, null) { }

    /// <summary>
    /// Reads the screen name once and uses it for both the state snapshot and Begin. The initial
    /// option and the detail toggle are assigned to fields, so their change hooks do not fire here
    /// and Begin's incident setting stands. The first preview is started without awaiting, and as
    /// run 1 it skips the debounce.
    /// </summary>
    public ProblemReportViewModel(ProblemReportOrigin origin, string? seedErrorCode)
    {
        var screen = SafeScreen();
        _builder = new DiagnosticBundleBuilder(
            new DiagnosticStateSnapshot(
                AppServices.Provider,
                screen));
        _uploader = AppServices.Get<ApiClient>() is { } api ? new DiagnosticReportUploader(api) : null;
        _pending = new DiagnosticPendingReports();
        WhenOptions = BuildWhenOptions();
        _selectedWhen = WhenOptions[0];
        // Detail lines default to on only when diagnostic mode is on; a failed read counts as off.
        _includeDetail = SafeDiagnosticOn();
        _builder.Begin(screen, ToModel(origin), seedErrorCode);
        RefreshPreviewAsync();
    }

    #region 문제 시점

    /// <summary>
    /// Changing this either applies a preset to the builder or fills and applies the custom date
    /// and time. IsCustomWhen is re-raised so the custom fields show or hide.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomWhen))]
    private ProblemReportWhenOption _selectedWhen;

    /// <summary>'직접 입력…'일 때만 쓰는 날짜 칸(DatePicker와 같은 날짜)·시간 칸(TimePicker와 같은 시각)</summary>
    [ObservableProperty] private DateTimeOffset? _customDate;
    [ObservableProperty] private TimeSpan? _customTime;

    /// <summary>'직접 입력…'을 고를 때 빈 칸을 채우는 동안에는 칸 변경으로 다시 적용하지 않는다</summary>
    private bool _fillingCustom;

    /// <summary>
    /// Injected variant with the same steps as the public constructor, except that the caller gives
    /// the screen name. With no pending store passed, a failed send never marks the report for a
    /// later retry.
    /// </summary>
    internal ProblemReportViewModel(DiagnosticBundleBuilder builder, DiagnosticReportUploader? uploader,
                                    string screen, ProblemReportOrigin origin = ProblemReportOrigin.Settings,
                                    string? seedErrorCode = null, DiagnosticPendingReports? pending = null)
    {
        _builder = builder;
        _uploader = uploader;
        _pending = pending;
        WhenOptions = BuildWhenOptions();
        _selectedWhen = WhenOptions[0];
        _includeDetail = SafeDiagnosticOn();
        _builder.Begin(screen, ToModel(origin), seedErrorCode);
        RefreshPreviewAsync();
    }

    /// <summary>WhenOptions에서 '직접 입력…' 항목이 SelectedWhen인지 참·거짓으로 펼침 — 펼침·접힘 자동 갱신</summary>
    public bool IsCustomWhen => SelectedWhen?.Minutes == CustomMinutes;

    /// <summary>'직접 입력…' 칸의 경계 — 보고를 연 때에서 되돌아볼 수 있는 만큼 앞부터 보고를 연 때까지</summary>
    public DateTimeOffset CustomMinYear => _builder.OpenedAt - DiagnosticBundleBuilder.MaxIncidentLookback;
    public DateTimeOffset CustomMaxYear => _builder.OpenedAt;

    /// <summary>
    /// 날짜·시간을 하나의 절대값으로 만들어 진단 묶음에 넘긴다
    /// </summary>
    private void ApplyCustomWhen()
    {
        // Both fields must hold a value. Either picker can be cleared to null, and then nothing is
        // applied.
        if (CustomDate is not { } day || CustomTime is not { } time)
            return;
        // .Date drops the picked value's own offset and time of day, leaving the wall-clock date;
        // adding the time gives an unspecified-kind local reading.
        var asRead = day.Date + time;                       // 고른 칸에 보이는 그대로의 현지 달력값
        // The offset is looked up for that moment, so a time on the other side of a
        // daylight-saving change gets the offset in force then, not today's.
        var offset = TimeZoneInfo.Local.GetUtcOffset(asRead); // 그날 그 시각의 현지 UTC 오프셋
        var chosen = new DateTimeOffset(asRead, offset);
        // SetIncidentAt returns the instant it actually kept. When that differs from the chosen
        // one, the note gets the clamped suffix.
        var effective = _builder.SetIncidentAt(chosen);
        // The note shows the kept instant converted to local time, formatted with the invariant
        // culture.
        var note = LF("problemReport.whenEffective", effective.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        if (effective != chosen)
            note += " " + L("problemReport.whenClamped");
        // Shown only for the custom option; choosing a preset clears it.
        IncidentText = note;
        RefreshPreviewAsync();
    }

    partial void OnSelectedWhenChanged(ProblemReportWhenOption value)
    {
        if (value is null)
            return;
        if (value.Minutes == CustomMinutes)
        {
            // Empty fields default to the report's opened time in local time, cut to whole
            // minutes. ??= keeps values entered on an earlier custom pick.
            var opened = _builder.OpenedAt.ToLocalTime();
            // While both fields are being filled, the two change hooks must not apply a
            // half-filled pair; ApplyCustomWhen then runs once. finally clears the flag even if a
            // setter throws.
            _fillingCustom = true;
            try
            {
                CustomDate ??= new DateTimeOffset(opened.Date, opened.Offset);
                CustomTime ??= new TimeSpan(opened.Hour, opened.Minute, 0);
            }
            finally
            {
                _fillingCustom = false;
            }

            ApplyCustomWhen();
            return;
        }

        IncidentText = string.Empty;
        // Preset minutes (0, 5 or 30) go straight to the builder.
        _builder.SetIncident(value.Minutes);
        RefreshPreviewAsync();
    }

    partial void OnCustomDateChanged(DateTimeOffset? value)
    {
        // Date or time edits apply only while the custom option is selected. Edits made under a
        // preset are kept and used at the next custom pick.
        if (IsCustomWhen && !_fillingCustom)
            ApplyCustomWhen();
    }

    partial void OnCustomTimeChanged(TimeSpan? value)
    {
        if (IsCustomWhen && !_fillingCustom)
            ApplyCustomWhen();
    }
    #endregion

    /// <summary>화면 캡처를 갖고 있는가</summary>
    public bool HasScreenCapture => _screenCapture is { Length: > 0 };

    /// <summary>
    /// 화면 캡처를 넘긴다. 비어 있거나 꼴이 맞지 않거나 너무 크면 버린다. 값은 로그에 남기지 않는다
    /// </summary>
    public void SetScreenCapture(byte[]? png)
    {
        // A null argument, or bytes CheckImage rejects, replace any earlier capture with null.
        _screenCapture = png is not null &&
                         DiagnosticBundleBuilder.CheckImage(png, out _) == DiagnosticImageCheck.Ok
            ? png
            : null;
        // HasScreenCapture is computed, so its change has to be raised by hand.
        OnPropertyChanged(nameof(HasScreenCapture));
        // Logs only when non-null bytes were dropped, giving their size in KB: for example
        // 6,000,000 bytes log as 5859 KB.
        if (png is not null && _screenCapture is null)
            Log.Information(
                "[문제 보고] 화면 캡처 버림 — report={Report} · {Kb}KB · 꼴 · 크기 상한({Mb}MB)",
                _builder.ReportId, png.Length / 1024,
                MaxImageBytes / (1024 * 1024));
    }

    /// <summary>사용자가 그림을 더 얹을 수 있는지 — 편집 중이고 아직 상한 미만일 때</summary>
    public bool CanAddImage => _phase == Phase.Editing && _images.Count < 3;

    /// <summary>
    /// 표시 이름과 메모리 바이트를 받아 사용자 첨부로 추가한다(파일 선택창과 바이트는 창 쪽이 읽음 — VM은 WPF를 모른다).
    /// 이름은 표시 전용이며 진단 묶음으로 나가지 않는다(보내는 이름은 빌더가 정한다).
    /// 보낼 수 없는 값(빈 값·꼴·상한)은 여기서 거절한다
    /// </summary>
    public bool AddImage(string displayName, byte[] bytes)
    {
        // Rejects when not in Editing or when three images are already attached.
        if (!CanAddImage)
        {
            ImageNoticeText = L("problemReport.imageRejected");
            Log.Information(
                "[문제 보고] 그림 붙이기 거절 — report={Report} · 이미 {N}장(상한 {Max})",
                _builder.ReportId, _images.Count, 3);
            return false;
        }

        // CheckImage both validates the bytes and gives the extension used for the fallback
        // display name.
        var check = DiagnosticBundleBuilder.CheckImage(bytes, out var ext);
        if (check != DiagnosticImageCheck.Ok)
        {
            ImageNoticeText = L("problemReport.imageRejected");
            Log.Information(
                "[문제 보고] 그림 붙이기 거절 — report={Report} · {Check} · {Kb}KB",
                _builder.ReportId, check.ToString(), (bytes?.Length ?? 0) / 1024);
            return false;
        }

        // The bytes are added before naming, so Count already includes this image: an unnamed
        // third image is shown as image-3.<ext>.
        _images.Add(bytes!);
        var name = string.IsNullOrWhiteSpace(displayName) ? $"image-{_images.Count}.{ext}" : displayName.Trim();
        // A name that TextClip.Prefix shortens to 40 gets an ellipsis; shorter names stay
        // unchanged.
        var clipped = TextClip.Prefix(name, 40);
        if (clipped.Length < name.Length)
            name = clipped + "…";
        AttachedImages.Add(new ProblemReportImageRow(name, FormatBytes(bytes!.Length)));
        ImageNoticeText = string.Empty;
        // CanAddImage is computed and turns false at three images, so it is raised by hand.
        OnPropertyChanged(nameof(CanAddImage));
        Log.Information(
            "[문제 보고] 그림 붙임 — report={Report} · {Ext} · {Kb}KB · {N}/{Max}장",
            _builder.ReportId, ext, bytes.Length / 1024, _images.Count, 3);
        RefreshPreviewAsync();
        return true;
    }

    /// <summary>
    /// Looks up the row's index in AttachedImages and removes the same index from _images, relying
    /// on AddImage appending to both together. Does nothing outside Editing or for a row not in the
    /// list.
    /// </summary>
    [RelayCommand]
    private void RemoveImage(ProblemReportImageRow? row)
    {
        if (row is null || _phase != Phase.Editing)
            return;
        var index = AttachedImages.IndexOf(row);
        if (index < 0)
            return;
        AttachedImages.RemoveAt(index);
        _images.RemoveAt(index);
        ImageNoticeText = string.Empty;
        OnPropertyChanged(nameof(CanAddImage));
        RefreshPreviewAsync();
    }

    /// <summary>창이 파일을 읽지 못했을 때 — 한 줄 안내만 보인다(값·경로·파일 이름은 남기지 않는다)</summary>
    public void NoteImageReadFailed(string errorType)
    {
        // Only the exception type name is logged.
        ImageNoticeText = L("problemReport.imageRejected");
        Log.Warning("[문제 보고] 그림 파일을 못 읽음 — report={Report} · {Error}", _builder.ReportId, errorType);
    }

    #region 미리보기
    /// <summary>
    /// One row per bundle entry, the draft's sample lines, and the value rows from ValueRows. Each
    /// successful preview run rebuilds all three.
    /// </summary>
    public ObservableCollection<ProblemReportPreviewRow> PreviewRows { get; } = [];
    public ObservableCollection<string> PreviewSampleLines { get; } = [];
    public ObservableCollection<ProblemReportValueRow> PreviewValueRows { get; } = [];

    [ObservableProperty] private string _previewSummary = string.Empty;
    [ObservableProperty] private string _previewNote = string.Empty;
    [ObservableProperty] private string _previewLogWindowText = string.Empty;

    /// <summary>읽기 전용 값 뷰에 그릴 줄이 하나라도 있는가</summary>
    public bool HasPreviewValues => PreviewValueRows.Count > 0;

    /// <summary>보내는 항목 목록을 한 번 더 만들어 보여 준다 — 그때(지금 고른 값)의 값으로, 보내는 것과 같은 경로다</summary>
    private async Task RefreshPreviewAsync()
    {
        // A run whose number is no longer the latest writes nothing, so a slow older compose
        // cannot overwrite a newer preview.
        var seq = ++_previewSeq;
        var cts = new CancellationTokenSource();
        // Swaps in this run's token source and cancels the previous run, which then ends in
        // OperationCanceledException during its delay or compose.
        CancelPreview(Interlocked.Exchange(ref _previewCts, cts));
        var ct = cts.Token;
        // The options are snapshotted before any await, so later edits belong to the next run.
        var options = CurrentOptions();
        PreviewBusy = true;
        PreviewSummary = L("problemReport.previewLoading");
        try
        {
            // Only the first run (from the constructor) starts at once. Later runs wait 250 ms, so
            // three toggles within that time cancel runs one by one and only the last composes.
            if (seq > 1)
                await Task.Delay(PreviewDebounce, ct);
            var draft = await _builder.ComposeAsync(options, ct);
            // Compose may finish without observing cancellation; this check still drops the stale
            // result.
            if (seq != _previewSeq)
                return;
            PreviewRows.Clear();
            PreviewSampleLines.Clear();
            PreviewValueRows.Clear();
            // HasPreviewValues is computed from the collection count, so it is raised after each
            // change to the rows.
            OnPropertyChanged(nameof(HasPreviewValues));
            // With a failed draft, the rows stay empty and only the failure summary shows.
            if (draft.Status != DiagnosticBundleStatus.Ok)
            {
                PreviewSummary = L("problemReport.previewFailed");
                PreviewNote = string.Empty;
                PreviewLogWindowText = string.Empty;
                return;
            }

            foreach (var e in draft.Entries)
                PreviewRows.Add(new ProblemReportPreviewRow(e.Name, KindLabel(e.Kind), FormatBytes(e.Bytes)));
            foreach (var line in draft.SampleLines)
                PreviewSampleLines.Add(line);
            foreach (var row in ValueRows(draft, _builder.ReportId))
                PreviewValueRows.Add(row);
            OnPropertyChanged(nameof(HasPreviewValues));

            // Total entry count plus the uncompressed size, formatted by FormatBytes.
            PreviewSummary = LF("problemReport.previewTotal",
                draft.Entries.Count, FormatBytes(draft.UncompressedBytes));
            PreviewLogWindowText = LogWindowText(draft, LF);
            var noteParts = new List<string>();
            // Joins the trimmed notice and the count of failed state fields; empty when neither
            // applies.
            if (draft.Trimmed)
                noteParts.Add(L("problemReport.previewTrimmed"));
            if (draft.FailedStateFields.Count > 0)
                noteParts.Add(LF("problemReport.previewFailedFields", draft.FailedStateFields.Count));
            PreviewNote = string.Join(" ", noteParts);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // 창을 닫았거나 새 요청이 들어와 밀렸다 — 조용히 빠진다
        }
        catch (Exception ex)
        {
            // Reached for any other error, including a cancellation not from this run's token.
            // Only the type name is logged, and the UI is reset only if this is still the latest
            // run.
            Log.Warning("[문제 보고] 미리보기 실패 — report={Report} · {Error}", _builder.ReportId, ex.GetType().Name);
            if (seq == _previewSeq)
            {
                PreviewSummary = L("problemReport.previewFailed");
                PreviewLogWindowText = string.Empty;
                PreviewValueRows.Clear();
                OnPropertyChanged(nameof(HasPreviewValues));
            }
        }
        finally
        {
            // An older run finishing must not clear the busy flag of a newer run.
            if (seq == _previewSeq)
                PreviewBusy = false;
            // Clears the shared field only if it still points to this run's source, then disposes
            // that source.
            Interlocked.CompareExchange(ref _previewCts, null, cts);
            cts.Dispose();
        }
    }


    [ObservableProperty] private bool _previewBusy;
    /// <summary>
    /// Token source of the running preview, null when none is running. SetPhase, Cancel and Close
    /// read it to stop that run.
    /// </summary>
    private CancellationTokenSource? _previewCts;

    internal static readonly TimeSpan PreviewDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>이 값보다 긴 본문은 뒤를 자르고 알린다</summary>
    internal const int PreviewStringMax = 100;

    /// <summary>이 깊이부터는 요약만 보인다</summary>
    private const int PreviewDepthMax = 3;

    /// <summary>배열은 머리 줄을 그대로 보이고 남은 개수만 알린다</summary>
    internal const int PreviewListHead = 3;

    /// <summary>이전 미리보기 작업을 끊는다 — 이미 끝나 정리된 요청이면 할 일이 없다</summary>
    private static void CancelPreview(CancellationTokenSource? cts)
    {
        // Nothing to cancel when no preview is running.
        if (cts is null)
            return;
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The source can be disposed between being read and being cancelled, when its run has
            // just finished; that case is ignored.
            Log.Debug("[문제 보고] 미리보기 끊기 — 그 요청은 이미 끝나 정리됐다");
        }
    }

    /// <summary>로그 구간의 처음·끝을 현지 시각으로 적는다 — 같은 날이면 끝은 시각만 적는다</summary>
    internal static (string, string) FormatWindow(DateTimeOffset start, DateTimeOffset end)
    {
        // Both ends are shown in local time; the end drops its date when it falls on the same
        // local day, giving for example ("<date> 09:40", "10:10").
        var from = start.ToLocalTime();
        var to = end.ToLocalTime();
        var fromText = from.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // Dates are compared after conversion to local time, so a window crossing local midnight
        // shows both dates in full.
        var toText = to.ToString(from.Date == to.Date ? "HH:mm" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        return (fromText, toText);
    }

    /// <summary>미리보기에 보일 로그 구간 한 줄(구간 길이·처음·끝·줄 수)</summary>
    internal static string LogWindowText(DiagnosticDraft draft, Func<string, object[], string> format)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(format);
        // The format arguments are IncidentWindow in whole minutes (the int cast drops any
        // fraction), the start, the end and the log line count.
        var (from, to) = FormatWindow(draft.LogWindowStart, draft.LogWindowEnd);
        return format("problemReport.previewLogWindow",
            new object[] { (int)DiagnosticBundleBuilder.IncidentWindow.TotalMinutes, from, to, draft.LogLineCount });
    }

    /// <summary>
    /// 묶음의 상태·매니페스트 항목을 읽기 전용 값 뷰의 줄로 만든다
    /// </summary>
    internal static IReadOnlyList<ProblemReportValueRow> ValueRows(DiagnosticDraft draft, string reportId)
    {
        // The State section always comes before the Manifest section, whatever the entry order. A
        // kind with no entry is skipped, and only the first entry of each kind counts.
        var rows = new List<ProblemReportValueRow>();
        foreach (var kind in new[] { DiagnosticEntryKind.State, DiagnosticEntryKind.Manifest })
        {
            var entry = draft.Entries.FirstOrDefault(e => e.Kind == kind);
            if (entry is null)
                continue;
            // The bytes come from the draft's StateBytes or ManifestBytes, not from the entry
            // itself.
            var bytes = kind == DiagnosticEntryKind.State ? draft.StateBytes : draft.ManifestBytes;
            AddJsonRows(rows, $"{entry.Name} — {KindLabel(kind)}", bytes, reportId);
        }

        return rows;
    }

    /// <summary>
    /// 글 묶음 하나를 읽기 전용 값 뷰의 줄로 만든다 — 최상위가 객체가 아니면 값 한 줄로 보여 주고,
    /// JSON으로 읽지 못하면 실패 안내 한 줄만 둔다
    /// </summary>
    private static void AddJsonRows(List<ProblemReportValueRow> rows, string header, byte[]? bytes, string reportId)
    {
        // Null or empty bytes add nothing, not even the header.
        if (bytes is not { Length: > 0 })
            return;
        rows.Add(new ProblemReportValueRow(header, string.Empty, IsHeader: true));
        JsonNode? root;
        try
        {
            // Any parse exception gives the header plus one failure row; only the byte count and
            // exception type are logged.
            root = JsonNode.Parse(bytes);
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 미리보기 값 해석 실패 — report={Report} · {Bytes}B · {Error}", reportId, bytes.Length, ex.GetType().Name);
            rows.Add(new ProblemReportValueRow("-", L("problemReport.previewFailed"), IsHeader: false));
            return;
        }
        // An object gives one row per property, formatted from depth 0. Any other root, including
        // JSON null, gives a single row keyed "-".
        if (root is JsonObject obj)
            foreach (var (key, node) in obj)
                rows.Add(new(key, FormatValue(node, 0), IsHeader: false));
        else
            rows.Add(new("-", FormatValue(root, 0), IsHeader: false));
    }

    /// <summary>
    /// 값을 대표 몇 개로만 보여 준다 — 최상위 배열은 항목을 줄별로, 안쪽
    /// 배열·객체는 세 개·한 줄로 두고 남는 개수를 붙인다(깊이 3부터는 요약만)
    /// </summary>
    internal static string FormatValue(JsonNode? node, int depth, bool bare = false)
    {
        // Examples: at depth 0, [1,2,3,4,5] becomes "1", "2", "3" and a "more 2" line joined by
        // newlines. At depth 1, [a,b,c,d] becomes "[a; b; c more 1]". From depth 3 on, an array
        // shows its count and an object shows "{…}".
        switch (node)
        {
            case null:
                return L("common.none");
            // Null, an empty array and an empty object all show the localized none text.
            case JsonArray { Count: 0 }:
                return L("common.none");
            case JsonArray arr:
            {
                if (depth >= PreviewDepthMax)
                    return LF("common.countFormat", arr.Count);
                // bare is true only for the items of a depth-0 array, so an object listed there
                // shows without braces.
                var head = arr.Take(PreviewListHead).Select(n => FormatValue(n, depth + 1, depth == 0)).ToList();
                var more = arr.Count - head.Count;
                if (depth == 0)
                {
                    if (more > 0)
                        head.Add(LF("problemReport.previewMore", more));
                    return string.Join("\n", head);
                }

                return "[" + string.Join("; ", head) + (more > 0 ? " " + LF("problemReport.previewMore", more) : string.Empty) + "]";
            }
            case JsonObject { Count: 0 }:
                return L("common.none");
            case JsonObject obj:
                if (depth >= PreviewDepthMax)
                    return "{…}";
                // Properties are joined as key=value with " · ". Children are formatted one level
                // deeper and not bare, so nested objects keep their braces.
                var all = string.Join(" · ", obj.Select(p => $"{p.Key}={FormatValue(p.Value, depth + 1)}"));
                return depth == 0 || bare ? all : "{" + all + "}";
            default:
                return FormatScalar(node);
        }
    }

    private static string FormatScalar(JsonNode node)
    {
        // Strings have CR and LF replaced by spaces so each value stays on one line. A string that
        // Prefix shortens to 100 gets an ellipsis.
        if (node is JsonValue { } val && val.TryGetValue<string>(out var text))
        {
            text = text.Replace("\r", " ").Replace("\n", " ");
            var clip = TextClip.Prefix(text, PreviewStringMax);
            return clip.Length < text.Length ? clip + "…" : text;
        }

        // Numbers and booleans fail the string read and show their JSON text.
        return node.ToJsonString();
    }

    /// <summary>
    /// Both constructors select the first option (0 minutes) as the default. The custom item is
    /// recognized by CustomMinutes (-1).
    /// </summary>
    private static IReadOnlyList<ProblemReportWhenOption> BuildWhenOptions() =>
    [
        new(0, L("wf.workflowDocument.justNow")),
        new(5, L("problemReport.when5")),
        new(30, L("problemReport.when30")),
        new(CustomMinutes, L("problemReport.whenCustom")),
    ];
    #endregion

    #region 만들기·보내기·저장 — 만들어 둔 값 그대로다

    /// <summary>편집 → 만드는 중/보내는 중 → 끝</summary>
    public bool IsEditing => _phase == Phase.Editing;
    public bool IsWorking => _phase == Phase.Working;
    public bool IsDone => _phase == Phase.Done;

    /// <summary>
    /// Editing is the default value, so _phase starts in Editing without being assigned.
    /// </summary>
    private enum Phase { Editing, Working, Done }

    private Phase _phase;

    /// <summary>
    /// Entering Working cancels the running preview. Every change re-raises the computed phase
    /// flags and CanAddImage, and refreshes Send and Cancel availability, all of which read _phase.
    /// </summary>
    private void SetPhase(Phase p)
    {
        if (p == Phase.Working)
            CancelPreview(Volatile.Read(ref _previewCts));
        _phase = p;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(CanAddImage));
        SendCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>파일로 저장할 때 창이 쓰는 기본 파일 이름(보고 번호와 .zip)</summary>
    public string SuggestedFileName => (_builder.ReportId.Length > 0 ? _builder.ReportId : "lanrera-report") + ".zip";

    /// <summary>
    /// The generated SendCommand is enabled only in Editing, with consent given and an uploader
    /// present.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task SendAsync() => SendCoreAsync();

    private bool CanSend()
        => _phase == Phase.Editing && ConsentGiven && _uploader is not null;

    private async Task SendCoreAsync()
    {
        // The guard is repeated when the command runs, and the uploader check lets the code below
        // treat _uploader as non-null.
        if (!CanSend() || _uploader is null) return;
        // Options are snapshotted before the phase changes, so the bundle matches what was on
        // screen.
        var options = CurrentOptions();
        EditingNoticeText = string.Empty;
        SetPhase(Phase.Working);
        try
        {
            var (draft, saved) = await ComposeAndSaveAsync(options);
            if (draft is null || saved is null || saved.Status != DiagnosticBundleStatus.Ok || saved.ZipPath is null)
            {
                // 뭉치를 못 만든 것과 쓰기 실패를 따로 남긴다
                _builder.LogOutcome("보냄", 0,
                    saved?.Status == DiagnosticBundleStatus.WriteFailed ? "write_failed" : "compose_failed", options);
                ShowBuildFailed();
                return;
            }

            ProgressText = L("problemReport.sending");
            // The manifest bytes are passed alongside the zip path.
            var result = await _uploader.UploadAsync(draft.ReportId, draft.ManifestBytes, saved.ZipPath);
            // Set whatever the upload status is, so a later close is not logged as cancelled.
            _finished = true;
            // The outcome is the status's wire form, plus ":code" when the server returned an
            // error code.
            _builder.LogOutcome("보냄", saved.ZipBytes,
                DiagnosticReportUploader.StatusWire(result.Status) + (result.ServerErrorCode is { } code ? ":" + code : string.Empty),
                options);

            // Prefers the server's id and falls back to the local one.
            ReportIdText = result.ServerReportId ?? draft.ReportId;
            SavedPathText = saved.ZipPath;
            if (result.Status == DiagnosticUploadStatus.Stored)
            {
                // Clears any pending retry mark for this report and enables remote delete, using
                // the id shown to the user.
                _pending?.Clear(draft.ReportId);
                _storedReportId = ReportIdText;
                ShowDeleteRemote = true;
                DeleteRemoteCommand.NotifyCanExecuteChanged();
                ResultIsSuccess = true;
                ResultTitle = L("problemReport.sentTitle");
                ResultMessage = L("problemReport.sentMessage");
                ShowSavedPath = false;
                ShowExport = false;
            }
            else
            {
                // later is true only when a pending store exists, ShouldRetry accepts the status,
                // Mark succeeds and a user tag exists. Mark runs before the tag check, so it is
                // called even when the tag is null.
                var tag = DiagnosticBundleBuilder.CurrentUserTag();
                var later = _pending is not null
                            && DiagnosticPendingReports.ShouldRetry(result.Status)
                            && _pending.Mark(draft.ReportId, tag, result.Status)
                            && tag is not null;
                ResultIsSuccess = false;
                ResultTitle = L("problemReport.failedTitle");
                ResultMessage = UploadFailureText(result.Status) + (later ? " " + L("problemReport.pending.willAsk") : string.Empty);
                // The local zip path and export stay visible, so the user can keep the bundle
                // themselves.
                ShowSavedPath = true;
                ShowExport = true;
            }
        }
        catch (Exception ex)
        {
            // Logged with the exception type; the result shows build failed whichever step threw.
            Log.Warning(ex, "[문제 보고] 보내기 중 예외 — report={Report} · {Error}", _builder.ReportId, ex.GetType().Name);
            ShowBuildFailed();
        }
        finally
        {
            // The phase always ends in Done, after success or failure alike; no path returns to
            // Editing.
            SetPhase(Phase.Done);
        }
    }

    /// <summary>
    /// 저장 대화상자로 고른 곳으로 저장한다 — 창이 스트림이나 경로를 넘긴다. 시작할 때 선택지(만든 값)를 스냅샷한다
    /// </summary>
    public async Task SaveToFileAsync(Stream destination, string destinationPath)
    {
        // Runs only from Editing; unlike send it needs no consent or uploader.
        if (_phase != Phase.Editing) return;
        var options = CurrentOptions();
        EditingNoticeText = string.Empty;
        SetPhase(Phase.Working);
        try
        {
            var (draft, saved) = await ComposeAndSaveAsync(options);
            if (draft is null || saved is null || saved.Status != DiagnosticBundleStatus.Ok || saved.ZipPath is null)
            {
                _builder.LogOutcome("저장", 0,
                    saved?.Status == DiagnosticBundleStatus.WriteFailed ? "write_failed" : "compose_failed", options);
                ShowBuildFailed();
                return;
            }

            // Copies the zip already saved on the device; that copy stays where it is.
            var copyStatus = await CopyToAsync(saved.ZipPath, destination, destinationPath);
            _finished = true;
            _builder.LogOutcome("저장", saved.ZipBytes, copyStatus == DiagnosticBundleStatus.Ok ? "saved" : "export_failed", options);
            ReportIdText = draft.ReportId;
            SavedPathText = saved.ZipPath;
            ShowSavedPath = true;
            ShowExport = true;
            // Success depends only on the copy; the message is savedMessage either way and only
            // the title differs.
            ResultIsSuccess = copyStatus == DiagnosticBundleStatus.Ok;
            ResultTitle = copyStatus == DiagnosticBundleStatus.Ok ? L("problemReport.savedTitle") : L("problemReport.exportFailed");
            ResultMessage = L("problemReport.savedMessage");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[문제 보고] 파일로 저장 중 예외 — report={Report} · {Error}", _builder.ReportId, ex.GetType().Name);
            ShowBuildFailed();
        }
        finally
        {
            SetPhase(Phase.Done);
        }
    }

    /// <summary>이미 만들어 둔 뭉치 파일을 저장 대화상자로 고른 곳으로 복사한다 — 값은 다시 만들지 않는다</summary>
    public async Task ExportAsync(Stream destination, string destinationPath)
    {
        // Uses the zip from the last Ok save and does nothing without one. The phase is not
        // checked, so this also works in Done after a failed send.
        var path = _saved?.ZipPath;
        if (path is null) return;
        var status = await CopyToAsync(path, destination, destinationPath);
        // Export outcomes are logged without options, since nothing is composed again.
        _builder.LogOutcome("내보냄", _saved!.ZipBytes,
            status switch { DiagnosticBundleStatus.NotFound => "not_found", DiagnosticBundleStatus.Ok => "exported", _ => "export_failed" },
            null);
        ExportStatusText = status == DiagnosticBundleStatus.Ok ? L("problemReport.exported") : L("problemReport.exportFailed");
    }
    #endregion

    #region 서버 보고서 지우기 — 보낸 뒤

    /// <summary>
    /// Set only after a Stored upload, to the id shown to the user.
    /// </summary>
    private string? _storedReportId;
    /// <summary>
    /// Disables the command while a delete is running, so it cannot start twice.
    /// </summary>
    private bool _deleting;

    /// <summary>서버에서 이미 지웠는가 — 참이면 다시 누를 때 서버에 묻지 않고 기기 사본만 다시 지워 본다</summary>
    private bool _remoteAlreadyDeleted;

    [ObservableProperty] private bool _showDeleteRemote;
    [ObservableProperty] private string _deleteRemoteStatusText = string.Empty;

    [RelayCommand(CanExecute = nameof(CanDeleteRemote))]
    private async Task DeleteRemoteAsync()
    {
        // Rechecks the command's conditions when it runs, then asks for confirmation before doing
        // anything.
        if (!CanDeleteRemote() || _uploader is null || _storedReportId is null)
            return;
        // 되돌릴 수 없으니 먼저 묻는다
        if (!IrreversibleConfirm.Ask("problem_report.delete_remote",
                L("problemReport.deleteRemoteConfirmTitle"), L("problemReport.deleteRemoteConfirmMessage"),
                L("problemReport.deleteRemote")))
            return;
        _deleting = true;
        DeleteRemoteCommand.NotifyCanExecuteChanged();
        try
        {
            // Once the server delete has succeeded, a retry skips the server and only tries the
            // local copy again.
            var status = _remoteAlreadyDeleted
                         ? DiagnosticDeleteStatus.Deleted
                         : await _uploader.DeleteAsync(_storedReportId);
            if (status is DiagnosticDeleteStatus.Deleted)
            {
                _remoteAlreadyDeleted = true;
                // 지운 다음 다시 누르면 서버에 없으니 여기서도 숨긴다. 기기에서 뭉치를 지우지 못하면(잠금 등) 단추를 남긴다
                var localDeleted = DiagnosticBundleBuilder.DeleteLocalCopy(_saved?.ZipPath);
                // The button stays visible while the local zip could not be deleted, which allows
                // another try.
                ShowDeleteRemote = !localDeleted;
                DeleteRemoteStatusText = L(localDeleted ? "problemReport.deleted" : "problemReport.deletedLocalKept");
                Log.Information("[문제 보고] 이 보고 지우기 — report={Report} · 서버 지움 · 기기 사본 {Local}",
                    _storedReportId, localDeleted ? "지움" : "남음");
            }
            else
            {
                // 소유권 거절은 '남의 보고', 세션 만료는 '세션', 연결 실패·시간 초과는 '네트워크'다
                DeleteRemoteStatusText = status switch
                {
                    DiagnosticDeleteStatus.NotYours => L("problemReport.deleteNotYours"),
                    DiagnosticDeleteStatus.Unauthorized => L("problemReport.fail.session"),
                    DiagnosticDeleteStatus.NetworkError or DiagnosticDeleteStatus.Timeout => L("problemReport.fail.network"),
                    _ => L("problemReport.deleteFailed"),
                };
            }
        }
        finally
        {
            // Cleared in finally so the command becomes available again even if the delete call
            // throws.
            _deleting = false;
            DeleteRemoteCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Needs the button shown, no delete running, an uploader and a stored report id.
    /// </summary>
    private bool CanDeleteRemote()
        => ShowDeleteRemote && !_deleting && _uploader is not null && _storedReportId is not null;
    #endregion

    #region 창이 알리는 결과

    /// <summary>
    /// Called by the window after it copied the report id; CopyFailed gives the status text its
    /// failure state.
    /// </summary>
    public void NoteCopied()
    {
        CopyFailed = false;
        CopyStatusText = L("wf.customWizard.dnsCopied");
        Log.Information("[문제 보고] 보고 번호 복사 — report={Report}", ReportIdText);
    }

    public void NoteCopyFailed(string errorType)
    {
        CopyFailed = true;
        CopyStatusText = L("problemReport.copyFailed");
        Log.Warning("[문제 보고] 보고 번호 복사 실패 — report={Report} · {Error}", ReportIdText, errorType);
    }

    public void NotePickerFailed(string errorType)
    {
        // A picker failure while editing goes to the editing notice; after Done it goes to the
        // export status.
        if (_phase == Phase.Editing)
            EditingNoticeText = L("problemReport.pickerFailed");
        else
            ExportStatusText = L("problemReport.exportFailed");
        Log.Warning("[문제 보고] 저장 위치 고르기 실패 — report={Report} · {Error}", _builder.ReportId, errorType);
    }
    #endregion

    #region 명령

    /// <summary>
    /// Raised by Cancel and Close after they cancel the preview and log; with no handler, nothing
    /// closes.
    /// </summary>
    public event Action? CloseRequested;

    public IReadOnlyList<ProblemReportWhenOption> WhenOptions { get; }
    [ObservableProperty] private string _incidentText = string.Empty;

    [ObservableProperty] private string _description = string.Empty;
    /// <summary>
    /// This and the next two toggles each start a preview run through their change hooks.
    /// </summary>
    [ObservableProperty] private bool _includeDetail;
    [ObservableProperty] private bool _includeOrgTrace;
    [ObservableProperty] private bool _includeScreenCapture;

    /// <summary>보내기에 동의했는가 — 참일 때만 보낼 수 있다</summary>
    [ObservableProperty] private bool _consentGiven;


    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _editingNoticeText = string.Empty;
    [ObservableProperty] private string _resultTitle = string.Empty;
    [ObservableProperty] private string _resultMessage = string.Empty;
    [ObservableProperty] private bool _resultIsSuccess;
    [ObservableProperty] private string _reportIdText = string.Empty;
    [ObservableProperty] private bool _showSavedPath;
    [ObservableProperty] private string _savedPathText = string.Empty;
    [ObservableProperty] private bool _showExport;
    [ObservableProperty] private string _exportStatusText = string.Empty;
    [ObservableProperty] private string _copyStatusText = string.Empty;
    [ObservableProperty] private bool _copyFailed;

    partial void OnIncludeDetailChanged(bool value) => RefreshPreviewAsync();

    partial void OnIncludeOrgTraceChanged(bool value) => RefreshPreviewAsync();

    partial void OnIncludeScreenCaptureChanged(bool value) => RefreshPreviewAsync();

    /// <summary>
    /// Consent only changes whether Send is enabled.
    /// </summary>
    partial void OnConsentGivenChanged(bool value) => SendCommand.NotifyCanExecuteChanged();

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Cancellation is logged only when no send or save has produced an outcome.
        CancelPreview(Volatile.Read(ref _previewCts));
        if (!_finished) _builder.LogCancelled();
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Disabled while Working.
    /// </summary>
    private bool CanCancel() => _phase != Phase.Working;

    /// <summary>
    /// Does the same as Cancel, but checks the phase inside the method instead of through
    /// CanExecute.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        if (_phase == Phase.Working) return; // 만드는 동안은 닫지 않는다
        CancelPreview(Volatile.Read(ref _previewCts));
        if (!_finished) _builder.LogCancelled();
        CloseRequested?.Invoke();
    }

    private DiagnosticBundleOptions CurrentOptions()
    {
        // Builds fresh lists on each call. The capture comes first, and only when it is toggled on
        // and valid, followed by the images in the order they were attached.
        var attachments = new List<DiagnosticAttachment>();
        if (IncludeScreenCapture && _screenCapture is not null)
            attachments.Add(new DiagnosticAttachment(DiagnosticAttachmentKind.ScreenCapture, _screenCapture));
        foreach (var image in _images)
            attachments.Add(new DiagnosticAttachment(DiagnosticAttachmentKind.Image, image));
        return new DiagnosticBundleOptions
        {
            Description = Description,
            IncludeDetailLines = IncludeDetail,
            IncludeOrgProposalTraces = IncludeOrgTrace,
            Attachments = attachments,
        };
    }

    /// <summary>묶음을 만들어 기기에 저장한다 — 보내기와 파일로 저장이 같은 값을 쓴다</summary>
    private async Task<(DiagnosticDraft? draft, DiagnosticSaveResult? saved)> ComposeAndSaveAsync(DiagnosticBundleOptions options)
    {
        ProgressText = L("problemReport.building");
        // Composed without a cancellation token, so changing the phase does not stop it.
        var draft = await _builder.ComposeAsync(options);
        if (draft.Status != DiagnosticBundleStatus.Ok)
            return (draft, null);
        // Saving runs on the thread pool; _saved is replaced only when the save is Ok, so an
        // earlier good zip stays available for export.
        var saved = await Task.Run(() => _builder.Save(draft));
        if (saved.Status == DiagnosticBundleStatus.Ok)
            _saved = saved;
        return (draft, saved);
    }

    private static async Task<DiagnosticBundleStatus> CopyToAsync(string zipPath, Stream? destination,
                                                                 string? destinationPath = null)
    {
        // A stream takes priority over a path; with neither, the result is NotFound.
        if (destination is not null)
            return await DiagnosticBundleBuilder.ExportToAsync(zipPath, destination);
        if (!string.IsNullOrWhiteSpace(destinationPath))
            return await Task.Run(() => DiagnosticBundleBuilder.ExportTo(zipPath, destinationPath));
        return DiagnosticBundleStatus.NotFound;
    }

    /// <summary>
    /// Clears the report id and hides the saved path and export.
    /// </summary>
    private void ShowBuildFailed()
    {
        ResultIsSuccess = false;
        ResultTitle = L("problemReport.buildFailedTitle");
        ResultMessage = L("problemReport.buildFailedMessage");
        ReportIdText = string.Empty;
        ShowSavedPath = false;
        ShowExport = false;
    }

    /// <summary>
    /// Any status not listed here gets the generic server message.
    /// </summary>
    private static string UploadFailureText(DiagnosticUploadStatus status) => status switch
    {
        DiagnosticUploadStatus.TooLarge => L("problemReport.fail.tooLarge"),
        DiagnosticUploadStatus.DailyLimit => L("problemReport.fail.dailyLimit"),
        DiagnosticUploadStatus.RateLimited => L("problemReport.fail.rateLimited"),
        DiagnosticUploadStatus.StorageUnavailable => L("problemReport.fail.storage"),
        DiagnosticUploadStatus.Unauthorized => L("problemReport.fail.session"),
        // 연결 실패와 시간 초과는 둘 다 '네트워크'다
        DiagnosticUploadStatus.NetworkError or DiagnosticUploadStatus.Timeout => L("problemReport.fail.network"),
        _ => L("problemReport.fail.server"),
    };
    #endregion

    #region 표시 ↔ 값
    /// <summary>읽기 전용 값 뷰·보내기 묶음 화면의 항목 한 줄 머리</summary>
    private static string KindLabel(DiagnosticEntryKind kind) => kind switch
    {
        DiagnosticEntryKind.Manifest => L("problemReport.kind.manifest"),
        DiagnosticEntryKind.State => L("problemReport.kind.state"),
        DiagnosticEntryKind.Description => L("problemReport.kind.description"),
        DiagnosticEntryKind.Workflow => L("problemReport.kind.workflow"),
        DiagnosticEntryKind.Log => L("problemReport.kind.log"),
        DiagnosticEntryKind.OrgTrace => L("problemReport.kind.orgTrace"),
        DiagnosticEntryKind.Attachment => L("problemReport.kind.attachment"),
        _ => kind.ToString(),
    };

    /// <summary>
    /// Any origin other than ErrorBanner or Feedback maps to Settings.
    /// </summary>
    private static DiagnosticReportOrigin ToModel(ProblemReportOrigin origin) => origin switch
    {
        ProblemReportOrigin.ErrorBanner => DiagnosticReportOrigin.ErrorBanner,
        ProblemReportOrigin.Feedback => DiagnosticReportOrigin.Feedback,
        _ => DiagnosticReportOrigin.Settings,
    };

    /// <summary>
    /// Examples: 1023 gives "1023 B", 1024 gives "1.0 KB", 1536 gives "1.5 KB" and 5242880 gives
    /// "5.0 MB", all formatted with the invariant culture.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KB";
        return (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>화면 이름을 못 읽어도 창은 열려야 한다</summary>
    private static string SafeScreen()
    {
        // If the screen name cannot be read, "-" is used so the window still opens.
        try { return TelemetryRuntime.CurrentScreenName; }
        catch (Exception ex) { Log.Debug("[문제 보고] 화면 이름을 못 읽음 — {Error}", ex.GetType().Name); return "-"; }
    }

    private static bool SafeDiagnosticOn()
    {
        // Any failure to read the diagnostic mode counts as off, which sets the detail toggle's
        // default.
        try { return DiagnosticMode.IsOn; }
        catch (Exception ex) { Log.Debug("[문제 보고] 진단 모드를 못 읽음(꺼짐으로) — {Error}", ex.GetType().Name); return false; }
    }
    #endregion
}
