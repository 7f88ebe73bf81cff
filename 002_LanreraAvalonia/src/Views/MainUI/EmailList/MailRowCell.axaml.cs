using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.Proposal;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

// One row of the mail list: layered chrome for hover, reading and selection,
// the selection checkbox, and the approval capsule with its action flyout.
public partial class MailRowCell : UserControl
{
    private Flyout? _openFlyout;

    public MailRowCell()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Resolved on every access; null when the cell is not under a ListBox whose DataContext is a
    /// host, so callers then do nothing.
    /// </summary>
    private IMailCellHost? Host =>
        this.GetVisualAncestors().OfType<ListBox>().FirstOrDefault()
            ?.DataContext as IMailCellHost;

    // ----- hover ------------------------------------------------------
    // Bubbles so an outer handler can claim the hover before the host is told.
    public static readonly RoutedEvent<MailCellHoverEventArgs> HoverChangedEvent =
        RoutedEvent.Register<MailRowCell, MailCellHoverEventArgs>(
            "HoverChanged", RoutingStrategies.Bubble);

    private void OnCellPointerEntered(object? sender, PointerEventArgs e) => RaiseHover(true);
    private void OnCellPointerExited(object? sender, PointerEventArgs e) => RaiseHover(false);

    private void RaiseHover(bool entering)
    {
        if (DataContext is not IMailRow row) return;
        var args = new MailCellHoverEventArgs(HoverChangedEvent, row, entering);
        // Only tell the host when no outer handler took the event.
        RaiseEvent(args);
        if (!args.Handled) Host?.SetHovered(row, entering);
    }

    // ----- press / selection toggle -------------------------------------
    private void OnCellPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control) return;
        // Only a left press opens the row; right and middle presses fall through.
        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) return;
        Host?.OpenFromRowClick(DataContext as IMailRow);
    }

    private void OnSelectionCheckToggle(object? sender, RoutedEventArgs e)
    {
        // The row is read from the checkbox Tag, which is bound to this row.
        if (sender is not CheckBox cb || cb.Tag is not IMailRow row) return;
        Host?.SetMailSelected(row, cb.IsChecked == true);
    }

    // Opens the approval flyout when the capsule is visible and the host allows it.
    public bool OpenApprovalPopover()
    {
        // A hidden capsule, or one under a hidden ancestor, never opens.
        if (ApprovalCapsule is not { IsEffectivelyVisible: true }) return false;
        if (Host?.OpensApprovalPopover != true) return false;
        if (ApprovalCapsule.Flyout is not Flyout f) return false;
        // Already open counts as success and is not shown a second time.
        if (f.IsOpen) return true;
        f.ShowAt(ApprovalCapsule);
        return true;
    }

    // Finds the first cell under the container and opens its approval flyout.
    public static bool OpenApprovalPopoverIn(Control? container)
    {
        var cell = container?.GetVisualDescendants().OfType<MailRowCell>().FirstOrDefault();
        // False when the container is null or holds no cell.
        return cell != null && cell.OpenApprovalPopover();
    }

    private void OnRowActionFlyoutOpened(object? sender, EventArgs e)
    {
        if (sender is not Flyout flyout) return;
        _openFlyout = flyout;
        // Remove before add so reopening the flyout never leaves two subscriptions to the shared
        // capsule's close request.
        MailApprovalCapsule.Shared.PopoverCloseRequested -= OnCloseRequested;
        MailApprovalCapsule.Shared.PopoverCloseRequested += OnCloseRequested;
        MailApprovalCapsule.Shared.NotePopoverOpened();

        if (flyout.Content is not EmailActionPopover popover) return;
        // The row comes from the capsule's Tag, bound to the cell's DataContext.
        if (flyout.Target?.Tag is not IMailRow row) return;
        if (App.Services?.GetService(typeof(EmailActionViewModel)) is not EmailActionViewModel vm) return;

        vm.SeedTarget(row);
        // The popover instance lives in the flyout and is reused on every open, so detach before
        // attaching to avoid firing OnPopoverDone twice.
        popover.Dismissed -= OnPopoverDone;
        popover.Completed -= OnPopoverDone;
        popover.Dismissed += OnPopoverDone;
        popover.Completed += OnPopoverDone;
        popover.Configure(vm, row);
    }

    private void OnRowActionFlyoutClosed(object? sender, EventArgs e)
    {
        MailApprovalCapsule.Shared.PopoverCloseRequested -= OnCloseRequested;
        MailApprovalCapsule.Shared.NotePopoverClosed();
        // Clear only if this is the tracked flyout, so a late Closed from another flyout doesn't
        // forget the open one.
        if (sender == _openFlyout) _openFlyout = null;
    }

    private void OnCloseRequested() => OnPopoverDone();

    // Hides the open flyout, if any, and forgets it.
    private void OnPopoverDone()
    {
        // Keep a local copy; closing can raise Closed, which also clears the field.
        var f = _openFlyout;
        if (f is not null && f.IsOpen) f.Hide();
        _openFlyout = null;
    }
}
