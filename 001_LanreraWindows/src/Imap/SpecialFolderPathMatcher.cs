using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.Imap;

// 계정 스페셜 폴더 경로 복원 순수 로직. MailKit 의존 없음: availablePaths(전체 경로 목록)만 사용한다.
internal static class SpecialFolderPathMatcher
{
    /// <summary>
    /// `displayName`을 먼저, `defaultName`을 그다음으로 (중복 제외) 경로 후보를 만들어 `availablePaths`(서버 전체 경로 목록)에 대조하고 처음 맞는 것을 돌려준다.
    /// 후보는 이름이 `[gmail]/`로 시작하면 `{이름}` → `[Gmail]/{나머지}` → `{나머지}`, 아니면 `[Gmail]/{이름}` → `[gmail]/{이름}` → `{이름}` 순.
    /// 1차는 대소문자 무시 완전 일치, 실패 시 2차로 `[gmail]/`를 뗀 이름의 완전 일치 또는 `/{이름}` 끝 일치, 둘 다 실패하면 null을 돌려준다(폴더 생성은 호출부 책임).
    /// </summary>
    public static string? Reconstruct(string type, string displayName, string defaultName, string labelId, IList<string> availablePaths)
    {
        // Candidates keep insertion order, so display-name paths are always tried before
        // default-name paths.
        var candidates = new List<string>();
        // Case-insensitive set, so "[Gmail]/Sent" and "[gmail]/Sent" count as one candidate and
        // are tried once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddBaseNameCandidates(string baseName)
        {
            foreach (var candidate in CandidatePaths(baseName))
            {
                var trimmed = candidate.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                // A name yielding the same trimmed path twice, or display and default names
                // overlapping, adds it only once.
                if (!seen.Add(trimmed)) continue;
                candidates.Add(trimmed);
            }
        }

        if (!string.IsNullOrWhiteSpace(displayName)) AddBaseNameCandidates(displayName.Trim());
        if (!string.IsNullOrWhiteSpace(defaultName)) AddBaseNameCandidates(defaultName.Trim());

        foreach (var candidate in candidates)
        {
            // First pass returns the server's own spelling of the path, not the candidate's
            // casing.
            var found = availablePaths.FirstOrDefault(p => string.Equals(p, candidate, StringComparison.OrdinalIgnoreCase));
            if (found is not null) return found;
        }

        // 정확한 일치로 못 찾은 경우 — '대소문자·[gmail]/ 머리말 무시' 같은 끝만 비교로 한 번 더.
        foreach (var candidate in candidates)
        {
            var candidateKey = candidate.ToLowerInvariant();
            // For "[gmail]/spam" this gives "spam", which then matches "Spam" or any path ending
            // in "/Spam".
            var trimmedCandidate = candidateKey.Replace("[gmail]/", "");
            var found2 = availablePaths.FirstOrDefault(p =>
            {
                var pl = p.ToLowerInvariant();
                // The suffix test requires a leading slash, so "spam" matches "Junk/Spam" but not
                // "NoSpam".
                return pl == candidateKey || pl == trimmedCandidate || pl.EndsWith("/" + trimmedCandidate);
            });
            if (found2 is not null) return found2;
        }

        return null; // 후보 다 못 찾음 — 생성 여부는 호출부가 결정
    }

    /// <summary>단일 이름에 대한 경로 후보.</summary>
    private static IEnumerable<string> CandidatePaths(string name)
    {
        if (name.StartsWith("[gmail]/", StringComparison.OrdinalIgnoreCase))
        {
            // Eight is the length of "[gmail]/", so "[GMAIL]/Sent" gives bare "Sent".
            var bare = name[8..];
            yield return name;
            yield return "[Gmail]/" + bare;
            yield return bare;
        }
        else
        {
            yield return "[Gmail]/" + name;
            yield return "[gmail]/" + name;
            yield return name;
        }
    }
}
