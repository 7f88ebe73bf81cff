/*
 * Sets the style classes on a mail list container from the item it holds: date sections become
 * header rows, with an extra class for the first header, and mail rows become email rows, with an
 * alternate class for zebra striping. It also defines the routed event arguments that carry a mail
 * row and whether the pointer is entering or leaving it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

/// <summary>
/// Routed event arguments that carry the hovered row, and IsEntering, which is true on enter and
/// false on leave.
/// </summary>
public sealed class MailCellHoverEventArgs(RoutedEvent routedEvent, IMailRow row, bool isEntering) : RoutedEventArgs(routedEvent)
{
    public IMailRow Row { get; } = row;
    public bool IsEntering { get; } = isEntering;
}

public static class MailCellContainer
{
    /// <summary>
    /// All four classes are removed first, so a container that held another kind of item before
    /// keeps no stale class. An item that is neither a section nor a row ends up with no class.
    /// </summary>
    public static void Classify(Control container, object? item, bool zebraAlt, bool firstHeader)
    {
        container.Classes.Remove("emailRow");
        container.Classes.Remove("emailRowAlt");
        container.Classes.Remove("dateHeaderRow");
        container.Classes.Remove("firstHeader");
        if (item is EmailDateSection) { container.Classes.Add("dateHeaderRow"); if (firstHeader) container.Classes.Add("firstHeader"); }
        else if (item is IMailRow) { container.Classes.Add("emailRow"); if (zebraAlt) container.Classes.Add("emailRowAlt"); }
    }
}
