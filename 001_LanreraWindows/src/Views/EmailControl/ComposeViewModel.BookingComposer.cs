namespace Lanrera.Windows.Views.EmailControl;

public sealed record WorkspaceAccount(string Email, string Name);

/// <summary>
/// Pure geometry for the unified workspace layout - kept free of UI so it is unit-testable.
/// The mail-list/reading span is <see cref="AreaWidth"/> = window - sidebar section; both panes have a
/// <see cref="MinPaneWidth"/> floor and are separated by a <see cref="DividerWidth"/> divider, so the
/// window's minimum width is <see cref="WorkspaceMinWidth"/>.
/// </summary>
public static class WorkspaceSplitLayout
{
    /// <summary>The sidebar's on-screen width while the workspace shows. While it is collapsed the whole
    /// section - sidebar and divider together - collapses to 0 (see <see cref="WorkspaceMinWidth"/>).</summary>
    public const double SidebarWidth = 260;

    /// <summary>
    /// Counted in WorkspaceMinWidth, AreaWidth and the reading-pane cap, so a change here moves all
    /// three.
    /// </summary>
    public const double DividerWidth = 1;

    public const double HitWidth = 8;

    /// <summary>The narrowest either the mail list or the reading pane may be.</summary>
    public const double MinPaneWidth = 480;

    public const double DragMinimumDistance = 1;

    /// <summary>The default reading-pane share: an equal 50/50 split.</summary>
    public const double DefaultReadingFraction = 0.5;

    /// <summary>The window's minimum height while the workspace shows.</summary>
    public const double WorkspaceMinHeight = 400;

    /// <summary>The window's minimum width while the workspace shows - the sidebar section (sidebar plus its
    /// divider, none while collapsed) plus the two <see cref="MinPaneWidth"/> panes and the
    /// <see cref="DividerWidth"/> divider between them.</summary>
    public static double WorkspaceMinWidth(bool sidebarCollapsed)
        => (sidebarCollapsed ? 0 : SidebarWidth + DividerWidth) + MinPaneWidth + DividerWidth + MinPaneWidth;

    /// <summary>The window's minimum width and height: the space beside and above the workspace plus the
    /// workspace's own minimums.</summary>
    public static (double, double) WindowMinimumFor(
        double besideWidth, double chromeHeight, bool sidebarCollapsed)
        => (Math.Max(0, besideWidth) + WorkspaceMinWidth(sidebarCollapsed),
            Math.Max(0, chromeHeight) + WorkspaceMinHeight);

    /// <summary>The width a window must be raised to; <c>null</c> when it is already wide enough (with a
    /// half-pixel tolerance).</summary>
    public static double? GrowWidth(double currentWidth, double minWidth)
        => currentWidth + 0.5 < minWidth ? minWidth : null;

    /// <summary>The space the mail list + reading pane divide: the window minus the sidebar section
    /// (sidebar and its divider; 0 while collapsed).</summary>
    public static double AreaWidth(double totalWidth, bool sidebarCollapsed)
        => Math.Max(0, totalWidth - (sidebarCollapsed ? 0 : SidebarWidth + DividerWidth));

    /// <summary>The reading pane's width for a FRACTION of the area, clamped so both panes keep
    /// <see cref="MinPaneWidth"/>. An unknown area width falls the pane back to its minimum width.</summary>
    public static double ReadingWidth(double areaWidth, double fraction)
    {
        // Written as a negated comparison so that NaN, which fails every comparison, also takes
        // the fallback along with zero and negative widths.
        if (!(areaWidth > 0))
        {
            return MinPaneWidth;
        }

        // When the area is narrower than two minimum panes plus the divider, the cap would fall
        // below the floor; taking the larger keeps the cap at no less than MinPaneWidth.
        var maximum = Math.Max(MinPaneWidth, areaWidth - MinPaneWidth - DividerWidth);
        // With the floor applied first, the cap wins when the area is below two panes plus the
        // divider, so the pane shrinks to fit. Example: area 1200 at 0.5 gives 600; at 0.9 it
        // gives 1080, capped to 1200 - 480 - 1 = 719.
        return Math.Min(Math.Max(areaWidth * fraction, MinPaneWidth), maximum);
    }

    /// <summary>The stored fraction after dragging the divider, derived from the drag's horizontal
    /// translation added to the reading pane's width when the drag began. The resulting pane width is
    /// clamped like <see cref="ReadingWidth"/>; <c>null</c> when the area width is not known yet.</summary>
    public static double? DragFraction(double areaWidth, double baseReadingWidth, double translation)
    {
        // Without a known positive width there is nothing to divide by, so no fraction is produced
        // and the caller keeps its current one.
        if (!(areaWidth > 0))
        {
            return null;
        }

        var maximum = Math.Max(MinPaneWidth, areaWidth - MinPaneWidth - DividerWidth);
        // The clamped width is divided back by the area so the stored value is a share and follows
        // later resizes. Example: area 1200, base 600, drag -200 gives 480 / 1200 = 0.4.
        return Math.Min(Math.Max(baseReadingWidth + translation, MinPaneWidth), maximum) / areaWidth;
    }
}

