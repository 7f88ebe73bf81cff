/*
 * Defines the kinds of refused sheet operation and one exception type that carries them. Each
 * refusal comes from a static factory that pairs a kind with a localized message and, where
 * relevant, a sheet id or the referencing hits, so callers can branch on Kind.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public enum SheetLifecycleErrorKind
{
    SheetNotFound,
    Referenced,
    SameSheet,
    SameColumn,
    ColumnNotFound,
}

/// <summary>
/// Typed refusal of a sheet operation. For a <see cref="SheetLifecycleErrorKind.Referenced"/>
/// refusal, <see cref="Hits"/> lists the node fields that still point at the sheet.
/// </summary>
public sealed class SheetLifecycleException : Exception
{
    public SheetLifecycleErrorKind Kind { get; }

    public string? SheetId { get; }

    /// <summary>
    /// Empty for every kind except Referenced, since the other factories pass an empty collection
    /// rather than null.
    /// </summary>
    public IReadOnlyList<SheetIntegrityTool.Hit> Hits { get; }

    /// <summary>
    /// Private, so the factories are the only way to build one, and Kind, SheetId and Hits stay
    /// consistent.
    /// </summary>
    private SheetLifecycleException(
        SheetLifecycleErrorKind kind, string message, string? sheetId,
        IReadOnlyList<SheetIntegrityTool.Hit> hits)
        : base(message)
    {
        Kind = kind;
        SheetId = sheetId;
        Hits = hits;
    }

    public static SheetLifecycleException SheetNotFound(string sheetId)
        => new(SheetLifecycleErrorKind.SheetNotFound,
            Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.datasheet.sheetNotFound", sheetId),
            sheetId, []);

    public static SheetLifecycleException SameSheet()
        => new(SheetLifecycleErrorKind.SameSheet,
            Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.sheet.error.sameSheet"), null, []);

    public static SheetLifecycleException SameColumn()
        => new(SheetLifecycleErrorKind.SameColumn,
            Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.sheet.error.sameColumn"), null, []);

    /// <summary>
    /// SheetId stays null here, and the message is formatted with the number of hits.
    /// </summary>
    public static SheetLifecycleException Referenced(IReadOnlyList<SheetIntegrityTool.Hit> hits)
        => new(SheetLifecycleErrorKind.Referenced,
            Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.sheet.error.referenced", hits.Count), null, hits);

    public static SheetLifecycleException ColumnNotFound()
        => new(SheetLifecycleErrorKind.ColumnNotFound,
            Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.sheet.error.columnNotFound"), null, []);
}
