using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings;

public partial class ProblemReportDialog : UserControl
{
    private ProblemReportViewModel? _vm;

    public ProblemReportDialog()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => _vm = DataContext as ProblemReportViewModel;
    }

    /// <summary>
    /// Opens the problem-report form over <paramref name="owner"/>'s window, seeded with the error
    /// code it was opened for; it closes when the form asks to (cancel, close).
    /// </summary>
    public static void Present(Visual owner, string? reportCode, ProblemReportOrigin? origin)
    {
        var vm = new ProblemReportViewModel(origin ?? ProblemReportOrigin.Settings, reportCode);
        var dialog = new ProblemReportDialog { DataContext = vm };
        var host = WindowOverlayHost.Present(owner, dialog, swallowUnderlyingPointer: true);
        if (host is null) return;
        vm.CloseRequested += host.Close;
        host.Closed += (_, _) => vm.CloseRequested -= host.Close;
    }

    /// <summary>Asks where to save the report archive; null when the user cancels or no picker exists.</summary>
    private async Task<IStorageFile?> PickDestinationAsync(ProblemReportViewModel vm)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { CanSave: true } storage) return null;
        try
        {
            return await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = vm.SuggestedFileName,
                DefaultExtension = "zip",
            });
        }
        catch (Exception ex)
        {
            vm.NotePickerFailed(ex.GetType().Name);
            return null;
        }
    }

    private void OnRemoveImageClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: ProblemReportImageRow row })
            _vm?.RemoveImageCommand.Execute(row);
    }
}
