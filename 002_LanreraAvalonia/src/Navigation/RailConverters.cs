using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Navigation;

// 레일 아바타 컨버터 모음.
// 프로필 이니셜(닉네임·계정) → 이니셜 글리프, 프로필 바이트 → Bitmap(디코딩 — 실패 시 null이라 이니셜 폴백), 유무 판정.

/// <summary>닉네임 문자열 → 아바타 글리프(이니셜). 이니셜이 비면 "?".</summary>
public sealed class InitialAvatarConverter : IValueConverter {
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
        // Non-string values become null before the initial is taken.
        string initial = RowFormat.Initial(value as string);
        // An empty initial shows "?" so the avatar never renders blank.
        return string.IsNullOrEmpty(initial) ? "?" : initial;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>여러 값(닉네임·계정) 중 공백이 아닌 첫 문자열의 이니셜. 없으면 "?".</summary>
public sealed class ProfileInitialConverter : IMultiValueConverter {
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) {
        foreach (var v in values) {
            // Whitespace-only values are skipped, so a blank nickname falls through to the account
            // name.
            if (v is string s && !string.IsNullOrWhiteSpace(s)) {
                return RowFormat.Initial(s);
            }
        }
        // Reached on an empty list or when every value is null, non-string or blank.
        return "?";
    }
}

/// <summary>유저 프로필 바이트 → 아바타/헤더 ImageBrush source. 디코딩 실패는 null (이니셜 폴백).</summary>
public sealed class BytesToBitmapConverter : IValueConverter {
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
        // Null, non-byte values and empty arrays return null without attempting a decode.
        if (value is not byte[] { Length: > 0 } bytes) return null;
        try {
            // Any decode exception is caught below, so a bad photo yields null and the initials
            // stay visible.
            return new Bitmap(new MemoryStream(bytes));
        } catch (Exception ex) {
            Log.Debug(ex, "[Rail] 프로필 사진 디코딩 실패 — 이니셜로 폴백");
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>값이 있는지 판정(바이트 배열은 길이가 0보다 커야 함). IsVisible 바인딩용.</summary>
public sealed class NotNullConverter : IValueConverter {
    /// <summary>
    /// An empty byte array counts as absent, matching BytesToBitmapConverter, which also returns
    /// null for it.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch {
            byte[] b => b.Length > 0, _ => value != null
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
