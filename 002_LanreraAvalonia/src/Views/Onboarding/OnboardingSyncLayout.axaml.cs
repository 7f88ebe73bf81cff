/*
 * Code-behind that fills three text blocks and sets a card's maximum width from a size-change
 * event's new width.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Onboarding;

public partial class OnboardingSyncLayout : UserControl
{
    public OnboardingSyncLayout()
    {
        InitializeComponent();
    }

    public void SetDescription(string title, string description, string detail)
    {
        LeftTitle.Text = title;
        LeftDesc.Text = description;
        LeftDetail.Text = detail;
    }

    private void OnRowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Reserves 650 units, so a 1000-wide element gives 350; Max stops narrow widths from going
        // negative.
        Card.MaxWidth = Math.Max(0, e.NewSize.Width - 490 - 40 - 120);
    }
}
