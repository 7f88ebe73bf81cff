using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Proposal;

public partial class RemindPopover : UserControl
{
}
