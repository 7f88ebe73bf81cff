using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// The workspace's toast: the sender's short result messages (sent, saved, draft failed ...),
/// shown at the bottom centre while <c>SenderVM.ToastMessage</c> holds one. The sender view
/// model clears the message after its delay, which hides the toast.
/// </summary>
public sealed class WorkspaceActionToast : UserControl
{
    public WorkspaceActionToast()
    {
        IsHitTestVisible = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(0, 0, 0, 24);

        var text = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
        text.Bind(TextBlock.TextProperty, new Binding("SenderVM.ToastMessage"));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("LanreraTextBrush"));

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 16 0 #22000000"),
            Child = text,
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("LanreraCardBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("LanreraBorderBrush"));

        Content = card;
        Bind(IsVisibleProperty, new Binding("SenderVM.ToastMessage") { Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
    }
}
