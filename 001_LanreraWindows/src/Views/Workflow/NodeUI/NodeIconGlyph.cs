/*
 * Turns a workflow node type, or an SF Symbol name, into a short Unicode string that the views
 * draw as the node's icon. The lookup has two stages: SymbolFor maps the node type to a symbol
 * name, Glyph maps that name to its character, and GlyphFor chains the two. For example,
 * ActionLoopDataSheet becomes "repeat", which becomes "↻". Both tables are static and are only
 * read, so callers need no setup and no call order. Every name that NodeSymbols yields, including
 * its "circle" fallback, is a key of Map, so GlyphFor never reaches the "▪" fallback; only a
 * direct Glyph call with an unlisted name does.
 */
using System.Collections.Generic;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.NodeUI;

/// <summary>
/// SF Symbols ⇔ Unicode グリフ対応表。
/// SF Symbol 名で選ばれるアイコンを Unicode グリフで再現する。
/// フォントは Segoe UI Symbol から始まるフォールバック列。
/// </summary>
public static class NodeIconGlyph
{
    /// <summary>フォント名のフォールバック列。</summary>
    public const string GlyphFontName = "Segoe UI Symbol, Segoe UI Emoji, Apple Symbols, Apple Color Emoji, Noto Color Emoji";

    /// <summary>
    /// Keys use the default string comparer, so matching is exact and case-sensitive: "Pencil" or
    /// "pencil " is not found and Glyph returns "▪", while a null name makes TryGetValue throw
    /// ArgumentNullException. Values are not unique. Filled and outlined variants such as
    /// "plus.circle" and "plus.circle.fill" share one glyph, and "repeat" and
    /// "clock.arrow.circlepath" both give "↻", so a glyph cannot be traced back to a single name.
    /// Some values are two characters ("{}") or emoji outside the Basic Multilingual Plane, so
    /// treat the result as a string, not a char.
    /// </summary>
    static readonly Dictionary<string, string> Map = new()
    {
        ["xmark"] = "✕",
        ["plus"] = "+",
        ["plus.circle"] = "⊕",
        ["plus.circle.fill"] = "⊕",
        ["plus.rectangle.on.rectangle"] = "▥",
        ["trash"] = "🗑",
        ["pencil"] = "✎",
        ["pencil.line"] = "✎",
        ["checkmark"] = "✓",
        ["checkmark.circle"] = "✓",
        ["checkmark.circle.fill"] = "✓",
        ["checkmark.square.fill"] = "☑",
        ["square"] = "☐",
        ["xmark.circle.fill"] = "✗",
        ["lightbulb.fill"] = "💡",
        ["envelope.badge.person.crop"] = "✉",
        ["rectangle.stack.badge.plus"] = "▥",
        ["circle"] = "○",
        ["info.circle"] = "ⓘ",
        ["gearshape"] = "⚙",
        ["chevron.right"] = "›",
        ["chevron.up.chevron.down"] = "⇅",
        ["arrow.right"] = "→",
        ["arrow.left"] = "←",
        ["arrow.up.and.down"] = "↕",
        ["arrow.left.arrow.right"] = "⇄",
        ["arrow.uturn.backward"] = "↶",
        ["arrow.down.doc"] = "⤓",
        ["arrow.right.circle"] = "⊙",
        ["arrow.right.circle.fill"] = "⊙",
        ["arrow.turn.right.up"] = "↱",
        ["arrow.triangle.branch"] = "⎇",
        ["arrow.triangle.merge"] = "⤜",
        ["arrow.triangle.2.circlepath"] = "↻",
        ["repeat"] = "↻",
        ["clock"] = "🕐",
        ["timer"] = "⏱",
        ["clock.badge.checkmark"] = "🕐",
        ["clock.arrow.circlepath"] = "↻",
        ["clock.arrow.2.circlepath"] = "🕐",
        ["bolt.fill"] = "⚡",
        ["flag.checkered"] = "🏁",
        ["sun.max"] = "☀",
        ["text.justify.left"] = "☰",
        ["star"] = "☆",
        ["star.fill"] = "★",
        ["pin"] = "📌",
        ["pin.fill"] = "📌",
        ["link"] = "🔗",
        ["link.circle"] = "🔗",
        ["sparkles"] = "✨",
        ["brain"] = "🧠",
        ["brain.head.profile"] = "🧠",
        ["text.magnifyingglass"] = "🔍",
        ["magnifyingglass"] = "🔍",
        ["doc.text.magnifyingglass"] = "🔍",
        ["tray.full.fill"] = "📥",
        ["tray.full"] = "📥",
        ["tray.2"] = "📥",
        ["tray.and.arrow.down.fill"] = "📥",
        ["bell.badge.fill"] = "🔔",
        ["bell.badge"] = "🔔",
        ["bell"] = "🔔",
        ["bell.slash"] = "🔕",
        ["wand.and.stars"] = "✨",
        ["curlybraces"] = "{}",
        ["tag"] = "🏷",
        ["arrowshape.turn.up.left"] = "↩",
        ["person.badge.plus"] = "👤",
        ["lock.fill"] = "🔒",
        ["arrow.turn.down.right"] = "↳",
        ["hand.tap.fill"] = "👆",
        ["envelope"] = "✉",
        ["envelope.fill"] = "✉",
        ["envelope.open"] = "📭",
        ["envelope.open.fill"] = "📭",
        ["envelope.badge"] = "✉",
        ["square.and.pencil"] = "📝",
        ["person.crop.circle.badge.questionmark"] = "👤",
        ["paperclip.circle.fill"] = "📎",
        ["calendar.badge.exclamationmark"] = "📅",
        ["doc.badge.arrow.up.fill"] = "📄",
        ["magnifyingglass.circle.fill"] = "🔍",
        ["envelope.badge.shield.half.filled"] = "✉",
        ["paperplane.fill"] = "➤",
        ["person"] = "👤",
        ["person.fill"] = "👤",
        ["person.2"] = "👥",
        ["person.2.fill"] = "👥",
        ["person.3"] = "👥",
        ["person.badge.key.fill"] = "👤",
        ["person.badge.clock"] = "👤",
        ["building.2"] = "🏢",
        ["building.2.fill"] = "🏢",
        ["doc"] = "📄",
        ["doc.text"] = "📄",
        ["doc.fill"] = "📄",
        ["doc.text.fill"] = "📄",
        ["doc.plaintext"] = "📄",
        ["doc.richtext.fill"] = "📄",
        ["doc.on.doc"] = "🗐",
        ["doc.badge.gearshape"] = "📄",
        ["folder"] = "📁",
        ["folder.fill"] = "📁",
        ["folder.badge.plus"] = "📁",
        ["tablecells"] = "▦",
        ["tablecells.fill"] = "▦",
        ["cylinder.split.1x2"] = "🗄",
        ["puzzlepiece.extension.fill"] = "🧩",
        ["puzzlepiece.extension"] = "🧩",
        ["square.stack.3d.up"] = "▤",
        ["list.bullet"] = "≣",
        ["list.bullet.rectangle"] = "▤",
        ["list.bullet.indent"] = "≣",
        ["checklist"] = "☑",
        ["line.3.horizontal.decrease"] = "▽",
        ["line.3.horizontal.decrease.circle"] = "▽",
        ["textformat"] = "T",
        ["number"] = "#",
        ["calendar"] = "📅",
        ["calendar.badge.plus"] = "📅",
        ["calendar.badge.clock"] = "📅",
        ["network"] = "🌐",
        ["globe"] = "🌐",
        ["server.rack"] = "🖧",
        ["paperclip"] = "📎",
        ["photo.on.rectangle"] = "🖼",
        ["eye"] = "👁",
        ["lock.shield"] = "🔒",
        ["lock.open"] = "🔓",
        ["key.fill"] = "🔑",
        ["key.horizontal.fill"] = "🔑",
        ["person.badge.shield.checkmark.fill"] = "🛡",
        ["person.crop.circle.badge.checkmark"] = "👤",
        ["bubble.left.and.bubble.right"] = "💬",
        ["questionmark.circle"] = "?",
        ["exclamationmark.triangle.fill"] = "⚠",
        ["exclamationmark.circle"] = "ⓘ",
        ["exclamationmark.circle.fill"] = "❕",
        ["play.circle.fill"] = "▶",
        ["chart.bar.fill"] = "📊",
        ["chart.bar.xaxis"] = "📊",
        ["desktopcomputer"] = "🖥",
        ["house"] = "🏠",
        ["arrow.down.circle"] = "⤓",
        ["scalemass"] = "⚖",
    };

