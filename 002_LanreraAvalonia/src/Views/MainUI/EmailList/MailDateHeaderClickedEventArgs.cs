/*
 * Carries the email date section whose header was clicked with a routed event, so handlers can see
 * which section it was.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

public sealed class MailDateHeaderClickedEventArgs : RoutedEventArgs
{
    public MailDateHeaderClickedEventArgs(RoutedEvent routedEvent, EmailDateSection section)
        : base(routedEvent) => Section = section;

    /// <summary>
    /// Set only by the constructor and read-only afterward.
    /// </summary>
    public EmailDateSection Section { get; }
}
