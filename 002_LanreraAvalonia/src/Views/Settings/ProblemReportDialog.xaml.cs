/*
 * Builds two list-item layouts for the problem report dialog in code, each returned by a static
 * factory that ignores its service-provider argument. The first is a two-column row: a name and a
 * wrapping description stacked on the left, and a status text on the right. The second is an entry
 * whose header line and key/value row read the same visibility property, one directly and one
 * negated, so they show alternately. Texts come from compiled property bindings on the inherited
 * data context, and brushes and the mono font come from resource lookups.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;

namespace Lanrera.Avalonia.Views.Settings {

    public partial class ProblemReportDialog : UserControl {

        private partial class XamlClosure_87 {

            /// <summary>
            /// The returned Grid is the item root, and every child binding resolves against
            /// whatever data context that root receives.
            /// </summary>
            public static object Build_3(System.IServiceProvider _) {
                Grid row = new Grid();
                // The star column takes the width left over by the auto-sized status column, so a
                // long name is trimmed with an ellipsis instead of pushing the status out of view.
                row.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                };
                row.Margin = new Thickness(0, 2, 0, 2);

                StackPanel textStack = new StackPanel();
                row.Children.Add(textStack);
                Grid.SetColumn(textStack, 0);

                TextBlock nameBlock = new TextBlock();
                textStack.Children.Add(nameBlock);
                BindPath(nameBlock, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.qxg());
                nameBlock.FontSize = 11;
                nameBlock.FontWeight = FontWeight.Medium;
                nameBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                BindResource(nameBlock, TextBlock.ForegroundProperty, "LanreraTextBrush");

                global::Lanrera.Avalonia.Controls.KoreanTextBlock descriptionBlock = new global::Lanrera.Avalonia.Controls.KoreanTextBlock();
                textStack.Children.Add(descriptionBlock);
                BindPath(descriptionBlock, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.qxj());
                descriptionBlock.FontSize = 11;
                // Wrapping lets the description make the row taller, while the name above stays on
                // one trimmed line.
                descriptionBlock.TextWrapping = TextWrapping.Wrap;
                BindResource(descriptionBlock, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");

                TextBlock statusBlock = new TextBlock();
                row.Children.Add(statusBlock);
                Grid.SetColumn(statusBlock, 1);
                BindPath(statusBlock, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.qxm());
                statusBlock.Margin = new Thickness(12, 0, 0, 0);
                // Top alignment keeps the status beside the name when a wrapped description makes
                // the row taller.
                statusBlock.VerticalAlignment = VerticalAlignment.Top;
                statusBlock.FontSize = 11;
                BindResource(statusBlock, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");

                return row;
            }

            public static object Build_4(System.IServiceProvider _) {
                StackPanel entry = new StackPanel();
                entry.Margin = new Thickness(0, 1, 0, 1);

                TextBlock headerBlock = new TextBlock();
                entry.Children.Add(headerBlock);
                BindPath(headerBlock, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.qye());
                // The value row below binds this same property through a negated path, so a true
                // value shows this header and hides the key/value pair, and a false value does the
                // reverse.
                BindPath(headerBlock, Visual.IsVisibleProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.qyh());
                headerBlock.Margin = new Thickness(0, 4, 0, 2);
                headerBlock.FontSize = 11;
                headerBlock.FontWeight = FontWeight.SemiBold;
                BindResource(headerBlock, TextBlock.ForegroundProperty, "LanreraTextBrush");

                Grid valueRow = new Grid();
                entry.Children.Add(valueRow);
                // A fixed 150-pixel key column keeps values aligned across entries; longer keys
                // are cut with an ellipsis.
                valueRow.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                };
                BindPath(valueRow, Visual.IsVisibleProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.qyh(), true);

                TextBlock keyBlock = new TextBlock();
                valueRow.Children.Add(keyBlock);
                Grid.SetColumn(keyBlock, 0);
                // The key reads the same property as the header text, so one source string appears
                // either as a header or as a key, depending on visibility.
                BindPath(keyBlock, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.qye());
                keyBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                BindResource(keyBlock, TextBlock.FontFamilyProperty, "LanreraFontMonoFamily");
                keyBlock.FontSize = 10;
                BindResource(keyBlock, TextBlock.ForegroundProperty, "LanreraTextBrush");

                // A SelectableTextBlock lets the user select and copy the value text.
                SelectableTextBlock valueBlock = new SelectableTextBlock();
                valueRow.Children.Add(valueBlock);
                Grid.SetColumn(valueBlock, 1);
                BindPath(valueBlock, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.qyk());
                ((TextBlock)valueBlock).TextWrapping = TextWrapping.Wrap;
                BindResource(valueBlock, TextBlock.FontFamilyProperty, "LanreraFontMonoFamily");
                ((TextBlock)valueBlock).FontSize = 10;
                BindResource(valueBlock, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");

                return entry;
            }

            /// <summary>
            /// Builds a single-property path read through an INotifyPropertyChanged accessor, so
            /// the target updates when the data context raises a change for that property; with
            /// negate set, the path inverts the value it reads.
            /// </summary>
            private static void BindPath(AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source, bool negate = false) {
                global::Avalonia.Data.CompiledBindingPathBuilder builder = new global::Avalonia.Data.CompiledBindingPathBuilder();
                if (negate) {
                    builder = builder.Not();
                }
                global::Avalonia.Data.CompiledBindingPath path = builder.Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build();
                target.Bind(property, new global::Avalonia.Data.CompiledBinding(path));
            }

            /// <summary>
            /// The observable follows the resource with this key in the control's resource scope,
            /// so the property tracks later changes to that resource.
            /// </summary>
            private static void BindResource(Control target, AvaloniaProperty property, string key) {
                target.Bind(property, target.GetResourceObservable(key));
            }
        }
    }
}
