/*
 * Covers the reasons a workflow connection is refused, the human approval modes, and filter repeat
 * kinds, the last serialized through its wire converter.
 */
using System.Text.Json.Serialization;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

public enum ConnectionRejectReason
{
    None,
    SelfConnection,
    EndNodeHasNoOutput,
    /// <summary>
    /// Data-channel edges require exactly one data sheet endpoint.
    /// </summary>
    DbChannelNeedsExactlyOneDataSheet,
    HostNotEligibleForBinding,
    DataSheetNeedsDbChannel,
    BindingPortNotForMainEdge,
    SourceHasNoOutput,
    TargetHasNoInput,
    BulkMailNeedsComposeUpstream,
    BulkMailNeedsMainOutput,
}

public enum HumanApprovalMode
{
    DraftReview,
    AiProposal,
}

[JsonConverter(typeof(FilterRepeatKindWireConverter))]
public enum FilterRepeatKind
{
    Count,
    Condition,
}
