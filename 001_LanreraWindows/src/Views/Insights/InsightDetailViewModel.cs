/*
 * Backs the detail screen for one insight document. The constructor derives display labels from
 * the document meta, builds category card groups from the sections, loads stored AI comments into
 * their cards, and then wires the export, mail and title commands. A card exists only for a
 * section that is present and reports content, and a category with no cards gets no group.
 * Category titles and cards both send drilldown clicks to OpenDrilldown, which keeps the chosen
 * section so RebuildDrilldownForTheme can recreate the drilldown view model. Renames run through
 * BeginEditTitle and then SaveTitleAsync, which changes the in-memory document before the optional
 * persistence callback runs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Insights;

/// <summary>최근 통계 한 건의 상세 — 보고서의 섹션 내용을 GUI로 표시한다.</summary>
public partial class InsightDetailViewModel : ObservableObject
{
    /// <summary>
    /// SaveTitleAsync writes the new title into this same object, so later exports and mail use the
    /// renamed document.
    /// </summary>
    private readonly InsightDocument _document;
    /// <summary>
    /// Single source for cards, exports, mail and drilldown lookup; lookups take the first section
    /// whose type matches.
    /// </summary>
    private readonly List<InsightSection> _sections;
    private readonly InsightMailSendViewModelFactory _mailFactory;
    /// <summary>
    /// Optional store callback: null keeps renames in memory only, and false means the document was
    /// not found.
    /// </summary>
    private readonly Func<string, Task<bool>>? _persistTitle;
    private readonly InsightDrilldownService _drilldownService;
    private readonly InsightAICommentStore _commentStore;
    /// <summary>
    /// The drilldown close callback clears only SelectedDrilldown and leaves this field set, so
    /// RebuildDrilldownForTheme checks both.
    /// </summary>
    private InsightSection? _drilldownSection;

    [ObservableProperty] private string _title;
    [ObservableProperty] private bool _isEditingTitle;
    /// <summary>
    /// Edit buffer kept apart from Title, which changes only when SaveTitleAsync accepts the text.
    /// </summary>
    [ObservableProperty] private string _editTitle = string.Empty;
    [ObservableProperty] private InsightMailSendViewModel? _mailSend;
    [ObservableProperty] private bool _isMailSendOpen;
    [ObservableProperty] private InsightDrilldownViewModel? _selectedDrilldown;

    public string PeriodLabel { get; }
    public string CreatedLabel { get; }
    public string AccountLabel { get; }

    public string TitleLabel => InsightLocalizer.L("insight.detail.title");
    public string DoneLabel => InsightLocalizer.L("insight.detail.done");
    public string CopyLabel => InsightLocalizer.L("common.copy");
    public string SendMailLabel => InsightLocalizer.L("insight.detail.sendMail");
    public string SavePdfLabel => InsightLocalizer.L("insight.detail.pdf");
    public string SaveJsonLabel => InsightLocalizer.L("insight.detail.json");

    /// <summary>상단 HTML 액션 — 복사·저장.</summary>
    public IRelayCommand CopyHtmlCommand { get; }
    public IRelayCommand SaveHtmlCommand { get; }
    public IAsyncRelayCommand SavePdfCommand { get; }
    public IRelayCommand SaveJsonCommand { get; }
    public IRelayCommand OpenMailSendCommand { get; }
    public IRelayCommand CloseMailSendCommand { get; }
    public IRelayCommand BeginEditTitleCommand { get; }
    public IAsyncRelayCommand SaveTitleCommand { get; }

    /// <summary>뷰에서 HTML을 PDF 파일로 렌더하는 함수를 주입한다.</summary>
    public Func<string, string, Task>? PdfRenderer { get; set; }

    /// <summary>뷰에서 바인딩하는 카테고리 그룹. 카드가 없는 그룹은 만들지 않는다.</summary>
    public ObservableCollection<InsightCategoryCardGroup> CategoryGroups { get; } = new();

    /// <summary>
    /// BuildCategoryGroups must run before RefreshAiComments, because the refresh walks
    /// CategoryGroups and would find nothing before the groups exist.
    /// </summary>
    public InsightDetailViewModel(
        InsightDocument document,
        List<InsightSection> sections,
        InsightMailSendViewModelFactory mailFactory,
        InsightDrilldownService drilldownService,
        InsightAICommentStore commentStore,
        Func<string, Task<bool>>? persistTitle = null)
    {
        _document = document;
        _sections = sections;
        _mailFactory = mailFactory;
        _drilldownService = drilldownService;
        _commentStore = commentStore;
        _persistTitle = persistTitle;

        var meta = InsightPayloadBuilder.InsightDocumentMetaOf(document);
        // A blank or whitespace-only stored title shows the localized untitled text instead.
        Title = string.IsNullOrWhiteSpace(meta.Title) ? InsightLocalizer.L("insight.untitled") : meta.Title;
        var period = InsightPeriodTypeExtensions.FromRawValue(document.PeriodType);
        // Falls back to the raw PeriodType string when the value is unrecognised or has no display
        // name.
        PeriodLabel = (period is { } p ? p.DisplayName() : null) ?? document.PeriodType;
        // GeneratedAt is shown in local time with a dotted date and 24-hour time.
        CreatedLabel = document.GeneratedAt.ToLocalTime().ToString("yyyy.MM.dd HH:mm");
        // Exactly one account shows its name; zero or several show a localized count, so three
        // accounts pass 3 to the template.
        AccountLabel = meta.Accounts.Count == 1
            ? meta.Accounts[0]
            : InsightLocalizer.L("insight.card.accountCount", meta.Accounts.Count);

        BuildCategoryGroups();
        RefreshAiComments();

        CopyHtmlCommand = new RelayCommand(() => InsightExporter.CopyHtmlToClipboard(_document, _sections));
        SaveHtmlCommand = new RelayCommand(() => InsightExporter.SaveHtml(_document, _sections));
        SavePdfCommand = new AsyncRelayCommand(SavePdfAsync);
        SaveJsonCommand = new RelayCommand(() =>
        {
            // Only the JSON export checks its result: a null return is treated as failure and
            // raises the save-failed notice.
            if (InsightExporter.SaveJson(_document, _sections) is null)
                ExportNotice.SaveFailed();
        });
        OpenMailSendCommand = new RelayCommand(OpenMailSend);
        // Only hides the panel; the MailSend instance stays until the next open replaces it.
        CloseMailSendCommand = new RelayCommand(() => IsMailSendOpen = false);
        BeginEditTitleCommand = new RelayCommand(BeginEditTitle);
        SaveTitleCommand = new AsyncRelayCommand(SaveTitleAsync);
    }

    /// <summary>현재 제목으로 편집 모드를 연다.</summary>
    private void BeginEditTitle()
    {
        EditTitle = Title;
        IsEditingTitle = true;
    }

    /// <summary>
    /// 편집한 제목을 화면·스냅샷에 반영한 뒤 저장한다. 변경이 없거나 비었으면 편집 모드만 닫는다.
    /// </summary>
    private async Task SaveTitleAsync()
    {
        var newTitle = (EditTitle ?? string.Empty).Trim();
        // The editor closes before any check, so skipped saves also leave edit mode.
        IsEditingTitle = false;
        var doc = ActionLog.Id(_document.Id);

        // The comparison is made after trimming, so " Report " against the current "Report" counts
        // as unchanged and nothing is stored.
        if (string.IsNullOrEmpty(newTitle) || newTitle == Title)
        {
            Log.Information("[인사이트] 문서 이름 변경 doc={Doc} → skipped({Reason})", doc,
                string.IsNullOrEmpty(newTitle) ? "empty" : "unchanged");
            return;
        }

        // Both names are captured before Title is reassigned, so the before value in the log holds
        // the old name.
        var before = ActionLog.Name(Title);
        var after = ActionLog.Name(newTitle);
        // Screen and document change before persistence; a later false result or exception does
        // not revert them.
        Title = newTitle;
        _document.Title = newTitle;

        if (_persistTitle is null)
        {
            Log.Warning("[인사이트] 문서 이름 변경 doc={Doc} {Before}→{After} → memory_only(no_store)", doc, before, after);
            return;
        }

        bool saved;
        try
        {
            saved = await _persistTitle(newTitle);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[인사이트] 문서 이름 변경 doc={Doc} {Before}→{After} → failed code={Code}",
                doc, before, after, ex.GetType().Name);
            // The failure is logged and then rethrown to the command.
            throw;
        }

        // A false result leaves the new title visible on screen but not stored.
        if (saved)
            Log.Information("[인사이트] 문서 이름 변경 doc={Doc} {Before}→{After} → saved", doc, before, after);
        else
            Log.Warning("[인사이트] 문서 이름 변경 doc={Doc} {Before}→{After} → not_found — 화면 제목만 바뀌고 저장되지 않았다", doc, before, after);
    }

    private async Task SavePdfAsync()
    {
        // Without a renderer injected by the view, the command does nothing.
        if (PdfRenderer is null) return;

        // Each invalid filename character becomes an underscore, so "Q1/Q2" yields "Q1_Q2".
        var safeName = string.Join("_", Title.Split(Path.GetInvalidFileNameChars()));
        // A title made only of spaces or empty yields the default base name.
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "insight";
        var path = await UserShell.AskSavePathAsync(safeName + ".pdf", "PDF (*.pdf)", "pdf");
        // A null path means the dialog was cancelled, so nothing is rendered.
        if (path is null) return; // 사용자가 저장 취소
        try
        {
            // Rendering sits inside the try, so HTML or PDF failures are only logged and no notice
            // is shown.
            var html = InsightExporter.RenderHtml(_document, _sections);
            await PdfRenderer(html, path);
            // The path is passed through LogPrivacy.ShapePath before it is written to the log.
            Serilog.Log.Verbose("[InsightExporter] PDF 저장 완료 path={Path}", LogPrivacy.ShapePath(path));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[InsightExporter] PDF 저장 실패");
        }
    }

    /// <summary>
    /// 현재 문서의 AI 코멘트를 섹션 카드에 다시 불러온다. 다른 문서에 대한 변경이면 무시한다.
    /// </summary>
    public void RefreshAiComments(Guid? changedDocumentId = null)
    {
        // A null id always refreshes; a change for another document returns without touching the
        // cards.
        if (changedDocumentId is { } changed && changed != _document.Id)
            return;
        foreach (var group in CategoryGroups)
        {
            // Every card reloads its comment for this document id from the shared store.
            foreach (var card in group.Cards)
                card.LoadAiComment(_commentStore, _document.Id);
        }
    }

    /// <summary>
    /// 분류표 순서대로 카드가 있는 그룹만 만들고, 표시된 그룹 수로 번호를 붙인다.
    /// </summary>
    private void BuildCategoryGroups()
    {
        foreach (var category in InsightSectionTypeExtensions.Categorized)
        {
            // Layout rules are looked up by the category's title key, and rows are built from them
            // in rule order.
            var rows = BuildRows(InsightLayoutRules.For(category.TitleKey));
            var cards = rows.SelectMany(r => r.AllCards).ToList();
            // An empty category is skipped before numbering, so it consumes no index.
            if (cards.Count == 0) continue;

            var drilldownType = CategoryDrilldownType(category.TitleKey);
            // The drilldown type is cleared when no section of that type exists, which disables
            // the group's drilldown command.
            if (drilldownType is { } t
                && _sections.All(s => s.TypeOrNull() != t))
                drilldownType = null;

            var group = new InsightCategoryCardGroup(
                InsightLocalizer.L(category.TitleKey),
                cards,
                drilldownType,
                type => OpenDrilldown(type, "category"))
            {
                Rows = rows
            };
            // The number is the 1-based count of groups shown: if the second category is empty,
            // the third is labelled "2".
            group.CategoryIndex = (CategoryGroups.Count + 1).ToString();
            CategoryGroups.Add(group);
        }
    }

    /// <summary>
    /// Returns null both when no section has the type and when the built card has no content.
    /// </summary>
    private InsightSectionCardViewModel? MakeCard(InsightSectionType type)
    {
        var section = _sections.FirstOrDefault(s => s.TypeOrNull() == type);
        if (section is null)
            return null;
        var card = new InsightSectionCardViewModel(section)
        {
            OnDrilldown = t => OpenDrilldown(t, "card")
        };
        return card.HasContent ? card : null;
    }

    private List<InsightCardRow> BuildRows(IReadOnlyList<InsightLayoutRule> rules)
    {
        var rows = new List<InsightCardRow>();
        foreach (var rule in rules)
        {
            switch (rule.Kind)
            {
                case InsightLayoutKind.Pair:
                {
                    var left = MakeCard(rule.Left);
                    // Pair rules read only the first entry of Right.
                    var right = MakeCard(rule.Right[0]);
                    // If one side of a pair is missing, the other is kept as a single-card row; if
                    // both are missing, no row is added.
                    if (left is not null && right is not null)
                        rows.Add(InsightCardRow.Pair(left, right));
                    else if (left is not null)
                        rows.Add(InsightCardRow.Single(left));
                    else if (right is not null)
                        rows.Add(InsightCardRow.Single(right));
                    break;
                }

                case InsightLayoutKind.LeftRight:
                {
                    var left = MakeCard(rule.Left);
                    // Keeps the right-side cards that exist, in rule order.
                    var rights = rule.Right.Select(MakeCard).Where(c => c is not null).Select(c => c!).ToList();
                    if (left is not null)
                    {
                        if (rights.Count > 0)
                            rows.Add(InsightCardRow.LeftRight(left, rights));
                        else
                            rows.Add(InsightCardRow.Single(left));
                    }
                    else
                    {
                        // Without a left card, each remaining right card gets a row of its own.
                        foreach (var r in rights)
                            rows.Add(InsightCardRow.Single(r));
                    }
                    break;
                }

                // Other layout kinds place only the Left section.
                default:
                {
                    var card = MakeCard(rule.Left);
                    if (card is not null)
                        rows.Add(InsightCardRow.Single(card));
                    break;
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// 개요 / 수신 / 발신 / 기능 / 관계 카테고리의 제목에 적용하는 드릴다운 첫 진입 타입.
    /// </summary>
    private static InsightSectionType? CategoryDrilldownType(string titleKey) => titleKey switch
    {
        "insight.cat.overview" => InsightSectionType.Volume,
        "insight.cat.inbound" => InsightSectionType.UserReadRate,
        "insight.cat.outbound" => InsightSectionType.ReplyIntensity,
        "insight.cat.features" => InsightSectionType.ReminderStats,
        "insight.cat.relationship" => InsightSectionType.TopCollaborators,
        _ => null
    };

    /// <summary>
    /// 드릴다운 열기 진입점 — 카테고리 제목과 섹션 카드의 클릭이 이곳으로 모인다.
    /// 문서에 그 섹션이 없으면 로그만 남기고 열지 않는다.
    /// </summary>
    private void OpenDrilldown(InsightSectionType type, string via)
    {
        // Category titles pass "category" and cards pass "card" as the origin recorded in the log.
        var section = _sections.FirstOrDefault(s => s.TypeOrNull() == type);
        if (section is null)
        {
            Log.Information("[인사이트] 세부 분석 거절 reason=no_section type={Type} via={Via} doc={Doc}",
                type.ToString(), via, ActionLog.Id(_document.Id));
            return;
        }

        Log.Information("[인사이트] 세부 분석 열기 type={Type} via={Via} doc={Doc} section={Section}",
            type.ToString(), via, ActionLog.Id(_document.Id), ActionLog.Id(section.Id));
        // Remembered so a theme or language change can rebuild the same drilldown.
        _drilldownSection = section;
        // The close callback passed here clears SelectedDrilldown, which closes the panel.
        SelectedDrilldown = new InsightDrilldownViewModel(section, _document, _drilldownService, () => SelectedDrilldown = null);
    }

    /// <summary>
    /// 열린 세부 분석을 같은 섹션으로 다시 만들어 현재 테마·언어를 반영한다.
    /// </summary>
    public void RebuildDrilldownForTheme()
    {
        // Nothing is rebuilt when no drilldown is open or no section has been chosen yet.
        if (SelectedDrilldown is null || _drilldownSection is null)
            return;
        SelectedDrilldown = new InsightDrilldownViewModel(_drilldownSection, _document, _drilldownService,
            () => SelectedDrilldown = null);
    }

    private void OpenMailSend()
    {
        // A fresh mail view model is made on each open, and its close callback hides the panel.
        MailSend = _mailFactory.Create(_document, _sections,
            () => IsMailSendOpen = false);
        IsMailSendOpen = true;
    }
}

/// <summary>
/// 인사이트 카테고리 한 그룹 — 제목, 섹션 카드와 세부 분석 진입 버튼을 묶는다.
/// </summary>
public sealed class InsightCategoryCardGroup
{
    public string Title { get; }
    /// <summary>
    /// Set by BuildCategoryGroups after construction; empty until then.
    /// </summary>
    public string CategoryIndex { get; set; } = string.Empty;
    public IReadOnlyList<InsightSectionCardViewModel> Cards { get; }
    /// <summary>
    /// Assigned through the object initializer; Cards holds the same cards flattened from these
    /// rows.
    /// </summary>
    public IReadOnlyList<InsightCardRow> Rows { get; set; } = Array.Empty<InsightCardRow>();
    public InsightSectionType? DrilldownType { get; }
    public string DrilldownLabel => InsightLocalizer.L("insight.detail.drilldown");
    public IRelayCommand DrilldownCommand { get; }

    public InsightCategoryCardGroup(
        string title,
        IReadOnlyList<InsightSectionCardViewModel> cards,
        InsightSectionType? drilldownType = null,
        Action<InsightSectionType>? onDrilldown = null)
    {
        Title = title;
        Cards = cards;
        DrilldownType = drilldownType;
        // CanExecute is false when no drilldown type is set, and execute checks the type again; a
        // null onDrilldown makes the click do nothing.
        DrilldownCommand = new RelayCommand(
            () => { if (DrilldownType is { } type) onDrilldown?.Invoke(type); },
            () => DrilldownType is not null);
    }
}
