using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// 템플릿 페르소나 채움 화면입니다.
/// 템플릿의 각 칸을 입력상자로 보여 주며, Enter 키 포커스 이동과 Esc(취소) 단축키를 처리합니다.
/// </summary>
public partial class PersonaTemplateFillSheet : UserControl, IPersonaSheet
{
    public PersonaTemplateFillSheet()
    {
        InitializeComponent();
    }

    private PersonaSidebarViewModel? Vm => DataContext as PersonaSidebarViewModel;

    /// <summary>
    /// Boxes come back in panel order, so a box's index matches its field's position. The list is
    /// rebuilt on each call so it always follows the current TemplateFields.
    /// </summary>
    private List<TextBox> FieldBoxes() => FieldsItems.GetVisualDescendants().OfType<TextBox>().ToList();

    /// <summary>
    /// 채움 화면이 펼쳐진 직후, 첫 입력칸으로 포커스를 옮깁니다.
    /// </summary>
    public void FocusFirst()
    {
        // Posting at Input priority lets the item containers be built first, so a call made just
        // as the sheet opens can still find the first box.
        Dispatcher.UIThread.Post(() =>
        {
            FieldBoxes().FirstOrDefault()?.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// 채움 화면의 키 입력을 처리합니다.
    /// Esc는 취소, 엔터(Enter)는 다음 칸으로 포커스를 옮기고, 입력칸 밖에서는 적용합니다.
    /// </summary>
    public void HandleSheetKey(KeyEventArgs e)
    {
        PersonaSidebarViewModel? vm = Vm;
        // With no view model, the key is left unhandled.
        if (vm == null)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            vm.CancelFillCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        List<TextBox> boxes = FieldBoxes();
        int index = e.Source is TextBox box ? boxes.IndexOf(box) : -1;
        if (index >= 0)
        {
            // Enter on the last field hands focus to the parent instead of applying.
            if (index + 1 < boxes.Count)
            {
                boxes[index + 1].Focus();
            }
            else
            {
                (this.GetVisualParent() as InputElement)?.Focus();
            }
        }
        else if (vm.ApplyFilledCommand.CanExecute(null))
        {
            vm.ApplyFilledCommand.Execute(null);
        }

        // Enter is marked handled even when Apply cannot run.
        e.Handled = true;
    }
}
