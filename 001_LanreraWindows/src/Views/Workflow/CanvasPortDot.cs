using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow;

/// <summary>一个端口小圆点，可带标签与帮助文字。</summary>
public sealed record CanvasPortDot(
	double X,
	double Y,
	bool Filled,
	string Label = "",
	double LabelX = 0,
	double LabelY = 0,
	string Help = "");
