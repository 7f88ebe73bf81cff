using System.Collections.Generic;
namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// Result of inspecting a recipient field: the field values with AI placeholders stripped, and
    /// a count of the AI placeholders removed from them.
    /// </summary>
    public readonly record struct RecipientFieldInspection(
        IReadOnlyList<string> WithoutAi,
        int AiPlaceholders,
        bool UsesUpstreamRecipients);
}
