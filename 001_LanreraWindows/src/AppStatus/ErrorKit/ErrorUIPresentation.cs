/*
 * Holds what the UI shows for one error: surface, message, optional title, call-to-action, tooltip
 * and code, plus a reportable flag. Only the constructor sets the properties.
 */
namespace Lanrera.Windows.AppStatus.ErrorKit;

public sealed class ErrorUIPresentation
{
    /// <summary>
    /// WithSurface copies also get a fresh Id, so a copy's Id differs from its source.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public ErrorUISurface Surface { get; }

    // message print
    public string Message { get; }

    public string? Title { get; }

    public string? CtaTitle { get; }

    // supportive hint
    public string? Tooltip { get; }

    public ErrorCode? Code { get; }

    public bool Reportable { get; }

    public ErrorUIPresentation(ErrorUISurface surface, string message,
        string? title = null, string? ctaTitle = null, string? tooltip = null,
        ErrorCode? code = null, bool reportable = false)
    {
        Surface = surface;
        Message = message;
        Title = title;
        CtaTitle = ctaTitle;
        Tooltip = tooltip;
        Code = code;
        // Without a code, reportable is forced to false.
        Reportable = reportable && code.HasValue;
    }

    // 표시 면만 바꾼 사본
    public ErrorUIPresentation WithSurface(ErrorUISurface surface)
        => new(surface, Message, Title, CtaTitle, Tooltip, Code, Reportable);
}
