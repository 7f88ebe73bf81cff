/*
 * Holds one error code's taxonomy entry (group, owner, severity, two guide texts, tags, priority
 * and suppress conditions), with everything fixed at construction except priority.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.AppStatus;

public sealed class TaxonomyRow
{
    public TaxonomyRow(
        ErrorCode code,
        ErrorParentGroup parentGroup,
        string owner,
        string severity,
        string guideKo,
        string guideEn,
        Dictionary<string, string> tags,
        Priority priority,
        IEnumerable<SuppressCondition>? suppressWhen = null)
    {
        Code = code;
        ParentGroup = parentGroup;
        Owner = owner;
        Severity = severity;
        GuideKo = guideKo;
        GuideEn = guideEn;
        // The caller's dictionary is stored as given, not copied, so the caller's later changes to
        // it show through Tags.
        Tags = tags;
        Priority = priority;
        // Copying into a new set turns a null argument into an empty set and collapses duplicate
        // conditions.
        SuppressWhen = new HashSet<SuppressCondition>(suppressWhen ?? Enumerable.Empty<SuppressCondition>());
    }

    public ErrorCode Code { get; }
    public ErrorParentGroup ParentGroup { get; }
    public string Owner { get; }
    public string Severity { get; }
    public string GuideKo { get; }
    public string GuideEn { get; }
    public IReadOnlyDictionary<string, string> Tags { get; }
    /// <summary>
    /// Priority is the only member that code in this assembly can change after construction.
    /// </summary>
    public Priority Priority { get; internal set; }
    public IReadOnlySet<SuppressCondition> SuppressWhen { get; }
}
