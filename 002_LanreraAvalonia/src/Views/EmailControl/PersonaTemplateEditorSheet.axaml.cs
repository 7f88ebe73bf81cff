using Avalonia.Controls;
using Avalonia.Input;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// 손으로 만드는 템플릿의 편집 화면입니다 — 이름과 본문을 받아 저장하고, Esc 는 취소합니다.
/// </summary>
public partial class PersonaTemplateEditorSheet : UserControl, IPersonaSheet
{
    public PersonaTemplateEditorSheet()
    {
        InitializeComponent();
    }

    public void FocusFirst() => NameBox.Focus();

    public void HandleSheetKey(KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not PersonaSidebarViewModel vm) return;
        vm.CancelEditorCommand.Execute(null);
        e.Handled = true;
    }
}
