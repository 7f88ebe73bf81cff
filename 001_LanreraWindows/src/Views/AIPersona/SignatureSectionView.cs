/*
 * Holds a sent-mail sample record and the ReplyTemplate model. ReplyTemplate derives its display
 * name and placeholder badge from Name and Body. Its equality compares Id, Name, Body and
 * UpdatedAt, so a Clone equals its source until either side is edited.
 */
using System.Text.Json.Serialization;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.AIPersona;

public sealed class SentMailSample
{
    public string Id { get; init; } = string.Empty;

    public string Subject { get; init; } = string.Empty;

    public string Preview { get; init; } = string.Empty;

    public System.DateTime Date { get; init; }

    public string FullText { get; init; } = string.Empty;

    public int AttachmentCount { get; init; }
}

/// 답장 템플릿 — 이름·본문·수정 시각을 담는다.
public sealed class ReplyTemplate : System.IEquatable<ReplyTemplate>
{
    public System.Guid Id { get; set; } = System.Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public System.DateTime UpdatedAt { get; set; } = System.DateTime.Now;

    public ReplyTemplate() { }

    /// <summary>
    /// System.Text.Json uses this constructor when reading; a null name or body becomes an empty
    /// string.
    /// </summary>
    [JsonConstructor]
    public ReplyTemplate(System.Guid id, string name, string body, System.DateTime updatedAt)
    {
        Id = id;
        Name = name ?? string.Empty;
        Body = body ?? string.Empty;
        UpdatedAt = updatedAt;
    }

    /// <summary>
    /// Id and UpdatedAt keep their initializer values: a new Guid and the current local time.
    /// </summary>
    public ReplyTemplate(string name, string body)
    {
        Name = name ?? string.Empty;
        Body = body ?? string.Empty;
    }

    public string DisplayName => string.IsNullOrEmpty(Name) ? AppCopy.L("common.noSubject") : Name;

    /// <summary>
    /// Recomputed from Body on each read; PlaceholderBadge triggers it twice, once through
    /// HasPlaceholders and once for the count.
    /// </summary>
    public int PlaceholderCount => ReplyTemplateStore.ExtractPlaceholders(Body ?? string.Empty).Count;

    public bool HasPlaceholders => PlaceholderCount > 0;

    public string PlaceholderBadge => HasPlaceholders
        ? AppCopy.L("template.fieldBadge", PlaceholderCount) : string.Empty;

    public bool HasBody => !string.IsNullOrEmpty(Body);

    public ReplyTemplate Clone() => new ReplyTemplate(Id, Name, Body, UpdatedAt);

    public bool Equals(ReplyTemplate? other) =>
        other != null && Id == other.Id && Name == other.Name && Body == other.Body && UpdatedAt == other.UpdatedAt;

    public override bool Equals(object? obj) => Equals(obj as ReplyTemplate);

    /// <summary>
    /// Hashes the same settable fields that Equals compares, so changing one while the template is
    /// in a hash set or used as a dictionary key leaves it stored under an outdated hash.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(Id, Name, Body, UpdatedAt);
}
