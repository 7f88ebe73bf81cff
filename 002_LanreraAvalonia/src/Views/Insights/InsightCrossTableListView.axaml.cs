/*
 * Wraps the first non-null sequence of cross-table groups assigned to the Groups styled property
 * in a CrossTableListViewModel and makes it the DataContext of the Grid named "Root".
 */
using Avalonia;
using Avalonia.Controls;
using Lanrera.Windows.Views.Insights;
using System.Collections.Generic;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightCrossTableListView : UserControl
{
    public InsightCrossTableListView()
    {
        InitializeComponent();
    }

    public IEnumerable<CrossTableGroup> Groups
    {
        get => GetValue(GroupsProperty);
        set => SetValue(GroupsProperty, value);
    }
    private CrossTableListViewModel? _vm;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == GroupsProperty)
            AttachExternalGroups(change.GetNewValue<IEnumerable<CrossTableGroup>?>());
    }
    private void AttachExternalGroups(IEnumerable<CrossTableGroup>? groups)
    {
        // Once a view model exists, later Groups assignments are ignored, including null, so the
        // grid keeps showing the first sequence.
        if (groups == null || _vm != null)
            return;

        _vm = new CrossTableListViewModel(groups);

        // If no Root grid is found, _vm is still kept, so later values can't retry the binding.
        var root = this.FindControl<Grid>("Root");
        if (root != null)
            root.DataContext = _vm;
    }
    public static readonly StyledProperty<IEnumerable<CrossTableGroup>?> GroupsProperty =
    AvaloniaProperty.Register<InsightCrossTableListView, IEnumerable<CrossTableGroup>?>(nameof(Groups));

}
