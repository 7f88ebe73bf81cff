namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// <b>Mail edit target extraction board</b>: the snapshot→seed step of the mail edit path.
/// The target is the snapshot's <c>Id</c> and <c>AccountEmail</c>.
/// </summary>
public static class MailEditTargetExtractTool
{
    /// <summary>
    /// Values are copied as is with no null or empty check; the read-tracking step is what skips
    /// empty ids.
    /// </summary>
    public static Target Extract(EmailEntitySnapshot snapshot)
        => new(snapshot.Id, snapshot.AccountEmail);

    public readonly record struct Target(string Id, string AccountEmail);
}
