namespace Lanrera.Windows.NetworkCanvas;

using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Models;

/// <summary>
/// 투어가 떠 있는 동안 원래 그래프를 보관하고 <see cref="NetworkTourDemo"/>의 가짜 인맥 그래프를
/// 내주며, <see cref="Restore"/>에서 보관해 둔 원래 그래프를 돌려준다.
/// </summary>
public sealed class NetworkTourDemoSession
{
    /// <summary>
    /// Holds the caller's graph only between MakeDemo and Restore; it is null before the first
    /// MakeDemo and after Restore.
    /// </summary>
    private Graph? _saved;

    public IReadOnlyList<EmailEntity>? RelatedEmails { get; private set; }

    /// <summary>
    /// A second call without a Restore in between replaces the backup, and the graph saved first
    /// can no longer be returned.
    /// </summary>
    public Graph MakeDemo(Graph backup)
    {
        _saved = backup;
        var people = NetworkTourDemo.People();
        var orgs = NetworkTourDemo.Organizations();
        RelatedEmails = NetworkTourDemo.Emails();
        // The same people list is used for both All and Contacts.
        return new Graph(people, people, orgs, RelatedEmails);
    }

    /// <summary>
    /// Hands back the backup only once; a second call returns null.
    /// </summary>
    public Graph? Restore()
    {
        RelatedEmails = null;
        var saved = _saved;
        _saved = null;
        return saved;
    }

    public sealed record Graph(
        IReadOnlyList<CapsuleNode> All,
        IReadOnlyList<CapsuleNode> Contacts,
        IReadOnlyList<OrganizationNode> Orgs,
        IReadOnlyList<EmailEntity> Related);
}
