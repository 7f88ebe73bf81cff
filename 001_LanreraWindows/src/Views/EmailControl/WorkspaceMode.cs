namespace Lanrera.Windows.Views.EmailControl;

/// <summary>What the mail workspace shows: reading, composing, reading beside composing, or a draft alone.</summary>
public enum WorkspaceMode
{
    Read,
    Compose,
    Split,
    DraftOnly,
}
