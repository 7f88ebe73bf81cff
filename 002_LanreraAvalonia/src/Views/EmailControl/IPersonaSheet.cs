/*
 * Contract for a sheet that handles its key events and focuses its first element.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Lanrera.Avalonia.Views.EmailControl;

internal interface IPersonaSheet
{
    void HandleSheetKey(KeyEventArgs e);
    void FocusFirst();
}
