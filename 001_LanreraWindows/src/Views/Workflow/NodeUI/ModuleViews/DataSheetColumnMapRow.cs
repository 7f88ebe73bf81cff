using System;

namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// データシート列マップの 1 行（ヘッダ / テンプレート / 有効状態 /
/// テンプレートを書き戻すコールバック）。
/// </summary>
internal sealed record DataSheetColumnMapRow(
    string Header,
    string Template,
    bool IsEnabled,
    Action<string> SetTemplate);
