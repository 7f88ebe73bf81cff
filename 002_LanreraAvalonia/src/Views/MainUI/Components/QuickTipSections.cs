/*
 * Holds the data behind the quick-tip shortcut panels. Each QuickTipSection is a titled list of
 * QuickTipItem entries, and each item pairs a key label and a localized description with a
 * SymbolKind that says how the key is shown. QuickTipSections builds two such lists, MailList and
 * EmailViewing, and resolves every title and description through InsightLocalizer each time a
 * property is read. Items can only be made through the factory methods, which keep ImageNames and
 * SymbolText in step with the chosen kind.
 */
using System.Collections.Generic;
using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.MainUI.Components;

public sealed class QuickTipItem
{
    /// <summary>
    /// Private so that every item passes through a factory below. That way Symbol, ImageNames and
    /// SymbolText always come in the combination the factory sets.
    /// </summary>
    private QuickTipItem(string id, string keySymbol, string description, SymbolKind symbol, IReadOnlyList<string> imageNames, string symbolText)
    {
        Id = id;
        KeySymbol = keySymbol;
        Description = description;
        Symbol = symbol;
        ImageNames = imageNames;
        SymbolText = symbolText;
    }

    public string Id { get; }
    public string KeySymbol { get; }
    public string Description { get; }
    public SymbolKind Symbol { get; }
    public IReadOnlyList<string> ImageNames { get; }
    /// <summary>
    /// Null for every kind except TextAndImage, so readers of this property should check the kind
    /// or test for null first.
    /// </summary>
    public string SymbolText { get; }

    /// <summary>
    /// Text items get an empty image list and no symbol text, so KeySymbol is the only label they
    /// carry.
    /// </summary>
    public static QuickTipItem Text(string id, string keySymbol, string description)
        => new(id, keySymbol, description, SymbolKind.Text, [], null);

    public static QuickTipItem Image(string id, string keySymbol, string description, string imageName)
        => new(id, keySymbol, description, SymbolKind.Image, [imageName], null);

    /// <summary>
    /// The params array becomes ImageNames as it is. A call with no image names gives an item of
    /// kind Images with an empty list.
    /// </summary>
    public static QuickTipItem Images(string id, string keySymbol, string description, params string[] imageNames)
        => new(id, keySymbol, description, SymbolKind.Images, imageNames, null);

    /// <summary>
    /// The text goes into SymbolText and the single image into ImageNames. The text may be empty,
    /// as in the info-panel entry that passes "" with "info.circle".
    /// </summary>
    public static QuickTipItem TextAndImage(string id, string keySymbol, string description, string text, string imageName)
        => new(id, keySymbol, description, SymbolKind.TextAndImage, [imageName], text);
}

public sealed class QuickTipSection
{
    public QuickTipSection(string id, string title, IReadOnlyList<QuickTipItem> items)
    {
        Id = id;
        Title = title;
        Items = items;
    }

    public string Id { get; }
    public string Title { get; }
    public IReadOnlyList<QuickTipItem> Items { get; }
}

public static class QuickTipSections
{
    /// <summary>
    /// Shorthand that keeps the long tip tables below readable.
    /// </summary>
    private static string L(string key) => InsightLocalizer.L(key);

    /// <summary>
    /// Expression-bodied, so every read builds new sections and calls L again. A list a caller
    /// already holds keeps the strings it had when it was read. The system entries pass their key
    /// labels through ShortcutKeys.Localize instead of using them as literals.
    /// </summary>
    public static IReadOnlyList<QuickTipSection> MailList =>
    [
        new QuickTipSection("actions", L("tip.sec.emailActions"),
        [
            QuickTipItem.Text("delete",     "D", L("tip.moveToTrash")),
            QuickTipItem.Text("share",      "S", L("tip.openShare")),
            QuickTipItem.Text("remind",     "R", L("tip.setReminder")),
            QuickTipItem.Text("archive",    "A", L("tip.moveToArchive")),
            QuickTipItem.Text("label",      "V", L("tip.applyLabel")),
            QuickTipItem.Text("markSeen",   "F", L("tip.markRead")),
            QuickTipItem.Text("aiProposal", "C", L("tip.openAIProposal")),
        ]),

        new QuickTipSection("navigation", L("tip.sec.navigation"),
        [
            QuickTipItem.Text("arrowUp",    "↑",     L("tip.moveUp")),
            QuickTipItem.Text("arrowDown",  "↓",     L("tip.moveDown")),
            QuickTipItem.Text("readingPaneScroll", "↑↓", L("tip.scrollReadingPane")),
            QuickTipItem.Text("arrowLeft",  "←",     L("tip.focusLeft")),
            QuickTipItem.Text("arrowRight", "→",     L("tip.focusRight")),
            QuickTipItem.Text("shiftArrowLeft",  "⇧←",  L("tip.closeNav")),
            QuickTipItem.Text("shiftArrowRight", "⇧→",  L("tip.openNav")),
            QuickTipItem.Text("enter",      "Enter", L("tip.openEmail")),
            QuickTipItem.Text("escape",     "Esc",   L("tip.closePopup")),
            QuickTipItem.Text("search",     "⇧ Enter", L("tip.jumpSearch")),
        ]),

        new QuickTipSection("system", L("tip.sec.system"),
        [
            QuickTipItem.Text("undo", Lanrera.Windows.ViewModels.ShortcutKeys.Localize("⌘Z"), L("tip.undo")),
            QuickTipItem.Text("checkUpdate", Lanrera.Windows.ViewModels.ShortcutKeys.Localize("⌘⇧U"), L("tip.checkUpdate")),
        ]),
    ];

    /// <summary>
    /// Rebuilt on every read like MailList. Unlike MailList, these items name images for their
    /// symbols, yet each still sets a KeySymbol text label.
    /// </summary>
    public static IReadOnlyList<QuickTipSection> EmailViewing =>
    [
        new QuickTipSection("topBar", L("tip.sec.topBar"),
        [
            QuickTipItem.Image("goBack", "←", L("tip.goBack"), "arrow.left"),
            QuickTipItem.Images("viewNextEmail", "↑↓", L("tip.viewNext"),
                "arrow.up", "arrow.down"),
            QuickTipItem.Image("toggleInfoPanel", ">", L("tip.toggleInfo"), "chevron.right"),
        ]),

        new QuickTipSection("emailViewingSection", L("tip.sec.emailViewing"),
        [
            QuickTipItem.Images("scrollVertically", "🖱↕", L("tip.scrollV"),
                "computermouse", "arrow.up.and.down"),
            QuickTipItem.TextAndImage("scrollHorizontally", "(Shift) 🖱↕", L("tip.scrollH"),
                "(Shift)", "computermouse"),
        ]),

        new QuickTipSection("infoPanel", L("tip.sec.infoPanel"),
        [
            QuickTipItem.TextAndImage("seeRelatedEmails", "ⓘ", L("tip.relatedEmails"),
                "", "info.circle"),
            QuickTipItem.TextAndImage("openSecondWindow", "🖱 Click", L("tip.openSecondWin"),
                "Click", "computermouse"),
        ]),
    ];
}
