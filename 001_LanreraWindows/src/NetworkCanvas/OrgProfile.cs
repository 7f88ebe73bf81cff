using System.Collections.Generic;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>One organisation's profile — the UI only shows it.</summary>
/// <param name="Ref">A contact's DataId, or a company's organisation number.</param>
/// <param name="Name">The organisation's canonical name.</param>
/// <param name="Members">How many contacts back it.</param>
/// <param name="Companies">Companies this organisation owns.</param>
/// <param name="Identity">Organisation / domain names.</param>
/// <param name="Purposes">Request purposes this organisation files.</param>
/// <param name="Subjects">Incidents linked to it.</param>
public sealed record OrgProfile(string Ref, string Name, int Members,
    IReadOnlyList<string> Companies,
    IReadOnlyList<string> Identity,
    IReadOnlyList<string> Purposes,
    IReadOnlyList<string> Subjects);
