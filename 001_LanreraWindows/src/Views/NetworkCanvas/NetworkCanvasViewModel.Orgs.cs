/*
 * Connects an organisation-detail model to three change sources: the workspace model's active-org
 * properties, this view model's related-email loading flag, and the RelatedEmails collection. It
 * also defines JSON payload records. Subscribing first tears down any earlier subscription. Each
 * handler delegate is then stored in a field so the matching unsubscribe can remove exactly that
 * delegate. Handlers read _orgDetailModel when the event fires, so they do nothing while it is
 * null.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.NetworkCanvas;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// Viewer-member partial: organisation-detail wiring and organisation payloads.
/// </summary>
public partial class NetworkCanvasViewModel
{
    /// <summary>
    /// Each property has an explicit JsonPropertyName, so System.Text.Json reads and writes these
    /// snake_case keys whatever naming policy the serializer uses.
    /// </summary>
    private sealed record SummaryMemberPayload(
        [property: JsonPropertyName("email")]         string Email,
        [property: JsonPropertyName("display_name")]  string DisplayName,
        [property: JsonPropertyName("domain")]        string Domain,
        [property: JsonPropertyName("inbound_count")] int InboundCount,
        [property: JsonPropertyName("outbound_count")] int OutboundCount,
        [property: JsonPropertyName("thread_count")]  int ThreadCount,
        [property: JsonPropertyName("avg_references_depth")] double AvgReferencesDepth,
        [property: JsonPropertyName("sample_subjects")] IReadOnlyList<string> SampleSubjects);

    private sealed record FlowRequestBody(
        [property: JsonPropertyName("org_name")] string OrgName,
        [property: JsonPropertyName("emails")]    IReadOnlyList<FlowEmailPayload> Emails);

    private sealed record FlowEmailPayload(
        [property: JsonPropertyName("subject")]    string Subject,
        [property: JsonPropertyName("days_ago")]   int?   DaysAgo,
        [property: JsonPropertyName("direction")]  string Direction);

    internal readonly record struct OrgEditPlan(bool Rename, string? Color);

    private void SubscribeOrgDetailWorkspace(NetworkWorkspaceModel wm)
    {
        // Detaching the previous handlers first stops repeated calls from stacking duplicate
        // subscriptions, which would run each handler once per stale subscription.
        UnsubscribeOrgDetailWorkspace();

        void OnWorkspaceChanged(object? _, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A new active organisation rebuilds the whole detail, while the two cases below
                // only push the new flow or narrative into the existing model.
                case nameof(NetworkWorkspaceModel.ActiveOrgId):
                    RebuildOrgDetail();
                    break;
                case nameof(NetworkWorkspaceModel.ActiveOrgRelationFlow):
                    _orgDetailModel?.UpdateRelationFlow(wm.ActiveOrgRelationFlow);
                    break;
                case nameof(NetworkWorkspaceModel.ActiveOrgFlowNarrative):
                    _orgDetailModel?.UpdateNarrative(wm.ActiveOrgFlowNarrative);
                    break;
            }
        }

        void OnViewModelChanged(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IsRelatedEmailsLoading))
                return;

            _orgDetailModel?.UpdateLoading(IsRelatedEmailsLoading);
        }

        // Every add, remove or reset of RelatedEmails goes through the scheduled refresh rather
        // than updating the detail directly.
        void OnRelatedEmailsCollectionChanged(object? _, NotifyCollectionChangedEventArgs __)
            => ScheduleOrgDetailEmailRefresh();

        // Each local function becomes a new delegate instance, so keeping it in a field is what
        // lets UnsubscribeOrgDetailWorkspace detach it later.
        _workspaceSub = wm;
        _workspacePropertyChanged = OnWorkspaceChanged;
        wm.PropertyChanged += OnWorkspaceChanged;

        _viewModelPropertyChanged = OnViewModelChanged;
        PropertyChanged += OnViewModelChanged;

        _relatedEmailsCollectionChanged = OnRelatedEmailsCollectionChanged;
        RelatedEmails.CollectionChanged += OnRelatedEmailsCollectionChanged;
    }

    private NetworkWorkspaceModel? _workspaceSub;
    private PropertyChangedEventHandler? _workspacePropertyChanged;
    private PropertyChangedEventHandler? _viewModelPropertyChanged;
    private NotifyCollectionChangedEventHandler? _relatedEmailsCollectionChanged;

    /// <summary>앞서 붙인 조직 상세 구독을 뗀다(저장해 둔 바로 그 대리자로).</summary>
    private void UnsubscribeOrgDetailWorkspace()
    {
        // The workspace handler is removed only when both the stored model and its delegate are
        // present.
        if (_workspaceSub is { } wm && _workspacePropertyChanged is { } onWorkspace)
            wm.PropertyChanged -= onWorkspace;
        if (_viewModelPropertyChanged is { } onViewModel)
            PropertyChanged -= onViewModel;
        if (_relatedEmailsCollectionChanged is { } onEmails)
            RelatedEmails.CollectionChanged -= onEmails;
        // Clearing the fields makes a second unsubscribe, or one with nothing attached, do
        // nothing.
        _workspaceSub = null;
        _workspacePropertyChanged = null;
        _viewModelPropertyChanged = null;
        _relatedEmailsCollectionChanged = null;
    }
}
