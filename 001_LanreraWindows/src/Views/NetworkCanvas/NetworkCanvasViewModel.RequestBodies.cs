/*
 * Defines the private, immutable request bodies that this view model serializes with
 * System.Text.Json. Each positional parameter carries a JsonPropertyName attribute, so the JSON
 * keys come out in snake_case regardless of the C# property names. The records only hold data;
 * whatever builds and sends them decides which values fill them.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.NetworkCanvas;

public partial class NetworkCanvasViewModel : ObservableObject, IMailCellHost
{
    private sealed partial record RecommendRequest
    {
    }

    /// <summary>
    /// Serializes as a single "member_emails" array. Renaming the attribute string changes the wire
    /// key, while renaming the C# parameter does not.
    /// </summary>
    private sealed record DismissOrgBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("member_emails")] IReadOnlyList<string> MemberEmails);

    /// <summary>
    /// One contact's statistics, flattened to snake_case keys such as "total_count" and
    /// "list_id_ratio". Parameter order matters only to positional construction, since each key
    /// comes from its attribute. FirstSeenDaysAgo and LastSeenDaysAgo are nullable, so a contact
    /// without a known first or last sighting gets null rather than zero. The counts are plain ints
    /// and the ratios are doubles.
    /// </summary>
    private sealed record ContactPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email,
        [property: System.Text.Json.Serialization.JsonPropertyName("display_name")] string DisplayName,
        [property: System.Text.Json.Serialization.JsonPropertyName("display_email")] string DisplayEmail,
        [property: System.Text.Json.Serialization.JsonPropertyName("domain")] string Domain,
        [property: System.Text.Json.Serialization.JsonPropertyName("total_count")] int TotalCount,
        [property: System.Text.Json.Serialization.JsonPropertyName("inbound_count")] int InboundCount,
        [property: System.Text.Json.Serialization.JsonPropertyName("outbound_count")] int OutboundCount,
        [property: System.Text.Json.Serialization.JsonPropertyName("thread_count")] int ThreadCount,
        [property: System.Text.Json.Serialization.JsonPropertyName("attachment_count")] int AttachmentCount,
        [property: System.Text.Json.Serialization.JsonPropertyName("first_seen_days_ago")] int? FirstSeenDaysAgo,
        [property: System.Text.Json.Serialization.JsonPropertyName("last_seen_days_ago")] int? LastSeenDaysAgo,
        [property: System.Text.Json.Serialization.JsonPropertyName("related_accounts")] IReadOnlyList<string> RelatedAccounts,
        [property: System.Text.Json.Serialization.JsonPropertyName("list_id_ratio")] double ListIdRatio,
        [property: System.Text.Json.Serialization.JsonPropertyName("list_unsubscribe_ratio")] double ListUnsubscribeRatio,
        [property: System.Text.Json.Serialization.JsonPropertyName("auto_submitted_ratio")] double AutoSubmittedRatio,
        [property: System.Text.Json.Serialization.JsonPropertyName("authentication_pass_ratio")] double AuthenticationPassRatio,
        [property: System.Text.Json.Serialization.JsonPropertyName("no_reply_mailbox")] bool NoReplyMailbox,
        [property: System.Text.Json.Serialization.JsonPropertyName("reply_to_differs_ratio")] double ReplyToDiffersRatio,
        [property: System.Text.Json.Serialization.JsonPropertyName("avg_references_depth")] double AvgReferencesDepth,
        [property: System.Text.Json.Serialization.JsonPropertyName("content_type_html_ratio")] double ContentTypeHtmlRatio,
        [property: System.Text.Json.Serialization.JsonPropertyName("sample_subjects")] IReadOnlyList<string> SampleSubjects);

    /// <summary>
    /// Pairs "org_name" with a "members" array. Each element is serialized through
    /// SummaryMemberPayload's own property mapping.
    /// </summary>
    private sealed record SummaryRequestBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("org_name")] string OrgName,
        [property: System.Text.Json.Serialization.JsonPropertyName("members")] IReadOnlyList<SummaryMemberPayload> Members);
}
