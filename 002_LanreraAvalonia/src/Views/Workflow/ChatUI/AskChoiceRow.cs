namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// ASK 초이스 카드의 한 행 표시 모델.
///
/// <para>
/// - Single row (radio): label + radio 마커 (filled when selected)
/// - Multi row (checkbox): label + checkbox 마커 (checkmark.square.fill when selected)
/// </para>
/// </summary>
public sealed record AskChoiceRow(
    string Id,
    string Label,
    string? Description,
    string? Icon,
    bool IsCheckbox,
    bool IsSelected)
{
    /// <summary>
    /// HasIcon treats both a null and an empty Icon as no icon, so the view can bind visibility
    /// without its own null check.
    /// </summary>
    public bool HasIcon => !string.IsNullOrEmpty(Icon);
    /// <summary>
    /// At most one of IsRadioFilled and IsCheckFilled is true, because each requires a different
    /// value of IsCheckbox.
    /// </summary>
    public bool IsRadioFilled => !IsCheckbox && IsSelected;
    public bool IsCheckFilled => IsCheckbox && IsSelected;
}
