/*
 * Looks up each account's UIDVALIDITY in the sync state store and caches it. The All Mail value is
 * preferred, and the inbox value is used as a provisional fallback. A per-account in-flight marker
 * makes a second concurrent call for the same account return at once. When the value or its source
 * changes, baseline migration runs before the cache entry is replaced. A failed lookup is only
 * logged.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Http;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Nodes;
using System.Text.Json;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Models;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.AiProposal.Transport;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Core;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Store;
using System.Security.Cryptography;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Mcp;

using Lanrera.Windows.Calendar;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Imap;

namespace Lanrera.Windows.Bootstrap
{
    internal static partial class HostBuilderFactory
    {
        private sealed partial class AllMailUidValidityCache
        {
            internal async Task EnsureIntervalStallSnapshotAsync(string accountEmail)
            {
                // TryAdd fails while another call for this account is running, and this call then
                // returns without waiting for that run to finish.
                if (!_inFlight.TryAdd(accountEmail, 0))
                    return;
                try
                {
                    uint validity;
                    bool fromAllMail;
                    var allMail = await _syncState.GetUidValidityAsync(accountEmail, "all_mail")
                        .ConfigureAwait(false);
                    // The pattern `is > 0` rejects both null and zero, so a missing or zero All
                    // Mail value falls through to the inbox lookup.
                    if (allMail is > 0)
                    {
                        validity = (uint)allMail.Value;
                        fromAllMail = true;
                    }
                    else
                    {
                        var inbox = await _syncState.GetUidValidityAsync(accountEmail, "inbox")
                            .ConfigureAwait(false);
                        // If neither folder has a positive value, the method returns and leaves
                        // the cache unchanged.
                        if (inbox is > 0)
                        {
                            validity = (uint)inbox.Value;
                            fromAllMail = false;
                        }
                        else
                            return;
                    }

                    // If the value and source match the cached entry, only the check time is
                    // refreshed and no migration runs.
                    if (_cache.TryGetValue(accountEmail, out var current)
                        && current.Value == validity
                        && current.FromAllMail == fromAllMail)
                    {
                        _cache[accountEmail] = current with { CheckedAtUtc = DateTime.UtcNow };
                        return;
                    }

                    MigrateLegacyStubBaseline(accountEmail, validity);
                    // Only a change from a provisional inbox value to a different All Mail value
                    // migrates that baseline. For example, cached inbox 5 followed by all_mail 7
                    // calls MigrateProvisionalBaseline(account, 5, 7). The cache must be read
                    // before the next line overwrites it.
                    if (_cache.TryGetValue(accountEmail, out var previous)
                        && !previous.FromAllMail && fromAllMail && previous.Value != validity)
                        MigrateProvisionalBaseline(accountEmail, previous.Value, validity);
                    _cache[accountEmail] = new CacheEntry(validity, fromAllMail, DateTime.UtcNow);
                    Log.Information("[UidValidity] All Mail UIDVALIDITY 확보: {Email} → {Validity} ({Source})",
                        accountEmail, validity, fromAllMail ? "all_mail" : "inbox 잠정");
                }
                catch (Exception ex)
                {
                    // A thrown lookup leaves the cached entry exactly as it was.
                    Log.Warning(ex,
                        "[UidValidity] UIDVALIDITY 조회 실패 — baseline 전진 보류 유지 ({Email})",
                        accountEmail);
                }
                finally
                {
                    // Removing the marker in finally clears it after early returns and exceptions
                    // too, so later calls for the account are never blocked.
                    _inFlight.TryRemove(accountEmail, out _);
                }
            }
        }
    }
}
