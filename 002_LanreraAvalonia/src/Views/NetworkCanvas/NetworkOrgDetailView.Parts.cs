using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Views.NetworkCanvas;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

/// <summary>The named elements BuildLayout registers, the converters and the two row templates it uses.</summary>
public partial class NetworkOrgDetailView : UserControl
{
  private TextBlock BackLabel => this.Get<TextBlock>(nameof(BackLabel));
  private Button BackButton => this.Get<Button>(nameof(BackButton));
  private Button MenuButton => this.Get<Button>(nameof(MenuButton));
  private MenuItem RenameMenuItem => this.Get<MenuItem>(nameof(RenameMenuItem));
  private MenuItem DeleteMenuItem => this.Get<MenuItem>(nameof(DeleteMenuItem));
  private MenuItem ColorMenuItem => this.Get<MenuItem>(nameof(ColorMenuItem));
  private TextBlock ColorTitleLabel => this.Get<TextBlock>(nameof(ColorTitleLabel));
  private TextBlock ColorCancelLabel => this.Get<TextBlock>(nameof(ColorCancelLabel));
  private TextBlock MemberLabel => this.Get<TextBlock>(nameof(MemberLabel));
  private TextBlock TotalMailLabel => this.Get<TextBlock>(nameof(TotalMailLabel));
  private TextBlock LastActivityLabel => this.Get<TextBlock>(nameof(LastActivityLabel));
  private TextBlock RelationFlowLabel => this.Get<TextBlock>(nameof(RelationFlowLabel));
  private TextBlock NoFlowEmailsLabel => this.Get<TextBlock>(nameof(NoFlowEmailsLabel));
  private TextBlock PeopleLabel => this.Get<TextBlock>(nameof(PeopleLabel));
  private TextBlock NoMembersLabel => this.Get<TextBlock>(nameof(NoMembersLabel));
  private Grid FlowBarHost => this.Get<Grid>(nameof(FlowBarHost));
  private Rectangle FlowBarInbound => this.Get<Rectangle>(nameof(FlowBarInbound));

  private static IValueConverter BuildArgbBrushConverter() => new Converters.ArgbBrushConverter();

  private static IValueConverter BuildHexBrushConverter() => new Workflow.HexBrushConverter();

  // Month and mail count on one line, the month's subjects under it.
  private Control BuildFlowEntryTemplate()
  {
    var entry = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 0, 10) };
    var head = new DockPanel();
    var count = new TextBlock { FontSize = 11 };
    DockPanel.SetDock(count, Dock.Right);
    BindPath(count, TextBlock.TextProperty, nameof(OrgFlowEntryItem.CountText));
    BindResource(count, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
    head.Children.Add(count);
    var month = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
    BindPath(month, TextBlock.TextProperty, nameof(OrgFlowEntryItem.Month));
    BindResource(month, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
    head.Children.Add(month);
    entry.Children.Add(head);
    var subjects = new ItemsControl
    {
      ItemTemplate = new FuncDataTemplate<string>((subject, _) =>
      {
        var text = new TextBlock { FontSize = 11, Text = subject, TextTrimming = TextTrimming.CharacterEllipsis };
        BindResource(text, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
        return text;
      }),
    };
    BindPath(subjects, ItemsControl.ItemsSourceProperty, nameof(OrgFlowEntryItem.Subjects));
    entry.Children.Add(subjects);
    return entry;
  }

  // Coloured initial circle, name over email, mail count on the right.
  private Control BuildMemberRowTemplate()
  {
    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
    var avatar = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 0, 10, 0) };
    DockPanel.SetDock(avatar, Dock.Left);
    avatar.Bind(Border.BackgroundProperty, new Binding(nameof(OrgMemberRowItem.AvatarColorHex)) { Converter = this.FindResource("HexBrushConv") as IValueConverter });
    var initial = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    BindPath(initial, TextBlock.TextProperty, nameof(OrgMemberRowItem.Initial));
    avatar.Child = initial;
    row.Children.Add(avatar);
    var count = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
    DockPanel.SetDock(count, Dock.Right);
    BindPath(count, TextBlock.TextProperty, nameof(OrgMemberRowItem.CountText));
    BindResource(count, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
    row.Children.Add(count);
    var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    var name = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    BindPath(name, TextBlock.TextProperty, nameof(OrgMemberRowItem.DisplayName));
    BindResource(name, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
    who.Children.Add(name);
    var email = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
    BindPath(email, TextBlock.TextProperty, nameof(OrgMemberRowItem.Email));
    BindResource(email, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
    who.Children.Add(email);
    row.Children.Add(who);
    return row;
  }
}
