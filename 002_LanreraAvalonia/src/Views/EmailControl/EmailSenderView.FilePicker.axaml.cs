/*
 * Lets the user pick several files in the platform file dialog and passes their local paths to the
 * view model as attachments, ignoring any error.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class EmailSenderView : UserControl
{
    async void OnPickFilesClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var top = TopLevel.GetTopLevel(this);
            // Without a top-level window or storage provider, nothing happens.
            if (top?.StorageProvider is not { } sp) return;
            var result = await sp.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true, Title = PersonaLoc.L("compose.attachFile") });
            // Files with no local path are dropped.
            var paths = result.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToArray();
            if (paths.Length > 0) _vm?.AddAttachmentsFromPaths(paths, true);
        }
        catch { }
    }
}
