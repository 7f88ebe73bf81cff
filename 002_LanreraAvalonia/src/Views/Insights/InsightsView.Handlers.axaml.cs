/*
 * Routes events bubbling up from the view's child controls to three handlers. A popover dismiss
 * request closes the popovers on the top level. A qualifying link-button click runs its command
 * with the button's tag. A context request shows a ledger menu built from the selected segment
 * texts.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Services;

namespace Lanrera.Avalonia.Views.Insights
{
    public partial class InsightsView : UserControl
    {
        public InsightsView()
        {
            InitializeComponent();

            // Handlers attached on the view itself catch these events from any descendant.
            AddHandler(MacPopoverChrome.DismissRequestedEvent, OnDismissRequested);
            AddHandler(Button.ClickEvent, OnLanreraSoftLinkClick);
            AddHandler(ContextRequestedEvent, OnContextMenuOpening);
        }

        private void OnDismissRequested(object? sender, RoutedEventArgs e)
        {
            if (TopLevel.GetTopLevel(this) is { } top)
                MacPopoverChrome.ClosePopovers(top);
        }

        // The unit name is carried on Button.Tag.
        private void OnLanreraSoftLinkClick(object? sender, RoutedEventArgs e)
        {
            // Only a link button with a command, no CommandParameter and a string Tag qualifies;
            // other clicks pass through unhandled.
            if (e.Source is LanreraLinkButton { Command: { } command, CommandParameter: null, Tag: string unitName }
                && command.CanExecute(unitName))
            {
                command.Execute(unitName);
                e.Handled = true;
            }
        }

        private void OnContextMenuOpening(object? sender, ContextRequestedEventArgs e)
        {
            // Leaves alone a request that an inner control already handled.
            if (e.Handled)
                return;

            IEnumerable<string> segmentTexts = InsightSelectionCopyService.SelectedSegmentTexts(this);
            string contextKey = InsightSelectionCopyService.ContextKey(sender, e.Source);
            // The request is marked handled only when ShowLedgerContextMenu returns false, so a
            // true result lets it keep bubbling.
            e.Handled = !InsightsContextMenuHelper.ShowLedgerContextMenu(
                this, contextKey, segmentTexts, e.Source);
        }
    }
}
