/*
 * Turns a named macOS system symbol into a premultiplied BGRA Avalonia bitmap. It also returns the
 * symbol's logical size in points and a horizontal centering correction. Render checks that the
 * AppKit symbol API exists, builds an NSImage from the name and applies a size, weight and scale
 * configuration. It then measures the image and hands it to Rasterize, which draws it into a
 * CoreGraphics bitmap and keeps only the alpha as white. ToBitmap copies those bytes into a
 * WriteableBitmap. Every failure path returns null, and missing-API or unknown-name warnings are
 * logged once each.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// macOS 시스템 심볼 그리기 — NSImage 시스템 심볼을 CGBitmapContext 에 그려
/// 비트맵으로 만든다. AppKit 을 못 쓰거나 이전 OS 면 null → 대체 아이콘으로 돌아간다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacSymbolIconSource : ISymbolIconSource
{
    /// <summary>
    /// Set after the first missing-API warning, so that warning appears once per instance.
    /// </summary>
    private bool _toldUnavailable;
    /// <summary>
    /// Holds names already reported as unknown, so each one is warned about only once per instance.
    /// </summary>
    private readonly HashSet<string> _toldUnknown = new(StringComparer.Ordinal);

    public SymbolImage? Render(string name, double pointSize, SymbolWeight weight,
        SymbolScale scale, double renderScaling)
    {
        if (!Native.Ready)
        {
            if (!_toldUnavailable)
            {
                _toldUnavailable = true;
                Log.Warning("[심볼] AppKit 심볼 API 를 쓸 수 없다 — 모든 심볼을 대체 아이콘으로 그린다");
            }
            return null;
        }

        // Autoreleased objects created below, such as the symbol image and configuration, are
        // freed when this pool is popped in the finally block, on every return path.
        nint pool = Native.PoolPush();
        try
        {
            // The string comes from alloc and init, so it is owned here and released right after
            // the image lookup, whether that lookup succeeds or throws.
            nint name8 = Native.NewString(name);
            nint image;
            try
            {
                image = Native.Send(Native.Class("NSImage"),
                    Native.Sel("imageWithSystemSymbolName:accessibilityDescription:"),
                    name8, nint.Zero);
            }
            finally { Native.Release(name8); }
            if (image == nint.Zero)
            {
                if (_toldUnknown.Add(name))
                    Log.Warning("[심볼] 이 macOS 에 없는 심볼 이름 {Name} — 대체 아이콘으로 그린다", name);
                return null;
            }

            nint config = Native.SendConfig(Native.Class("NSImageSymbolConfiguration"),
                Native.Sel("configurationWithPointSize:weight:scale:"),
                pointSize, FontWeight(weight), ScaleValue(scale));
            // If the configuration cannot be built, the unconfigured image is drawn at its default
            // size instead of failing.
            nint configured = config == nint.Zero
                ? image
                : Native.Send(image, Native.Sel("imageWithSymbolConfiguration:"), config);
            if (configured == nint.Zero) return null;

            // 논리 크기(pt)
            Native.CGSize size = Native.SendSize(configured, Native.Sel("size"));
            // The negated comparisons also reject NaN sizes, which plain "<= 0" checks would let
            // through.
            if (!(size.Width > 0) || !(size.Height > 0)) return null;

            // 가로 가운데 맞춤 보정 = (표시 칸 폭 − 몸통 폭) / 2 − 몸통 시작 X
            double xOffset = CenteringOffsetX(configured, size);

            // The small epsilon stops floating-point noise from adding a pixel. At 17 pt and
            // scaling 2, 34.0000001 still becomes 34, while 17.2 pt gives ceil(34.4) = 35.
            int pw = (int)Math.Ceiling(size.Width * renderScaling - 1e-6);
            int ph = (int)Math.Ceiling(size.Height * renderScaling - 1e-6);
            // The 4096 cap bounds the buffer at 4096 × 4096 × 4 bytes.
            if (pw <= 0 || ph <= 0 || pw > 4096 || ph > 4096) return null;

            byte[]? bytes = Rasterize(configured, size, pw, ph);
            if (bytes == null) return null;

            // The bitmap's size in pixels may exceed size × scaling by rounding. The logical size
            // is passed separately, so layout uses the unrounded point size.
            return new SymbolImage(ToBitmap(bytes, pw, ph, renderScaling),
                new global::Avalonia.Size(size.Width, size.Height), xOffset);
        }
        finally
        {
            Native.PoolPop(pool);
        }
    }

    /// <summary>점 단위 크기 × 배율만큼의 투명 그림판에 심볼을 그려 화소 바이트 만들기</summary>
    private static byte[]? Rasterize(nint image, Native.CGSize size, int pw, int ph)
    {
        // Neither CoreGraphics object is owned by the autorelease pool, so both are released
        // explicitly in the finally block below.
        nint space = Native.CGColorSpaceCreateDeviceRGB();
        // Passing no data lets CoreGraphics allocate the pixel buffer, with exactly pw × 4 bytes
        // per row, which the copy below relies on. The PremultipliedFirstLittle layout puts alpha
        // at byte offset 3 of each pixel.
        nint context = Native.CGBitmapContextCreate(nint.Zero,
            (nuint)pw, (nuint)ph, new nuint(8), (nuint)(pw * 4),
            space, Native.PremultipliedFirstLittle);
        try
        {
            if (context == nint.Zero) return null;
            // This maps point coordinates onto the rounded-up pixel grid. For 17.2 pt drawn into
            // 35 pixels the scale is 35 / 17.2 ≈ 2.035, so the whole symbol fills the bitmap.
            Native.CGContextScaleCTM(context, pw / size.Width, ph / size.Height);

            nint gc = Native.SendContext(Native.Class("NSGraphicsContext"),
                Native.Sel("graphicsContextWithCGContext:flipped:"), context, false);
            if (gc == nint.Zero) return null;

            // 그래픽 상태 저장·복원을 짝 맞추어 부른다
            nint gcClass = Native.Class("NSGraphicsContext");
            // setCurrentContext changes AppKit's global drawing context. Saving first and
            // restoring in finally returns the previous context, even if drawing throws.
            Native.Send(gcClass, Native.Sel("saveGraphicsState"));
            try
            {
                Native.SendVoid(gcClass, Native.Sel("setCurrentContext:"), gc);
                Native.SendRect(image, Native.Sel("drawInRect:"), new Native.CGRect(0, 0, size.Width, size.Height));
            }
            finally
            {
                Native.Send(gcClass, Native.Sel("restoreGraphicsState"));
            }

            // The buffer belongs to the context and is freed with it, so the pixels are copied out
            // before the finally block releases the context.
            nint data = Native.CGBitmapContextGetData(context);
            if (data == nint.Zero) return null;

            byte[] bytes = new byte[pw * ph * 4];
            Marshal.Copy(data, bytes, 0, bytes.Length);

            // 색 채널을 모두 알파 값으로 채운다 — 결합 알파(premultiplied) 흰색 그림이 된다
            for (int i = 0; i < bytes.Length; i += 4)
            {
                byte a = bytes[i + 3];
                bytes[i] = a;       // B
                bytes[i + 1] = a;   // G
                bytes[i + 2] = a;   // R
            }
            return bytes;
        }
        finally
        {
            if (context != nint.Zero) Native.CGContextRelease(context);
            if (space != nint.Zero) Native.CGColorSpaceRelease(space);
        }
    }

    /// <summary>
    /// The DPI is 96 × scaling, so the bitmap's logical size equals its point size. For example, 34
    /// pixels at scaling 2 show as 17 units.
    /// </summary>
    private static WriteableBitmap ToBitmap(byte[] bytes, int pw, int ph, double renderScaling)
    {
        var bitmap = new WriteableBitmap(new PixelSize(pw, ph),
            new global::Avalonia.Vector(96 * renderScaling, 96 * renderScaling),
            global::Avalonia.Platform.PixelFormat.Bgra8888, global::Avalonia.Platform.AlphaFormat.Premul);
        using (ILockedFramebuffer output = bitmap.Lock())
        {
            int row = pw * 4;
            // Rows are copied one by one because the framebuffer's RowBytes may be wider than pw ×
            // 4.
            for (int y = 0; y < ph; y++)
                Marshal.Copy(bytes, y * row, output.Address + y * output.RowBytes, row);
        }
        return bitmap;
    }

    /// 표시 칸 중심과 몸통(alignmentRect) 중심의 가로 차이 — 몸통 값이 이상하면 0
    private static double CenteringOffsetX(nint image, Native.CGSize size)
    {
        Native.CGRect body = Native.AlignmentRect(image);
        // A body with no width, wider than the canvas plus one point, or starting outside the
        // canvas is treated as unreliable, and no correction is applied.
        if (!(body.Width > 0) || body.Width > size.Width + 1 || body.X < 0 || body.X > size.Width)
            return 0;
        // For a 20 pt canvas whose body starts at x = 2 and is 14 wide: (20 − 14) / 2 − 2 = 1, so
        // the symbol is shifted 1 pt right.
        return (size.Width - body.Width) / 2 - body.X;
    }

    /// <summary>
    /// Small and Large give 1 and 3; every other value, including unlisted ones, falls back to 2.
    /// </summary>
    private static long ScaleValue(SymbolScale scale) => scale switch
    {
        SymbolScale.Small => 1,
        SymbolScale.Large => 3,
        _ => 2,
    };

    /// <summary>
    /// Each weight reads AppKit's exported constant, and uses the listed value only when that
    /// export cannot be read.
    /// </summary>
    private static double FontWeight(SymbolWeight weight) => weight switch
    {
        SymbolWeight.UltraLight => Native.Weight("NSFontWeightUltraLight", -0.8),
        SymbolWeight.Thin => Native.Weight("NSFontWeightThin", -0.6),
        SymbolWeight.Light => Native.Weight("NSFontWeightLight", -0.4),
        SymbolWeight.Medium => Native.Weight("NSFontWeightMedium", 0.23),
        SymbolWeight.Semibold => Native.Weight("NSFontWeightSemibold", 0.3),
        SymbolWeight.Bold => Native.Weight("NSFontWeightBold", 0.4),
        SymbolWeight.Heavy => Native.Weight("NSFontWeightHeavy", 0.56),
        SymbolWeight.Black => Native.Weight("NSFontWeightBlack", 0.62),
        _ => Native.Weight("NSFontWeightRegular", 0),
    };

    private static class Native
    {
        private const string ObjC = "/usr/lib/libobjc.A.dylib";
        private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";
        private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

        /// <summary>
        /// Static fields initialize in textual order, so AppKitHandle must stay above Ready, which
        /// reads it during CheckReady.
        /// </summary>
        private static readonly nint AppKitHandle = LoadAppKit();
        private static readonly Dictionary<string, double> Weights = new(StringComparer.Ordinal);

        /// <summary>
        /// This is evaluated once, when Native is first used, and never re-checked.
        /// </summary>
        public static readonly bool Ready = CheckReady();

        public const uint PremultipliedFirstLittle = 8194;

        // —— libobjc ——
        [DllImport(ObjC, EntryPoint = "objc_getClass")]
        public static extern nint Class([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        [DllImport(ObjC, EntryPoint = "sel_registerName")]
        public static extern nint Sel([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        public static extern nint Send(nint receiver, nint selector);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        public static extern nint Send(nint receiver, nint selector, nint arg);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        public static extern nint Send(nint receiver, nint selector, nint arg1, nint arg2);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        public static extern void SendVoid(nint receiver, nint selector, nint arg);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SendBoolRet(nint receiver, nint selector, nint arg);

        /// <summary>
        /// The string is marshalled to a temporary UTF-8 buffer for the duration of the call.
        /// initWithUTF8String copies its contents into the new string.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern nint SendUtf8(nint receiver, nint selector,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        public static extern nint SendConfig(nint receiver, nint selector,
            double pointSize, double weight, long scale);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        public static extern CGSize SendSize(nint receiver, nint selector);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern CGRect SendRectRet(nint receiver, nint selector);

        /// x64 에서는 큰 구조체 반환이 objc_msgSend_stret 으로 가고,
        /// arm64 에서는 objc_msgSend 가 그대로 돌려준다
        public static CGRect AlignmentRect(nint image)
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                SendRectStret(out CGRect x64, image, Sel("alignmentRect"));
                return x64;
            }
            return SendRectRet(image, Sel("alignmentRect"));
        }

        [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
        private static extern void SendRectStret(out CGRect result, nint receiver, nint selector);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        public static extern void SendRect(nint receiver, nint selector, CGRect rect);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        public static extern nint SendContext(nint receiver, nint selector,
            nint cgContext, [MarshalAs(UnmanagedType.I1)] bool flipped);

        [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")]
        public static extern nint PoolPush();

        [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")]
        public static extern void PoolPop(nint pool);

        // —— CoreGraphics ——
        [DllImport(CoreGraphics, EntryPoint = "CGColorSpaceCreateDeviceRGB")]
        public static extern nint CGColorSpaceCreateDeviceRGB();

        [DllImport(CoreGraphics, EntryPoint = "CGColorSpaceRelease")]
        public static extern void CGColorSpaceRelease(nint space);

        [DllImport(CoreGraphics, EntryPoint = "CGBitmapContextCreate")]
        public static extern nint CGBitmapContextCreate(nint data, nuint width, nuint height,
            nuint bitsPerComponent, nuint bytesPerRow, nint space, uint bitmapInfo);

        [DllImport(CoreGraphics, EntryPoint = "CGBitmapContextGetData")]
        public static extern nint CGBitmapContextGetData(nint context);

        [DllImport(CoreGraphics, EntryPoint = "CGContextScaleCTM")]
        public static extern void CGContextScaleCTM(nint context, double sx, double sy);

        [DllImport(CoreGraphics, EntryPoint = "CGContextRelease")]
        public static extern void CGContextRelease(nint context);

        // —— NSString ——
        public static nint NewString(string value) =>
            SendUtf8(Send(Class("NSString"), Sel("alloc")), Sel("initWithUTF8String:"), value);

        public static void Release(nint obj)
        {
            if (obj != nint.Zero) Send(obj, Sel("release"));
        }

        /// 글꼴 굵기 값 — AppKit 이 내보내는 상수를 읽고, 없으면 문서 값을 쓴다
        public static double Weight(string symbol, double documented)
        {
            // The lock guards the shared cache. Both the AppKit value and the fallback are stored,
            // so each symbol is looked up only once.
            lock (Weights)
            {
                if (Weights.TryGetValue(symbol, out double cached)) return cached;

                double value = documented;
                // The export gives the address of a double variable, so its eight bytes are read
                // and reinterpreted as a double.
                if (AppKitHandle != nint.Zero
                    && NativeLibrary.TryGetExport(AppKitHandle, symbol, out nint slot))
                    value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(slot));

                Weights[symbol] = value;
                return value;
            }
        }

        private static nint LoadAppKit() =>
            NativeLibrary.TryLoad(AppKit, out nint handle) ? handle : nint.Zero;

        private static bool CheckReady()
        {
            if (AppKitHandle == nint.Zero) return false;
            nint nsImage = Class("NSImage");
            nint nsConfig = Class("NSImageSymbolConfiguration");
            if (nsImage == nint.Zero || nsConfig == nint.Zero) return false;

            // 심볼 이름으로 화상 만들기는 macOS 11 에 들어왔다 — 없으면 대체 아이콘으로 돌아간다
            nint respondsTo = Sel("respondsToSelector:");
            // respondsToSelector sent to a class object checks its class methods. Both factory
            // methods must exist before Ready becomes true.
            return SendBoolRet(nsImage, respondsTo, Sel("imageWithSystemSymbolName:accessibilityDescription:"))
                && SendBoolRet(nsConfig, respondsTo, Sel("configurationWithPointSize:weight:scale:"));
        }

        /// CoreGraphics 의 CGRect 와 같은 배치(64비트 부동소수 넷)
        [StructLayout(LayoutKind.Sequential)]
        public readonly struct CGRect(double x, double y, double width, double height)
        {
            /// <summary>
            /// These fields must stay in this order, as four doubles with no others, to match the
            /// native struct passed to and returned from objc_msgSend.
            /// </summary>
            public readonly double X = x;
            public readonly double Y = y;
            public readonly double Width = width;
            public readonly double Height = height;
        }

        /// NSSize — 너비·높이 두 64비트 부동소수
        [StructLayout(LayoutKind.Sequential)]
        public readonly struct CGSize
        {
            /// <summary>
            /// These fields are filled only by marshalling the native return value, which is why
            /// there is no constructor.
            /// </summary>
            public readonly double Width;
            public readonly double Height;
        }
    }
}
