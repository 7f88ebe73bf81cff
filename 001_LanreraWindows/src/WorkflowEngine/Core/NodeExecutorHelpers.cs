namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>노드 실행기 공용 유틸</summary>
public static class NodeExecutorHelpers
{
    /// <summary>현재 시각(yyyy-MM-dd HH:mm), API 노드 DateTime 주입용</summary>
    public static string FormattedNow() => DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
