/*
 * Defines a closed set of rendering modes: shared Editor and Send instances, and a Viewer made on
 * each call with an inline image map and extra style text. The private protected constructor
 * limits subclasses to this assembly.
 */
using System.Collections.Generic;

namespace Lanrera.Windows.EmailControl.Html;

public abstract record RenderContext
{
    public static readonly RenderContext Editor = new EditorContext();

    public static readonly RenderContext Send = new SendContext();

    private protected RenderContext()
    {
    }

    public static RenderContext Viewer(
        IReadOnlyDictionary<string, InlineImageResource> attachmentMap,
        string extraStyle = "") =>
        new ViewerContext(attachmentMap, extraStyle);

    public sealed record EditorContext : RenderContext;

    public sealed record SendContext : RenderContext;

    public sealed record ViewerContext(
        IReadOnlyDictionary<string, InlineImageResource> AttachmentMap,
        string ExtraStyle) : RenderContext;
}
