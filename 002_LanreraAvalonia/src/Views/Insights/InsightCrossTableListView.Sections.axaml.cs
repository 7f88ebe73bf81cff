/*
 * Builds a cross-table list in code: a header, then five sections stacked vertically with 20 units
 * of spacing between them. The header and every section use the small factories CreateIcon and
 * CreateLabel. These bind icon geometry, brushes and text colour to named resources instead of
 * fixed values. Each section moves its DataContext to one member under CrossTables, so its label
 * and table read from that member, while the header reads from the outer data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using LanreraIcon = Lanrera.Avalonia.Controls.LanreraIcon;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightCrossTableListView : UserControl
{
    private sealed partial class CrossTableLayout
    {
        /// <summary>
        /// Children are added in display order, so reordering these calls reorders the sections on
        /// screen.
        /// </summary>
        public static object Build(global::System.IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Spacing = 20 };

            root.Children.Add(BuildHeader());
            // The third argument is the icon size and is set per icon, for example 14 for the eye
            // and 12 for the clock.
            root.Children.Add(BuildSection("Received", "LanreraIcon.Sf.TrayFullFill", 13));
            root.Children.Add(BuildSection("Read", "LanreraIcon.Sf.Eye", 14));
            root.Children.Add(BuildSection("UnknownSenders", "LanreraIcon.PersonQuestionmark", 13));
            root.Children.Add(BuildSection("ByHour", "LanreraIcon.Sf.Clock", 12));
            root.Children.Add(BuildSection("ByWeekday", "LanreraIcon.Calendar", 13));

            return root;
        }

        private static StackPanel BuildHeader()
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            var iconHost = new Panel { VerticalAlignment = VerticalAlignment.Center };

            // Both icons share one Panel and overlap. The IsMailbox binding and its negation show
            // only the tray icon when IsMailbox is true and only the person icon when it is false.
            var mailboxIcon = CreateIcon("LanreraIcon.Sf.Tray2Fill", 15, "LanreraAccentBrush");
            mailboxIcon.Bind(Visual.IsVisibleProperty, new Binding("IsMailbox"));
            iconHost.Children.Add(mailboxIcon);

            var contactIcon = CreateIcon("LanreraIcon.Sf.PersonFill", 13, "LanreraAccentBrush");
            contactIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsMailbox"));
            iconHost.Children.Add(contactIcon);

            header.Children.Add(iconHost);
            header.Children.Add(CreateLabel("Title", FontWeight.Bold));

            return header;
        }

        private static StackPanel BuildSection(string sectionPath, string iconKey, double iconSize)
        {
            var section = new StackPanel { Spacing = 8 };
            // With a path such as "CrossTables.Read", every binding inside the section resolves
            // against that object, including the "Title" label, so each title comes from the
            // section's own data.
            section.Bind(StyledElement.DataContextProperty, new Binding("CrossTables." + sectionPath));

            var sectionHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var icon = CreateIcon(iconKey, iconSize, "LanreraLinkBlueBrush");
            icon.VerticalAlignment = VerticalAlignment.Center;
            sectionHeader.Children.Add(icon);
            sectionHeader.Children.Add(CreateLabel("Title", FontWeight.SemiBold));
            section.Children.Add(sectionHeader);

            var divider = new Border { Height = 1.5 };
            // GetResourceObservable keeps the brush in step with the resource, so the divider
            // picks up resource changes such as a theme switch.
            divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("InsAccentGradientBrush"));
            section.Children.Add(divider);

            var table = new ContentControl();
            // An empty Binding passes the section's whole data context as Content, and the
            // CtlTableTemplate resource renders it as the table.
            table.Bind(ContentControl.ContentProperty, new Binding());
            table.Bind(ContentControl.ContentTemplateProperty, table.GetResourceObservable("CtlTableTemplate"));
            section.Children.Add(table);

            return section;
        }

        private static LanreraIcon CreateIcon(string iconKey, double size, string brushKey)
        {
            var icon = new LanreraIcon();
            icon.Bind(LanreraIcon.DataProperty, icon.GetResourceObservable(iconKey));
            icon.Size = size;
            icon.Bind(LanreraIcon.BrushProperty, icon.GetResourceObservable(brushKey));
            return icon;
        }

        private static TextBlock CreateLabel(string textPath, FontWeight fontWeight)
        {
            var label = new TextBlock
            {
                FontSize = 13,
                FontWeight = fontWeight,
                LineHeight = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding(textPath));
            // The colour comes from a shared resource, so the header and section titles use the
            // same label colour.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemLabelBrush"));
            return label;
        }
    }
}
