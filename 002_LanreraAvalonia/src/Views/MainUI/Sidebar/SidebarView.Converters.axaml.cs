/*
 * Puts converter objects into the sidebar control's resource dictionary under string keys, so
 * markup can find them by key. The three label-color converter classes are each created once per
 * kind string and told apart only by their Kind property.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Lanrera.Avalonia.Converters;
using Lanrera.Avalonia.Services.Theming;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Microsoft.Extensions.DependencyInjection;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar
{
    public partial class SidebarView : UserControl
    {
        /// <summary>
        /// Each key is a plain string, so renaming one here means renaming every markup reference
        /// that looks it up.
        /// </summary>
        private void AddConverterResources()
        {
            Resources["ArgbBrushConverter"] = new ArgbBrushConverter();
            Resources["InboxTypeIconConverter"] = new InboxTypeIconConverter();
            Resources["IndentMarginConverter"] = new IndentMarginConverter();
            // These three share one class and differ only in Kind. All three set the same
            // FallbackKey string.
            Resources["ImapLabelColorBrushConverter"] = new LabelColorBrushConverter { Kind = "imap", FallbackKey = "LanreraNavSecondaryTextBrush" };
            Resources["GmailLabelColorBrushConverter"] = new LabelColorBrushConverter { Kind = "gmaillabel", FallbackKey = "LanreraNavSecondaryTextBrush" };
            Resources["MsCategoryColorBrushConverter"] = new LabelColorBrushConverter { Kind = "mscategory", FallbackKey = "LanreraNavSecondaryTextBrush" };
            // Each kind string ("imap", "gmaillabel", "mscategory") is used by exactly three
            // converters: a brush, a color-menu one and a no-color one. Adding a kind means
            // registering all three.
            Resources["ImapColorMenuEntriesConverter"] = new ColorMenuEntriesConverter { Kind = "imap" };
            Resources["GmailColorMenuEntriesConverter"] = new ColorMenuEntriesConverter { Kind = "gmaillabel" };
            Resources["ImapNoColorParamConverter"] = new NoColorParamConverter { Kind = "imap" };
            Resources["GmailNoColorParamConverter"] = new NoColorParamConverter { Kind = "gmaillabel" };
            Resources["MsCategoryColorMenuEntriesConverter"] = new ColorMenuEntriesConverter { Kind = "mscategory" };
            Resources["MsCategoryNoColorParamConverter"] = new NoColorParamConverter { Kind = "mscategory" };
        }
    }
}
