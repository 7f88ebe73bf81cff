using Avalonia.Controls;
using Avalonia.Interactivity;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.MainUI.Toolbar;

/// <summary>
/// Titlebar button for "Report a bug / suggest an improvement": a SymbolIcon (megaphone)
/// inside a flat, icon‑only button that presents the feedback sheet when clicked.
/// </summary>
public partial class FeedbackTitlebarButton : UserControl
{
	public FeedbackTitlebarButton()
	{
		// Loads the axaml layout, which wires Click to OnFeedbackClick.
		InitializeComponent();
	}

	private void OnFeedbackClick(object? sender, RoutedEventArgs e)
	{
		// Passes this control so the sheet can be presented relative to the window that hosts the
		// button.
		FeedbackSheet.Present(this);
	}
}
