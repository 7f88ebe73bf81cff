using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Manager;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.DevSeed;

/// <summary>
/// 개발 전용 — 모든 실행 가능한 노드를 한 번씩 거는 워크플로우 묶음을 내 계정의 워크플로우·시트에
/// 넣는다. 그래프는 NodeTestWorkflowSet 이 내 캘린더·조직에 맞춰 만들고, 여기서는 로그인이 될 때까지 기다려 넣을 과녁만
/// 채운 뒤 Create 와 시트 저장만 한다 — 캘린더·분류·노드 등록을 건드리는 일은 없다.
/// 환경변수 LANRERA_SEED_NODE_TESTS: 덧대기는 1·replace. replace 는 "[노드테스트]" 제목으로 시작하는 앞 세트만 지우고
/// 다시 넣는다 — 다른 워크플로우는 지우지 않는다. 넣기가 끝나면 스스로 멈춘다. 기본(꺼짐)에는 아무 것도 안 한다.
/// </summary>
public sealed class NodeTestWorkflowSeeder : BackgroundService
{
    public const string Env = "LANRERA_SEED_NODE_TESTS";

    /// <summary>
    /// Targets are written only through the workflow and sheet stores; the other dependencies are
    /// read to pick the account, calendar and organization.
    /// </summary>
    private readonly WorkflowStore _workflows;
    private readonly WorkflowDataSheetStore _sheets;
    private readonly UserManager _users;
    private readonly SessionManager _session;
    private readonly GoogleCalendarBridge _calendars;
    private readonly NetworkCanvasStore _canvas;

