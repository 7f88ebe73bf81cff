/*
 * Lets a host show the custom email wizard modally and report when it closes.
 */
namespace Lanrera.Windows.Views.Settings;

public interface ICustomEmailWizardHost
{
    void ShowModal(CustomEmailWizardViewModel vm, Action onClosed);
}
