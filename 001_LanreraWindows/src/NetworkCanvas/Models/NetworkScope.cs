/*
 * Describes which part of the network is in view: everything, the ungrouped set, or one
 * organization by id.
 */
using System;

namespace Lanrera.Windows.NetworkCanvas.Models;

public readonly record struct NetworkScope : IEquatable<NetworkScope>
{
    public enum Kind
    {
        All,
        Ungrouped,
        Organization
    }

    public static readonly NetworkScope All = new(Kind.All, null);

    public static readonly NetworkScope Ungrouped = new(Kind.Ungrouped, null);

    public Kind ScopeKind { get; }

    public string? OrganizationId { get; }

    /// <summary>
    /// Because the constructor is private, scopes are built through All, Ungrouped or
    /// Organization(id). default(NetworkScope) has kind All and a null id, so it equals All.
    /// </summary>
    NetworkScope(Kind kind, string? orgId)
    {
        ScopeKind = kind;
        OrganizationId = orgId;
    }

    public static NetworkScope Organization(string id) =>
        new(Kind.Organization, id);
}
