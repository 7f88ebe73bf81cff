/*
 * Lets the user pick a square region of a bitmap by dragging a box over a scaled copy and resizing
 * it with a slider, then produces a 120×120 PNG of that region. The host size handler fits the
 * image into the host and sets the crop size limits, and on the first layout it centres the box.
 * Pointer handlers move the box, and the slider resizes it around its centre; every change redraws
 * the dimming mask, frame, handles and a live preview. Crop coordinates stay in display units
 * relative to the image, and CropRect alone maps them to source pixels. Apply or Cancel raises
 * Completed once, with PNG bytes or null.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Interactivity;


namespace Lanrera.Avalonia.Views.EmailControl;

public partial class ImageSquareCropperView : UserControl {
    private readonly Bitmap _source;
    /// <summary>
    /// Top-left of the crop square in display units, measured from the image's corner; _imageOffset
    /// is added to place it on the host canvas.
    /// </summary>
    private Point _cropOrigin;
    /// <summary>
    /// Origin at the start of the current drag; each move adds the total pointer offset to it
    /// rather than accumulating small steps.
    /// </summary>
    private Point _lastCropOrigin;
    private Size _displaySize;
    private Point _imageOffset;
    private bool _initialized;
    private bool _dragging;
    private Point _dragStart;
    private bool _completed;
    /// <summary>
    /// These defaults are replaced on the first layout in OnHostSizeChanged.
    /// </summary>
    private double _cropSize = 180;
    private double _minCropSize = 60;
    private double _maxCropSize = 300;

    /// <summary>
    /// Raised at most once, with null on cancel or when rendering fails.
    /// </summary>
    public event Action<byte[]> Completed;

    /// <summary>
    /// With a null source the display size becomes 1×1 and no crop or preview is produced.
    /// </summary>
    public ImageSquareCropperView() : this(null) { }

    public ImageSquareCropperView(Bitmap source) {
        InitializeComponent();
        _source = source;
        DisplayImage.Source = source;
        SizeSlider.PropertyChanged += OnSliderPropertyChanged;
    }

    /// <summary>
    /// Example: a 500×400 host and a 1000×500 image give a 475×237.5 display at offset (12.5,
    /// 81.25), crop limits 47.5 to 237.5, a 190 crop and an origin of (142.5, 23.75).
    /// </summary>
    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e) {
        var container = new Size(CropHost.Bounds.Width, CropHost.Bounds.Height);
        if (container.Width <= 0 || container.Height <= 0) {
            return;
        }

        var size = CalculateDisplaySize(container);
        _displaySize = size;
        _imageOffset = new Point(
            (container.Width - size.Width) / 2,
            (container.Height - size.Height) / 2);
        DisplayImage.Width = size.Width;
        DisplayImage.Height = size.Height;

        if (!_initialized) {
            var min = Math.Min(size.Width, size.Height);
            _minCropSize = Math.Max(40, min * 0.2);
            _maxCropSize = min;
            _cropSize = min * 0.8;
            SizeSlider.Minimum = _minCropSize;
            SizeSlider.Maximum = _maxCropSize;
            // OnSliderPropertyChanged ignores this change because _initialized is still false; the
            // origin is set directly below instead.
            SizeSlider.Value = _cropSize;
            _cropOrigin = new Point((size.Width - _cropSize) / 2,
                (size.Height - _cropSize) / 2);
            _lastCropOrigin = _cropOrigin;
            _initialized = true;
        } else {
            var min = Math.Min(size.Width, size.Height);
            _minCropSize = Math.Max(40, min * 0.2);
            _maxCropSize = min;
            _cropSize = Math.Min(Math.Max(_cropSize, _minCropSize),
                _maxCropSize);
            SizeSlider.Minimum = _minCropSize;
            SizeSlider.Maximum = _maxCropSize;
            ClampCropOrigin();
        }

        UpdateCropVisuals();
    }

    /// <summary>
    /// Fits the image inside 95% of the container, keeping its aspect ratio and never enlarging it
    /// past its pixel size.
    /// </summary>
    private Size CalculateDisplaySize(Size container) {
        var imgW = (double)(_source?.PixelSize.Width ?? 0);
        var imgH = (double)(_source?.PixelSize.Height ?? 0);
        if (imgW <= 0 || imgH <= 0) {
            return new Size(1, 1);
        }

        var ratio = imgW / imgH;
        var maxW = container.Width * 0.95;
        var maxH = container.Height * 0.95;
        double w, h;
        // An image relatively wider than the container is limited by width, otherwise by height.
        if (ratio > container.Width / container.Height) {
            w = Math.Min(maxW, imgW);
            h = w / ratio;
        } else {
            h = Math.Min(maxH, imgH);
            w = h * ratio;
        }

        return new Size(Math.Min(w, maxW), Math.Min(h, maxH));
    }

    private void UpdateCropVisuals() {
        if (!_initialized) {
            return;
        }

        var ox = _imageOffset.X + _cropOrigin.X;
        var oy = _imageOffset.Y + _cropOrigin.Y;
        var hostH = CropHost.Bounds.Height;
        var hostW = CropHost.Bounds.Width;

        // With EvenOdd the inner square is cut out of the full-host rectangle, so only the area
        // outside the crop is dimmed.
        DimPath.Data = new GeometryGroup {
            FillRule = FillRule.EvenOdd,
            Children = {
                new RectangleGeometry(new Rect(0, 0, hostW, hostH)),
                new RectangleGeometry(new Rect(ox, oy, _cropSize, _cropSize))
            }
        };

        // The back ring is inflated 2 on each side and the front ring 1, so both frame the square.
        const double half = 2;
        PlaceRing(CropFrameBack, ox, oy, half);
        PlaceRing(CropFrame, ox, oy, 1);

        // Handles are centred on the four corners of the square.
        const double handleRadius = 6.5;
        PlaceHandle(HandleTL, ox, oy, handleRadius);
        PlaceHandle(HandleTR, ox + _cropSize, oy, handleRadius);
        PlaceHandle(HandleBL, ox, oy + _cropSize, handleRadius);
        PlaceHandle(HandleBR, ox + _cropSize, oy + _cropSize, handleRadius);

        // The preview is rebuilt on every move or resize; a null crop shows PreviewEmpty instead.
        var cropped = PerformCrop();
        PreviewImage.Source = cropped;
        PreviewFrame.IsVisible = cropped != null;
        PreviewEmpty.IsVisible = cropped == null;
        SizeLabel.Text = $"{(int)_cropSize}px";
    }

    private void PlaceRing(Border ring, double ox, double oy, double half) {
        ring.Width = _cropSize + half * 2;
        ring.Height = _cropSize + half * 2;
        Canvas.SetLeft(ring, ox - half);
        Canvas.SetTop(ring, oy - half);
    }

    private static void PlaceHandle(Control handle, double cx, double cy,
        double r) {
        Canvas.SetLeft(handle, cx - r);
        Canvas.SetTop(handle, cy - r);
    }

    private void OnCanvasPointerPressed(object sender, PointerPressedEventArgs e) {
        if (!_initialized) {
            return;
        }

        if (!e.GetCurrentPoint(CropHost).Properties.IsLeftButtonPressed) {
            return;
        }

        _dragging = true;
        _dragStart = e.GetPosition(CropHost);
        _lastCropOrigin = _cropOrigin;
        // Capture keeps move and release events arriving when the pointer leaves the host.
        e.Pointer.Capture(CropHost);
    }

    private void OnCanvasPointerMoved(object sender, PointerEventArgs e) {
        if (!_dragging) {
            return;
        }

        var current = e.GetPosition(CropHost);
        var deltaX = current.X - _dragStart.X;
        var deltaY = current.Y - _dragStart.Y;
        var x = _lastCropOrigin.X + deltaX;
        var y = _lastCropOrigin.Y + deltaY;
        // Keeps the square inside the image; if the crop is larger than a display dimension, Max
        // pins that coordinate to 0.
        x = Math.Max(0, Math.Min(x, _displaySize.Width - _cropSize));
        y = Math.Max(0, Math.Min(y, _displaySize.Height - _cropSize));
        _cropOrigin = new Point(x, y);
        UpdateCropVisuals();
    }

    private void OnCanvasPointerReleased(object sender,
        PointerReleasedEventArgs e) {
        if (!_dragging) {
            return;
        }

        _dragging = false;
        _lastCropOrigin = _cropOrigin;
        e.Pointer.Capture(null);
    }

    private void OnSliderPropertyChanged(object sender,
        AvaloniaPropertyChangedEventArgs e) {
        // PropertyChanged fires for every slider property, so only Value changes are handled.
        if (e.Property != Slider.ValueProperty || !_initialized) {
            return;
        }

        var previousSize = _cropSize;
        _cropSize = SizeSlider.Value;
        AdjustAfterResize(previousSize);
        UpdateCropVisuals();
    }

    /// <summary>
    /// Keeps the square's centre fixed: origin (100, 20) at size 190 has centre (195, 115), so size
    /// 100 gives origin (145, 65) before clamping.
    /// </summary>
    private void AdjustAfterResize(double previousSize) {
        var cx = _cropOrigin.X + previousSize / 2;
        var cy = _cropOrigin.Y + previousSize / 2;
        var x = cx - _cropSize / 2;
        var y = cy - _cropSize / 2;
        _cropOrigin = new Point(x, y);
        ClampCropOrigin();
    }

    private void ClampCropOrigin() {
        var x = Math.Max(0, Math.Min(_cropOrigin.X, _displaySize.Width - _cropSize));
        var y = Math.Max(0, Math.Min(_cropOrigin.Y, _displaySize.Height - _cropSize));
        _cropOrigin = new Point(x, y);
        // Also resets the drag base, so a drag starting after a resize starts from the clamped
        // position.
        _lastCropOrigin = _cropOrigin;
    }

    /// <summary>
    /// Maps the display square to source pixels. For the 1000×500 example the scale is about 2.105,
    /// so origin (142.5, 23.75) and size 190 become (300, 50, 400, 400).
    /// </summary>
    private PixelRect? CropRect() {
        if (_source == null || _displaySize.Width <= 0 ||
            _displaySize.Height <= 0) {
            return null;
        }

        var imgW = (double)_source.PixelSize.Width;
        var imgH = (double)_source.PixelSize.Height;
        var scaleX = imgW / _displaySize.Width;
        var scaleY = imgH / _displaySize.Height;
        var cropX = _cropOrigin.X * scaleX;
        var cropY = _cropOrigin.Y * scaleY;
        // The smaller scale is used so that the result stays square.
        var cropSize = _cropSize * Math.Min(scaleX, scaleY);
        cropX = Math.Max(0, Math.Min(cropX, imgW - cropSize));
        cropY = Math.Max(0, Math.Min(cropY, imgH - cropSize));
        cropSize = Math.Min(cropSize, Math.Min(imgW - cropX, imgH - cropY));
        if (cropSize < 1) {
            return null;
        }

        var resultX = (int)Math.Round(cropX);
        var resultY = (int)Math.Round(cropY);
        var resultW = (int)Math.Round(cropSize);
        var resultH = resultW;
        // Rounding can push the edge one pixel past the image, so width or height is trimmed,
        // which may leave the rectangle a pixel off square.
        if (resultX + resultW > _source.PixelSize.Width) {
            resultW = _source.PixelSize.Width - resultX;
        }

        if (resultY + resultH > _source.PixelSize.Height) {
            resultH = _source.PixelSize.Height - resultY;
        }

        if (resultW <= 0 || resultH <= 0) {
            return null;
        }

        return new PixelRect(resultX, resultY, resultW, resultH);
    }

    private CroppedBitmap PerformCrop() {
        if (_source is null ||
            CropRect() is not { } src) {
            return null;
        }

        try {
            // Any exception here yields null, which the caller shows as an empty preview.
            return new CroppedBitmap(_source, src);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Scales the selected source region into a 120×120 target and encodes it as PNG; null if there
    /// is no crop or any step throws.
    /// </summary>
    private byte[] RenderTo120() {
        if (_source is null ||
            CropRect() is not { } src) {
            return null;
        }

        try {
            using var target = new RenderTargetBitmap(new PixelSize(120, 120));
            // The drawing context is disposed before Save so the drawing is finished first.
            using (var context = target.CreateDrawingContext()) {
                context.DrawImage(_source,
                    new Rect(src.X, src.Y, src.Width, src.Height),
                    new Rect(0, 0, 120, 120));
            }

            using var stream = new MemoryStream();
            target.Save(stream, PngBitmapEncoderOptions.Default);
            return stream.ToArray();
        } catch {
            return null;
        }
    }

    public void Apply() {
        FireCompleted(RenderTo120());
    }

    public void Cancel() {
        FireCompleted(null);
    }

    private void OnApply(object sender, RoutedEventArgs e) {
        Apply();
    }

    private void OnCancel(object sender, RoutedEventArgs e) {
        Cancel();
    }

    private void FireCompleted(byte[] result) {
        // Only the first Apply or Cancel reaches subscribers; later calls are ignored.
        if (_completed) {
            return;
        }

        _completed = true;
        Completed?.Invoke(result);
    }
}
