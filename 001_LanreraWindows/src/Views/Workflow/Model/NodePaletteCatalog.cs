/*
 * Immutable records that describe the node palette: each item carries a key, display text, colour,
 * glyph and optional tutorial data, and each group bundles items under a titled, coloured header.
 */
namespace Lanrera.Windows.Views.Workflow.Model;

public sealed record NodePaletteItem(
    string Key,
    string Name,
    string Category,
    string ColorHex,
    string Glyph,
    string Description,
    string Symbol = "") // optionaler Text-Glyph
{
    /// <summary>
    /// These are init-only and set outside the positional constructor, so they default to false and
    /// an empty label unless an initializer or with-expression supplies them.
    /// </summary>
    public bool HasTutorial { get; init; }
    public string TutorialLabel { get; init; } = string.Empty;

    // Stabiler InteractionTour-Schluessel fuer dieses Palette-Item.
    public string TourKey => $"wfPaletteItem.{Key}";
}

public sealed record NodePaletteGroup(
    string Title,
    string IconGlyph,
    string ColorHex,
    IReadOnlyList<NodePaletteItem> Items,
    string IconSymbol = ""); // optionaler Text-Glyph
