/*
 * Resolves workflow-panel text keys through a lazily fetched LocalizationManager and falls back to
 * the key itself when none is available.
 */
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>
/// パネル側から <see cref="LocalizationManager"/> を引いて解決済み文字列を返す。
/// <see cref="LocalizationManager"/> が取得できない場合はキーをそのまま返す。
/// 補間付きのキーは <c>L(key, args)</c> で収める。
/// </summary>
public static class WorkflowLocalizer
{
    static LocalizationManager? _cached;
    static LocalizationManager? Shared
    {
        // A failed lookup leaves _cached null, so the next access retries AppServices.Get instead
        // of remembering the failure.
        get { if (_cached != null) return _cached; try { _cached = AppServices.Get<LocalizationManager>(); } catch { _cached = null; } return _cached; }
    }
    public static string L(string key) => Shared?.L(key) ?? key;
    public static string L(string key, params object[] args) => Shared?.L(key, args) ?? key;
}
