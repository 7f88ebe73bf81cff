using Avalonia.Controls;
using Avalonia.Input;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkOrgDetailView : UserControl
{
}
