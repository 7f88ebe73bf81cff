/*
 * Supplies access tokens for each account email, with a separate call for Graph tokens.
 */
using System.Threading.Tasks;

namespace Lanrera.Windows.Calendar;

public interface ICalendarTokenProvider
{
    Task<string> GetAccessTokenAsync(string accountEmail);

    Task<string> GetGraphAccessTokenAsync(string accountEmail);
}
