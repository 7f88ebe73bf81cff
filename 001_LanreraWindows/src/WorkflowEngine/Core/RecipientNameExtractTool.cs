/*
 * Hands recipient-name extraction to an IWorkflowAiClient, passing the prompt, optional email
 * context and maximum count (default 5) straight through and returning its list unchanged.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class RecipientNameExtractTool
    {
        public static async Task<IReadOnlyList<string>> ExtractNamesAsync(
            EmailEntitySnapshot? emailContext,
            string prompt,
            IWorkflowAiClient ai,
            int maxCount = 5,
            CancellationToken ct = default)
        {
            return await ai.RequestRecipientSuggestionAsync(prompt, emailContext, maxCount, ct).ConfigureAwait(false);
        }
    }
}
