using Avalonia.Controls;
using Avalonia.Interactivity;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.Gallery;

/// <summary>
/// 이식한 화면을 엔진 없이 확인하는 갤러리. 라이트/다크를 뒤집어 보면서 토큰 전이를 확인한다.
/// </summary>
public partial class PanelGalleryWindow : Window
{
    private bool _dark;

    public PanelGalleryWindow()
    {
        InitializeComponent();
        DataContext = new PanelGalleryViewModel();

        // Start from the system appearance so the first render matches it; after this, only the
        // button changes the mode.
        _dark = ThemeTokens.IsSystemDark();
        // Applied once here so the caption is filled and tokens are set before the first click.
        Apply();

        ThemeToggle.Click += (_, _) =>
        {
            _dark = !_dark;
            Apply();
        };
    }

    private void Apply()
    {
        ThemeTokens.ApplyAppearance(_dark);
        ThemeLabel.Text = _dark ? "지금: 다크 (ThemeTokens 경유)" : "지금: 라이트 (ThemeTokens 경유)";
    }
}
