/*
 * Tests whether an address or workflow id belongs to one account; blank or whitespace values
 * always count as owned, and addresses are normalized before lookup.
 */
using System;
using System.Collections.Generic;

namespace Lanrera.Windows.Core;

public sealed record AccountFileOwnership(
    string PrimaryKey,
    IReadOnlySet<string> Addresses,
    IReadOnlySet<string> WorkflowIds)
{
    /// <summary>
    /// Owns only the normalized primary address and no workflow ids, so OwnsWorkflow then accepts
    /// only blank ids.
    /// </summary>
    public static AccountFileOwnership ForPrimary(string primary)
    {
        return new AccountFileOwnership(
            AppPaths.NormalizeAccountKey(primary),
            new HashSet<string>([AppPaths.NormalizeAccountKey(primary)], StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.Ordinal));
    }

    public bool OwnsAddress(string value) =>
        string.IsNullOrWhiteSpace(value) || Addresses.Contains(AppPaths.NormalizeAccountKey(value));

    public bool OwnsWorkflow(string? id) =>
        string.IsNullOrWhiteSpace(id) || WorkflowIds.Contains(id);
}
