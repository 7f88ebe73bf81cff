namespace Lanrera.Windows.NetworkCanvas;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A single aggregated sender node: one or more email addresses belonging to one person, together
/// with the sending identity lanes (domain and authentication combinations) that person's mail used.
/// </summary>
/// <param name="SenderKey">The key that identifies the person behind this node.</param>
/// <param name="Display">The text shown for the node.</param>
/// <param name="Identity">The email addresses this node aggregates.</param>
/// <param name="DisplayNames">The display names seen for <paramref name="Identity"/>.</param>
/// <param name="Lanes">The sending identity lanes, one <see cref="SenderLane"/> per sending setup.</param>
public sealed record SenderGroup(
    string SenderKey,
    string Display,
    IReadOnlyList<string> Identity,
    IReadOnlyList<string> DisplayNames,
    IReadOnlyList<SenderLane> Lanes)
{
    /// <summary>
    /// Number of emails sent by this node, summed over all of its <see cref="Lanes"/>.
    /// </summary>
    public int MailCount => Lanes.Sum(l => l.MailCount);
}
