/*
 * Drives the persona sidebar in a headless Avalonia window through the add-template flow. The
 * new-template command opens a PersonaTemplateEditorSheet, the test types a name and a body into
 * its first two text boxes, and runs the command of its last button. It then checks the store and
 * confirms the sheet has left the visual tree. Settle runs after each step so layout and bindings
 * catch up before the tree is searched.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.EmailControl;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Views.EmailControl;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The sender workspace's "add manual" template: the editor sheet opens over the window and its Save stores the template.</summary>
public class TemplateEditorSheetTests
{
    [AvaloniaFact]
    public void Add_manual_opens_the_editor_sheet_and_save_stores_the_template()
    {
        // A unique name keeps this template apart from any others in the store; it is deleted
        // again at the end.
        var name = "t-" + Guid.NewGuid().ToString("N");
        var store = new ReplyTemplateStore();
        var vm = new PersonaSidebarViewModel(store, _ => Task.FromResult(default(TemplateInsertOutcome)));
        var view = new PersonaSidebarView { DataContext = vm };
        var window = Show(view);
        Settle(window);
        vm.NewTemplateCommand.Execute(null);
        Settle(window);
        var sheet = window.GetVisualDescendants().OfType<PersonaTemplateEditorSheet>().Single();
        var boxes = sheet.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = name;
        boxes[1].Text = "Hi [Name]";
        Settle(window);
        var save = sheet.GetVisualDescendants().OfType<Button>().Last();
        save.Command!.Execute(null);
        Settle(window);
        var t = store.Templates.Single(x => x.Name == name);
        Assert.Equal("Hi [Name]", t.Body);
        Assert.Empty(window.GetVisualDescendants().OfType<PersonaTemplateEditorSheet>());
        store.Delete(t.Id);
        window.Close();
    }
}