    public NodeTestWorkflowSeeder(
        WorkflowStore workflows, WorkflowDataSheetStore sheets, UserManager users,
        SessionManager session, GoogleCalendarBridge calendars, NetworkCanvasStore canvas)
    {
        _workflows = workflows; _sheets = sheets; _users = users;
        _session = session; _calendars = calendars; _canvas = canvas;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string? mode = System.Environment.GetEnvironmentVariable(Env);
        // Any value other than exactly "1" or "replace" (including unset, "0" or "true") leaves
        // the service doing nothing; the comparison is case-sensitive.
        if (mode != "1" && mode != "replace")
        {
            return;
        }

        try
        {
            // 로그인이 될 때까지 기다린다 — 슬롯·세션은 로그인이 끝나야 채워진다.
            var deadline = System.DateTime.UtcNow.AddMinutes(10);
            // Both the user and session emails must be set; polling every 2 seconds against a
            // 10-minute deadline means roughly 300 checks at most before giving up.
            while ((string.IsNullOrEmpty(_users.CurrentPrimaryEmail) || string.IsNullOrEmpty(_session.CurrentUserEmail))
                   && System.DateTime.UtcNow < deadline)
            {
                await Task.Delay(System.TimeSpan.FromSeconds(2), stoppingToken).ConfigureAwait(false);
            }

            string? account = _users.CurrentPrimaryEmail?.Trim();
            // Re-checked because the loop may have ended on the deadline rather than on sign-in.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(_session.CurrentUserEmail))
            {
                Log.Warning("[노드시험] 10분 안에 로그인이 안 돼 넣지 않음");
                return;
            }

            // 로그인 직후엔 백엔드 바인딩·계정 설정이 아직 자리 잡히는 중이다 — 조금 비켜 놓고 넣는다
            // (덜 준비된 채로 넣기·설정 변경을 부르면 실패한다).
            await Task.Delay(System.TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);

            // 과녁 — 일정 노드는 내 기본 캘린더, 조직 노드는 만들어 둔 첫 조직.
            string? calendarId = await PickCalendarAsync(account, stoppingToken).ConfigureAwait(false);
            // Either target may come back null; the set builder then records skipped workflows
            // instead of failing, so seeding still goes ahead.
            string? orgId = await PickOrganizationAsync(account, stoppingToken).ConfigureAwait(false);

            NodeTestSeed seed = NodeTestWorkflowSet.Build(new NodeTestSeedInput(account, calendarId, orgId));
            foreach (string reason in seed.Skipped)
            {
                Log.Warning("[노드시험] 건너뜀 — {Reason}", reason);
            }

            if (mode == "replace")
            {
                // Removal runs before the existing-name snapshot below, so in replace mode the
                // removed titles are not counted as already present and get recreated.
                RemovePreviousSet();
            }

            // 덧대기 — 같은 제목의 워크플로우가 이미 있으면 또 넣지 않는다(재시작마다 쌓이지 않게).
            HashSet<string> existing = _workflows.FetchAll().Select(w => w.Name).ToHashSet(System.StringComparer.Ordinal);
            int created = 0;
            int kept = 0;
            int failed = 0;
            foreach (WorkflowDefinition wf in seed.Workflows)
            {
                if (existing.Contains(wf.Name))
                {
                    kept++;
                    continue;
                }
                // A workflow whose save fails gets none of its sheets saved, so no sheet is left
                // pointing at a missing workflow.
                if (!_workflows.Create(wf))
                {
                    failed++;
                    Log.Warning("[노드시험] 워크플로우 저장 실패 — 이 워크플로우와 시트를 건너뜀 id={Id}", wf.Id);
                    continue;
                }
                // Sheets are matched to their workflow by id; sheet save results are not checked,
                // so a workflow counts as created even if a sheet did not save.
                foreach (WorkflowDataSheet sheet in seed.Sheets.Where(s => s.WorkflowId == wf.Id))
                {
                    _sheets.SaveSheet(sheet);
                }
                created++;
            }

            // With 20 workflows, 3 kept and 1 failed, this logs 16/20 at Warning level; calendar
            // and organization are shown only as present or absent.
            Log.Write(failed > 0 ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Information,
                "[노드시험] 넣음 {Created}/{Total}개 · 이미 있어 건너뜀 {Kept}개 · 저장 실패 {Failed}개 · 캘린더 {Calendar} · 조직 {Org} · 전부 꺼진 상태",
                created, seed.Workflows.Count, kept, failed, calendarId is null ? "없음" : "있음", orgId is null ? "없음" : "있음");
        }
        catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // 앱 종료.
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[노드시험] 넣기 실패");
        }
    }

    /// <summary>과녁 캘린더 — 기본 캘린더, 없으면 나에게 쓰기 권한이 있는 첫 캘린더.</summary>
    private async Task<string?> PickCalendarAsync(string account, CancellationToken ct)
    {
        try
        {
            System.Collections.Generic.List<SidebarCalendarItem> calendars =
                await _calendars.FetchCalendarsAsync(new[] { account }, ct).ConfigureAwait(false);
            // A null access role is treated as writable; entries with no calendar id are dropped.
            var writable = calendars.Where(c => !string.IsNullOrEmpty(c.CalendarId)
                && (c.AccessRole == null || c.AccessRole == "owner" || c.AccessRole == "writer")).ToList();
            return (writable.FirstOrDefault(c => c.IsPrimary) ?? writable.FirstOrDefault())?.CalendarId;
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[노드시험] 캘린더 목록을 못 읽음 — 일정 워크플로우 일부를 건너뜀");
            return null;
        }
    }

    /// <summary>과녁 조직 — 백엔드가 돌려주는 첫 조직의 id.</summary>
    private async Task<string?> PickOrganizationAsync(string account, CancellationToken ct)
    {
        try
        {
            System.Collections.Generic.List<OrganizationMeta> orgs =
                await _canvas.LoadOrganizationMetaAsync(account, ct).ConfigureAwait(false);
            // Empty ids are skipped; an empty list gives null, so organization workflows are
            // skipped.
            return orgs.Select(o => o.Id).FirstOrDefault(id => !string.IsNullOrEmpty(id));
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[노드시험] 조직 목록을 못 읽음");
            return null;
        }
    }

    /// <summary>
    /// 제목이 "[노드테스트]"으로 시작하는 앞 세트만 지운다 — 사용자가 직접 만든 워크플로우는 그 제목을 쓰지 않으므로 건드리지
    /// 않는다. 지운 워크플로우의 시트도 함께 지운다. 지운 수를 로그에 남긴다 —
    /// "살아남은 0"을 "지웠다"로 착각하지 않게.
    /// </summary>
    private void RemovePreviousSet()
    {
        List<WorkflowDefinition> prior = _workflows.FetchAll()
            .Where(w => w.Name.StartsWith("[노드테스트]", System.StringComparison.Ordinal)).ToList();
        int removed = 0;
        int failed = 0;
        foreach (WorkflowDefinition wf in prior)
        {
            if (!_workflows.Delete(wf.Id))
            {
                failed++;
                Log.Warning("[노드시험] 앞 세트 워크플로우 삭제 실패 — 그 시트도 남김 id={Id}", wf.Id);
                continue;
            }
            // Sheets are removed only after their workflow is deleted, so a failed delete leaves
            // both together.
            foreach (WorkflowDataSheet sheet in _sheets.LoadAllSheets(wf.Id))
            {
                _sheets.DeleteSheet(wf.Id, sheet.Id);
            }
            removed++;
        }
        Log.Write(failed > 0 ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Information,
            "[노드시험] 앞 세트 지움 {Removed}/{Total}개 · 실패 {Failed}개", removed, prior.Count, failed);
    }
}
