namespace Lanrera.Windows.WorkflowEngine.Config;

/// <summary>
/// <see cref="AttachmentFolderMergeSensitivity"/> 임계값 매핑 확장.
/// </summary>
public static class AttachmentFolderMergeSensitivityExtensions
{
    /// <summary>
    /// 임계값을 반환한다. 정의된 단계 외의 값은 <c>null</c>.
    /// </summary>
    public static double? Threshold(this AttachmentFolderMergeSensitivity v) => v switch
    {
        AttachmentFolderMergeSensitivity.Loose => 0.45,
        AttachmentFolderMergeSensitivity.Normal => 0.60,
        AttachmentFolderMergeSensitivity.Strict => 0.80,
        _ => null,
    };
}
