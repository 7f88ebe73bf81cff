/*
 * Says what a symbol holds: text, one image, several images, or text with an image.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Utilities;

namespace Lanrera.Avalonia.Views.MainUI.Components;

public enum SymbolKind
{
    Text,
    Image,
    Images,
    TextAndImage,
}
