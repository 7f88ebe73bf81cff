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
        /// Builds the sidebar and keeps its background in step with the light or dark theme.
        /// </summary>
        public SidebarView()
        {
            // Converters must be in Resources before InitializeComponent, because the XAML looks
            // them up by key while it loads and would not find keys added afterwards.
            AddConverterResources();
            InitializeComponent();
            var theme = App.Services.GetRequiredService<IThemeService>();
            // The handler is never removed, so the theme service keeps this view alive for as long
            // as the service lives.
            theme.ActiveThemeChanged += (_, isDark) =>
            {
                SidebarHost.Background = isDark
                    ? new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#050505"))
                    : new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#f7f7f9"));
            };
            // Sets the starting background because ActiveThemeChanged only fires on later
            // switches. Keep these colours the same as in the handler above.
            SidebarHost.Background = theme.IsDarkTheme
                ? new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#050505"))
                : new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#f7f7f9"));
        }

        private void AddConverterResources()
        {
            Resources["ArgbBrushConverter"] = new ArgbBrushConverter();
            Resources["InboxTypeIconConverter"] = new InboxTypeIconConverter();
            Resources["IndentMarginConverter"] = new IndentMarginConverter();
            // The three label converters differ only in Kind. Each falls back to the secondary nav
            // text brush for labels without a colour.
            Resources["ImapLabelColorBrushConverter"] = new LabelColorBrushConverter { Kind = "imap", FallbackKey = "LanreraNavSecondaryTextBrush" };
            Resources["GmailLabelColorBrushConverter"] = new LabelColorBrushConverter { Kind = "gmaillabel", FallbackKey = "LanreraNavSecondaryTextBrush" };
            Resources["MsCategoryColorBrushConverter"] = new LabelColorBrushConverter { Kind = "mscategory", FallbackKey = "LanreraNavSecondaryTextBrush" };
            Resources["ImapColorMenuEntriesConverter"] = new ColorMenuEntriesConverter { Kind = "imap" };
            Resources["GmailColorMenuEntriesConverter"] = new ColorMenuEntriesConverter { Kind = "gmaillabel" };
            Resources["ImapNoColorParamConverter"] = new NoColorParamConverter { Kind = "imap" };
            Resources["GmailNoColorParamConverter"] = new NoColorParamConverter { Kind = "gmaillabel" };
            Resources["MsCategoryColorMenuEntriesConverter"] = new ColorMenuEntriesConverter { Kind = "mscategory" };
            Resources["MsCategoryNoColorParamConverter"] = new NoColorParamConverter { Kind = "mscategory" };
        }
    }
}
