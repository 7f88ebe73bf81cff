/*
 * Shows an organisation's detail screen and keeps an inbound-flow bar sized to the bound model.
 * Fixed labels are localized once in the constructor. Each data-context change moves the
 * property-change subscription to the new model and redraws the bar. Ratio or flow changes queue a
 * redraw on the UI thread, and host size changes redraw directly.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Lanrera.Windows.Views.NetworkCanvas;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkOrgDetailView : UserControl
{
  /// <summary>
  /// Model currently subscribed to, kept so its handler can be removed when the data context
  /// changes.
  /// </summary>
  private OrgDetailModel? _hooked;

  public NetworkOrgDetailView()
  {
    InitializeComponent();
    // The detail screen (header, colour panel, summary cards, flow, members) is built in code
    // and replaces the markup's summary; its named elements are looked up from its name scope.
    BuildLayout();
    LocalizeStatic();
    DataContextChanged += OnDataContextChanged;
  }

  private static string L(string key)
    => Lanrera.Windows.ViewModels.AppCopy.L(key);

  private void LocalizeStatic()
  {
    BackLabel.Text = L("network.list");
    ToolTip.SetTip(BackButton, L("network.list"));
    ToolTip.SetTip(MenuButton, L("network.manageOrg"));
    RenameMenuItem.Header = L("network.rename");
    DeleteMenuItem.Header = L("network.deleteOrgAction");
    ColorMenuItem.Header = L("network.changeColor");
    ColorTitleLabel.Text = L("network.colorPicker.title");
    ColorCancelLabel.Text = L("common.cancel");
    MemberLabel.Text = L("network.member");
    TotalMailLabel.Text = L("network.totalMail");
    LastActivityLabel.Text = L("network.lastActivity");
    RelationFlowLabel.Text = L("network.relationFlow");
    NoFlowEmailsLabel.Text = L("network.noFlowEmails");
    PeopleLabel.Text = L("network.people");
    NoMembersLabel.Text = L("network.noMembers");
  }

  private OrgDetailModel? Model => DataContext as OrgDetailModel;

  private void OnDataContextChanged(object? sender, EventArgs e)
  {
    if (_hooked is not null)
      _hooked.PropertyChanged -= OnModelPropertyChanged;
    _hooked = Model;
    if (_hooked is not null)
      _hooked.PropertyChanged += OnModelPropertyChanged;

    UpdateFlowBar();
  }

  private void OnModelPropertyChanged(object? sender,
    System.ComponentModel.PropertyChangedEventArgs e)
  {
    // Other properties are ignored; posting at render priority runs the update on the UI thread.
    if (e.PropertyName is nameof(OrgDetailModel.InboundRatio)
        or nameof(OrgDetailModel.HasRelationFlow))
      Dispatcher.UIThread.Post(UpdateFlowBar, DispatcherPriority.Render);
  }

  private void OnFlowBarSizeChanged(object? sender, SizeChangedEventArgs e)
    => UpdateFlowBar();

  private void UpdateFlowBar()
  {
    var model = Model;
    if (model is null) return;

    var total = FlowBarHost.Bounds.Width;
    // Before the first layout the host has no width; a later size change calls this again.
    if (total <= 0) return;
    // Width is clamped between 2 and the host width: a host 300 wide with ratio 0.25 gives 75, and
    // ratio 0 gives 2.
    FlowBarInbound.Width = Math.Min(total, Math.Max(2, total * model.InboundRatio));
  }
}
