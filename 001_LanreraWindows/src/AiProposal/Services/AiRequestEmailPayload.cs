namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// AI 요청에서 이메일을 식별하는 페이로드(id, 스레드, 계정).
/// </summary>
public readonly record struct AiRequestEmailPayload(string Id, long ThreadId, string Account);
