using System.Security.Cryptography;
using System.Text;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// HashContent 노드의 핵심 결정성 로직.
/// 호출자는 {{text}}를 문자열로 풀어 넘기고, 본 타입은 SHA-256 hex 소문자만 계산한다 (IO/DI 무관).
/// </summary>
public static class ContentHashTool
{
    /// <summary>공백 정규화 기본 ON — 들여쓰기/연속 공백 차이에 의한 해시 변경 회피.</summary>
    public static string Sha256(string? text, bool normalizeWhitespace = true)
    {
        // Any run of whitespace, including leading and trailing runs, collapses to single spaces,
        // so "a\n  b " and "a b" hash the same. Null hashes the same as empty.
        var normalized = normalizeWhitespace
            ? string.Join(" ", (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            : (text ?? string.Empty);

        var bytes = Encoding.UTF8.GetBytes(normalized);
        var hash = SHA256.HashData(bytes);
        // Output is always 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
