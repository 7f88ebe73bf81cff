/*
 * Code-behind handlers connect each event chip (a Border whose Tag holds an Event) to view-model
 * commands. A single tap opens a popup at the chip's bounds, a double tap opens the event's
 * details, and a context menu offers opening the linked email, duplicating or deleting. The
 * context-menu handlers find the event through the menu's placement target.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using Lanrera.Db;
using Lanrera.Avalonia.ViewModels;

namespace Lanrera.Avalonia.Views.Calendar
{
    public partial class CalendarView : UserControl
    {
        private void OnEventChipTapped(object? sender, TappedEventArgs e)
        {
            // A sender that is not a Border tagged with an Event is ignored.
            if (sender is not Border { Tag: Event ev } border)
                return;

            // Bounds are relative to the chip's parent, and the int casts truncate them, so X =
            // 12.7 becomes 12.
            var eventRect = border.Bounds;

            // Marking the tap handled keeps it from bubbling on to parent handlers.
            e.Handled = true;
            ViewModel?.OpenEventPopupCommand.Execute(new TappedEventInfo
            {
                Event = ev,
                Bounds = (
                    x: (int)eventRect.X,
                    y: (int)eventRect.Y,
                    w: (int)eventRect.Width,
                    h: (int)eventRect.Height
                )
            });
        }

        private void OnEventChipDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (sender is not Border { Tag: Event ev })
                return;

            ViewModel?.OpenSelectedEventInfoCommand.Execute(ev);

            e.Handled = true;
        }

        private void OnEventContextMenuOpened(object? sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu { PlacementTarget: Border { Tag: Event ev } } cm)
                return;

            // A null or empty MailId counts as no mail.
            var hasMailId = ev.MailId is { Length: > 0 };

            // A missing named item is skipped, and the other item is still updated.
            if (cm.FindControl<MenuItem>("CtxOpenEmailItem") is { } openEmailItem)
                openEmailItem.IsVisible = hasMailId;

            if (cm.FindControl<Separator>("CtxOpenEmailSeparator") is { } openEmailSeparator)
                openEmailSeparator.IsVisible = hasMailId;
        }

        private void OnEventOpenEmail(object? sender, RoutedEventArgs e)
        {
            // The event must have a non-empty MailId, which is passed on as the link.
            if (GetContextEvent(sender) is not { MailId: { Length: > 0 } mailId })
                return;

            ViewModel?.OpenEmailLinkCommand.Execute(mailId);
            e.Handled = true;
        }

        private void OnEventDuplicate(object? sender, RoutedEventArgs e)
        {
            if (GetContextEvent(sender) is not { } ev)
                return;

            ViewModel?.DuplicateEventCommand.Execute(ev);

            e.Handled = true;
        }

        private void OnEventDelete(object? sender, RoutedEventArgs e)
        {
            if (GetContextEvent(sender) is not { } ev)
                return;

            ViewModel?.DeleteEventCommand.Execute(ev);

            e.Handled = true;
        }

        private static Event? GetContextEvent(object? sender)
        {
            // This works only when the MenuItem sits directly inside the ContextMenu.
            if (sender is not MenuItem { Parent: ContextMenu { PlacementTarget: Visual } menu })
                return null;

            // The placement target must be a Border tagged with an Event, otherwise the result is
            // null.
            return menu.PlacementTarget as Border is { Tag: Event ev } ? ev : null;
        }
    }
}
