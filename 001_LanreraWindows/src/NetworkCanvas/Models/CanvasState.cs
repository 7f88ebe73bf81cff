/*
 * Holds the in-memory graph model for the network canvas: contact capsules, organization boxes,
 * connections between two capsules with optional organization ends, and the circles and bounds
 * produced by a packing layout. Capsules and bubbles point at organizations only through
 * OrganizationIds string sets, while connections hold direct object references. Identity fields
 * are init-only, and positions, sizes, counts and colors stay settable so layout code can update
 * them in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.NetworkCanvas.Models;

public sealed class CapsuleNode
{
    public required string Id { get; init; }

    public required string Email { get; init; }

    public string? DisplayName { get; init; }

    public ISet<string> RelatedAccounts { get; init; } = new HashSet<string>();

    public bool IsUser { get; init; }

    public bool IsAccount { get; init; }

    public IReadOnlyList<string> AccountEmails { get; init; } = new List<string>();

    public PointD Position { get; set; }

    public int EmailCount { get; set; }

    public string? ColorHex { get; set; }

    public ISet<string> OrganizationIds { get; set; } =
        new HashSet<string>();

    /// <summary>
    /// Picks a stable primary organization from an unordered set: the id that sorts first by
    /// ordinal comparison, so {"b", "a"} gives "a" on every run; null when the set is empty.
    /// </summary>
    public string? PrimaryOrganizationId
    {
        get
        {
            if (OrganizationIds.Count == 0) return null;
            return OrganizationIds
                .OrderBy(id => id, StringComparer.Ordinal)
                .First();
        }
    }
}

public sealed class OrganizationNode
{
    public required string Id { get; init; }

    public string Name { get; set; } = string.Empty;

    public IReadOnlyList<string> MemberEmails { get; set; } =
        new List<string>();

    public PointD Position { get; set; }

    public SizeD Size { get; set; }

    public string? ColorHex { get; set; }

    public string? DescriptionText { get; set; }

    public string? CategorizationReason { get; set; }
}

public sealed class CanvasConnection
{
    public required string Id { get; init; }

    public required CapsuleNode From { get; init; }

    public required CapsuleNode To { get; init; }

    public double Strength { get; set; }

    public int? EmailCount { get; set; }

    public OrganizationNode? FromOrganization { get; set; }

    public OrganizationNode? ToOrganization { get; set; }

    public string? ColorHex { get; set; }
}

public sealed class PackedBubble
{
    public string Id { get; }

    public string Email { get; }

    public string Name { get; }

    public int Count { get; }

    /// <summary>
    /// Radius and Center stay settable after construction so a layout pass can resize and move the
    /// bubble; the other constructor values are fixed.
    /// </summary>
    public double Radius { get; set; }

    public PointD Center { get; set; }

    public string? ColorHex { get; init; }

    public ISet<string> RelatedAccounts { get; init; } =
        new HashSet<string>();

    public ISet<string> OrganizationIds { get; init; } =
        new HashSet<string>();

    public PackedBubble(
        string id,
        string email,
        string name,
        int count,
        double radius,
        PointD center)
    {
        Id = id;
        Email = email;
        Name = name;
        Count = count;
        Radius = radius;
        Center = center;
    }
}

public sealed record PackResult(
    IReadOnlyList<PackedBubble> Bubbles,
    RectD Bounds);
