using Avalonia.Controls;
using Avalonia.Input;

using Lanrera.Avalonia.Interfaces;
using Lanrera.Avalonia.Models.Common;
using Lanrera.Avalonia.Views.Workflow;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

public partial class WorkflowChatPanel : UserControl
{
}
