/*
 * Places an expanded node's card over the canvas and keeps two kinds of overlay controls beside it
 * in step: a merge-mode badge and a pool of port dots. PositionExpandedOverlay works out the
 * card's screen rectangle from the node's model position, then hands that rectangle to the badge
 * and dot updaters so both follow the card. The dots and the badge share a press-then-threshold
 * pattern. A left press records a start point, and only a move of more than 2 units asks the
 * view-model to start a drag; the shared canvas drag fields are then set and the pointer is
 * captured by CanvasHost. A dot released before any drag starts is treated as a tap, and a tap on
 * the badge opens a popover of merge modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow
{
    /// <summary>
    /// Expanded-card overlay: card positioning, the merge-mode badge and its
    /// popover, and the card's port dots for drawing connections from it.
    /// </summary>
    public partial class WorkflowEditorView
    {
        /// <summary>
        /// Position the expanded node's card over the canvas, centered on the
        /// node's screen position.
        /// </summary>
        private void PositionExpandedOverlay()
        {
            // All three are needed to place the card; if any is missing, the call does nothing and
            // leaves existing overlay controls where they are.
            if (_expandedView is null || _expandedNodeId is null || Vm is null)
                return;

            var node = Vm.NodeFor(_expandedNodeId);
            if (node is null)
            {
                // Deleted behind the dim — dismiss
                CollapseExpandedNode();
                return;
            }

            // The transform is rebuilt on every call from the current _scale and the model-space
            // offset, so the card follows pan and zoom.
            var transform = new CanvasTransformTool(_scale, ToModel(_offset));
            var center = transform.ToScreen(node.Position);

            // Before the card's first layout its Bounds.Height is 0, so 320 is used instead. For
            // example, center (500, 400) with no layout yet gives left 340 and top 240.
            double height = _expandedView.Bounds.Height > 0 ? _expandedView.Bounds.Height : 320;
            // The card is treated as 320 wide, so subtracting 160 centers it horizontally on the
            // node.
            Canvas.SetLeft(_expandedView, center.X - 160);
            Canvas.SetTop(_expandedView, center.Y - height / 2);

            // The badge gets the card's left edge and its vertical center, not its top.
            UpdateMergeBadge(center.X - 160, center.Y);
            // Width is passed as the fixed 320 rather than the measured width, matching the 160
            // offset above.
            UpdateExpandedPortDots(center.X - 160, center.Y - height / 2, 320, height);
        }

        /// <summary>
        /// Merge-mode badge on a merge node's expanded card's left edge.
        /// </summary>
        private void UpdateMergeBadge(double cardLeft, double centerY)
        {
            // When nothing is expanded or the view-model says this node shows no badge, any
            // existing badge is taken off the overlay.
            if (_expandedNodeId is not { } id || Vm is not { } vm
                || !vm.ShowsMergeBadge(id))
            {
                if (_mergeBadge is not null)
                {
                    ExpandedOverlay.Children.Remove(_mergeBadge);
                }
                // Clearing the field makes the next call that needs a badge build a fresh one.
                _mergeBadge = null;
                return;
            }

            // The badge is built once and reused on every repositioning; only its colors and
            // position are refreshed below.
            if (_mergeBadge == null)
            {
                _mergeBadge = BuildMergeBadge();
                ExpandedOverlay.Children.Add(_mergeBadge);
            }

            // If the hex does not convert to a solid-color brush, DodgerBlue is used as the
            // accent.
            var accent = (AvaloniaColorBridge.ToBrush(vm.MergeAccentHex(id)) as ISolidColorBrush)?.Color ?? Colors.DodgerBlue;
            _mergeBadge.BorderBrush = new SolidColorBrush(accent, 1);
            // Tag holds the accent so the hover handlers and the popover can rebuild brushes from
            // it without asking the view-model again.
            _mergeBadge.Tag = accent;
            // The hover alpha is kept when the pointer is already over the badge while it is
            // repositioned.
            _mergeBadge.Background = new SolidColorBrush(accent, _mergeBadge.IsPointerOver ? 0.85 : 0.7);

            // The badge is 22 by 16, so these offsets center it on the card's left edge at the
            // card's vertical middle.
            Canvas.SetLeft(_mergeBadge, cardLeft - 11);
            Canvas.SetTop(_mergeBadge, centerY - 8);
        }

        /// <summary>
        /// Port dots on the expanded card's edges — grab a dot and drag out to
        /// draw a connection straight from the card. The view-model computes
        /// each dot's key, edge and inset-from-bottom; this realizes them as
        /// controls, incrementally updating a pool keyed by the dot's key.
        /// </summary>
        private void UpdateExpandedPortDots(double cardLeft, double cardTop, double width, double height)
        {
            if (_expandedNodeId is not { } id || Vm is not { } vm)
            {
                // With no expanded node, every dot control is removed and the pool emptied.
                foreach (var v in _portDots)
                    ExpandedOverlay.Children.Remove(v);
                _portDots.Clear();
                return;
            }

            System.Collections.Generic.IReadOnlyList<Lanrera.Windows.Views.Workflow.ViewModels.ExpandedPortDot> dots = vm.ExpandedPortDots(id);

            // Walking backwards lets RemoveAt drop dots whose key is gone without skipping the
            // next entry.
            for (int i = _portDots.Count - 1; i >= 0; i--)
            {
                if (!dots.Any(d => d.Key == _portDots[i].Dot.Key))
                {
                    ExpandedOverlay.Children.Remove(_portDots[i]);
                    _portDots.RemoveAt(i);
                }
            }
            // Dots are matched by key. Existing controls are reused, and new ones get their five
            // pointer handlers attached exactly once, when they are created.
            foreach (var dot in dots)
            {
                var v = _portDots.FirstOrDefault(view => view.Dot.Key == dot.Key);
                if (v == null)
                {
                    v = new Lanrera.Avalonia.Views.Workflow.NodeUI.ExpandedPortDotView(id, dot);
                    v.PointerEntered += OnPortDotPointerEntered;
                    v.PointerExited += OnPortDotPointerExited;
                    v.PointerPressed += OnPortDotPointerPressed;
                    v.PointerMoved += OnPortDotPointerMoved;
                    v.PointerReleased += OnPortDotPointerReleased;
                    _portDots.Add(v);
                    ExpandedOverlay.Children.Add(v);
                }
                // The dot record is replaced on every pass so the control draws the latest state
                // from the view-model.
                v.Dot = dot;
                // Left dots sit at the vertical middle, Top at the top center, and any other edge
                // at the bottom center. A Right dot is inset FromBottom from the bottom, or sits
                // at the middle when FromBottom is null, because ?? binds looser than the
                // subtraction. For example, top 240, height 320 and FromBottom 40 give y 520.
                var (x, y) = dot.Edge switch
                {
                    ExpandedPortEdge.Left => (cardLeft, cardTop + height / 2),
                    ExpandedPortEdge.Right => (cardLeft + width, cardTop + height - dot.FromBottom ?? cardTop + height / 2),
                    ExpandedPortEdge.Top => (cardLeft + width / 2, cardTop),
                    _ => (cardLeft + width / 2, cardTop + height),
                };

                // The control is shifted by 20 so the port point lies 20 in from its left and top;
                // the pointer handlers add the same 20 back to recover the port point.
                Canvas.SetLeft(v, x - 20);
                Canvas.SetTop(v, y - 20);
                v.IsDragging = vm.IsDraggingFromExpandedPort(id, dot.Key);
                // The drop-target ring shows only when the dot opts in, a connection drag is under
                // way and this node is the current drop target.
                v.IsDropTarget = dot.ShowsDropTarget && vm.IsDraggingConnection && vm.DropTargetNodeId == id;
                if (v.IsDragging)
                {
                    v.IsHovered = false; // hide hover ring during drag
                }

                // Every property above feeds rendering, so the dot is redrawn after each update.
                v.InvalidateVisual();
            }
        }

        private void OnPortDotPointerEntered(object? sender, PointerEventArgs e)
        {
            // No hover ring is shown on a dot that is being dragged.
            if (sender is not Lanrera.Avalonia.Views.Workflow.NodeUI.ExpandedPortDotView v || v.IsDragging)
            {
                return;
            }
            v.IsHovered = true;
            v.InvalidateVisual();
        }

        /// <summary>
        /// Leaving always clears hover, even during a drag.
        /// </summary>
        private void OnPortDotPointerExited(object? sender, PointerEventArgs e)
        {
            if (sender is not Lanrera.Avalonia.Views.Workflow.NodeUI.ExpandedPortDotView v)
            {
                return;
            }
            v.IsHovered = false;
            v.InvalidateVisual();
        }

        /// <summary>
        /// Grab an expanded-card port dot and drag it out to draw a connection
        /// straight from the card. The press is only committed to a drag once
        /// the pointer moves past the tolerance, so a tap still toggles the
        /// dot's direction.
        /// </summary>
        private void OnPortDotPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Lanrera.Avalonia.Views.Workflow.NodeUI.ExpandedPortDotView v)
            {
                return;
            }
            var press = e.GetCurrentPoint(CanvasHost);
            // Only a left-button press can begin a tap or a drag.
            if (press.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
            {
                return;
            }

            _ = CanvasHost.Focus();
            // The press is only recorded here. Marking it handled keeps handlers further along the
            // route from also acting on it.
            _portDotPress = (v, e.GetPosition(CanvasHost));
            e.Handled = true;
        }

        private void OnPortDotPointerMoved(object? sender, PointerEventArgs e)
        {
            // Moves count only while a press on a dot is pending.
            if (_portDotPress is not { } dotPress || Vm is not { } vm)
            {
                return;
            }
            var (v, start) = dotPress;
            var current = e.GetCurrentPoint(CanvasHost);
            // If the button is no longer down, the pending press is dropped, so a later release
            // does not tap.
            if (!current.Properties.IsLeftButtonPressed)
            {
                _portDotPress = null;
                return;
            }

            var p = e.GetPosition(CanvasHost);
            // Movement of 2 units or less is ignored. A move of (1, 1) gives about 1.41 and stays
            // a press, while (2, 2) gives about 2.83 and starts the drag.
            if (Math.Sqrt((p.X - start.X) * (p.X - start.X) + (p.Y - start.Y) * (p.Y - start.Y)) <= 2)
            {
                return;
            }

            // The pending press is cleared before asking the view-model, so if the drag is refused
            // the later release neither taps nor drags.
            _portDotPress = null;
            // The stored canvas position plus 20 recovers the port point set in
            // UpdateExpandedPortDots.
            double portX = Canvas.GetLeft(v) + 20;
            double portY = Canvas.GetTop(v) + 20;
            var modelLocation = ToModel(new Point(portX, portY));
            if (!vm.TryStartExpandedPortDrag(v.NodeId, v.Dot.Key, modelLocation))
            {
                return;
            }

            // These fields are shared with the canvas's own drag handling; setting _portDragging
            // hands the rest of the gesture to it as a port drag.
            _pressInExpandedCard = false;
            _dragStart = start;
            _didDrag = true;
            _portDragging = true;
            _portDragLastPoint = p;
            // Capturing on CanvasHost routes later moves and the release there, even after the
            // pointer leaves the dot.
            e.Pointer.Capture(CanvasHost);
            vm.UpdatePortDrag(ToModel(p), _scale, ToModel(_offset)); // preview follows the pointer immediately
            RenderFrame();
        }

        private void OnPortDotPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // A release taps only if the press is still pending, meaning no drag started and the
            // button stayed down.
            if (_portDotPress is not { } dotPress || Vm is not { } vm)
            {
                return;
            }
            var (v, _) = dotPress;

            _portDotPress = null;
            e.Handled = true;
            double portX = Canvas.GetLeft(v) + 20;
            double portY = Canvas.GetTop(v) + 20;
            // The location passed for the tap lies 20 to the right of the port point.
            vm.TapExpandedPort(v.NodeId, v.Dot.Key, ToModel(new Point(portX + 20, portY)));
        }

        /// <summary>
        /// Badge over a merge node's card showing its current mode, opening a
        /// popover on tap while staying hover-responsive.
        /// </summary>
        private Border BuildMergeBadge()
        {
            // Its 22 by 16 size is what the -11 and -8 offsets in UpdateMergeBadge assume.
            var badge = new Border
            {
                Width = 22,
                Height = 16,
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1.5),
                Cursor = new Cursor(StandardCursorType.Hand),
                RenderTransformOrigin = RelativePoint.Center,
                Child = new TextBlock
                {
                    Text = "M",
                    FontSize = 9,
                    FontWeight = FontWeight.ExtraBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Hover scales the badge by 1.1 around its center. If Tag does not yet hold a Color,
            // only the scale changes.
            badge.PointerEntered += (_, _) =>
            {
                if (badge.Tag is Color c)
                {
                    badge.Background = new SolidColorBrush(c, 0.85);
                }
                badge.RenderTransform = new ScaleTransform(1.1, 1.1);
            };
            badge.PointerExited += (_, _) =>
            {
                if (badge.Tag is Color c)
                {
                    badge.Background = new SolidColorBrush(c, 0.7);
                }
                badge.RenderTransform = null;
            };
            // The press/move/release triple keeps the canvas from starting a
            // drag behind the badge.
            badge.PointerPressed += OnMergeBadgePointerPressed;
            badge.PointerMoved += OnMergeBadgePointerMoved;
            // Releasing clears any pending press, so a press followed by a release never starts a
            // drag.
            badge.PointerReleased += (_, _) => _mergeBadgePress = null;
            // Tapped is separate from the press handlers, so a tap still opens the popover while
            // the press machinery guards against drags.
            badge.Tapped += (_, _) => OpenMergeModePopover(badge);
            return badge;
        }

        private void OnMergeBadgePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var press = e.GetCurrentPoint(CanvasHost);
            if (press.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
            {
                return;
            }

            // Unlike the dot handler, this press is not marked handled; only its start point is
            // recorded.
            _mergeBadgePress = e.GetPosition(CanvasHost);
        }

        private void OnMergeBadgePointerMoved(object? sender, PointerEventArgs e)
        {
            // A drag needs a pending press, a live badge, an expanded node and a view-model.
            if (_mergeBadgePress is not { } start
                || _mergeBadge is not { } badge
                || _expandedNodeId is not { } id
                || Vm is not { } vm)
            {
                return;
            }
            var current = e.GetCurrentPoint(CanvasHost);
            if (!current.Properties.IsLeftButtonPressed)
            {
                _mergeBadgePress = null;
                return;
            }

            var p = e.GetPosition(CanvasHost);
            // The same 2-unit threshold as the port dots separates a tap from a drag.
            if (Math.Sqrt((p.X - start.X) * (p.X - start.X) + (p.Y - start.Y) * (p.Y - start.Y)) <= 2)
            {
                return;
            }

            _mergeBadgePress = null;
            // The drag starts from the badge's center, its canvas position plus half its 22 by 16
            // size.
            double badgeX = Canvas.GetLeft(badge) + badge.Width / 2;
            double badgeY = Canvas.GetTop(badge) + badge.Height / 2;
            var modelLocation = ToModel(new Point(badgeX, badgeY));
            // If the view-model refuses, the press is already cleared, so neither a drag nor any
            // further move handling follows.
            if (!vm.TryStartMergeBadgeDrag(id, modelLocation))
            {
                return;
            }

            // Sets the same shared drag state as a port-dot drag, but without an immediate preview
            // update or render.
            _pressInExpandedCard = false;
            _dragStart = start;
            _didDrag = true;
            _portDragging = true;
            _portDragLastPoint = p;
            e.Pointer.Capture(CanvasHost);
        }

        private void OpenMergeModePopover(Border badge)
        {
            if (_expandedNodeId is not { } id || Vm is not { } vm)
            {
                return;
            }

            // The accent comes from the Tag set in UpdateMergeBadge, falling back to DodgerBlue.
            var accent = badge.Tag is Color tagColor ? tagColor : Colors.DodgerBlue;
            // Theme brushes are looked up by key, with gray and black as fallbacks if a key is
            // missing.
            var textSecondary = ResourceKeyBrushConverter.Lookup("LanreraTextSecondaryBrush") ?? Brushes.Gray;
            var textColor = ResourceKeyBrushConverter.Lookup("LanreraTextBrush") ?? Brushes.Black;

            // The popover opens to the left of the badge, and its chrome arrow sits on the right
            // edge, pointing back at the badge.
            var flyout = new Flyout { Placement = PlacementMode.Left };
            flyout.FlyoutPresenterClasses.Add("macPopover");
            var list = new StackPanel { Spacing = 6, Width = 206 };
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(0, 0, 0, 2),
            };
            header.Children.Add(new Lanrera.Avalonia.Controls.SymbolIcon
            {
                Symbol = "arrow.triangle.merge",
                PointSize = 10,
                FallbackSize = 12,
                Brush = new SolidColorBrush(accent, 1),
                VerticalAlignment = VerticalAlignment.Center,
            });
            header.Children.Add(new TextBlock
            {
                Text = vm.MergeModeTitle,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = textColor,
            });
            list.Children.Add(header);
            // Each option from the view-model becomes one button row; the selected option gets an
            // accent icon and an accent-tinted background.
            foreach (var option in vm.MergeModeOptions(id))
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // Unselected icons use the secondary text color at 30 percent opacity, or gray if
                // that brush is not a solid color.
                row.Children.Add(new Lanrera.Avalonia.Controls.SymbolIcon
                {
                    Symbol = option.Icon,
                    PointSize = 12,
                    FallbackSize = 14,
                    Brush = option.IsSelected
                        ? new SolidColorBrush(accent, 1)
                        : new SolidColorBrush((textSecondary as ISolidColorBrush)?.Color ?? Colors.Gray, 0.3),
                    VerticalAlignment = VerticalAlignment.Center,
                });

                var textStack = new StackPanel { Spacing = 1 };
                textStack.Children.Add(new TextBlock { Text = option.Label, FontSize = 11, FontWeight = FontWeight.Medium, Foreground = textColor });
                textStack.Children.Add(new Lanrera.Avalonia.Controls.KoreanTextBlock { Text = option.Description, FontSize = 9, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap });
                row.Children.Add(textStack);

                var button = new Button
                {
                    Content = new Border
                    {
                        Padding = new Thickness(8),
                        CornerRadius = new CornerRadius(6),
                        Background = option.IsSelected ? new SolidColorBrush(accent, 0.1) : Brushes.Transparent,
                        Child = row,
                    },
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                button.Classes.Add("macPlain");
                // The lambda captures this option's Apply delegate, so each button applies its own
                // mode.
                var apply = option.Apply;
                // A click applies the mode, closes the popover and re-renders the canvas so the
                // change shows at once.
                button.Click += (_, _) =>
                {
                    apply();
                    flyout.Hide();
                    RenderFrame();
                };
                list.Children.Add(button);
            }
            var chrome = new Lanrera.Avalonia.Controls.MacPopoverChrome
            {
                ArrowEdge = Lanrera.Avalonia.Controls.MacPopoverEdge.Right,
                Child = new Border { Padding = new Thickness(12), Child = list },
            };
            chrome.Classes.Add("macPopover");
            flyout.Content = chrome;
            // The flyout is anchored to the badge that was tapped.
            flyout.ShowAt(badge);
        }
    }
}
