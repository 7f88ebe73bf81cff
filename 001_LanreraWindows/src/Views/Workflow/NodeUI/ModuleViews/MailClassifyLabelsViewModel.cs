/*
 * Keeps the set of labels chosen for a mail classify node in the node config and builds the chip
 * row and picker data shown for it. Every read goes through the `_config` getter and every write
 * through `_commit` with a mutator, so no copy of the selection is kept here. `SelectedNames` is
 * the trimmed, de-duplicated view used by `HasAny`, `IsSelected`, `Chips`, `LoadPickerAsync` and
 * `Remove`. Account and catalog sources are delegates that default to static methods reading the
 * sidebar navigator from `AppServices`, and colors are looked up on each read.
 */
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// MailClassify 트리거의 "연결 라벨" — 선택한(여러 개) 라벨을 노드 설정(`MailEditLabels`)에 저장한다.
///
/// 라벨 이름은 대소문자를 무시하고 비교한다.
///
/// 선택한 라벨의 사이드바 색상은 저장하지 않고 표시할 때 조회한다 — 카테고리 계정은
/// `{account}|mscategory|{name}`, 그 밖의 계정은 Gmail 라벨 `{account}|gmaillabel|{name}` 키로 찾는다.
/// </summary>
public sealed class MailClassifyLabelsViewModel
{
    /// <summary>
    /// Called on every read, so each property reflects the config as it is at that moment.
    /// </summary>
    private readonly Func<Lanrera.Windows.WorkflowEngine.Config.WorkflowNodeConfig> _config;
    /// <summary>
    /// Receives a mutator that edits the config, and `Toggle` and `Remove` only change the
    /// selection through it.
    /// </summary>
    private readonly Action<Action<Lanrera.Windows.WorkflowEngine.Config.WorkflowNodeConfig>> _commit;
    private readonly Func<Task<IReadOnlyList<MailLabelCatalogAccount>>> _catalog;
    private readonly Func<IReadOnlyList<MailLabelCatalogAccount>> _accounts;

    public MailClassifyLabelsViewModel(
        Func<Lanrera.Windows.WorkflowEngine.Config.WorkflowNodeConfig> config,
        Action<Action<Lanrera.Windows.WorkflowEngine.Config.WorkflowNodeConfig>> commit,
        Func<Task<IReadOnlyList<MailLabelCatalogAccount>>>? catalog = null,
        Func<IReadOnlyList<MailLabelCatalogAccount>>? accounts = null)
    {
        _config = config;
        _commit = commit;
        // Without injected delegates, the catalog and account list come from the sidebar
        // navigator.
        _catalog = catalog ?? DefaultCatalogAsync;
        _accounts = accounts ?? DefaultAccounts;
    }

    public string RowLabel => WorkflowLocalizer.L("nav.labels");
    public string RowSymbol => "tag";
    public string RowColorKey => "LanreraSystemPurpleBrush";

    public string Title => WorkflowLocalizer.L("wf.mailClassify.labels.title");
    public string Hint => WorkflowLocalizer.L("wf.mailClassify.labels.hint");
    public string OutputLabel => WorkflowLocalizer.L("wf.mailEditOutput.labels");
    public string OutputValue => WorkflowLocalizer.L("wf.settings.mailEdit.output.labelsValue");

    // ── 선택한 라벨(행에 요약으로 띄워지는 칩) ──────────────────────────────

    public IReadOnlyList<string> SelectedNames
    {
        get
        {
            // The set ignores case, so stored entries " Work" and "work" yield the single name
            // "Work", keeping the first spelling.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            foreach (var l in _config().MailEditLabels ?? new List<Lanrera.Windows.WorkflowEngine.Config.MailEditLabel>())
            {
                // Null entries and null or blank names become empty strings and are skipped.
                var n = l?.Name?.Trim() ?? string.Empty;
                if (n.Length > 0 && seen.Add(n)) names.Add(n);
            }

            return names;
        }
    }

    public bool HasAny => SelectedNames.Count > 0;

    /// <summary>
    /// Both sides are trimmed and compared ignoring case, so "WORK " matches a stored "Work".
    /// </summary>
    public bool IsSelected(string name) =>
        SelectedNames.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<MailLabelChip> Chips
    {
        get
        {
            // Falls back to an empty list if the account delegate throws, which leaves every chip
            // without a color.
            var accounts = SafeAccounts();
            // Each chip takes the first non-null color found across accounts in list order, or
            // null when no account has one.
            return SelectedNames.Select(n => new MailLabelChip(
                    n,
                    accounts.Select(a => ColorFor(a.Account, a.IsCategory, n))
                        .FirstOrDefault(c => c.HasValue)))
                .ToList();
        }
    }

