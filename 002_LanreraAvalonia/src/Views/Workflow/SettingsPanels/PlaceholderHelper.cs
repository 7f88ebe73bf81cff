/*
 * Sets a TextBox's placeholder text, which shows while the box is empty.
 */
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

public static class PlaceholderHelper
{
    public static void Attach(TextBox box, string placeholder)
    {
        box.PlaceholderText = placeholder;
    }
}
