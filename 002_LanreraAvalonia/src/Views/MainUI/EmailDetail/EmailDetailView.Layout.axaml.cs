/*
 * Builds the email detail view's whole visual tree in code rather than in markup.
 * InitializeComponent first puts converters into Resources and adds the view's styles. It then
 * assembles a root Grid whose children overlap in the order they are added: an empty-state
 * message, a focus-page panel, a scrolling live view, and a transition canvas drawn above the
 * rest. The live view holds a header, AI summary and overview cards with loading placeholders, a
 * proposal host and the thread rows. Static helper factories build each section, binding either to
 * theme resources or to DataContext paths, and Register gathers the named controls into one
 * NameScope that is attached and completed at the end.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Windows.Views.MainUI.EmailDetail;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail
{
    public partial class EmailDetailView : UserControl
    {
        /// <summary>
        /// Builds the tree once. The converters must be in Resources before the ARGB one is read
        /// back below and before any binding uses them. Every Register call must come before
        /// nameScope.Complete at the end, because a completed scope takes no more names.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            BindResource(this, TemplatedControl.BackgroundProperty, "LanreraSurfaceTertiaryBrush");

            Resources.Add("ArgbBrushConv", BuildArgbBrushConverter());
            Resources.Add("AttNameConv", BuildAttachmentNameConverter());
            Resources.Add("AttSizeConv", BuildAttachmentSizeConverter());
            Resources.Add("AttIconConv", BuildAttachmentIconConverter());
            Resources.Add("ApprovalPendingConv", BuildApprovalPendingConverter());
            Resources.Add("StarBrushConv", BuildStarBrushConverter());
            Resources.Add("StarIconConv", BuildStarIconConverter());
            Resources.Add("InfoIconConv", BuildInfoIconConverter());
            Resources.Add("InfoBrushConv", BuildInfoBrushConverter());

            AddViewStyles();

            var argbBrushConverter = Resources["ArgbBrushConv"] as IValueConverter;
            var pillRadius = FindStaticResource("LanreraCornerRadius.Pill") is CornerRadius radius ? radius : default;

            var root = new Grid { ClipToBounds = true };
            Content = root;

            var emptyStateText = Register(nameScope, "EmptyStateText", new TextBlock
            {
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            BindResource(emptyStateText, TextBlock.ForegroundProperty, "LanreraTextTertiaryBrush");
            BindPath(emptyStateText, Visual.IsVisibleProperty, "!HasContent");
            root.Children.Add(emptyStateText);

            root.Children.Add(Register(nameScope, "FocusPageContainer", new Panel()));

            var liveScroll = Register(nameScope, "LiveScroll", new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsVisible = false,
            });
            root.Children.Add(liveScroll);

            var liveStack = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
            liveScroll.Content = liveStack;

            liveStack.Children.Add(CreateHeader(nameScope, argbBrushConverter, pillRadius));
            liveStack.Children.Add(CreateSummaryCard(nameScope));
            liveStack.Children.Add(CreateLoadingCard("aiSummaryCard", "IsSummaryLoading", "AiLabel"));
            liveStack.Children.Add(CreateOverviewCard(nameScope));
            liveStack.Children.Add(CreateLoadingCard("threadHistoryCard", "IsOverviewLoading", "OverviewLabel"));
            liveStack.Children.Add(Register(nameScope, "ProposalBannerHost", new StackPanel
            {
                Margin = new Thickness(8, 14, 8, 0),
                IsVisible = false,
            }));

            var threadRows = Register(nameScope, "ThreadRows", new ItemsControl
            {
                Margin = new Thickness(8, 10, 8, 24),
                ItemTemplate = new FuncDataTemplate<ThreadRowViewModel>((_, _) => BuildThreadRowTemplate()),
            });
            BindPath(threadRows, ItemsControl.ItemsSourceProperty, "ThreadRows");
            liveStack.Children.Add(threadRows);

            root.Children.Add(CreateTransitionLayer(nameScope));

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Adds local styles that the factory methods pick up through class names. Styles added
        /// later in the collection win over earlier ones when both match the same control.
        /// </summary>
        private void AddViewStyles()
        {
            // Main skeleton lines get rounder corners (7) than secondary lines (5.5).
            // CreateLoadingCard uses the same two classes.
            Styles.Add(CreateShimmerStyle("shimmerLine", 5.5));
            Styles.Add(CreateShimmerStyle("shimmerLineMain", 7));

            // Thread cards are only styled here; the row template that applies the class is built
            // elsewhere.
            Styles.Add(new Style(x => x.OfType<Border>().Class("threadCard"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("LanreraBackgroundBrush")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                },
            });

            // Matches only cards that carry both classes, so the selected shadow is added on top
            // of the plain threadCard setters.
            Styles.Add(new Style(x => x.OfType<Border>().Class("threadCard").Class("focused"))
            {
                Setters =
                {
                    new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("LanreraReadingSelectedShadow")),
                },
            });

            // The transition animates Opacity changes made elsewhere; it does not change the
            // opacity itself.
            Styles.Add(new Style(x => x.OfType<StackPanel>().Class("expandBody"))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(240) },
                    }),
                },
            });

            // One style covers three control types through an Or selector, so all fadeIn elements
            // share the same 220 ms opacity transition.
            Styles.Add(new Style(x => Selectors.Or(
                x.OfType<ItemsControl>().Class("fadeIn"),
                x.OfType<StackPanel>().Class("fadeIn"),
                x.OfType<Border>().Class("fadeIn")))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) },
                    }),
                },
            });

            // Strips the theme chrome from buttons so that their content supplies the whole look.
            // A local Padding set on a button, as CreateChipButton does, still outranks the zero
            // padding set here.
            Styles.Add(new Style(x => x.Is<Button>().Class("bare"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                },
            });

            // The theme paints the template's ContentPresenter, not the Button, so its background
            // must be cleared as well.
            Styles.Add(new Style(x => x.Is<Button>().Class("bare").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
            });

            // A second rule for the hover pseudo-class keeps the presenter transparent when the
            // pointer is over the button.
            Styles.Add(new Style(x => x.Is<Button>().Class("bare").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
            });

            // Chip feedback dims the pill Border inside the button instead of changing a
            // background: 0.82 on hover.
            Styles.Add(new Style(x => x.Is<Button>().Class("chipBtn").Class(":pointerover").Descendant().OfType<Border>())
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.82) },
            });

            // Added after the hover rule, so while a chip is pressed under the pointer its pills
            // use 0.65 rather than 0.82.
            Styles.Add(new Style(x => x.Is<Button>().Class("chipBtn").Class(":pressed").Descendant().OfType<Border>())
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.65) },
            });

            // Makes a TextBox look like plain 12 pt text with no box around it.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("valueField"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("LanreraTextBrush")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                },
            });

            // The template border part keeps its own background and border, so it is cleared by
            // name as well.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("valueField").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                },
            });
        }

        /// <summary>
        /// Builds a skeleton style for Borders of the given class, with a fixed color and corner
        /// radius and an endless opacity pulse.
        /// </summary>
        private static Style CreateShimmerStyle(string cssClass, double cornerRadius)
        {
            // The background is a dynamic resource, so it follows theme changes while the
            // animation runs.
            var style = new Style(x => x.OfType<Border>().Class(cssClass))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("LanreraSurfaceQuaternaryBrush")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(cornerRadius)),
                },
            };
            // Alternate playback reverses every 1300 ms pass, so opacity goes 0.45 to 1 and back
            // to 0.45 in 2600 ms, repeating forever.
            style.Animations.Add(new Animation
            {
                Duration = TimeSpan.FromMilliseconds(1300),
                IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate,
                Children =
                {
                    new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0.45) } },
                    new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                },
            });
            return style;
        }

        /// <summary>
        /// Builds the title row: a wrapping subject in the star column and a row of chips in the
        /// Auto column on the right.
        /// </summary>
        private static Grid CreateHeader(INameScope nameScope, IValueConverter? argbBrushConverter, CornerRadius pillRadius)
        {
            var header = new Grid
            {
                Margin = new Thickness(20, 18, 20, 0),
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };

            // MaxHeight 96 caps how far a long wrapped subject can push the cards below it down
            // the page.
            var titleText = Register(nameScope, "TitleText", new KoreanTextBlock
            {
                FontSize = 25,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 96,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Column 0 is the star column, so the title takes all the width the chips do not need.
            Grid.SetColumn(titleText, 0);
            BindResource(titleText, TextBlock.ForegroundProperty, "LanreraSubjectColorBrush");
            header.Children.Add(titleText);

            // The chips are aligned to the top, so they stay on the first line of the title when
            // it wraps.
            var chips = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 4, 0, 0),
            };
            Grid.SetColumn(chips, 1);
            header.Children.Add(chips);

            // Ask AI chip
            var askAiButton = CreateChipButton("AskAiCommand", "AskAiToolTip", "IsAskAiVisible");
            // The Ask AI pill has no left margin because it is the first chip; each later chip
            // adds 6 on its left.
            var askAiPill = new Border { CornerRadius = pillRadius, Padding = new Thickness(8, 3, 8, 3) };
            BindResource(askAiPill, Border.BackgroundProperty, "LanreraStatusAskAIBgBrush");
            askAiPill.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    CreateIcon("LanreraIcon.Sparkles", 10, "LanreraStatusAskAITextBrush"),
                    CreateBoundText("AiLabel", "LanreraStatusAskAITextBrush", 11, FontWeight.SemiBold, new Thickness(4, 0, 0, 0)),
                },
            };
            // The button keeps its 10,5 padding from CreateChipButton around the pill, unlike the
            // status and category pills, which sit directly in the StackPanel.
            askAiButton.Content = askAiPill;
            chips.Children.Add(askAiButton);

            // Status chip
            var statusPill = new Border
            {
                CornerRadius = pillRadius,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The status chip is a plain Border, not a button, and shows only while HasStatusLabel
            // is true.
            BindResource(statusPill, Border.BackgroundProperty, "LanreraPrimaryTonalBrush");
            BindPath(statusPill, Visual.IsVisibleProperty, "HasStatusLabel");
            statusPill.Child = CreateBoundText("StatusLabel", "LanreraTextSecondaryBrush", 11, FontWeight.SemiBold, default);
            chips.Children.Add(statusPill);

            // Category chip
            var categoryPill = new Border
            {
                CornerRadius = pillRadius,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The category colors come from ARGB values through the converter. If the resource was
            // not an IValueConverter, the converter is null and the raw value is bound unchanged.
            BindPath(categoryPill, Border.BackgroundProperty, "CategoryBackgroundArgb", argbBrushConverter);
            // The whole pill is hidden when CategoryName is null or empty, so no empty colored
            // pill appears.
            BindPath(categoryPill, Visual.IsVisibleProperty, "CategoryName", StringConverters.IsNotNullOrEmpty);

            // The tag icon has its own HasCategoryIcon switch, so a category can show its name
            // without the icon.
            var categoryIcon = new LanreraIcon
            {
                Size = 9,
                Filled = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            };
            BindResource(categoryIcon, LanreraIcon.DataProperty, "LanreraIcon.Tag");
            // The icon and the text share the category foreground color through the same
            // converter.
            BindPath(categoryIcon, LanreraIcon.BrushProperty, "CategoryForegroundArgb", argbBrushConverter);
            BindPath(categoryIcon, Visual.IsVisibleProperty, "HasCategoryIcon");

            var categoryText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium };
            BindPath(categoryText, TextBlock.TextProperty, "CategoryName");
            BindPath(categoryText, TextBlock.ForegroundProperty, "CategoryForegroundArgb", argbBrushConverter);

            // The icon comes first in the horizontal panel; its right margin of 4 separates it
            // from the name.
            categoryPill.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { categoryIcon, categoryText },
            };
            chips.Children.Add(categoryPill);

            // Mute chip
            var muteButton = CreateChipButton("MuteCommand", "MuteToolTip", "IsMuted");
            // The margin goes on the button, not the pill, because the button is the direct child
            // of the chip row.
            muteButton.Margin = new Thickness(6, 0, 0, 0);
            muteButton.VerticalAlignment = VerticalAlignment.Center;

            var mutePill = new Border { CornerRadius = pillRadius, Padding = new Thickness(10, 5, 10, 5) };
            BindResource(mutePill, Border.BackgroundProperty, "LanreraPrimaryTonalBrush");

            // Unlike CreateIcon's defaults, this icon is filled and vertically centered after it
            // is created.
            var muteIcon = CreateIcon("LanreraIcon.BellSlash", 9, "LanreraTextSecondaryBrush");
            muteIcon.Filled = true;
            muteIcon.VerticalAlignment = VerticalAlignment.Center;
            muteIcon.Margin = new Thickness(0, 0, 4, 0);

            mutePill.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    muteIcon,
                    CreateBoundText("MuteLabel", "LanreraTextSecondaryBrush", 11, FontWeight.Medium, default),
                },
            };
            muteButton.Content = mutePill;
            chips.Children.Add(muteButton);

            // The header is the first child of the live stack, above every card.
            return header;
        }

        /// <summary>
        /// Builds the AI summary card. It shows while IsSummaryVisible is true and has a toggle
        /// header, a headline and a list of bullet points.
        /// </summary>
        private static Border CreateSummaryCard(INameScope nameScope)
        {
            var card = CreateCard("aiSummaryCard", "IsSummaryVisible");

            // Only visibility is bound here; the text is not bound and must be set through the
            // registered name.
            var summaryMainText = Register(nameScope, "SummaryMainText", new KoreanTextBlock
            {
                Margin = new Thickness(0, 12, 0, 0),
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
            });
            // The headline takes no space when SummaryHeadline is null or empty.
            BindPath(summaryMainText, Visual.IsVisibleProperty, "SummaryHeadline", StringConverters.IsNotNullOrEmpty);

            // Each string item gets a fresh control from BuildSummaryPointTemplate; the item and
            // name-scope arguments are ignored.
            var summaryPoints = new ItemsControl
            {
                Margin = new Thickness(0, 8, 0, 0),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildSummaryPointTemplate()),
            };
            // The fadeIn class gives the points list the 220 ms opacity transition.
            summaryPoints.Classes.Add("fadeIn");
            BindPath(summaryPoints, ItemsControl.ItemsSourceProperty, "SummaryPoints");
            BindPath(summaryPoints, Visual.IsVisibleProperty, "HasSummaryPoints");

            // The header button comes first, so the card still has a clickable title when the
            // headline and points are hidden.
            card.Child = new StackPanel
            {
                Children =
                {
                    CreateCardHeaderButton("ToggleSummaryCommand", "AiLabel"),
                    summaryMainText,
                    summaryPoints,
                },
            };
            // The caller places this card just before the summary loading card, which uses the
            // same tour frame key.
            return card;
        }

        /// <summary>
        /// Builds the thread overview card: a toggle header, a headline, points and a history
        /// section, where the points and history follow IsOverviewExpanded.
        /// </summary>
        private static Border CreateOverviewCard(INameScope nameScope)
        {
            var card = CreateCard("threadHistoryCard", "IsOverviewVisible");

            // As in the summary card, only visibility is bound; the text is reached through the
            // registered name.
            var overviewMainText = Register(nameScope, "OverviewMainText", new KoreanTextBlock
            {
                Margin = new Thickness(0, 10, 0, 0),
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
            });
            BindPath(overviewMainText, Visual.IsVisibleProperty, "OverviewHeadline", StringConverters.IsNotNullOrEmpty);

            var overviewPoints = new ItemsControl
            {
                Margin = new Thickness(0, 8, 0, 0),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildOverviewPointTemplate()),
            };
            BindPath(overviewPoints, ItemsControl.ItemsSourceProperty, "OverviewPoints");
            // The points and the whole history section both follow IsOverviewExpanded, so
            // collapsing hides everything under the headline.
            BindPath(overviewPoints, Visual.IsVisibleProperty, "IsOverviewExpanded");

            var historySection = new StackPanel();
            historySection.Classes.Add("fadeIn");
            BindPath(historySection, Visual.IsVisibleProperty, "IsOverviewExpanded");

            var divider = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 14, 0, 14),
                Opacity = 0.5,
            };
            BindResource(divider, Border.BackgroundProperty, "LanreraBorderBrush");
            historySection.Children.Add(divider);

            // The DockPanel fills its last child, which is why the title button is added after the
            // docked icon and buttons.
            var historyHeader = new DockPanel();

            var historyIcon = CreateIcon("LanreraIcon.ClockArrow", 12, "LanreraTextSecondaryBrush");
            historyIcon.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(historyIcon, Dock.Left);
            historyHeader.Children.Add(historyIcon);

            // Docked right before the refresh button, so the chevron sits at the far right edge
            // and refresh sits to its left.
            var toggleHistoryButton = new Button();
            toggleHistoryButton.Classes.Add("bare");
            DockPanel.SetDock(toggleHistoryButton, Dock.Right);
            BindPath(toggleHistoryButton, Button.CommandProperty, "ToggleHistoryCommand");
            var chevronIcon = CreateIcon("LanreraIcon.ChevronDown", 11, "LanreraTextSecondaryBrush");
            chevronIcon.VerticalAlignment = VerticalAlignment.Center;
            toggleHistoryButton.Content = chevronIcon;
            historyHeader.Children.Add(toggleHistoryButton);

            // The 8 margin on each side keeps the refresh control apart from the chevron and the
            // title.
            var refreshButton = new Button { Margin = new Thickness(8, 0, 8, 0) };
            refreshButton.Classes.Add("bare");
            DockPanel.SetDock(refreshButton, Dock.Right);
            BindPath(refreshButton, Button.CommandProperty, "RefreshOverviewCommand");
            BindPath(refreshButton, ToolTip.TipProperty, "RefreshOverviewToolTip");
            // The refresh control disappears entirely when CanRefreshOverview is false, not just
            // disabled.
            BindPath(refreshButton, Visual.IsVisibleProperty, "CanRefreshOverview");
            var refreshIcon = CreateIcon("LanreraIcon.Refresh", 10, "LanreraAccentBrush");
            refreshIcon.VerticalAlignment = VerticalAlignment.Center;
            refreshButton.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    refreshIcon,
                    CreateBoundText("RefreshLabel", "LanreraAccentBrush", 11, FontWeight.SemiBold, new Thickness(3, 0, 0, 0)),
                },
            };
            historyHeader.Children.Add(refreshButton);

            // The label and count form a second way to run ToggleHistoryCommand, the same command
            // as the chevron. As the last child, this button fills the space between the clock
            // icon and the right-docked buttons.
            var historyTitleButton = new Button { HorizontalContentAlignment = HorizontalAlignment.Left };
            historyTitleButton.Classes.Add("bare");
            BindPath(historyTitleButton, Button.CommandProperty, "ToggleHistoryCommand");
            var historyCountText = CreateBoundText("HistoryCountText", "LanreraTextTertiaryBrush", 11, FontWeight.Normal, new Thickness(6, 0, 0, 0));
            historyCountText.VerticalAlignment = VerticalAlignment.Center;
            historyTitleButton.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    CreateBoundText("HistoryLabel", "LanreraTextSecondaryBrush", 12, FontWeight.SemiBold, new Thickness(6, 0, 0, 0)),
                    historyCountText,
                },
            };
            historyHeader.Children.Add(historyTitleButton);

            historySection.Children.Add(historyHeader);

            // The entries have their own IsHistoryExpanded switch inside the already expanded
            // section, so the header can show while the list stays folded.
            var historyEntries = new ItemsControl
            {
                Margin = new Thickness(0, 12, 0, 0),
                ItemTemplate = new FuncDataTemplate<ThreadHistoryEntry>((_, _) => BuildThreadHistoryEntryTemplate()),
            };
            BindPath(historyEntries, ItemsControl.ItemsSourceProperty, "HistoryEntries");
            BindPath(historyEntries, Visual.IsVisibleProperty, "IsHistoryExpanded");
            historySection.Children.Add(historyEntries);

            // Order inside the card: header button, headline, points, then history.
            card.Child = new StackPanel
            {
                Children =
                {
                    CreateCardHeaderButton("ToggleOverviewCommand", "OverviewLabel"),
                    overviewMainText,
                    overviewPoints,
                    historySection,
                },
            };
            return card;
        }

        /// <summary>
        /// Builds the placeholder that stands in for a content card while it loads. It reuses the
        /// content card's frame key and label, but takes its own visibility path.
        /// </summary>
        private static Border CreateLoadingCard(string frameKey, string visiblePath, string labelPath)
        {
            var card = CreateCard(frameKey, visiblePath);

            // Both loading cards bind the same LoadingStatusText path, so they show the same
            // status text.
            var loadingStatusText = CreateBoundText("LoadingStatusText", "LanreraTextTertiaryBrush", 11, FontWeight.Normal, new Thickness(8, 0, 0, 0));
            loadingStatusText.VerticalAlignment = VerticalAlignment.Center;

            card.Child = new StackPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The header row copies the content card's sparkle icon and label, so the
                        // title stays put when the real card appears.
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            CreateIcon("LanreraIcon.Sparkles", 12, "LanreraTextSecondaryBrush"),
                            CreateBoundText(labelPath, "LanreraTextSecondaryBrush", 12, FontWeight.SemiBold, new Thickness(6, 0, 0, 0)),
                            loadingStatusText,
                        },
                    },
                    CreateShimmerLine("shimmerLineMain", 14, 12),
                    CreateShimmerLine("shimmerLine", 11, 8),
                    CreateShimmerLine("shimmerLine", 11, 8, 260),
                    CreateShimmerLine("shimmerLine", 11, 8, 180),
                },
            };
            return card;
        }

        /// <summary>
        /// Builds a hidden overlay canvas that holds two images inside a movable strip.
        /// </summary>
        private static Canvas CreateTransitionLayer(INameScope nameScope)
        {
            // ClipToBounds keeps the strip's images from drawing outside the view when they are
            // moved.
            var transitionLayer = Register(nameScope, "TransitionLayer", new Canvas
            {
                ClipToBounds = true,
                IsVisible = false,
            });
            // The overlay uses the view's own background brush, so while it is shown it covers the
            // content underneath.
            BindResource(transitionLayer, Panel.BackgroundProperty, "LanreraSurfaceTertiaryBrush");

            // A TranslateTransform is created up front, so its offsets can be changed later
            // without replacing the transform.
            var stripContainer = Register(nameScope, "StripContainer", new Canvas
            {
                RenderTransform = new TranslateTransform(),
            });
            // Stretch.None draws each image at its natural size instead of scaling it to the
            // canvas.
            stripContainer.Children.Add(Register(nameScope, "StripImageA", new Image { Stretch = Stretch.None }));
            stripContainer.Children.Add(Register(nameScope, "StripImageB", new Image { Stretch = Stretch.None }));
            transitionLayer.Children.Add(stripContainer);

            return transitionLayer;
        }

        /// <summary>
        /// Common card shell: shared margins and padding, the summary card brush, a tour frame key
        /// and a bound visibility switch.
        /// </summary>
        private static Border CreateCard(string frameKey, string visiblePath)
        {
            var card = new Border
            {
                Margin = new Thickness(8, 14, 8, 0),
                Padding = new Thickness(24, 18, 24, 18),
            };
            // The key is set on the Border itself, so anything that looks up the frame gets the
            // whole card, padding included.
            TourFrameRegistry.SetFrameKey(card, frameKey);
            BindResource(card, Border.BackgroundProperty, "LanreraSummaryCardBrush");
            BindPath(card, Visual.IsVisibleProperty, visiblePath);
            return card;
        }

        /// <summary>
        /// Builds a full-width toggle header: a sparkle on the left, a chevron on the right, and
        /// the label as the last DockPanel child filling the middle.
        /// </summary>
        private static Button CreateCardHeaderButton(string commandPath, string labelPath)
        {
            var button = new Button();
            button.Classes.Add("bare");
            BindPath(button, Button.CommandProperty, commandPath);

            var leadingIcon = CreateIcon("LanreraIcon.Sparkles", 12, "LanreraTextSecondaryBrush");
            leadingIcon.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(leadingIcon, Dock.Left);

            var chevronIcon = CreateIcon("LanreraIcon.ChevronDown", 11, "LanreraTextSecondaryBrush");
            chevronIcon.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(chevronIcon, Dock.Right);

            button.Content = new DockPanel
            {
                Children =
                {
                    leadingIcon,
                    chevronIcon,
                    CreateBoundText(labelPath, "LanreraTextSecondaryBrush", 12, FontWeight.SemiBold, new Thickness(6, 0, 0, 0)),
                },
            };
            return button;
        }

        /// <summary>
        /// Builds a chip button bound to a command, a tooltip and a visibility path; the callers
        /// supply the pill content.
        /// </summary>
        private static Button CreateChipButton(string commandPath, string toolTipPath, string visiblePath)
        {
            // This local padding outranks the zero padding set by the bare class.
            var button = new Button { Padding = new Thickness(10, 5, 10, 5) };
            button.Classes.Add("bare");
            // The chipBtn class enables the hover and pressed dimming of the Borders inside the
            // button.
            button.Classes.Add("chipBtn");
            BindPath(button, Button.CommandProperty, commandPath);
            BindPath(button, ToolTip.TipProperty, toolTipPath);
            BindPath(button, Visual.IsVisibleProperty, visiblePath);
            return button;
        }

        /// <summary>
        /// Builds one skeleton bar. NaN, the default, means no fixed width, so the bar stretches; a
        /// value such as 260 fixes the width and aligns the bar left.
        /// </summary>
        private static Border CreateShimmerLine(string cssClass, double height, double topMargin, double width = double.NaN)
        {
            var line = new Border
            {
                Height = height,
                Margin = new Thickness(0, topMargin, 0, 0),
            };
            line.Classes.Add(cssClass);
            // Alignment is changed only with a fixed width; otherwise the default Stretch
            // alignment fills the card.
            if (!double.IsNaN(width))
            {
                line.Width = width;
                line.HorizontalAlignment = HorizontalAlignment.Left;
            }
            return line;
        }

        /// <summary>
        /// Builds an icon whose shape and brush both come from resources and follow theme changes.
        /// </summary>
        private static LanreraIcon CreateIcon(string dataKey, double size, string brushKey)
        {
            var icon = new LanreraIcon { Size = size };
            BindResource(icon, LanreraIcon.DataProperty, dataKey);
            BindResource(icon, LanreraIcon.BrushProperty, brushKey);
            return icon;
        }

        /// <summary>
        /// Builds a TextBlock whose text comes from a DataContext path and whose color comes from a
        /// theme resource.
        /// </summary>
        private static TextBlock CreateBoundText(string textPath, string foregroundKey, double fontSize, FontWeight fontWeight, Thickness margin)
        {
            var text = new TextBlock
            {
                FontSize = fontSize,
                FontWeight = fontWeight,
                Margin = margin,
            };
            BindPath(text, TextBlock.TextProperty, textPath);
            BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
            return text;
        }

        /// <summary>
        /// Sets Name and registers the control in the shared scope, returning the control so the
        /// call can wrap a constructor.
        /// </summary>
        private static T Register<T>(INameScope nameScope, string name, T control) where T : StyledElement
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        /// <summary>
        /// Binds to the resource observable rather than to a one-time lookup, so the property
        /// updates when the resource changes.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));

        /// <summary>
        /// The path is resolved against the DataContext, and Avalonia's "!" prefix, as in
        /// "!HasContent", negates a boolean. A null converter passes the value through unchanged.
        /// </summary>
        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null) =>
            target.Bind(property, new Binding(path) { Converter = converter });

        /// <summary>
        /// Looks the key up on this control first, then on the application, and returns null if
        /// neither has it; the caller then falls back to a zero CornerRadius.
        /// </summary>
        private object? FindStaticResource(string key)
        {
            if (this.TryFindResource(key, out var value))
                return value;
            return Application.Current is { } application && application.TryFindResource(key, out value) ? value : null;
        }
    }
}
