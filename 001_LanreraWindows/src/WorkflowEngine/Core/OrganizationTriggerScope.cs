/*
 * Immutable record grouping a set of member emails, a list of names and a partial flag.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed record OrganizationTriggerScope(
    ISet<string> MemberEmails,
    IReadOnlyList<string> Names,
    bool Partial
);
