/*
 * Maps a node's module kind string to the card builder for that kind, and hosts the result in a
 * fixed-width view. BuildCard switches on vm.ModuleKindOf(nodeId). Each listed kind goes to its
 * own Build method, and every other string falls back to GenericModuleCard. WorkflowModuleView
 * builds its card once in the constructor and afterward changes only the selection highlight
 * through SetSelected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.NodeUI;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>모듈 카드 콘텐츠 — 노드종류별 전용 카드.</summary>
public static class WorkflowModuleContent
{
    /// <summary>노드종류로 모듈 카드 콘텐츠를 만든다.</summary>
    public static Control BuildCard(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => vm.ModuleKindOf(nodeId) switch
        {
            "trigger" => TriggerModuleView.Build(nodeId, vm, isSelected),
            "end" => EndModuleView.Build(nodeId, vm, isSelected),
            "filter" => FilterModuleView.Build(nodeId, vm, isSelected),
            "recipient" => RecipientSuggestionModuleView.Build(nodeId, vm, isSelected),
            "calendar" => CalendarModuleView.Build(nodeId, vm, isSelected),
            // 퇴역 노드 — 호환만.
            "api" => RetiredNodeModuleView.Build(nodeId, vm, isSelected),
            "compose" => ActionModuleView.Build(nodeId, vm, isSelected),
            "webcrawl" => WebCrawlModuleView.Build(nodeId, vm, isSelected),
            "calendarCommit" => CalendarCommitModuleView.Build(nodeId, vm, isSelected),
            "alarm" => AlarmModuleView.Build(nodeId, vm, isSelected),
            "bulkMail" => BulkMailModuleView.Build(nodeId, vm, isSelected),
            "mailSummary" => MailSummaryModuleView.Build(nodeId, vm, isSelected),
            "mailClassify" => MailClassifyModuleView.Build(nodeId, vm, isSelected),
            "mailAggregate" => MailAggregateModuleView.Build(nodeId, vm, isSelected),
            "mailQuery" => MailQueryModuleView.Build(nodeId, vm, isSelected),
            "file" => FileModuleView.Build(nodeId, vm, isSelected),
            // 문서생성 액션.
            "document" => DocumentModuleView.Build(nodeId, vm, isSelected),
            "mailEdit" => MailEditModuleView.Build(nodeId, vm, isSelected),
            "humanApproval" => HumanApprovalModuleView.Build(nodeId, vm, isSelected),
            "attachment" => AttachmentModuleView.Build(nodeId, vm, isSelected),
            // 데이터시트 생성 액션 노드.
            "dataSheet" => DataSheetModuleView.Build(nodeId, vm, isSelected),
            _ => GenericModuleCard.Build(nodeId, vm, isSelected)
        };

    /// <summary>폴백 본문 — 타입 기본 본문.</summary>
    internal static void FillGenericBody(StackPanel body, string nodeId, WorkflowEditorViewModel vm)
    {
        // The fallback body's fields come from NodeSettingsPanelFactory.FillTypeFields, which
        // writes them into the given panel.
        NodeSettingsPanelFactory.FillTypeFields(body, nodeId, vm);
    }
}

/// <summary>워크플로우 모듈 뷰 — 고정 폭 UserControl로 감싸 선택 표시를 일원화.</summary>
public sealed class WorkflowModuleView : UserControl
{
    /// <summary>모듈 폭(320).</summary>
    public const double ModuleSize = 320;

    /// <summary>
    /// The initial value of the flag also goes into BuildCard; later changes arrive only through
    /// SetSelected.
    /// </summary>
    private bool _isSelected;

    public WorkflowModuleView(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
    {
        // The width is fixed at ModuleSize, and top alignment keeps the height to the card's own
        // content instead of stretching. ClipToBounds false lets card drawing extend past these
        // bounds.
        Width = ModuleSize;
        VerticalAlignment = VerticalAlignment.Top;
        ClipToBounds = false;
        _isSelected = isSelected;
        Content = WorkflowModuleContent.BuildCard(nodeId, vm, isSelected);
    }

    /// <summary>선택 상태.</summary>
    public bool IsCardSelected => _isSelected;

    /// <summary>선택 강조만 갱신.</summary>
    public void SetSelected(bool selected)
    {
        // A call with the current value returns early, so the chrome is reapplied only on a real
        // change.
        if (selected == _isSelected)
        {
            return;
        }
        _isSelected = selected;
        // The card is not rebuilt. ApplySelected receives the existing content cast to Control and
        // updates only the highlight.
        ModuleCardChrome.ApplySelected(Content as Control, selected);
    }
}
