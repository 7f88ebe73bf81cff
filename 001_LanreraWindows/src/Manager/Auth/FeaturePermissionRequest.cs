namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 기능 권한을 올려 달라는 요청 하나.
/// </summary>
/// <param name="Account">올리는 계정</param>
/// <param name="Feature">권한을 푸는 기능</param>
/// <param name="IsMicrosoft">계정이 Microsoft 계정인지</param>
/// <param name="Step">이 요청의 권한 올리기 단계</param>
public sealed record FeaturePermissionRequest(
    string Account,
    AccountFeature Feature,
    bool IsMicrosoft,
    PermissionEscalationStep Step);
