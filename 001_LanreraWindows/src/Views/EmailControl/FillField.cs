/*
 * Observable labeled text value that invokes an optional callback after each change of Value, so
 * an owner can react to edits; its placeholder is a localized string built from the label.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.EmailControl;

public partial class FillField : ObservableObject
{
    public string Label { get; }
    public int Number { get; }

    [ObservableProperty] private string _value = string.Empty;

    private readonly System.Action? _onValueChanged;

    public FillField(string label, System.Action? onValueChanged = null, int number = 0)
    {
        Label = label;
        _onValueChanged = onValueChanged;
        Number = number;
    }

    public string Placeholder => PersonaLoc.L("template.fillFieldPlaceholder", Label);

    /// <summary>
    /// Generated change hook: assigning a string equal to the current value does not reach the
    /// callback.
    /// </summary>
    partial void OnValueChanged(string value) => _onValueChanged?.Invoke();
}