/// <summary>
/// An image placed inline in a compose body, carried as self-contained bytes.
/// <paramref name="ContentID"/> is the <c>cid</c> the body's <c>img</c> refers to;
/// <paramref name="Filename"/> is a display label.
/// </summary>
public sealed record InlineAttachment(byte[] Data, string Filename, string ContentID);

/// <summary>An attachment of an existing mail carried into a new compose.</summary>
public sealed class CarriedAttachment
{
    public Guid SourceId { get; init; }

    /// <summary>The carried attachment's file name; empty when none was supplied.</summary>
    public string Filename { get; init; } = string.Empty;

    public string MimeType { get; init; }

    /// <summary>Size in bytes.</summary>
    public long Size { get; init; }

    public string PartID { get; init; }

    public string LocalPath { get; init; }

    public byte[]? Data { get; set; }

    public string FolderRole { get; init; } = "inbox";

    public string AccountEmail { get; init; } = string.Empty;

    public bool FromDraft
    {
        get;
        init;
    }

    public long Uid { get; init; }

    public bool HasBytes
    {
        get
        {
            var bytes = Data;
            // Copies Data to a local first, so the null check and the length check read the same
            // array even if Data is reassigned in between.
            return bytes is { Length: > 0 };
        }
    }

    /// <summary>
    /// Chooses the tooltip text only from FromDraft; every non-draft attachment is labelled as
    /// forwarded.
    /// </summary>
    public string OriginTooltip
        => FromDraft ? PersonaLoc.L("compose.draftAttachment") : PersonaLoc.L("compose.forwardedAttachment");
}

/// <summary>One button of the AI draft tool popup: its id, label, the instruction it sends and an icon name.</summary>
public sealed record AiDraftQuickReply(string Id, string Label, string Prompt, string Icon = "")
{
    /// <summary>
    /// Looked up by Id each time it is read, so the Label field is not what this shows.
    /// </summary>
    public string LocalizedLabel =>
        PersonaLoc.L("aiDraft.quick." + Id);
}

/// <summary>The shared quick-reply presets: the popup lays them out as two rows, the compose inline strip
/// shows a subset of them as chips.</summary>
public static class AiDraftQuickReplies
{
    /// <summary>
    /// Ids feed the localization keys for labels and the inline chip filter, so renaming an id
    /// changes both.
    /// </summary>
    public static readonly IReadOnlyList<AiDraftQuickReply> All =
    [
        new("accept", "수락", "Write a positive reply accepting the sender's request or proposal.", "checkmark.circle"),
        new("decline", "거절", "Write a reply politely declining the sender's request or proposal.", "xmark.circle"),
        new("info", "추가 정보 요청", "Write a reply asking for more detail or clarification.", "questionmark.circle"),
        new("meeting", "미팅 제안", "Write a reply proposing a meeting or call.", "calendar"),
        new("thanks", "감사 인사", "Write a reply expressing thanks.", "heart"),
        new("followup", "후속 조치", "Write a reply discussing next steps or follow-up actions.", "arrow.right.circle"),
        new("delay", "시간 필요", "Write a reply politely explaining that more time is needed to review.", "clock"),
        new("forward", "담당자 안내", "Write a reply pointing to the right person for this matter, or saying it will be forwarded.", "person.crop.circle.badge.arrow.right"),
    ];

    /// <summary>
    /// The first row takes the larger half on an odd count; with the eight presets each row holds
    /// four, so both rows depend on the order of All.
    /// </summary>
    public static IReadOnlyList<AiDraftQuickReply> PopupFirstRow { get; } =
        All.Take((All.Count + 1) / 2).ToList();

    /// <summary>
    /// Skips exactly the count taken by the first row, so every preset appears in one row and none
    /// in both.
    /// </summary>
    public static IReadOnlyList<AiDraftQuickReply> PopupSecondRow { get; } =
        All.Skip((All.Count + 1) / 2).ToList();

    /// <summary>The compose inline strip's chips: accept, decline, thanks and meeting.</summary>
    public static IReadOnlyList<AiDraftQuickReply> InlineChips { get; } =
        All.Where(r => r.Id is "accept" or "decline" or "thanks" or "meeting").ToList();
}

/// <summary>One recipient chip of the recipient editor: the address, plus the contact's name when one is
/// known (see <see cref="HasDisplayName"/>).</summary>
public sealed record RecipientChip(string Email, string DisplayName)
{
    /// <summary>
    /// A null or empty name counts as unknown; a name of only spaces still counts as known.
    /// </summary>
    public bool HasDisplayName =>
        !string.IsNullOrEmpty(DisplayName);

    /// <summary>
    /// The exact inverse of HasDisplayName, so a binding can show one element or the other without
    /// a converter.
    /// </summary>
    public bool NoDisplayName =>
        string.IsNullOrEmpty(DisplayName);
}
