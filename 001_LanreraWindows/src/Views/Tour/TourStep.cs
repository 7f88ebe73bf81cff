namespace Lanrera.Windows.Views.Tour;

/// <summary>A single guided step. All text is resolved through the catalog
/// externally (the model is language-agnostic); empty strings hide that part.
/// </summary>
public sealed record TourStep(
    int       Id,
    /// <summary>Element name the highlight attaches to. Empty = centered
    /// step with no highlight.</summary>
    string    TargetKey,
    string    Icon,
    string    TitleKey,
    string    BodyKey,
    bool      IsInWorkspace = false,
    /// <summary>Node id to focus while this step is active.</summary>
    string?   FocusNodeId = null,
    /// <summary>Action the user must try. Null = no action step.</summary>
    string?   ActionId = null,
    /// <summary>Catalog key of the highlighted action's short name.</summary>
    string?   ActionLabelKey = null,
    /// <summary>Page name to highlight. Null = don't touch the page.</summary>
    string?   FocusPage    = null,
    /// <summary>Key that the tour waits on before advancing.</summary>
    string?   WaitKey      = null,
    /// <summary>Node kind to focus. Null = leave the selection as the user set it.</summary>
    string?   FocusNodeKind = null,
    /// <summary>Document-symbol source the step lives in. Null = the default.</summary>
    string?   Symbol         = null
);
