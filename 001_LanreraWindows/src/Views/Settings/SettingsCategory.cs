/*
 * Lists the top-level categories of the settings screen.
 */
namespace Lanrera.Windows.Views.Settings;
public enum SettingsCategory
{
    Account, Ai, General, Touring
}
