using System;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Gallery;

/// <summary>
/// A panel shown in the gallery: its name, a short one-line note shown under the name, and a
/// factory that builds the panel's control.
/// </summary>
public sealed record PanelEntry(string Name, string Note, Func<Control> Build);
