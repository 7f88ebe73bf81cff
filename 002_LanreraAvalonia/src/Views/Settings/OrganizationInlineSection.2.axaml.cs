/*
 * Constructs the section control: the constructor loads the control's declared markup, then
 * prepares the stage board and the terminal list.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Physics = Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.Physics;
using Plate = Lanrera.Windows.Views.Settings.OrganizationSectionViewModel.Plate;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationInlineSection : UserControl
{
    public OrganizationInlineSection()
    {
        // Runs first so that the controls declared in the markup exist before the setup steps that
        // follow.
        InitializeComponent();
        InitializeStageBoard();
        InitializeTerminalList();
    }
}
