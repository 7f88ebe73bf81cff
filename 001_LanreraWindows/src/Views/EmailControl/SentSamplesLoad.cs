namespace Lanrera.Windows.Views.EmailControl;

/// <summary>
/// 보낸편지함에서 가져온 표본(<see cref="SentMailSample"/>)과 가져오기가 어떻게 끝났는지를
/// 함께 담습니다.
/// </summary>
/// <remarks>
/// "가져온 표본"(<see cref="SentSamplesLoad.Ok"/>; 빈 목록일 수 있음)과 "계정이 없어 못 가져옴"
/// (<see cref="SentSamplesLoad.NoAccount"/>)과 "가져오다 오류"(<see cref="SentSamplesLoad.Failed"/>)가
/// 같은 모양으로 나옵니다.
/// </remarks>
public sealed record SentSamplesLoad(
    IReadOnlyList<SentMailSample> Samples,
    string Outcome,
    System.Exception? Error = null)
{
    /// <summary>
    /// An empty list here still reports "ok", which keeps "no mail sent" apart from "no_account".
    /// </summary>
    public static SentSamplesLoad Ok(IReadOnlyList<SentMailSample> samples) => new(samples, "ok");
    public static SentSamplesLoad NoAccount() => new(System.Array.Empty<SentMailSample>(), "no_account");
    /// <summary>
    /// Only this outcome sets Error; the other two factories leave it null.
    /// </summary>
    public static SentSamplesLoad Failed(System.Exception ex) => new(System.Array.Empty<SentMailSample>(), "load_failed", ex);
}
