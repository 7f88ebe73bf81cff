namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 입력 칸 포커스의 도달점 — 셸이 구현을 넣고, 테스트는 가짜를 넣는다
/// </summary>
public static class UiFocus
{
    private static IUiFocus? _impl;

    public static void Use(IUiFocus impl)
    {
        _impl = impl;
    }

    /// <summary>
    /// 포커스 있는 입력 칸의 편집을 내린다 — 구현이 없으면 아무것도 하지 않는다
    /// </summary>
    public static void FlushPendingEdits()
    {
        _impl?.FlushPendingEdits();
    }
}
