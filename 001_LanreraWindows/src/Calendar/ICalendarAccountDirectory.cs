/*
 * Maps an account email to its calendar provider, and asynchronously lists the linked account
 * emails.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.Calendar;

public interface ICalendarAccountDirectory
{
    string ProviderFor(string accountEmail);

    Task<IReadOnlyList<string>> LinkedEmailsAsync(CancellationToken ct = default);
}
