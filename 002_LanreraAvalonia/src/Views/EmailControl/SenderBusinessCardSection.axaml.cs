/*
 * Lists the cards of the shared business card store as rows for the sender view model found in
 * DataContext, flagging which card is inserted and which is the default. Rows is cleared and
 * refilled whenever the store's collection changes while the control is attached, the view model's
 * InsertedBusinessCard changes, the DataContext changes, or a row action or the editor sheet runs.
 * On attach and on each DataContext change, the view model is first asked to insert the default
 * card if needed, then the rows are rebuilt.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class SenderBusinessCardSection : UserControl
{
    /// <summary>
    /// A direct property so bindings can follow whether Rows has any items; it reads false until
    /// the first rebuild.
    /// </summary>
    public static readonly DirectProperty<SenderBusinessCardSection, bool> HasCardsProperty =
        AvaloniaProperty.RegisterDirect<SenderBusinessCardSection, bool>(
            nameof(HasCards),
            o => o.HasCards,
            unsetValue: false);

    private EmailSenderViewModel? _vm;
    private bool _hasCards;
    public bool HasCards {
        get => _hasCards;
        private set => SetAndRaise(HasCardsProperty, ref _hasCards, value);
    }

    public System.Collections.ObjectModel.ObservableCollection<BusinessCardRowItem> Rows { get; } = new();

    public SenderBusinessCardSection() {
        InitializeComponent(true);
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        if (Lanrera.Windows.EmailControl.BusinessCardStore.Shared.Cards is INotifyCollectionChanged ncc) {
            // Removing before adding keeps a single subscription if the control is attached again.
            ncc.CollectionChanged -= OnStoreChanged;
            ncc.CollectionChanged += OnStoreChanged;
        }
        _vm?.InsertDefaultBusinessCardIfNeeded();
        Rebuild();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        if (Lanrera.Windows.EmailControl.BusinessCardStore.Shared.Cards is INotifyCollectionChanged ncc)
            ncc.CollectionChanged -= OnStoreChanged;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e) {
        // Unhooks the previous view model so it can no longer trigger rebuilds.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = DataContext as EmailSenderViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmPropertyChanged;
        _vm?.InsertDefaultBusinessCardIfNeeded();
        Rebuild();
    }

    private void OnStoreChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(EmailSenderViewModel.InsertedBusinessCard)) Rebuild();
    }

    /// <summary>
    /// A card is flagged inserted only when a view model exists and its inserted card's Id matches;
    /// with no inserted card, insertedId is null and no row is flagged. The default flag works the
    /// same way against DefaultCardID.
    /// </summary>
    private void Rebuild() {
        var insertedId = _vm?.InsertedBusinessCard?.Id;
        var defaultId = Lanrera.Windows.EmailControl.BusinessCardStore.Shared.DefaultCardID;
        Rows.Clear();
        foreach (var card in Lanrera.Windows.EmailControl.BusinessCardStore.Shared.Cards)
            Rows.Add(new BusinessCardRowItem(card, insertedId is { } iid && card.Id == iid,
                defaultId is { } did && card.Id == did));
        HasCards = Rows.Count > 0;
    }

    private void OnEditClick(object sender, RoutedEventArgs e) {
        // The sheet gets one callback that inserts a card id into the view model, and Rebuild for
        // refreshing the rows.
        BusinessCardEditorSheet.Present(this, id => _vm?.InsertBusinessCard(id), Rebuild);
    }

    private void OnCardTapped(object sender, RoutedEventArgs e) {
        if (sender is Control { DataContext: BusinessCardRowItem row } && _vm is not null) {
            // Tapping toggles the card: tapping the inserted card removes it, and tapping any
            // other card inserts that one.
            if (_vm.IsInsertedCard(row.Id)) _vm.RemoveBusinessCard(); else _vm.InsertBusinessCard(row.Id);
            Rebuild();
        }
    }

    private void OnDeleteCardClick(object sender, RoutedEventArgs e) {
        if (sender is Control { DataContext: BusinessCardRowItem row }) { _vm?.DeleteBusinessCard(row.Id); Rebuild(); }
    }
}
