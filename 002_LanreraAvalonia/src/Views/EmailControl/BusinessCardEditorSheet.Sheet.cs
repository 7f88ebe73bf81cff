using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl
{
    /// <summary>
    /// The sheet itself: its layout, how it is presented over the owner window, and the handlers the
    /// chips, swatches and fields call. Every edit goes through <see cref="BusinessCardEditorViewModel"/>.
    /// </summary>
    public partial class BusinessCardEditorSheet
    {
        /// <summary>A saved card as one chip shows it.</summary>
        public sealed class CardChip
        {
            public CardChip(IBusinessCardRow card, bool isSelected) { Card = card; IsSelected = isSelected; }
            public IBusinessCardRow Card { get; }
            public bool IsCompany => Card.IsCompany;
            public bool IsSelected { get; }
        }

        private readonly BusinessCardEditorViewModel _vm = new();
        private readonly Action<Guid>? _onInsert;
        private readonly Action? _onChanged;
        private readonly Panel _root = new();
        private readonly ItemsControl _chips = new();
        private readonly ItemsControl _accents = new();
        private readonly HtmlViewHost _preview = new() { Height = 160 };
        private WindowOverlayHost? _host;
        private TopLevel? _ownerTop;
        private ImageSquareCropperView? _cropper;
        private bool _pickingImage;
        private TextBox? _lastText;
        private bool _renderQueued;

        private TextBox NameBox { get; }

        /// <summary>Opens the sheet over the owner's window; an inserted card's id goes to <paramref name="onInsert"/>, and <paramref name="onChanged"/> runs when the sheet closes.</summary>
        public static void Present(Control owner, Action<Guid> onInsert, Action onChanged)
        {
            var sheet = new BusinessCardEditorSheet(onInsert, onChanged) { _ownerTop = TopLevel.GetTopLevel(owner) };
            sheet._host = WindowOverlayHost.Present(owner, sheet);
            if (sheet._host == null) { Serilog.Log.Warning("[명함] 시트를 못 띄움 reason=no_top_level"); return; }
            sheet._host.Closed += (_, _) => onChanged();
            Dispatcher.UIThread.Post(sheet.FocusNameBox);
        }

        public BusinessCardEditorSheet() : this(null, null) { }

        private BusinessCardEditorSheet(Action<Guid>? onInsert, Action? onChanged)
        {
            _onInsert = onInsert;
            _onChanged = onChanged;
            Resources["HexBrushConv"] = HexToBrush;
            Resources["CardNameConv"] = CardNameOrUntitled;
            Styles.Add(new Style(x => x.OfType<Button>().Class("bcPlain"))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, PlainButtonTemplate) }
            });
            _vm.BeginSheet();

            var form = new StackPanel { Spacing = 8, Margin = new Thickness(16) };
            var types = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            types.Children.Add(PushButton(PersonaLoc.L("card.personal"), () => { _vm.SelectType(false); Refresh(); }));
            types.Children.Add(PushButton(PersonaLoc.L("card.company"), () => { _vm.SelectType(true); Refresh(); }));
            types.Children.Add(PushButton(PersonaLoc.L("card.new"), () => { _vm.CreateNew(); Refresh(); }));
            form.Children.Add(types);

            _chips.ItemsPanel = ChipsPanelTemplate;
            _chips.ItemTemplate = new FuncDataTemplate<CardChip>((_, _) => BuildCardChip());
            form.Children.Add(new ScrollViewer { Content = _chips, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });

            NameBox = Field(form, "card.name", nameof(BusinessCardEditorViewModel.Name));
            foreach (var (key, path) in new[]
                     {
                         ("card.title", nameof(BusinessCardEditorViewModel.Title)),
                         ("card.companyName", nameof(BusinessCardEditorViewModel.CompanyName)),
                         ("card.department", nameof(BusinessCardEditorViewModel.Department)),
                         ("card.email", nameof(BusinessCardEditorViewModel.Email)),
                         ("card.phone", nameof(BusinessCardEditorViewModel.Phone)),
                         ("card.mobile", nameof(BusinessCardEditorViewModel.Mobile)),
                         ("card.website", nameof(BusinessCardEditorViewModel.Website)),
                         ("card.address", nameof(BusinessCardEditorViewModel.Address)),
                     })
                Field(form, key, path);

            _accents.ItemTemplate = new FuncDataTemplate<AccentSwatch>((_, _) => BuildAccentSwatchButton());
            _accents.ItemsPanel = new FuncTemplate<Panel?>(BuildChipPanel);
            form.Children.Add(_accents);
            form.Children.Add(PushButton(PersonaLoc.L("card.image"), PickImage));
            form.Children.Add(_preview);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(PushButton(PersonaLoc.L("common.close"), () => _host?.Close()));
            actions.Children.Add(PushButton(PersonaLoc.L("card.setDefault"), () => { _vm.ToggleDefault(); _onChanged?.Invoke(); }));
            actions.Children.Add(PushButton(PersonaLoc.L("card.save"), () => { _vm.SaveCard(); Refresh(); _onChanged?.Invoke(); }));
            actions.Children.Add(PushButton(PersonaLoc.L("card.insert"), () =>
            {
                if (_vm.InsertCard() is not { } id) return;
                _onInsert?.Invoke(id);
                _host?.Close();
            }));
            form.Children.Add(actions);

            _root.Children.Add(new ScrollViewer { Content = form });
            var card = new Border { Width = 440, MaxHeight = 720, CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = _root };
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("LanreraSurfacePrimaryBrush"));
            Content = card;
            DataContext = _vm;
            Refresh();
        }

        private Button PushButton(string text, Action click)
        {
            var button = new Button { Content = text, Template = PushButtonTemplate, Padding = new Thickness(10, 4) };
            button.Click += (_, _) => click();
            return button;
        }

        private TextBox Field(Panel form, string key, string path)
        {
            var box = new TextBox { Watermark = PersonaLoc.L(key), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            box.Bind(TextBox.TextProperty, new global::Avalonia.Data.Binding(path) { Mode = global::Avalonia.Data.BindingMode.TwoWay });
            box.TextChanged += OnFieldTextChanged;
            box.GotFocus += (_, _) => _lastText = box;
            form.Children.Add(new ContentControl { Template = FieldTemplate, Content = box });
            return box;
        }

        /// <summary>Rebuilds the chips and swatches from the view model and redraws the preview.</summary>
        private void Refresh()
        {
            _chips.ItemsSource = _vm.SavedCardsOfSelectedType().Select(c => new CardChip(c, _vm.IsEditing && c.Id == _vm.Id)).ToList();
            _accents.ItemsSource = BusinessCardEditorViewModel.AccentPalette
                .Select(h => new AccentSwatch(h, string.Equals(h, _vm.AccentColorHex, StringComparison.OrdinalIgnoreCase))).ToList();
            QueueRender();
        }

        /// <summary>Coalesces bursts of edits into one preview render on the UI thread.</summary>
        private void QueueRender()
        {
            if (_renderQueued) return;
            _renderQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _renderQueued = false;
                _preview.NavigateToString(_vm.PreviewDocument("transparent"));
            }, DispatcherPriority.Background);
        }

        private void OnPickChip(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not CardChip chip) return;
            if (_vm.PickSaved(chip.Card.Id)) Refresh();
            RefocusLastField();
        }

        private void OnDeleteChip(object? sender, RoutedEventArgs e)
        {
            // The delete button sits inside the chip button: handled here so the chip's pick does not run too.
            e.Handled = true;
            if ((sender as Control)?.DataContext is not CardChip chip) return;
            _vm.DeleteSaved(chip.Card.Id);
            Refresh();
            _onChanged?.Invoke();
        }

        private void OnPickAccent(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not AccentSwatch swatch) return;
            _vm.AccentColorHex = swatch.Hex;
            Refresh();
            RefocusLastField();
        }

        /// <summary>Shows the square cropper over the sheet; its result becomes the card's image.</summary>
        private void OpenCropper(Bitmap source)
        {
            var cropper = new ImageSquareCropperView(source);
            _cropper = cropper;
            cropper.Completed += bytes =>
            {
                _root.Children.Remove(cropper);
                _cropper = null;
                if (bytes != null) { _vm.SlotImage = bytes; QueueRender(); }
                RefocusLastField();
            };
            _root.Children.Add(cropper);
        }
    }
}
