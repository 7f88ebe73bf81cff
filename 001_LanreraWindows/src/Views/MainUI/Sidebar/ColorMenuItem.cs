namespace Lanrera.Windows.Views.MainUI.Sidebar;

/// <summary>A palette colour as a swatch: its hex and ARGB value.</summary>
public sealed record ColorSwatch(string Hex, uint Argb);

/// <summary>A palette colour as a menu entry: its localized name, hex and ARGB value.</summary>
public sealed record ColorMenuItem(string Name, string Hex, uint Argb);