    // ── 픽커 목록 ───────────────────────────────────────────────────────────

    public async Task<MailLabelPicker> LoadPickerAsync()
    {
        IReadOnlyList<MailLabelCatalogAccount> accounts;
        // If the catalog throws, the picker is built from no accounts, and its empty text then
        // becomes the no-linked-account message.
        try { accounts = await _catalog(); }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[MailClassifyLabels] 라벨 목록 적재 실패 — 빈 목록");
            accounts = Array.Empty<MailLabelCatalogAccount>();
        }

        var selected = SelectedNames;
        var groups = new List<MailLabelGroup>();
        // This collects names from all accounts, so a stored label counts as missing only if no
        // account lists it.
        var seenAnywhere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var acct in accounts)
        {
            var rows = acct.Names.Select(n =>
                {
                    seenAnywhere.Add(n);
                    var c = ColorFor(acct.Account, acct.IsCategory, n);
                    // The row flag is set for any category account, or for a label that has a
                    // color; the last argument marks rows already selected.
                    return new MailLabelRow(n, c, acct.IsCategory || c.HasValue,
                        selected.Contains(n, StringComparer.OrdinalIgnoreCase));
                })
                .ToList();
            groups.Add(new MailLabelGroup(
                acct.Account,
                WorkflowLocalizer.L(acct.IsCategory ? "nav.categories" : "nav.labels"),
                WorkflowLocalizer.L(acct.IsCategory ? "nav.noCategories" : "label.empty"),
                rows));
        }

        // 계정에는 없는데 저장된 라벨 — 그대로 보여 주고 끌 수 있게 둔다 (조용히 떨어뜨리지 않는다).
        var missing = selected.Where(n => !seenAnywhere.Contains(n))
            .Select(n => new MailLabelRow(n, null, false, true))
            .ToList();
        // The missing group uses an empty account, so it gets no color lookup and is added only
        // when at least one stored name was not found.
        if (missing.Count > 0)
            groups.Add(new MailLabelGroup(
                string.Empty,
                WorkflowLocalizer.L("wf.mailClassify.labels.missing"),
                string.Empty,
                missing));

        return new MailLabelPicker(
            Title,
            Hint,
            accounts.Count == 0 ? WorkflowLocalizer.L("wf.noLinkedAccount") : WorkflowLocalizer.L("label.empty"),
            WorkflowLocalizer.L("common.close"),
            groups);
    }

    /// <summary>
    /// 연결 계정별 실제 라벨 목록 — 사이드바(`CustomLabels`)와 같은 정의.
    /// 비어 있으면 메시지에서 파생한 라벨(`LabelsForAccountAsync`)로 폴백한다.
    /// </summary>
    public static async Task<IReadOnlyList<MailLabelCatalogAccount>> DefaultCatalogAsync()
    {
        var nav = Lanrera.Windows.ViewModels.AppServices.Get<Lanrera.Windows.Views.MainUI.Sidebar.NavigatorViewModel>();
        if (nav == null) return Array.Empty<MailLabelCatalogAccount>();
        var main = Lanrera.Windows.ViewModels.AppServices.Get<Lanrera.Windows.ViewModels.MainUIViewModel>();
        var result = new List<MailLabelCatalogAccount>();
        foreach (var acct in DefaultAccounts())
        {
            // Uses the sidebar's own label list first and falls back to labels derived from
            // messages only when that list is empty and the main view model exists.
            var names = nav.CustomLabels(acct.Account);
            if (names.Count == 0 && main != null)
            {
                // A failed lookup is logged and the account keeps its empty list.
                try { names = await main.LabelsForAccountAsync(acct.Account); }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "[MailClassifyLabels] 메일 파생 라벨 조회 실패 ({Account})", acct.Account);
                }
            }

            // Names are trimmed, blanks dropped, duplicates removed ignoring case, then sorted by
            // current culture; "b", " B", "a" becomes "a", "b".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = names.Select(n => n?.Trim() ?? string.Empty)
                .Where(n => n.Length > 0 && seen.Add(n))
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            result.Add(acct with { Names = unique });
        }

        return result;
    }

    /// <summary>연결된 이메일 계정 목록(라벨 이름은 비어 있다). 조회할 수 없으면 빈 목록.</summary>
    public static IReadOnlyList<MailLabelCatalogAccount> DefaultAccounts()
    {
        try
        {
            var nav = Lanrera.Windows.ViewModels.AppServices.Get<Lanrera.Windows.Views.MainUI.Sidebar.NavigatorViewModel>();
            if (nav == null) return Array.Empty<MailLabelCatalogAccount>();
            // Accounts with a blank email are skipped, and any provider other than "google", case
            // ignored, is treated as a category account.
            return nav.ConnectedEmailAccounts
                .Where(a => !string.IsNullOrWhiteSpace(a.Email))
                // Google 이 아닌 계정은 카테고리로 본다
                .Select(a => new MailLabelCatalogAccount(
                    a.Email.Trim(),
                    !string.Equals(a.Provider, "google", StringComparison.OrdinalIgnoreCase),
                    Array.Empty<string>()))
                .ToList();
        }
        catch { return Array.Empty<MailLabelCatalogAccount>(); }
    }

    private IReadOnlyList<MailLabelCatalogAccount> SafeAccounts()
    {
        try { return _accounts(); } catch { return Array.Empty<MailLabelCatalogAccount>(); }
    }

    /// <summary>
    /// Returns null for an empty account or if the color store throws.
    /// </summary>
    private static uint? ColorFor(string account, bool isCategory, string name)
    {
        if (string.IsNullOrEmpty(account)) return null;
        try
        {
            // Category accounts use the `mscategory` key with `LabelColor`, and the others use the
            // `gmaillabel` key with `EffectiveLabelColor`.
            return isCategory
                ? Lanrera.Windows.Theme.Customization.LanreraColorStore.Shared.LabelColor(
                    account + "|mscategory|" + name)
                : Lanrera.Windows.Theme.Customization.LanreraColorStore.Shared.EffectiveLabelColor(
                    account + "|gmaillabel|" + name);
        }
        catch { return null; }
    }

    public void Toggle(string name)
    {
        var n = name?.Trim() ?? string.Empty;
        if (n.Length == 0) return;
        // Inside the mutator, every stored match for the name is removed; when none matched, the
        // name is added, so "Work" with stored "work " deselects it.
        _commit(cfg =>
        {
            var list = cfg.MailEditLabels ?? new List<Lanrera.Windows.WorkflowEngine.Config.MailEditLabel>();
            // Null entries are cleared first so the name check below never sees a null element.
            list.RemoveAll(l => l == null);
            if (list.RemoveAll(l => string.Equals(l.Name?.Trim(), n, StringComparison.OrdinalIgnoreCase)) == 0)
                list.Add(new Lanrera.Windows.WorkflowEngine.Config.MailEditLabel { Name = n });
            // An empty list is stored as null rather than an empty list.
            cfg.MailEditLabels = list.Count == 0 ? null : list;
        });
    }

    /// <summary>칩을 한 점 눌러 바로 뺀다 — 선택된 라벨만 지우고, 다른 것은 건드리지 않는다.</summary>
    public void Remove(string name)
    {
        var n = name?.Trim() ?? string.Empty;
        // Returns early when the name is not selected, so no commit happens for a no-op.
        if (n.Length == 0 || !IsSelected(n)) return;
        _commit(cfg =>
        {
            var list = cfg.MailEditLabels ?? new List<Lanrera.Windows.WorkflowEngine.Config.MailEditLabel>();
            // Null entries are removed here along with every case-insensitive match.
            list.RemoveAll(l => l == null || string.Equals(l.Name?.Trim(), n, StringComparison.OrdinalIgnoreCase));
            cfg.MailEditLabels = list.Count == 0 ? null : list;
        });
    }
}

/// <summary>
/// Carries everything the picker needs: texts plus groups, with a missing-labels group at the end
/// when one exists.
/// </summary>
public sealed record MailLabelPicker(
    string Title,
    string Hint,
    string EmptyText,
    string CloseTip,
    IReadOnlyList<MailLabelGroup> Groups);

public sealed record MailLabelGroup(
    string Account,
    string KindLabel,
    string EmptyText,
    IReadOnlyList<MailLabelRow> Rows);
