/*
 * Avalonia user control whose constructor builds its layout from paired markup.
 */
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Plan;

public partial class PlanView : UserControl
{
    public PlanView()
    {
        // Child controls defined in markup exist only after this call.
        InitializeComponent();
    }
}
