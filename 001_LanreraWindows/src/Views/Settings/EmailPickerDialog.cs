using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.Settings;

/// <summary>
/// Immutable description of a mail provider preset. Carries both IMAP and SMTP
/// host + port.
/// </summary>
public sealed record EmailPreset(
    string Id,
    string DisplayName,
    string ImapHost = "",
    int    ImapPort = 993,
    string SmtpHost = "",
    int    SmtpPort = 587,
    bool   IsManual = false);
 
/// <summary>
/// Mutable view-model for a single row in the picker. The view binds to
/// <see cref="IsSelected"/>.
/// </summary>
public sealed partial class EmailPresetChoice(EmailPreset preset) : ObservableObject
{
    /// <summary>The immutable preset this row wraps.</summary>
    public EmailPreset Preset { get; } = preset;
 
    /// <summary>
    /// True when the user has picked THIS row.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
 
    /// <summary>Convenience forward of the preset's display name.</summary>
    public string DisplayName => Preset.DisplayName;
 
    /// <summary>Convenience forward of the preset's manual flag.</summary>
    public bool IsManual => Preset.IsManual;
}
