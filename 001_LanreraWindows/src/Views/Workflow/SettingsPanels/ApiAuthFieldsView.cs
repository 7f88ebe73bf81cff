namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>
/// Flags controlling which auth input fields to show inside the API auth
/// section. Mirrors the fields available in each auth type.
/// </summary>
public sealed record ApiAuthFieldsView(
    bool ShowToken,
    bool ShowUsernamePassword,
    bool ShowOAuth2,
    string HintKey,
    string TokenLabel = "Token",
    string TokenPlaceholder = "Bearer token");

/// <summary>Body-section visibility flags by body type.</summary>
public sealed record ApiBodyFieldsView(
    bool ShowRawMultiline,
    bool ShowFormItems,
    bool ShowBinaryPath);
