/*
 * Builds a fixed list of six sample priority-stack rows for the gallery. Their times are set
 * relative to the moment of the call, so the relative-time labels range from seconds to over a
 * year.
 */
using System;
using System.Collections.Generic;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.PriorityStack;

namespace Lanrera.Avalonia.Views.Gallery;

public static class PanelSamples
{
    public static IReadOnlyList<PriorityStackRow> PriorityStackRows()
    {
        // Read once, so every offset is measured from the same instant: 20 seconds, 14 minutes, 5
        // hours, 1 day, 3 days, and one year plus two days ago.
        var now = DateTime.Now;
        (string, string, string, string, DateTime)[] rows =
        [
            ("김지훈", "jihun@mail.example", "계약서 검토 요청",
                "3조 배상 한도만 확인해 주면 오늘 넘길 수 있다는 내용.", now.AddSeconds(-20)),
            ("Sarah Kim", "sarah.k@example.com", "Re: Q4 로드맵 — 우선순위 재조정 건과 리소스 배분에 대한 팀 회신 종합",
                "일정은 유지하되 인력 두 명을 다음 스프린트로 미루자는 제안.", now.AddMinutes(-14)),
            ("김서연", "seoyeon@mail.example", "디자인 시안 2차", "", now.AddHours(-5)),
            ("결제팀", "billing@vendor.example", "인보이스 #4821 미결제",
                "기한이 이틀 지났고 자동 연체료가 붙기 전이라는 안내.", now.AddDays(-1)),
            ("Michael Chen", "m.chen@partner.example", "미팅 일정 확인",
                "화요일 오후 3시로 확정해도 되는지 회신 요청.", now.AddDays(-3)),
            ("보안 알림", "no-reply@security.example", "새 기기에서 로그인",
                "본인이 아니면 즉시 비밀번호를 바꾸라는 표준 안내.", now.AddYears(-1).AddDays(-2)),
        ];

        var built = new List<PriorityStackRow>(rows.Length);
        for (var i = 0; i < rows.Length; i++)
        {
            // Ids come from the index (sample-0 through sample-5), so they stay unique. The avatar
            // color is derived from the address, while the initial comes from the sender name. The
            // third sample's empty snippet covers a row with no preview text.
            var (sender, address, subject, snippet, when) = rows[i];
            built.Add(new PriorityStackRow(
                $"sample-{i}",
                sender,
                subject,
                snippet,
                RowFormat.TimeAgo(when),
                RowFormat.Initial(sender),
                RowFormat.AvatarArgb(address)));
        }
        return built;
    }
}
