/*
 * Asks the user where to save and writes either the exported report or the log there, and builds
 * the item templates in code. Both click handlers return early without a view model, await a
 * destination from the picker, then hand a writer delegate to WriteToAsync. WriteToAsync writes to
 * a local path when the storage file has one and otherwise to an opened stream. It passes failures
 * back to the view model as an exception type name and disposes the file in every case. The
 * attached-image template builds one row per item: file name, size and a remove button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Lanrera.Avalonia.Views.Settings;

public partial class ProblemReportDialog : UserControl
{
    private async void OnPrimaryClick(object? sender, RoutedEventArgs e)
    {
        // Copies the field once so the null check and the calls after each await all use the same
        // instance.
        var vm = _vm;
        if (vm is null)
        {
            return;
        }

        var file = await PickDestinationAsync(vm);
        if (file is null)
        {
            return;
        }

        await WriteToAsync(file, vm.ExportAsync);
    }

    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
    {
        var vm = _vm;
        // The comparison with true makes both a null view model and IsEditing being false return
        // early.
        if (vm?.IsEditing != true)
        {
            return;
        }

        var file = await PickDestinationAsync(vm);
        if (file is null)
        {
            return;
        }

        await WriteToAsync(file, vm.SaveToFileAsync);
    }

    private async Task WriteToAsync(IStorageFile file, Func<Stream, string?, Task> write)
    {
        try
        {
            var localPath = file.TryGetLocalPath();
            if (!string.IsNullOrEmpty(localPath))
            {
                // With a local path the writer gets a null stream plus the path, so each delegate
                // must use whichever argument is set.
                await write(null!, localPath);
                return;
            }

            // The stream is disposed asynchronously when the try block exits, before the finally
            // block disposes the file.
            await using var stream = await file.OpenWriteAsync();
            await write(stream, null);
        }
        catch (Exception ex)
        {
            // Reads the field rather than a local, so nothing is noted if the view model has since
            // become null.
            _vm?.NotePickerFailed(ex.GetType().Name);
        }
        finally
        {
            file.Dispose();
        }
    }

    private IDataTemplate CreateLabelTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        return text;
    });

    private IDataTemplate CreateAttachedImageTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11,
        };
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        // A resource observable keeps the brush updated if the resource changes later.
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("LanreraTextBrush"));
        grid.Children.Add(name);

        var size = new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
        };
        Grid.SetColumn(size, 1);
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        size.Bind(TextBlock.ForegroundProperty, size.GetResourceObservable("LanreraTextSecondaryBrush"));
        grid.Children.Add(size);

        var remove = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
        };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("ghost");
        // The empty binding puts the row's own item in Tag, so the shared click handler knows
        // which image to remove.
        remove.Bind(Control.TagProperty, new Binding());
        remove.Click += OnRemoveImageClick;
        // The label comes from the ItemsControl's DataContext, because the row's DataContext is
        // the image item, not the view model.
        remove.Bind(ContentControl.ContentProperty, new Binding("DataContext.RemoveImageLabel")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        grid.Children.Add(remove);

        return grid;
    });
}
