namespace Lanrera.Windows.Views.Workflow.Components.ViewModels;

/// <summary>참조 메뉴(/ 팝오버)에 표시할 데이터 노드 항목. DataNodeType을 메뉴 표시용 모양으로 재포장한 것.</summary>
public sealed record DataNodeMenuItem(
    string Key,
    string Name,
    string Description,
    string Placeholder,
    string ChipText,
    string IconName,
    string ColorHex);

/// <summary>
/// Items keeps the order it is given, which sets the order the menu shows.
/// </summary>
public sealed record DataNodeMenuGroup(
    string Key,
    string Name,
    string IconName,
    string ColorHex,
    IReadOnlyList<DataNodeMenuItem> Items);

/// <summary>
/// Start and Length are a character offset and count within the text that carries the token span.
/// </summary>
public readonly record struct DataNodeToken(int Start, int Length, string ColorHex);
