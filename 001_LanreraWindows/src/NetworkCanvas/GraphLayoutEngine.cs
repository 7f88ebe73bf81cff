/*
 * Computes canvas positions for contact bubbles and organization cards, and builds the edges
 * between accounts, contacts and organizations. Pack and PackClustered sort contacts, turn email
 * counts into radii through NetworkWorkspaceTheme.BubbleRadius, and pass them to Positions.
 * Positions runs a front-chain circle packing: PackSiblings writes a center into each PackCircle
 * in place. The resulting centers become PackedBubble values plus a bounding rectangle.
 * PackClustered first packs each organization, recenters it on its mean, and then packs those
 * clusters alongside unaffiliated contacts. ArrangeContacts stacks contacts in columns inside
 * organization cards, and MakeConnections merges per-account organization traffic into proxy
 * edges.
 */
using Lanrera.Windows.NetworkCanvas.Models;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// Pure layout math for the People graph: a packSiblings-port circle packing
/// (People mode + grid stacking) and the organization layout.
/// No Avalonia dependency.
/// </summary>
public sealed class GraphLayoutEngine
{
    /// <summary>
    /// Working record for one circle during packing: Place and PackSiblings write the center, while
    /// the radius and the input index stay fixed.
    /// </summary>
    private sealed class PackCircle
    {
        public double X;
        public double Y;
        public readonly double R;
        public readonly int Index;
        public PackCircle(double r, int index) { R = r; Index = index; }
    }

    /// <summary>
    /// Enclosing-circle pack of N given radii; returns each circle's center.
    /// The canvas maps a whole pack rigidly into its slot, so relative
    /// arrangement and per-bubble sizes are all that matter here.
    /// </summary>
    public static IReadOnlyList<PointD> Positions(IReadOnlyList<double> radii)
    {
        // Circles keep input order, so entry i of the returned array is the center for radii[i].
        var circles = new PackCircle[radii.Count];
        for (int i = 0; i < radii.Count; i++)
            circles[i] = new PackCircle(radii[i], i);

        PackSiblings(circles);

        return circles.Select(c => new PointD(c.X, c.Y)).ToArray();
    }

