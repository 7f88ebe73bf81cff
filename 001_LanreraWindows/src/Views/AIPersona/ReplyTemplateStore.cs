using Lanrera.Windows.Manager;
using Lanrera.Windows.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Lanrera.Windows.Views.AIPersona;

/// <summary>
/// 회신 템플릿 저장소(Windows 전용) — 저장은 공유 저장소 <see cref="Lanrera.Windows.EmailControl.ReplyTemplateStore"/> 에 맡기고,
/// 그 목록을 <see cref="ReplyTemplate"/> 목록으로 베끼며(관찰 가능) 치환 칸 낱말 찾기 도우미를 둔다.
/// </summary>
public sealed class ReplyTemplateStore
{
    public ObservableCollection<ReplyTemplate> Templates { get; } = new();
    private readonly Lanrera.Windows.EmailControl.ReplyTemplateStore _one;

    /// <summary>
    /// This mirrors the shared store and re-projects the whole list whenever the source collection
    /// changes; the handler is never detached.
    /// </summary>
    private ReplyTemplateStore(Lanrera.Windows.EmailControl.ReplyTemplateStore one)
    {
        _one = one;
        Project();
        _one.Templates.CollectionChanged += (_, _) => Project();
    }

    /// <summary>회신 템플릿 저장소 단일 인스턴스(공유 자리).</summary>
    public static readonly ReplyTemplateStore Shared = new(Lanrera.Windows.EmailControl.ReplyTemplateStore.Shared);

    /// <summary>시험용 — 따로 둔 경로의 분리된 인스턴스.</summary>
    internal ReplyTemplateStore(String templatesPath) : this(new Lanrera.Windows.EmailControl.ReplyTemplateStore(templatesPath)) { }

    public void Save(ReplyTemplate template)
    {
        var save = new Lanrera.Windows.EmailControl.ReplyTemplate { Id = template.Id, Name = template.Name, Body = template.Body };
        _one.Save(save);
        // The timestamp is set by the inner store during Save and copied back so the caller's
        // object matches.
        template.UpdatedAt = save.UpdatedAt;
    }

    public void Delete(Guid id) => _one.Delete(id);

    /// <summary>공유 저장소 목록을 이 뷰 타입 목록에 베낌.</summary>
    private void Project()
    {
        Templates.Clear();
        foreach (var t in _one.Templates)
            Templates.Add(new ReplyTemplate(t.Id, t.Name, t.Body, t.UpdatedAt));
    }

    /// <summary>
    /// A placeholder is 1 to 40 characters inside square brackets, with no nested brackets or
    /// newlines; "[Name]" matches, "[a\nb]" doesn't.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PlaceholderRegex =
        new(@"\[([^\[\]\n]{1,40})\]", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>본문에서 치환 칸 낱말을 등장 순서대로(중복 한 번) 돌림.</summary>
    public static List<String> ExtractPlaceholders(String text)
    {
        var result = new List<String>();
        if (string.IsNullOrEmpty(text)) return result;
        // Duplicates keep their first position, so "[A] [B] [A]" gives A, B.
        var seen = new HashSet<String>();
        foreach (System.Text.RegularExpressions.Match m in PlaceholderRegex.Matches(text))
        {
            var word = m.Groups[1].Value;
            if (seen.Add(word)) result.Add(word);
        }
        return result;
    }
}
