namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 라벨 패널 — 판단할 수 없는 메일에는 안내 문구와 확인 단추를, 판단할 수 있는 메일에는
/// 라벨(또는 대분류) 명단과 붙어 있는 라벨의 선 표시를 싣는다.
/// 켬·끔은 <see cref="ToggleAsync"/>로 호출부가 넘긴 명령에 맡긴다.
/// </summary>
public sealed class MailLabelPanel
{
    /// <summary>
    /// Both delegates are null for a blocked panel, which makes HasSwatches false and ToggleAsync a
    /// no-op.
    /// </summary>
    private readonly Func<string, uint?>? _swatch;
    private readonly Func<string, bool, Task>? _toggle;

    private MailLabelPanel(
        bool isBlocked, string noticeText, string noticeConfirmLabel,
        bool isCategory, IReadOnlyList<string> labels, IReadOnlySet<string> checkedLabels,
        int targetCount, Func<string, uint?>? swatch,
        Func<string, bool, Task>? toggle)
    {
        IsBlocked = isBlocked;
        NoticeText = noticeText;
        NoticeConfirmLabel = noticeConfirmLabel;
        IsCategory = isCategory;
        Labels = labels;
        CheckedLabels = checkedLabels;
        TargetCount = targetCount;
        _swatch = swatch;
        _toggle = toggle;
    }

    /// <summary>판단할 수 없는 메일 — 안내 문구와 확인 단추만 싣는다.</summary>
    public static MailLabelPanel Blocked(string noticeText, string confirmLabel) =>
        new(isBlocked: true, noticeText, confirmLabel, isCategory: false,
            labels: Array.Empty<string>(),
            checkedLabels: new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            targetCount: 0, swatch: null, toggle: null);

    /// <summary>
    /// 라벨(또는 대분류) 선택 패널 — <paramref name="labels"/>는 그 층의 이름들,
    /// <paramref name="checkedLabels"/>는 <b>모든 선택된 메일에 다 있는</b> 라벨들이다.
    /// <paramref name="toggle"/>는 (라벨, 붙인다 여부)를 받는다.
    /// </summary>
    public static MailLabelPanel Picker(
        bool isCategory, IReadOnlyList<string> labels, IReadOnlySet<string> checkedLabels,
        Func<string, uint?> swatch, int targetCount, Func<string, bool, Task> toggle) =>
        new(isBlocked: false, noticeText: string.Empty, noticeConfirmLabel: string.Empty,
            isCategory, labels, checkedLabels, targetCount, swatch, toggle);

    public bool IsBlocked { get; }
    public string NoticeText { get; }
    public string NoticeConfirmLabel { get; }
    public bool IsCategory { get; }

    /// <summary>제목의 문자열 키.</summary>
    public string TitleKey => IsCategory ? "nav.categories" : "sync.label";
    /// <summary>빈 목록 자리의 문자열 키.</summary>
    public string EmptyKey => IsCategory ? "nav.noCategories" : "label.empty";

    /// <summary>그 층의 라벨 이름.</summary>
    public IReadOnlyList<string> Labels { get; }
    /// <summary>선택된 모든 메일에 다 붙어 있는 라벨 — 선 표시.</summary>
    public IReadOnlySet<string> CheckedLabels { get; }
    /// <summary>대상 메일 수.</summary>
    public int TargetCount { get; }

    /// <summary>색칩을 실을 수 있는가.</summary>
    public bool HasSwatches => _swatch is not null;

    /// <summary>라벨의 색.</summary>
    public uint? SwatchArgb(string label) => _swatch?.Invoke(label);

    /// <summary>라벨을 붙이거나 뗀다 — 명령이 없으면 아무것도 하지 않는다.</summary>
    public Task ToggleAsync(string label, bool add) => _toggle?.Invoke(label, add) ?? Task.CompletedTask;

    /// <summary>
    /// 모든 선택된 메일의 라벨 교집합. 1건이면 그 메일의 라벨 그대로.
    /// 라벨은 앞뒤 공백을 다듬어 비교하고, 빈 이름은 뺀다.
    /// </summary>
    internal static IReadOnlySet<string> IntersectLabels(IEnumerable<IEnumerable<string>> perMail)
    {
        // A null result means no mail has been seen yet; the first mail's set becomes the seed
        // rather than being intersected with an empty set.
        HashSet<string>? result = null;
        foreach (var labels in perMail)
        {
            // Names are trimmed and compared case-insensitively, so " Work" on one mail and "work"
            // on another count as one label.
            var set = new HashSet<string>(
                labels.Select(l => l.Trim()).Where(l => l.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // Without the seed, IntersectWith would always leave the result empty.
            if (result is null) result = set;
            else result.IntersectWith(set);
        }
        // An empty input gives an empty set, not null, so callers can test membership directly.
        return result ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
