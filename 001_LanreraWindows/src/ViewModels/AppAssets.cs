namespace Lanrera.Windows.ViewModels;

/// <summary>번들을 푼 폴더의 항목을 여는 입구 — 인용 라이브러리(`06_quote_library`)가 쓰는 통로입니다.</summary>
public static class AppAssets
{
    /// <summary>팩 기준 상대 경로(`06_quote_library/containers/...`)를 엽니다. 셸이 없으면 <see langword="null"/>.</summary>
    public static Stream? Open(string packRelativePath) => AppWindow.Shell?.OpenAsset(packRelativePath);
}