    /// <summary>SF Symbol 名 → グリフ文字列（未知の名前は "▪"）。</summary>
    public static string Glyph(string sfSymbol) =>
        Map.TryGetValue(sfSymbol, out var g) ? g : "▪";

    /// <summary>ノード型 → SF Symbol 名の対応表。</summary>
    static readonly Dictionary<WorkflowNodeType, string> NodeSymbols = new()
    {
        [WorkflowNodeType.TriggerEmailAddress] = "envelope.badge",
        [WorkflowNodeType.TriggerOrganization] = "building.2",
        [WorkflowNodeType.TriggerAIInbox] = "sparkles",
        [WorkflowNodeType.TriggerSchedule] = "clock.arrow.2.circlepath",
        [WorkflowNodeType.TriggerManual] = "hand.tap.fill",
        [WorkflowNodeType.ActionComposeMail] = "square.and.pencil",
        [WorkflowNodeType.ActionFilter] = "arrow.triangle.branch",
        [WorkflowNodeType.ActionRecipientSuggestion] = "person.crop.circle.badge.questionmark",
        [WorkflowNodeType.ActionMailEdit] = "envelope.open.fill",
        [WorkflowNodeType.ActionMailClassify] = "tray.full.fill",
        [WorkflowNodeType.ActionMailSummary] = "doc.text.magnifyingglass",
        [WorkflowNodeType.ActionAlarm] = "bell.badge.fill",
        [WorkflowNodeType.EndSimple] = "flag.checkered",
        [WorkflowNodeType.ActionAttachment] = "paperclip.circle.fill",
        [WorkflowNodeType.ActionCalendar] = "calendar.badge.exclamationmark",
        [WorkflowNodeType.ActionCalendarPropose] = "calendar.badge.plus",
        [WorkflowNodeType.ActionAPIRequest] = "network",
        [WorkflowNodeType.ActionFile] = "doc.badge.arrow.up.fill",
        [WorkflowNodeType.ActionDataSheet] = "tablecells",
        [WorkflowNodeType.ActionLoopDataSheet] = "repeat",
        [WorkflowNodeType.ActionBindingDataSheet] = "arrow.up.and.down",
        [WorkflowNodeType.ActionBulkMail] = "envelope.badge.shield.half.filled",
        [WorkflowNodeType.ActionWebCrawl] = "magnifyingglass.circle.fill",
        [WorkflowNodeType.ActionMailQuery] = "tray.and.arrow.down.fill",
        [WorkflowNodeType.ActionMailAggregate] = "chart.bar.xaxis",
        [WorkflowNodeType.ActionDocument] = "doc.richtext.fill",
        [WorkflowNodeType.ActionHumanApproval] = "person.badge.clock",
        [WorkflowNodeType.EndDrafting] = "doc.text",
        [WorkflowNodeType.EndAIProposal] = "sparkles",
        [WorkflowNodeType.EndNoAction] = "circle",
    };

    /// <summary>ノード型 → SF Symbol 名（未登録の型は "circle"）。</summary>
    public static string SymbolFor(WorkflowNodeType type) =>
        NodeSymbols.TryGetValue(type, out var s) ? s : "circle";

    /// <summary>ノード型のグリフ文字列（ビュー側はこれをそのまま描く）。</summary>
    public static string GlyphFor(WorkflowNodeType type) => Glyph(SymbolFor(type));
}
