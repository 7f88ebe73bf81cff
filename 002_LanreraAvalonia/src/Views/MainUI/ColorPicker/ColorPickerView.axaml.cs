/*
 * Code-behind for an Avalonia colour picker that turns pointer input into view-model calls and
 * places its visuals from view-model values. Presses and left-button drags on the saturation/value
 * map and the hue rail become fractions of each host's size and go to PickOnMap and PickOnHueRail.
 * The model's property changes and host resizes then move the knobs back to match. Eyedropper mode
 * attaches a tunnel press handler to the window, renders the window to a bitmap and reads the
 * clicked pixel. Two fields, the subscribed model and the eyedropper flag, keep handlers from
 * being attached twice or left on an old model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.MainUI.ColorPicker;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.MainUI.ColorPicker;

public partial class ColorPickerView : UserControl
{
    /// <summary>
    /// Model whose PropertyChanged is currently subscribed, kept so the handler can be detached
    /// when DataContext changes and the old model stops driving this view.
    /// </summary>
    private Lanrera.Windows.Views.MainUI.ColorPicker.ColorPickerViewModel? _hooked;
    /// <summary>
    /// Mirrors whether OnEyedropPressed is attached to the TopLevel; SetEyedrop compares against it
    /// so the handler is never added twice or removed when absent.
    /// </summary>
    private bool _eyedropArmed;

    public ColorPickerView()
    {
        InitializeComponent();
        LocalizeStatic();

        DataContextChanged += OnDataContextChanged;
        MapHost.PointerPressed += OnMapPointer;
        MapHost.PointerMoved += OnMapPointer;
        HueHost.PointerPressed += OnHuePointer;
        HueHost.PointerMoved += OnHuePointer;
        // Knob positions are fractions of host bounds, so they must be recomputed whenever a host
        // is resized.
        MapHost.SizeChanged += (_, _) => SyncKnobs();
        HueHost.SizeChanged += (_, _) => SyncKnobs();
        // The toggle's state is the single switch for eyedropper mode; setting IsChecked from code
        // also goes through here.
        EyedropperButton.IsCheckedChanged += (_, _) => SetEyedrop(EyedropperButton.IsChecked == true);
    }

    private static string L(string key) => AppCopy.L(key);

    private void LocalizeStatic()
    {
        MoreLabel.Text = L("network.colorPicker.more");
        MapLabel.Text = L("colorPicker.map");
        HueLabel.Text = L("colorPicker.hue");
        ApplyLabel.Text = L("common.apply");
        HintLabel.Text = L("colorPicker.customColor");
        ToolTip.SetTip(HexBox, L("colorPicker.hex"));
        ToolTip.SetTip(EyedropperButton, L("colorPicker.eyedropper"));
        ToolTip.SetTip(SaveButton, L("colorPicker.save"));
    }

    /// <summary>
    /// Null when DataContext is unset or of another type; every handler checks this before acting.
    /// </summary>
    private ColorPickerViewModel? Model => DataContext as ColorPickerViewModel;

    // ---- DataContext / 손잡이 동기 ----------------------------------------

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_hooked is not null)
            _hooked.PropertyChanged -= OnModelPropertyChanged;
        _hooked = Model;
        if (_hooked is not null)
            _hooked.PropertyChanged += OnModelPropertyChanged;
        // With a null model the knobs stay put, the glyph shows the unsaved star and the hue rail
        // is left with no stops.
        SyncKnobs();
        SyncSaveGlyph();
        FillHueStops();
    }

    /// <summary>색상대 — <c>Model.HueStops</c> 표본을 <c>HueFill</c>의 GradientBrush 정지들로 깐다.</summary>
    private void FillHueStops()
    {
        // Works only when the XAML gives HueFill a LinearGradientBrush; any other background is
        // left untouched.
        if (HueFill.Background is not LinearGradientBrush brush)
        {
            return;
        }

        GradientStops stops = brush.GradientStops;
        // Cleared first so stops from a previous model never accumulate, even when the new model
        // is null or has no samples.
        stops.Clear();
        ColorPickerViewModel? model = Model;
        if (model is null)
        {
            return;
        }

        IReadOnlyList<uint> pts = model.HueStops;
        if (pts.Count == 0)
        {
            return;
        }
        if (pts.Count == 1)
        {
            // 표본이 하나면 같은 색 정지 2개로 채운다.
            Color hold = AvaloniaColorBridge.ToColor(pts[0]);
            stops.Add(new GradientStop(hold, 0.0));
            stops.Add(new GradientStop(hold, 1.0));
            return;
        }
        // Offsets are evenly spaced from 0 to 1: seven samples land at 0, 1/6, 2/6 … 1.
        for (int i = 0; i < pts.Count; i++)
        {
            stops.Add(new GradientStop(
                AvaloniaColorBridge.ToColor(pts[i]),
                pts.Count == 1 ? 0.0 : (double)i / (pts.Count - 1)));
        }
    }

    private void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ColorPickerViewModel.MapX):
            case nameof(ColorPickerViewModel.MapY):
            case nameof(ColorPickerViewModel.HueT):
                SyncKnobs();
                break;
            case nameof(ColorPickerViewModel.IsSelectedSaved):
                SyncSaveGlyph();
                break;
        }
    }

    // ---- 클릭/드래그 — SV 맵·색상대 -----

    private void OnMapPointer(object? sender, PointerEventArgs e)
    {
        ColorPickerViewModel? vm = Model;
        if (vm is null)
            return;
        // PointerMoved also fires with no button held, so only the press itself, or a move with
        // the left button down, picks a colour.
        bool pressed = e.RoutedEvent == InputElement.PointerPressedEvent
            || e.GetCurrentPoint(MapHost).Properties.IsLeftButtonPressed;
        if (!pressed)
            return;
        Point p = e.GetPosition(MapHost);
        double w = MapHost.Bounds.Width;
        double h = MapHost.Bounds.Height;
        // Before layout the host may have zero size, which would divide by zero below.
        if (w <= 0 || h <= 0)
            return;
        // Y is flipped so the top edge is 1: on a 200×100 map a press at (50, 25) sends (0.25,
        // 0.75). Values are not clamped here.
        vm.PickOnMap(p.X / w, 1 - p.Y / h);
        e.Handled = true;
    }

    private void OnHuePointer(object? sender, PointerEventArgs e)
    {
        ColorPickerViewModel? vm = Model;
        if (vm is null)
            return;
        bool pressed = e.RoutedEvent == InputElement.PointerPressedEvent
            || e.GetCurrentPoint(HueHost).Properties.IsLeftButtonPressed;
        if (!pressed)
            return;
        double w = HueHost.Bounds.Width;
        if (w <= 0)
            return;
        // Only X matters: on a 300-wide rail, x = 150 sends 0.5.
        vm.PickOnHueRail(e.GetPosition(HueHost).X / w);
        e.Handled = true;
    }

    /// <summary>손잡이 위치 — Canvas.Left/Top으로 맵·색상대 위에 놓는다.</summary>
    private void SyncKnobs()
    {
        ColorPickerViewModel? vm = Model;
        if (vm is null)
            return;
        double mapW = MapHost.Bounds.Width;
        double mapH = MapHost.Bounds.Height;
        if (mapW > 0 && mapH > 0)
        {
            // This inverts the OnMapPointer mapping. MapX 0.25 and MapY 0.75 on a 200×100 map
            // centre the knob at (50, 25), and half the knob size is subtracted to centre it.
            double kx = vm.MapX * mapW;
            double ky = (1 - vm.MapY) * mapH;
            Canvas.SetLeft(MapKnob, kx - MapKnob.Width / 2);
            Canvas.SetTop(MapKnob, ky - MapKnob.Height / 2);
            Canvas.SetLeft(MapKnobEdge, kx - MapKnobEdge.Width / 2);
            Canvas.SetTop(MapKnobEdge, ky - MapKnobEdge.Height / 2);
        }
        double hueW = HueHost.Bounds.Width;
        if (hueW > 0)
        {
            double tx = vm.HueT * hueW;
            Canvas.SetLeft(HueKnob, tx - HueKnob.Width / 2);
        }
    }

    private void SyncSaveGlyph()
    {
        bool saved = Model?.IsSelectedSaved ?? false;
        SaveButton.Content = saved ? "★" : "☆";
        ToolTip.SetTip(SaveButton, L(saved ? "colorPicker.unsave" : "colorPicker.save"));
    }

    // ---- 스포이드 ----

    private void SetEyedrop(bool on)
    {
        // Also stops the re-entrant call that setting IsChecked triggers from redoing the work.
        if (_eyedropArmed == on)
            return;
        _eyedropArmed = on;
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            // Not in a visual tree: unchecking re-enters with false, that call also finds no
            // TopLevel, and both paths leave the flag false.
            EyedropperButton.IsChecked = false;
            _eyedropArmed = false;
            return;
        }
        if (on)
        {
            HintLabel.Text = L("colorPicker.eyedropperHint");
            // Tunnel routing lets the window see the press before the control under the pointer,
            // so clicking a button samples its colour instead of activating it.
            top.AddHandler(InputElement.PointerPressedEvent, OnEyedropPressed, RoutingStrategies.Tunnel);
        }
        else
        {
            HintLabel.Text = L("colorPicker.customColor");
            top.RemoveHandler(InputElement.PointerPressedEvent, OnEyedropPressed);
        }
    }

    /// <summary>클릭 하나로 스포이드를 풀고 그 자리 색을 TopLevel 그림에서 읽어 적용한다.</summary>
    private void OnEyedropPressed(object? sender, PointerPressedEventArgs e)
    {
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top is null || Model is not { } vm)
        {
            return;
        }
        // Position relative to the TopLevel so it matches the coordinates of the rendered bitmap.
        Point p = e.GetPosition(top);
        e.Handled = true;
        // Unchecking here removes the handler, so each armed eyedropper consumes exactly one
        // click.
        EyedropperButton.IsChecked = false; // SetEyedrop(false)가 핸들러를 뗀다
        // Sampling is deferred to a later dispatcher pass outside the input handler. A null sample
        // leaves the colour unchanged.
        Dispatcher.UIThread.Post(() =>
        {
            uint? sampled = SampleAt(top, p);
            if (sampled is { } c)
            {
                vm.ApplyEyedropper(c);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>TopLevel을 한 번 그린 뒤 그 자리 픽셀 하나를 읽는다. 실패하면 null.</summary>
    private static uint? SampleAt(TopLevel top, Point p)
    {
        // Ceiling covers a trailing fractional pixel. At 96 DPI one bitmap pixel equals one layout
        // unit, so the point indexes the bitmap directly.
        int w = (int)Math.Ceiling(top.Bounds.Width);
        int h = (int)Math.Ceiling(top.Bounds.Height);
        if (w <= 0 || h <= 0)
        {
            return null;
        }
        // Clamping keeps the 1×1 read inside the bitmap: in an 800-wide window, x = 805.3 becomes
        // 799.
        int px = (int)Math.Clamp(p.X, 0, w - 1);
        int py = (int)Math.Clamp(p.Y, 0, h - 1);
        try
        {
            using var bmp = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
            bmp.Render(top);
            // 픽셀은 B G R A 순 — 알파는 255로 채운다.
            nint mem = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            try
            {
                // Buffer size and stride are both 4 because the rectangle is one pixel in a single
                // row.
                bmp.CopyPixels(new PixelRect(px, py, 1, 1), mem, 4, 4);
                byte b = System.Runtime.InteropServices.Marshal.ReadByte(mem, 0);
                byte g = System.Runtime.InteropServices.Marshal.ReadByte(mem, 1);
                byte r = System.Runtime.InteropServices.Marshal.ReadByte(mem, 2);
                // The pixel is packed as 0xAARRGGBB with alpha forced opaque: B=0x10, G=0x20,
                // R=0x30 gives 0xFF302010.
                return 0xFF000000u | (uint)r << 16 | (uint)g << 8 | b;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(mem);
            }
        }
        catch (Exception ex)
        {
            // Any render or copy failure is logged at debug level and returns null, so
            // ApplyEyedropper is skipped.
            Log.Debug(ex, "[ColorPicker] 스포이드 픽셀 읽기 실패 — 색을 바꾸지 않는다");
            return null;
        }
    }
}
