namespace Lanrera.Windows.ViewModels;

/// <summary>An attachment of a mail row, as the reading pane and previews read it.</summary>
public interface IMailAttachment
{
    string? Filename { get; }
    string? ContentID { get; }
    long Size { get; }
    long? DataLength { get; }
}
