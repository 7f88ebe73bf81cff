using System.Collections.Generic;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// The answer used to decide whether a design may run.
    /// </summary>
    /// <param name="Outcome">The terminal state of the activation attempt.</param>
    /// <param name="Issues">The structured reasons.</param>
    public sealed record WorkflowActivationResult(
        WorkflowActivationOutcome Outcome,
        IReadOnlyList<ValidationIssue> Issues)
    {
        /// <summary>
        /// Only Unchanged and Changed count as success; every other outcome is a failure
        /// whatever the issues list holds.
        /// </summary>
        public bool Succeeded => Outcome is WorkflowActivationOutcome.Unchanged or WorkflowActivationOutcome.Changed;
    }
}
