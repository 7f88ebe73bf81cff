namespace Lanrera.Windows.Manager.Contacts;

/// <summary>연락처 자동완성 후보: 주소, 표시 이름, 메시지 건수.</summary>
public sealed record ContactSuggestion(string Email, string DisplayName, int MessageCount);
