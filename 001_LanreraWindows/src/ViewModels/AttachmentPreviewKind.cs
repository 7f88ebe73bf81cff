namespace Lanrera.Windows.ViewModels;

/// <summary>How an attachment can be previewed: as an image, as text, or not at all.</summary>
public enum AttachmentPreviewKind
{
    Other,
    Image,
    Text,
}
