/*
 * Builds this sheet's controls in code and handles picking a card image. The static templates give
 * buttons, input fields and chip rows their look without XAML styles: a flat presenter for plain
 * buttons, a rounded padded box for push buttons, a themed rounded backdrop behind field content,
 * and a horizontal panel for chips. PickImage asks for a storage provider, opens a single-file
 * picker filtered to raster images, and passes the decoded bitmap to OpenCropper. It sets the
 * _pickingImage field while the picker is open and reads _cropper, _lastText and _ownerTop.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Lanrera.Windows.Views.EmailControl;
using Serilog;

#nullable disable

namespace Lanrera.Avalonia.Views.EmailControl
{
    public partial class BusinessCardEditorSheet : UserControl
    {
        private static readonly HexToBrushConverter HexToBrush = new HexToBrushConverter();

        private static readonly CardNameOrUntitledConverter CardNameOrUntitled = new CardNameOrUntitledConverter();

        /// <summary>
        /// Each template is static and shared, but FuncControlTemplate runs its lambda once per
        /// templated control, so every button gets its own presenter.
        /// </summary>
        private static readonly FuncControlTemplate PlainButtonTemplate = new FuncControlTemplate((parent, scope) =>
        {
            // An alpha-0 brush is used instead of no background because Avalonia hit-tests only
            // controls that have a background. This lets clicks on empty parts of the button
            // register.
            var presenter = new ContentPresenter
            {
                Name = "bcPlainPresenter",
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
            }.RegisterInNameScope(scope);
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            return presenter;
        });

        private static readonly FuncControlTemplate PushButtonTemplate = new FuncControlTemplate((parent, scope) =>
        {
            // The Border takes its background and padding from the button, so each button sets
            // these as properties instead of through a style.
            var box = new Border
            {
                Name = "bcPushBox",
                CornerRadius = new CornerRadius(6, 6, 6, 6)
            }.RegisterInNameScope(scope);
            box.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            box.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var text = new ContentPresenter
            {
                Name = "bcPushText"
            };
            box.Child = text;
            text.RegisterInNameScope(scope);
            text.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            text.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            // Centering the presenter inside the padded box keeps the label in the middle however
            // wide the button is stretched.
            text.VerticalAlignment = VerticalAlignment.Center;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            return box;
        });

        private static readonly FuncControlTemplate FieldTemplate = new FuncControlTemplate((parent, scope) =>
        {
            var panel = new Panel();

            var background = new Border
            {
                Name = "bcFieldBg"
            };
            panel.Children.Add(background);
            background.RegisterInNameScope(scope);
            background.CornerRadius = new CornerRadius(6, 6, 6, 6);
            // Resource observables make the backdrop follow theme changes. A missing resource key
            // leaves the brush or shadow unset rather than throwing.
            background.Bind(Border.BackgroundProperty, background.GetResourceObservable("LanreraControlBackgroundBrush"));
            background.Bind(Border.BoxShadowProperty, background.GetResourceObservable("LanreraMacFieldRingShadow"));

            var content = new ContentPresenter
            {
                Name = "bcFieldContent"
            };
            // The content presenter is added after the backdrop, so it draws on top of it in the
            // Panel.
            panel.Children.Add(content);
            content.RegisterInNameScope(scope);
            content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            return panel;
        });

        /// <summary>
        /// Spacing of 8 puts an 8-pixel gap between chips. Extra chips extend the row sideways
        /// rather than wrapping.
        /// </summary>
        private static readonly FuncTemplate<Panel> ChipsPanelTemplate = new FuncTemplate<Panel>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        });

        private async void PickImage()
        {
            // The flag stays raised for the whole picker round trip. The finally block lowers it
            // on every exit, including the early returns and failures.
            _pickingImage = true;
            try
            {
                // The sheet's own top level can be missing or unable to open files, for example
                // while detached, so the owner window's provider is tried next.
                var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (storage == null || !storage.CanOpen)
                    storage = _ownerTop?.StorageProvider;
                if (storage == null)
                    return;

                var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = PersonaLoc.L("card.imagePickerMsg"),
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType(PersonaLoc.L("card.image"))
                        {
                            Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif" }
                        }
                    }
                });

                // Cancelling gives an empty list and a null path. A file with no local path also
                // gives null, and both cases simply return.
                var path = files.FirstOrDefault()?.TryGetLocalPath();
                if (string.IsNullOrEmpty(path))
                    return;

                // The file is read fully into memory, so the bitmap is decoded from a byte buffer
                // rather than from an open file stream.
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                {
                    OpenCropper(new Bitmap(stream));
                }
            }
            catch (Exception ex)
            {
                // Since the method is async void, catching here keeps decode or I/O errors from
                // escaping to the dispatcher.
                Log.Warning(ex, "[명함] 이미지 고르기 실패 — 시트는 그대로");
            }
            finally
            {
                _pickingImage = false;
                // Focus goes back to the last text box only when no cropper opened. Otherwise the
                // cropper keeps focus.
                if (_cropper == null)
                    _lastText?.Focus();
            }
        }
    }
}
