namespace Lanrera.Windows.Views.EmailControl;

/// <summary>How the sender window was opened: a new mail, a reply, a reply to all, a new mail to a mail's sender, a forward or an opened draft.</summary>
public enum SenderMode
{
    Compose,
    Reply,
    ReplyAll,
    Sender,
    Forward,
    Draft,
}
