namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 드래프트 저장 실패를 사용자용 현지화 메시지와 함께 알리는 예외입니다.
/// </summary>
public sealed class DraftSaveException : Exception
{
    /// <summary>
    /// The message is shown to the user as given, so callers pass text that is already localised.
    /// </summary>
    public DraftSaveException(string localizedMessage, Exception? inner = null)
        : base(localizedMessage, inner)
    {
    }
}
