/*
 * Shows two localized choice dialogs through LanreraChoiceDialog and turns the picked index into a
 * result. The sign-out dialog lists device logout, permanent deletion and cancel, and ToChoice
 * maps its index to a LogoutChoice. The deletion dialog puts cancel first and yields true only for
 * delete. Each dialog has an async and a blocking form built from the same option lists.
 */
using Avalonia.Controls;
using Lanrera.Avalonia.Views.Common;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>
/// App-level "end of session" dialog (sign out / permanent deletion) with an
/// explicit Cancel. Cancel-safe: no server or local changes occur until a confirmed choice.
/// </summary>
internal static class LogoutChoiceDialog
{
    /// <summary>
    /// These indexes must match positions in LogoutOptions, so reordering that array changes which
    /// choice is returned.
    /// </summary>
    private const int IdxDeviceLogout = 0;
    private const int IdxPermanentDeletion = 1;
    /// <summary>
    /// Refers to DeletionOptions, where cancel sits at 0 and delete at 1.
    /// </summary>
    private const int IdxDelete = 1;

    public static async Task<LogoutChoice> ShowAsync(Window? owner = null)
    {
        var outcome = await LanreraChoiceDialog.ShowAsync(
            owner,
            L("account.signOut"),
            L("account.signOutMessage"),
            LogoutOptions());
        return ToChoice(outcome.Index);
    }

    public static LogoutChoice Show(Window? owner = null) =>
        ToChoice(LanreraChoiceDialog.Show(
            owner,
            L("account.signOut"),
            L("account.signOutMessage"),
            LogoutOptions()));

    public static async Task<bool> ConfirmPermanentDeletionAsync(Window? owner = null)
    {
        var outcome = await LanreraChoiceDialog.ShowAsync(
            owner,
            L("account.permanentDeletion"),
            L("account.deleteConfirm") + "\n\n" + L("account.deleteLeavesDocuments"),
            DeletionOptions());
        // Only an exact match counts as consent, so cancel at 0 or any other index gives false.
        return outcome.Index == IdxDelete;
    }

    public static bool ConfirmPermanentDeletion(Window? owner = null) =>
        LanreraChoiceDialog.Show(
            owner,
            L("account.permanentDeletion"),
            L("account.deleteConfirm") + "\n\n" + L("account.deleteLeavesDocuments"),
            DeletionOptions()) == IdxDelete;

    private static LanreraChoiceOption[] LogoutOptions() =>
    [
        new(L("account.deviceLogout"), LanreraChoiceRole.Destructive),
        new(L("account.permanentDeletion"), LanreraChoiceRole.Destructive),
        new(L("common.cancel"), LanreraChoiceRole.Cancel),
    ];

    private static LanreraChoiceOption[] DeletionOptions() =>
    [
        new(L("common.cancel"), LanreraChoiceRole.Cancel),
        new(L("account.deleteAccount"), LanreraChoiceRole.Destructive),
    ];

    /// <summary>
    /// Any index but 0 or 1, such as 2 for the cancel button, falls through to Cancel.
    /// </summary>
    private static LogoutChoice ToChoice(int index) => index switch
    {
        IdxDeviceLogout => LogoutChoice.DeviceLogout,
        IdxPermanentDeletion => LogoutChoice.PermanentDeletion,
        _ => LogoutChoice.Cancel,
    };

    private static string L(string key) => AppCopy.L(key);
}
