namespace Lanrera.Windows.Views.EmailControl;

/// <summary>The side panel's mail sections.</summary>
public enum InfoSection
{
    SameSender,
    SentToSender,
    RelatedInbox,
    RecentViewed,
}
