using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkCanvasView : UserControl
{
}
