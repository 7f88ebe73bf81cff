namespace Lanrera.Windows.ViewModels;

/// <summary>How a compose request starts: a new mail, a reply, reply-all, a forward or an opened draft.</summary>
public enum ComposeMode
{
    New,
    Reply,
    ReplyAll,
    Forward,
    Draft,
}