    /// <summary>
    /// Places c tangent to both a and b by intersecting a circle of radius a.R+c.R around a with
    /// one of radius b.R+c.R around b; x0 is the offset along the a→b axis and y0 the perpendicular
    /// offset, both as fractions of that vector, and both branches put c on the same side of it.
    /// Example: a=(0,0), b=(2,0), all radii 1 gives d2=4, x0=0.5, y0=√0.75, so c=(1, 1.732).
    /// </summary>
    private static void Place(PackCircle b, PackCircle a, PackCircle c)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double d2 = dx * dx + dy * dy;
        if (d2 != 0)
        {
            double a2 = (a.R + c.R); a2 *= a2;
            double b2 = (b.R + c.R); b2 *= b2;
            if (a2 > b2)
            {
                double x0 = (d2 + b2 - a2) / (2 * d2);
                // The Max(0, …) clamp handles circles that cannot reach each other, which would
                // give a negative root; c then lands on the a–b axis.
                double y0 = Math.Sqrt(Math.Max(0, b2 / d2 - x0 * x0));
                c.X = b.X - x0 * dx - y0 * dy;
                c.Y = b.Y - x0 * dy + y0 * dx;
            }
            else
            {
                double x0 = (d2 + a2 - b2) / (2 * d2);
                double y0 = Math.Sqrt(Math.Max(0, a2 / d2 - x0 * x0));
                c.X = a.X + x0 * dx - y0 * dy;
                c.Y = a.Y + x0 * dy + y0 * dx;
            }
        }
        else
        {
            // Coincident centers give no direction to work from, so c is set just touching a's
            // center on its right.
            c.X = a.X + c.R;
            c.Y = a.Y;
        }
    }

    /// <summary>
    /// Counts as overlap only beyond a 1e-6 tolerance, so exactly tangent circles do not intersect,
    /// and a non-positive radius sum never does.
    /// </summary>
    private static bool Intersects(PackCircle a, PackCircle b)
    {
        double rr = a.R + b.R - 1e-6, dx = b.X - a.X, dy = b.Y - a.Y;
        return rr > 0 && rr * rr > dx * dx + dy * dy;
    }

    /// <summary>
    /// Squared distance from the origin of the point on the segment between a node's circle and its
    /// successor, weighted by the radii (the tangent point when they touch); a lower score means
    /// the pair sits nearer the pack's center. A zero radius sum returns 0 instead of dividing by
    /// zero.
    /// </summary>
    private static double Score(FNode node)
    {
        var a = node.C; var b = node.Next.C;
        double ab = a.R + b.R;
        if (ab <= 0) return 0;
        double x = (a.X * b.R + b.X * a.R) / ab;
        double y = (a.Y * b.R + b.Y * a.R) / ab;
        return x * x + y * y;
    }

    // ---- circle packing (d3.packSiblings port) -----------------------------------

    private sealed class FNode
    {
        /// <summary>
        /// Node of the doubly linked ring ("front chain") of circles on the pack's outer boundary;
        /// Next and Prev are set by PackSiblings right after construction.
        /// </summary>
        public readonly PackCircle C;
        public FNode Next = null!;
        public FNode Prev = null!;
        public FNode(PackCircle c) { C = c; }
    }

    /// <summary>
    /// The first circle sits at the origin, the second touches it on the x axis, and the third is
    /// placed against both; these three form the initial ring. Each later circle is placed against
    /// the pair (na, nb). The ring is then searched for any circle it overlaps. On overlap the
    /// chain is shortened and the same circle is tried again. Otherwise it is inserted, and the
    /// pair nearest the origin becomes the next base.
    /// </summary>
    private static void PackSiblings(PackCircle[] circles)
    {
        int n = circles.Length;
        if (n == 0) return;

        var a = circles[0]; a.X = 0; a.Y = 0;
        if (n < 2) return;
        // The tangent point of the first two circles ends up at the origin; radii 3 and 5 put a at
        // x=-5 and b at x=3, 8 apart.
        var b = circles[1]; a.X = -b.R; b.X = a.R; b.Y = 0;
        if (n < 3) return;

        Place(b, a, circles[2]);
        var na = new FNode(a); var nb = new FNode(b); var nc = new FNode(circles[2]);
        // Ring order is a → b → c → a.
        na.Next = nb; nc.Prev = nb; nb.Next = nc; na.Prev = nc; nc.Next = na; nb.Prev = na;

        // i advances only after a successful insertion; an overlap repeats the same circle against
        // a narrower pair.
        for (int i = 3; i < n;)
        {
            Place(na.C, nb.C, circles[i]);
            var node = new FNode(circles[i]);

            // a1 walks forward from beyond nb and a2 backward from before na. The sums sj and sk
            // hold the radii each walker has passed, so the walk always extends the side that has
            // covered less.
            var a1 = nb.Next; var a2 = na.Prev;
            double sj = nb.C.R, sk = na.C.R;
            bool done = false;

            // The scan ends when the two walkers meet, meaning no circle on the chain overlaps the
            // new one.
            do
            {
                if (sj <= sk)
                {
                    // Making the overlapping circle the new nb and linking it straight to na drops
                    // the circles between them from the ring.
                    if (Intersects(a1.C, node.C)) { nb = a1; na.Next = nb; nb.Prev = na; done = true; break; }
                    sj += a1.C.R; a1 = a1.Next;
                }
                else
                {
                    if (Intersects(a2.C, node.C)) { na = a2; na.Next = nb; nb.Prev = na; done = true; break; }
                    sk += a2.C.R; a2 = a2.Prev;
                }
            } while (a1 != a2.Next);

            if (!done)
            {
                // No overlap: splice the new circle between na and nb.
                node.Prev = na; node.Next = nb; na.Next = node; nb.Prev = node;
                nb = node;

                // Visits every other ring node from node.Next back to node and keeps the pair (na,
                // na.Next) with the smallest Score; on ties, the earlier one wins.
                var aa = Score(na);
                var cur = node;
                while ((cur = cur.Next) != nb)
                {
                    double ca = Score(cur);
                    if (ca < aa) { aa = ca; na = cur; }
                }
                nb = na.Next;
                i++;
            }
        }
    }

    // ---- grid stacking --------------------------------------------------------

    /// <summary>
    /// People mode: pack-stacked rows. Bubble sizes carry emailCount; geometry
    /// is fixed (no physics), so switching sort re-stacks instantly.
    /// </summary>
    public PackResult Pack(
        IReadOnlyList<CapsuleNode> contacts,
        PeopleColorMode mode)
    {
        // No contacts gives an empty result with RectD.Empty bounds.
        if (contacts.Count == 0)
            return new PackResult(Array.Empty<PackedBubble>(), RectD.Empty);

        // Floored at 1, so an all-zero list still passes a positive maximum.
        int maxCount = Math.Max(contacts.Max(n => n.EmailCount), 1);

        // The sort key keeps contacts with the same key adjacent in placement order. People mode
        // uses one constant key, so only email count matters. Account mode uses the ordinally
        // smallest related account and Organization mode the primary organization id, with "·none"
        // for missing values. Ties keep input order because OrderBy is stable.
        var ordered = contacts
            .OrderBy(node => mode switch
            {
                PeopleColorMode.People => string.Empty,
                PeopleColorMode.Account => node.RelatedAccounts.OrderBy(a => a, StringComparer.Ordinal).FirstOrDefault() ?? "·none",
                PeopleColorMode.Organization => node.PrimaryOrganizationId ?? "·none",
                _ => string.Empty,
            }, StringComparer.Ordinal)
            .ThenByDescending(n => n.EmailCount)
            .ToList();

        // radii, local and ordered are index-aligned.
        var radii = ordered.Select(n => NetworkWorkspaceTheme.BubbleRadius(n.EmailCount, maxCount)).ToList();
        var local = Positions(radii);

        // Bounds start inverted and grow by each bubble's edge; with at least one contact, every
        // value is overwritten.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        var bubbles = new List<PackedBubble>(ordered.Count);

        for (int i = 0; i < ordered.Count; i++)
        {
            var node = ordered[i];
            double r = radii[i];
            var c = local[i];

            bubbles.Add(new PackedBubble(
                node.Id,
                node.Email,
                node.DisplayName ?? LocalPart(node.Email),
                node.EmailCount,
                r,
                c)
            {
                RelatedAccounts = node.RelatedAccounts,
                OrganizationIds = node.OrganizationIds,
                ColorHex = node.ColorHex,
            });

            minX = Math.Min(minX, c.X - r);
            minY = Math.Min(minY, c.Y - r);
            maxX = Math.Max(maxX, c.X + r);
            maxY = Math.Max(maxY, c.Y + r);
        }

        // Width and height are floored at 1 so zero radii never produce an empty rectangle.
        var bounds = new RectD(minX, minY, Math.Max(maxX - minX, 1d), Math.Max(maxY - minY, 1d));
        return new PackResult(bubbles, bounds);
    }

    // ---- clustered (Organization) packing -------------------------------------

    private sealed record OrgCluster(
        string Key,
        IReadOnlyList<CapsuleNode> Members,   // size desc, email asc
        IReadOnlyList<double> Radii,
        IReadOnlyList<PointD> Local,          // packed bubble centers, cluster-local
        double Wrap);

    /// <summary>
    /// Organization mode: contacts are partitioned by primary organization;
    /// each cluster is packed with the same packSiblings port as People mode,
    /// then the clusters themselves are packed as complex bubbles sized by
    /// their wrap radius (and sorted by member-email sum), with member
    /// positions offset into the rigid cluster pack.
    /// </summary>
    public PackResult PackClustered(IReadOnlyList<CapsuleNode> contacts)
    {
        if (contacts.Count == 0)
            return new PackResult(Array.Empty<PackedBubble>(), RectD.Empty);

        int maxCount = Math.Max(contacts.Max(n => n.EmailCount), 1);

        // Grouping uses an ordinal key; members are ordered by email count descending, then by
        // email, which keeps the layout deterministic.
        var orgClusters = contacts
            .Where(n => n.PrimaryOrganizationId is not null)
            .GroupBy(n => n.PrimaryOrganizationId!, StringComparer.Ordinal)
            .Select(g =>
            {
                var members = g
                    .OrderByDescending(n => n.EmailCount)
                    .ThenBy(n => n.Email, StringComparer.Ordinal)
                    .ToList();

                var radii = members.Select(n => NetworkWorkspaceTheme.BubbleRadius(n.EmailCount, maxCount)).ToList();
                var local = GraphLayoutEngine.Positions(radii);

                // Centers are shifted to the cluster's mean, and wrap is the farthest member edge
                // from it. Example: radii 3 and 5 at (-5,0) and (3,0) give a mean of (-1,0) and
                // wrap = max(4+3, 4+5) = 9.
                double cxMean = local.Average(p => p.X), cyMean = local.Average(p => p.Y);
                double wrap = 0;
                for (int i = 0; i < members.Count; i++)
                    wrap = Math.Max(wrap, Math.Sqrt((local[i].X - cxMean) * (local[i].X - cxMean)
                        + (local[i].Y - cyMean) * (local[i].Y - cyMean)) + radii[i]);

                return new OrgCluster(
                    g.Key,
                    members,
                    radii,
                    local.Select(p => new PointD(p.X - cxMean, p.Y - cyMean)).ToList(),
                    wrap);
            })
            .ToList();

        // Contacts without a primary organization become single-bubble items alongside the
        // clusters.
        var unaffiliated = contacts
            .Where(n => n.PrimaryOrganizationId is null)
            .OrderByDescending(n => n.EmailCount)
            .ThenBy(n => n.Email, StringComparer.Ordinal)
            .ToList();

        // Clusters and single contacts share one list, ordered by total email count descending,
        // then radius descending, then key, so equal inputs always pack the same way.
        var items = orgClusters
            .Select(g => (r: g.Wrap, email: g.Members.Sum(n => n.EmailCount), cluster: (OrgCluster?)g, node: (CapsuleNode?)null, key: g.Key))
            .Concat(unaffiliated.Select(n => (r: NetworkWorkspaceTheme.BubbleRadius(n.EmailCount, maxCount), email: n.EmailCount, cluster: (OrgCluster?)null, node: (CapsuleNode?)n, key: n.Email)))
            .OrderByDescending(x => x.email)
            .ThenByDescending(x => x.r)
            .ThenBy(x => x.key, StringComparer.Ordinal)
            .ToList();

        // Each cluster is packed as one circle of radius wrap, which covers every member around
        // its centroid, so members stay inside the space reserved for their cluster.
        var packed = GraphLayoutEngine.Positions(items.Select(x => x.r).ToList());

        var bubbles = new List<PackedBubble>(contacts.Count);
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

        // Shares bubbles and the bound variables with the enclosing method.
        void Add(CapsuleNode node, double r, PointD c)
        {
            bubbles.Add(new PackedBubble(
                node.Id, node.Email,
                node.DisplayName ?? GraphLayoutEngine.LocalPart(node.Email),
                node.EmailCount, r, c)
            {
                RelatedAccounts = node.RelatedAccounts,
                OrganizationIds = node.OrganizationIds,
                ColorHex = node.ColorHex,
            });
            minX = Math.Min(minX, c.X - r); minY = Math.Min(minY, c.Y - r);
            maxX = Math.Max(maxX, c.X + r); maxY = Math.Max(maxY, c.Y + r);
        }

        for (int i = 0; i < items.Count; i++)
        {
            var cp = packed[i];
            // A non-null node marks a single contact; otherwise the item is a cluster whose
            // members are offset from the packed center.
            if (items[i].node is { } single)
            {
                Add(single, items[i].r, cp);
                continue;
            }

            var g = items[i].cluster!;
            for (int m = 0; m < g.Members.Count; m++)
                Add(g.Members[m], g.Radii[m], new PointD(cp.X + g.Local[m].X, cp.Y + g.Local[m].Y));
        }

        var bounds = new RectD(minX, minY, Math.Max(maxX - minX, 1d), Math.Max(maxY - minY, 1d));
        return new PackResult(bubbles, bounds);
    }

    public static string LocalPart(string email)
    {
        int at = email.IndexOf('@');
        return at > 0 ? email[..at] : email;
    }

    // ---- Organization layout --------------------------------------------------

    /// <summary>
    /// Organization mode: stacks each organization's contacts in a column
    /// inside that organization's card. Mutates contact positions in place.
    /// </summary>
    public static IReadOnlyDictionary<string, PointD> ArrangeContacts(
        IList<CapsuleNode> contacts,
        IReadOnlyList<OrganizationNode> organizations)
    {
        // Results are keyed by email, ignoring case; without organizations, contacts are left
        // unchanged.
        var result = new Dictionary<string, PointD>(StringComparer.OrdinalIgnoreCase);
        if (organizations.Count == 0) return result;

        // Organization ids must be unique, because ToDictionary throws on a duplicate key.
        var orgMap = organizations.ToDictionary(o => o.Id, o => o);
        var byOrg = new Dictionary<string, List<int>>();

        for (int i = 0; i < contacts.Count; i++)
        {
            // A contact listed under several known organizations lands in each list, so its final
            // position comes from whichever card is processed last.
            foreach (var orgId in contacts[i].OrganizationIds)
            {
                if (!orgMap.ContainsKey(orgId)) continue;
                if (!byOrg.TryGetValue(orgId, out var list)) { list = new List<int>(); byOrg[orgId] = list; }
                list.Add(i);
            }
        }

        // Example: a 240×300 card centered at (200,100) gives columnWidth 208, centerX 200 and
        // startY 100-150+56+16+17 = 39; the next contact sits 42 lower, at 81.
        const double columnSpacing = 42, halfCard = 16, headerTop = 56;

        foreach (var (orgId, contactIndexes) in byOrg)
        {
            if (contactIndexes.Count == 0 || !orgMap.TryGetValue(orgId, out var org)) continue;
            double columnWidth = Math.Max(org.Size.Width - halfCard * 2, 20);
            double centerX = org.Position.X - org.Size.Width / 2 + halfCard + columnWidth / 2;
            double startY = org.Position.Y - org.Size.Height / 2 + headerTop + halfCard + 17;

            for (int i = 0; i < contactIndexes.Count; i++)
            {
                int contactIndex = contactIndexes[i];
                double y = startY + i * columnSpacing;
                var position = new PointD(centerX, y);

                var node = contacts[contactIndex];
                // Assigning back through the list indexer stores the updated node in the caller's
                // list, whether the element was read as a copy or a reference.
                node.Position = position;
                contacts[contactIndex] = node;
                result[node.Email] = position;
            }
        }

        return result;
    }

    // ---- connections ----------------------------------------------------------

    public static IReadOnlyList<CanvasConnection> MakeConnections(
        IReadOnlyList<CapsuleNode> accounts,
        IReadOnlyList<CapsuleNode> contacts,
        IReadOnlyList<OrganizationNode> organizations)
    {
        // Without accounts there is no hub, so no edges are made.
        var result = new List<CanvasConnection>();
        if (accounts.Count == 0) return result;

        var orgMap = organizations.ToDictionary(o => o.Id, o => o);
        // Contacts linked to no listed account attach to the first account.
        var primaryHub = accounts[0];

        List<CapsuleNode> HubsFor(CapsuleNode contact)
        {
            var hubs = accounts.Where(ai => contact.RelatedAccounts.Contains(ai.Email)).ToList();
            return hubs.Count > 0 ? hubs : new List<CapsuleNode> { primaryHub };
        }

        // account -> organization : emailCount from mail flowing through the
        // account that references the org.
        var flow = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

        foreach (var contact in contacts)
        {
            // Only organizations present in the list count; a contact whose organizations are all
            // unknown gets direct edges instead.
            var referenced = contact.OrganizationIds.Where(orgMap.ContainsKey).ToList();
            if (referenced.Count > 0)
            {
                foreach (var orgId in referenced)
                {
                    foreach (var hub in HubsFor(contact))
                    {
                        if (!flow.TryGetValue(hub.Email, out var m))
                        {
                            m = new Dictionary<string, int>(StringComparer.Ordinal);
                            flow[hub.Email] = m;
                        }
                        // Counts accumulate per account and organization: contacts with 10 and 5
                        // emails under org O via account A give flow[A][O] = 15, and a contact in
                        // two organizations adds its full count to both.
                        m[orgId] = m.GetValueOrDefault(orgId) + contact.EmailCount;
                    }
                }
            }
            else
            {
                foreach (var hub in HubsFor(contact))
                    result.Add(new CanvasConnection
                    {
                        Id = $"edge_{hub.Email}_{contact.Email}",
                        From = hub,
                        To = contact,
                        Strength = Math.Min(1, Math.Max(contact.EmailCount, 1) / 100.0),
                        EmailCount = contact.EmailCount,
                        ColorHex = contact.ColorHex,
                    });
            }
        }

        // Organization edges follow account order; flow is keyed ignoring case, so it matches
        // a.Email whatever its casing.
        foreach (var a in accounts)
        {
            if (!flow.TryGetValue(a.Email, out var orgFlow)) continue;
            foreach (var (orgId, count) in orgFlow)
            {
                if (!orgMap.TryGetValue(orgId, out var org)) continue;

                // A synthetic node stands in for the organization as the edge endpoint. It sits at
                // the card's position, carries the org id as its Email, and carries the aggregated
                // count.
                var proxy = new CapsuleNode
                {
                    Id = "org_proxy_" + a.Email + "_" + orgId,
                    Email = orgId,
                    DisplayName = org.Name,
                    IsUser = false,
                    IsAccount = false,
                    Position = org.Position,
                    RelatedAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    EmailCount = count,
                    AccountEmails = new List<string>(),
                    OrganizationIds = new HashSet<string>(StringComparer.Ordinal) { orgId },
                    ColorHex = org.ColorHex,
                };

                result.Add(new CanvasConnection
                {
                    Id = "edge_" + a.Email + "_org_" + orgId,
                    From = a,
                    To = proxy,
                    Strength = Math.Min(1, Math.Max(count, 1) / 100.0),
                    EmailCount = count,
                    ToOrganization = org,
                    ColorHex = org.ColorHex,
                });
            }
        }

        return result;
    }
}
