using System.ComponentModel;
using Avalonia.Controls;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// Shows the template fill sheet, the manual template editor and the AI template builder over the window while
/// the view model has them open (IsFillOpen / IsEditorOpen / IsAIBuilderOpen), and closes them when it lets go.
/// </summary>
public partial class PersonaSidebarView
{
    private PersonaSidebarViewModel? _sheetVm;
    private WindowOverlayHost? _sheetHost;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_sheetVm is not null) _sheetVm.PropertyChanged -= OnSheetStateChanged;
        _sheetVm = DataContext as PersonaSidebarViewModel;
        if (_sheetVm is not null) _sheetVm.PropertyChanged += OnSheetStateChanged;
    }

    private void OnSheetStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_sheetVm is not { } vm) return;
        if (e.PropertyName == nameof(PersonaSidebarViewModel.IsFillOpen))
            ShowSheet(vm.IsFillOpen, () => new PersonaTemplateFillSheet(), () => vm.CancelFillCommand.Execute(null));
        else if (e.PropertyName == nameof(PersonaSidebarViewModel.IsEditorOpen))
            ShowSheet(vm.IsEditorOpen, () => new PersonaTemplateEditorSheet(), () => vm.CancelEditorCommand.Execute(null));
        else if (e.PropertyName == nameof(PersonaSidebarViewModel.IsAIBuilderOpen))
            ShowSheet(vm.IsAIBuilderOpen, () => new PersonaAITemplateBuilderSheet(), () => vm.CancelAIBuilderCommand.Execute(null));
    }

    private void ShowSheet<T>(bool open, Func<T> create, Action cancel) where T : Control, IPersonaSheet
    {
        if (!open)
        {
            var closing = _sheetHost;
            _sheetHost = null;
            closing?.Close();
            return;
        }
        if (_sheetHost is not null) return;

        var sheet = create();
        sheet.DataContext = _sheetVm;
        // Bubbling, so a text box inside the sheet gets its keys first.
        sheet.KeyDown += (_, e) => sheet.HandleSheetKey(e);
        var host = WindowOverlayHost.Present(this, sheet);
        if (host is null)
        {
            Serilog.Log.Warning("[Persona] 시트를 못 띄움 reason=no_top_level");
            cancel();
            return;
        }
        _sheetHost = host;
        // Closed from outside (a click on the scrim, Esc): the view model's state follows.
        host.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_sheetHost, host)) return;
            _sheetHost = null;
            cancel();
        };
        sheet.FocusFirst();
    }
}
