using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.MainUI.Compose;

/// <summary>Attachment row shown in the compose pane.</summary>
public partial class AttachmentItem : ObservableObject
{
    /// <summary>
    /// FileName and Path are set separately, and nothing here keeps them consistent with each
    /// other.
    /// </summary>
    [ObservableProperty] private string _fileName = string.Empty;
    [ObservableProperty] private string _path = string.Empty;
    /// <summary>Location of the staged copy of the attached file.</summary>
    [ObservableProperty] private string _sandboxPath = string.Empty;
    /// <summary>
    /// Size is in bytes, and SizeLabel is its display text. Setting Size does not refresh
    /// SizeLabel.
    /// </summary>
    [ObservableProperty] private long _size;
    [ObservableProperty] private string _sizeLabel = string.Empty;
}
