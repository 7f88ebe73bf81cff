using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// 채팅 스트림 본문. 사용자 말풍선은 둥근 블루, 어시는 마크다운(ChatMarkdownView),
/// 도구는 SymbolIcon 칩, 오류·진단·분석은 옅은 카드로 그린다.
/// </summary>
public partial class WorkflowChatPanel : UserControl
{
    /// <summary>
    /// Loads the paired markup. Its Click handlers (OnRetryMcp, OnLike, OnDislike, OnAnalysisClose,
    /// OnAnalysisSend, OnAnalysisDontSend) must exist on this class, or the markup cannot load.
    /// </summary>
    public WorkflowChatPanel() => InitializeComponent();
}
