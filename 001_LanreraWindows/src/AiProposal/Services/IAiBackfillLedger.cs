/*
 * Account ledger contract: Load checks against known accounts, Mark records one account, Unmark
 * clears several.
 */
using System.Collections.Generic;

namespace Lanrera.Windows.AiProposal.Services;

public interface IAiBackfillLedger
{
    IReadOnlyCollection<string> Load(IReadOnlyList<string> knownAccounts);

    void Mark(string account);

    void Unmark(IEnumerable<string> accounts);
}
