/*
 * Builds payloads for two server summary endpoints, posts them, and reads one string field from
 * each JSON reply. Every outcome (success, empty reply, HTTP failure, exception) is reported
 * through ObserveOrgAi, and HTTP failures are classified by ReadServerFailureAsync and
 * ServerFailureCode. The view model also acts as the mail-cell host, mostly with fixed answers,
 * while checked state and selection go through Workspace. It keeps the organization detail facade
 * in step with Workspace.ActiveOrg and mail-source changes, merging repeated email recomputes into
 * one. Repack lays out bubbles and skips the work when a signature string is unchanged, and
 * BubbleAt and EmailsInside hit-test against that packed result.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.Views.NetworkCanvas;

public partial class NetworkCanvasViewModel : ObservableObject, IMailCellHost
{
    // ---------- 조직 요약 / 메일 흐름 (서버 요청) ----------

    /// <summary>
    /// 요약 요청에 실을 구성원 — 저장된 연락처 중 주어진 이메일만 골라 전체 기간 지표를 합친다.
    /// 상한을 넘으면 많이 오간 순으로 줄인다.
    /// </summary>
    private async Task<List<SummaryMemberPayload>> BuildSummaryMembersAsync(string account,
        IReadOnlyList<string> emails, CancellationToken ct)
    {
        // Normalizing into a case-insensitive set merges duplicates that differ only in case and
        // drops addresses that normalize to empty.
        HashSet<string> normalized = emails
            .Select(NetworkCanvasStore.NormalizeEmail)
            .Where(e => e.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no usable address the store is never queried.
        if (normalized.Count == 0)
        {
            return [];
        }

        List<SummaryMemberPayload> members = (await _store.ListContactsAsync(account, ct))
            .Where(c => normalized.Contains(c.PrimaryEmail))
            .Select(c =>
            {
                // Only metrics with period "all" count, and several such rows are added together;
                // rows with 3 and 5 received give 8.
                var allTime = c.Metrics.Where(m => m.PeriodType == "all").ToList();
                // The received, sent and reply sums are passed in that order, followed by a fixed
                // zero and an empty array; an empty display name becomes null.
                return new SummaryMemberPayload(
                    c.PrimaryEmail,
                    string.IsNullOrEmpty(c.DisplayName) ? null : c.DisplayName,
                    Domain(c.PrimaryEmail),
                    allTime.Sum(m => m.ReceivedCount),
                    allTime.Sum(m => m.SentCount),
                    allTime.Sum(m => m.ReplyCount),
                    0d,
                    Array.Empty<string>());
            })
            .ToList();
        // At or under the cap, members keep the order the store returned them in.
        if (members.Count <= MaxSummaryMembers)
        {
            return members;
        }

        Log.Information("[조직요약] 구성원 상한 — 많이 오간 순으로 줄임 total={Total} sent={Sent}",
            members.Count, MaxSummaryMembers);
        // Ranking uses InboundCount + OutboundCount, and ties keep store order because
        // OrderByDescending is stable; with a cap of 2, totals 10, 4 and 7 keep 10 and 7.
        return members
            .OrderByDescending(m => m.InboundCount + m.OutboundCount)
            .Take(MaxSummaryMembers)
            .ToList();
    }

    /// <summary>조직 소개 요청 — 실패하거나 빈 값이면 null.</summary>
    private async Task<string?> SendSummarizeRequestAsync(string orgName,
        IReadOnlyList<SummaryMemberPayload> members, CancellationToken ct)
    {
        // The timer starts before the client and body are built, so the reported milliseconds
        // include serialization as well as the round trip.
        var sw = Stopwatch.StartNew();
        try
        {
            using HttpClient http = _api.CreateClient();
            using ByteArrayContent content = ApiClient.JsonBody(new SummaryRequestBody(orgName, members), null);
            HttpResponseMessage resp = await http.PostAsync("/api/network/summarize_organization", content, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // The failure body is read only to classify the outcome; the log's byte count is
                // the size of the request that was sent, or -1 when unknown.
                ServerFailure failure = await ReadServerFailureAsync(resp, ct);
                Log.Warning("[NetworkCanvas] /api/network/summarize_organization 실패 status={Status} outcome={Outcome} bytes={Bytes}",
                    (int)resp.StatusCode, failure.Outcome, content.Headers.ContentLength ?? -1L);
                ObserveServerFailure("org_summary", failure, (int)resp.StatusCode, sw.ElapsedMilliseconds,
                    $"멤버 {members.Count}명");
                return null;
            }

            using JsonDocument doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), default, ct);
            // A missing "description" gives null, and a non-string value makes GetString throw,
            // which lands in the catch below.
            string? description = doc.RootElement.TryGetProperty("description", out JsonElement value)
                ? value.GetString()
                : null;
            // Whitespace-only text is logged as "ai.contract.empty", but the raw value is still
            // returned unchanged.
            bool empty = string.IsNullOrWhiteSpace(description);
            ObserveOrgAi("org_summary", empty ? "ai.contract.empty" : "ok", sw.ElapsedMilliseconds, null,
                $"멤버 {members.Count}명", LogPrivacy.Shape(description), empty ? ServerEmptyNote : null, null,
                empty ? "-" : null);
            return description;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is swallowed here; FromException is told
            // whether the token was cancelled so it can tell cancellation apart from a failure.
            ObserveOrgAi("org_summary", AiOutcome.FromException(ex, ct.IsCancellationRequested), sw.ElapsedMilliseconds,
                null, $"멤버 {members.Count}명", "-", null, ex);
            return null;
        }
    }

    /// <summary>
    /// 조직과 오간 메일(최대 300통)의 제목·경과 일수·방향을 보내 흐름 요약을 받는다.
    /// 동의가 없거나 보낼 메일이 없거나 실패하면 null.
    /// </summary>
    public async Task<string?> FetchOrganizationFlowAsync(string orgName, IReadOnlyList<EmailEntity> emails,
        CancellationToken ct = default)
    {
        // Without consent nothing is built or sent.
        if (!ConsentPrompt.IsGranted(ConsentItem.OrgSuggest))
        {
            Log.Debug("[조직추천] 메일 흐름 요약 생략 reason=no_consent");
            return null;
        }

        // One captured time keeps every age measured against the same instant.
        DateTime now = DateTime.UtcNow;
        // Only the first 300 in the caller's order are sent.
        List<FlowEmailPayload> payload = emails
            .Take(300)
            .Select(e =>
            {
                // Ages are whole days, truncated, so 2.9 days becomes 2; a future timestamp clamps
                // to 0 and a missing timestamp sends null.
                int? ageDays = e.Timestamp is DateTime ts ? Math.Max(0, (int)(now - ts).TotalDays) : null;
                // Only folder role "sent", in any case, counts as "out"; every other role, null
                // included, is "in".
                string direction = string.Equals(e.FolderRole, "sent", StringComparison.OrdinalIgnoreCase) ? "out" : "in";
                return new FlowEmailPayload(e.Subject ?? string.Empty, ageDays, direction);
            })
            .ToList();
        // Reached only when the input list was empty.
        if (payload.Count == 0)
        {
            return null;
        }

        var flowSw = Stopwatch.StartNew();
        try
        {
            using HttpClient http = _api.CreateClient();
            using ByteArrayContent content = ApiClient.JsonBody(new FlowRequestBody(orgName, payload), null);
            // Failure handling, parsing and observation mirror SendSummarizeRequestAsync, with
            // feature "org_flow" and a mail count as the input shape.
            HttpResponseMessage resp = await http.PostAsync("/api/network/organization_flow", content, ct);
            if (!resp.IsSuccessStatusCode)
            {
                ServerFailure failure = await ReadServerFailureAsync(resp, ct);
                Log.Warning("[NetworkCanvas] /api/network/organization_flow 실패 status={Status} outcome={Outcome} bytes={Bytes}",
                    (int)resp.StatusCode, failure.Outcome, content.Headers.ContentLength ?? -1L);
                ObserveServerFailure("org_flow", failure, (int)resp.StatusCode, flowSw.ElapsedMilliseconds,
                    $"메일 {payload.Count}통");
                return null;
            }

            using JsonDocument doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), default, ct);
            // A missing "flow" property gives null; whitespace is still returned as-is and only
            // the logged outcome marks it empty.
            string? flow = doc.RootElement.TryGetProperty("flow", out JsonElement value) ? value.GetString() : null;
            bool empty = string.IsNullOrWhiteSpace(flow);
            ObserveOrgAi("org_flow", empty ? "ai.contract.empty" : "ok", flowSw.ElapsedMilliseconds, null,
                $"메일 {payload.Count}통", LogPrivacy.Shape(flow), empty ? ServerEmptyNote : null, null,
                empty ? "-" : null);
            return flow;
        }
        catch (Exception ex)
        {
            ObserveOrgAi("org_flow", AiOutcome.FromException(ex, ct.IsCancellationRequested), flowSw.ElapsedMilliseconds,
                null, $"메일 {payload.Count}통", "-", null, ex);
            return null;
        }
    }

    /// <summary>
    /// 실패 응답의 결과 코드 — 5xx 이고 몸통이 작을 때만 몸통의 <c>error_code</c> 를 읽는다.
    /// 그 밖에는 상태 코드로 판정한다.
    /// </summary>
    internal static async Task<ServerFailure> ReadServerFailureAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        int status = (int)resp.StatusCode;
        // The fallback outcome comes from the status alone and is marked as not coming from the
        // server body.
        var fallback = new ServerFailure(AiOutcome.InfraHttp(status), false);
        // Responses below 500 are never read.
        if (status < 500)
        {
            return fallback;
        }

        try
        {
            // A declared length over the cap skips reading; an unknown length gives no match, so
            // the bounded loop below still runs.
            if (resp.Content.Headers.ContentLength is > MaxServerFailureBodyBytes)
            {
                return fallback;
            }

            await using Stream stream = await resp.Content.ReadAsStreamAsync(ct);
            // The buffer is one byte larger than the cap, so an oversized body shows up without
            // reading all of it.
            var buf = new byte[MaxServerFailureBodyBytes + 1];
            int n = 0;
            int read;
            // The loop stops when the buffer is full or the stream ends, so at most cap + 1 bytes
            // are read.
            while (n < buf.Length && (read = await stream.ReadAsync(buf.AsMemory(n), ct)) > 0)
            {
                n += read;
            }
            // Exactly cap + 1 bytes read means the body was too large, so status decides.
            if (n > MaxServerFailureBodyBytes)
            {
                return fallback;
            }

            string? code = ServerFailureCode(buf.AsMemory(0, n));
            // Only a code taken from the body is marked FromServer, which later unlocks cause
            // mapping in ObserveServerFailure.
            return code != null ? new ServerFailure(code, true) : fallback;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets errors during cancellation propagate to the caller, while other read
            // errors fall back to the status code.
            Log.Debug("[NetworkCanvas] 실패 몸통 읽기 실패 — 상태 코드로 판정 status={Status} {Kind}",
                status, ex.GetType().Name);
            return fallback;
        }
    }

    /// <summary>몸통의 <c>error_code</c> 문자열 — 형식(<see cref="ServerOutcomeShape"/>, 64자 이하)에 맞을 때만.</summary>
    internal static string? ServerFailureCode(ReadOnlyMemory<byte> body)
    {
        try
        {
            // An empty body returns before parsing, because JsonDocument.Parse throws on empty
            // input.
            if (body.IsEmpty)
            {
                return null;
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            // The root must be an object whose "error_code" is a JSON string; numbers, null or
            // arrays are rejected.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("error_code", out JsonElement element)
                || element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            string? code = element.GetString();
            // The code must be 1 to 64 characters and match ServerOutcomeShape, otherwise null
            // tells the caller to use the status fallback.
            return code is { Length: > 0 and <= 64 } && ServerOutcomeShape.IsMatch(code) ? code : null;
        }
        catch (Exception ex)
        {
            Log.Debug("[NetworkCanvas] 실패 몸통이 JSON 이 아니다 — 상태 코드로 판정 bytes={Bytes} {Kind}",
                body.Length, ex.GetType().Name);
            return null;
        }
    }

    /// <summary>서버 결과 코드가 가리키는 원인 층과 그 근거 — 모르는 코드면 둘 다 null.</summary>
    internal static (string? Cause, string? CauseBasis) ServerOutcomeCause(string outcome)
    {
        // Only the prefix matters, so "ai.context.x" maps to ("ai.context", the fixed basis text);
        // the match is ordinal and case-sensitive.
        if (outcome.StartsWith("ai.context.", StringComparison.Ordinal))
        {
            return ("ai.context", "서버 판정");
        }
        if (outcome.StartsWith("ai.guide.", StringComparison.Ordinal))
        {
            return ("ai.guide", "서버 판정");
        }
        return (null, null);
    }

    /// <summary>
    /// Cause and the HTTP note are filled in only for codes read from the body; status-derived
    /// outcomes carry neither.
    /// </summary>
    private static void ObserveServerFailure(string feature, ServerFailure failure, int status, long ms, string inShape)
    {
        string? cause = null;
        string? causeBasis = null;
        if (failure.FromServer)
        {
            (cause, causeBasis) = ServerOutcomeCause(failure.Outcome);
        }
        ObserveOrgAi(feature, failure.Outcome, ms, null, inShape, "-",
            failure.FromServer ? $"서버 결과 코드 · HTTP {status}" : null, null, cause, causeBasis);
    }

    /// <summary>
    /// Observation failures are caught and logged at debug level, so reporting can never turn a
    /// handled request into a thrown one.
    /// </summary>
    private static void ObserveOrgAi(string feature, string outcome, long ms, string? userPrompt, string inShape,
        string? outShape, string? note, Exception? ex, string? cause = null, string? causeBasis = null)
    {
        try
        {
            AiObservation.Call(new AiCall(feature, outcome, ms)
            {
                GuideUser = userPrompt == null ? "none" : AiObservation.UserTag(userPrompt, true),
                In = inShape,
                Out = outShape,
                Note = note,
                Cause = cause,
                CauseBasis = causeBasis,
            }, ex);
        }
        catch (Exception e)
        {
            Log.Debug("[NetworkCanvas] AI 관문 줄 실패 — {Feature} {Error}", feature, e.GetType().Name);
        }
    }

    // ---------- IMailCellHost — 메일 칸 호스트 ----------

    string? IMailCellHost.HoveredMailKey => null;

    /// <summary>
    /// Hover, reading selection, search, chips and the approval popover are all fixed off, so cells
    /// react only to checked state and the two revisions.
    /// </summary>
    string? IMailCellHost.ReadingSelectedMailKey => null;

    /// <summary>
    /// Cells re-query when these counters change; nothing reads their absolute value.
    /// </summary>
    int IMailCellHost.SelectionRevision => _mailCellSelectionRevision;

    int IMailCellHost.UserColorsRevision => _mailCellColorsRevision;

    bool IMailCellHost.IsSearching => false;

    bool IMailCellHost.ShowMailboxChips => false;

    bool IMailCellHost.OpensApprovalPopover => false;

    /// <summary>
    /// A null row or empty id is never checked; otherwise membership in Workspace.SelectedMailIds
    /// decides.
    /// </summary>
    bool IMailCellHost.IsMailChecked(IMailRow row)
    {
        string? id = row?.Id;
        return id is { Length: > 0 } && Workspace.SelectedMailIds.Contains(id);
    }

    bool IMailCellHost.IsReadingSelected(IMailRow row) => false;

    bool IMailCellHost.IsHoveredRow(IMailRow row) => false;

    /// <summary>
    /// Flag and read toggles both point to the same do-nothing command.
    /// </summary>
    IRelayCommand IMailCellHost.ToggleFlagCommand => MailCellNoOp;

    IRelayCommand IMailCellHost.ToggleReadCommand => MailCellNoOp;

    /// <summary>
    /// Hover is ignored, matching IsHoveredRow always returning false.
    /// </summary>
    void IMailCellHost.SetHovered(IMailRow row, bool isHovering)
    {
    }

    /// <summary>
    /// Null rows and empty ids are ignored; selection state itself lives in Workspace.
    /// </summary>
    void IMailCellHost.SetMailSelected(IMailRow row, bool isSelected)
    {
        string? id = row?.Id;
        if (id is { Length: > 0 })
        {
            Workspace.ToggleMailSelection(id, isSelected);
        }
    }

    void IMailCellHost.OpenFromRowClick(IMailRow row)
    {
        if (row == null) return;
        // Opening is posted to the UI queue rather than run inside the click handler.
        UiThread.Post(() => OpenMail(row));
    }

    private void NotifyMailCellSelection()
    {
        _mailCellSelectionRevision++;
        // nameof on the interface member yields "SelectionRevision", the name cells listen for.
        OnPropertyChanged(nameof(IMailCellHost.SelectionRevision));
    }

    /// <summary>사용자 색이 바뀌면 메일 칸이 다시 칠하도록 리비전을 올린다(한 번만 구독).</summary>
    private void HookMailCellColors()
    {
        // The guard keeps the handler attached once; it is never detached.
        if (_mailCellColorsHooked) return;
        _mailCellColorsHooked = true;
        // The bump and notification are sent to the UI thread, since ColorsChanged may be raised
        // from elsewhere.
        LanreraColorStore.Shared.ColorsChanged += (_, _) => UiThread.RunOrPost(() =>
        {
            _mailCellColorsRevision++;
            OnPropertyChanged(nameof(IMailCellHost.UserColorsRevision));
        });
    }

    // ---------- 조직 상세 파사드 ----------

    /// <summary>
    /// 조직 상세 구간 표시용 묶음. 활성 조직이 있으면 값이, 없으면 <c>null</c>.
    /// </summary>
    public OrgDetailModel? OrgDetail => _orgDetailModel;

    /// <summary>조직 상세 구간 노출 여부 — 활성 조직 유무 단일 소스(슈퍼리뷰 2#6)</summary>
    public bool ShowOrgDetail => _orgDetailModel != null;

    /// <summary>
    /// 사이드바 ← 가 부른다(P2N-2): 조직 상세가 열려 있으면 닫고 true, 열려 있지 않으면 false.
    /// </summary>
    public bool NavigateBack()
    {
        // Returns false without touching Workspace when no organization is open.
        if (!ShowOrgDetail) return false;
        Workspace.CloseOrganization();
        return true;
    }

    /// <summary>
    /// Workspace 의 활성 조직 변화와 메일 원본 변화를 파사드에 전달한다(C3: 표시만 따라간다).
    /// </summary>
    private void HookOrgDetailFacade(NetworkWorkspaceModel wm)
    {
        // Only ActiveOrg changes refresh the facade; other workspace properties are ignored here.
        wm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NetworkWorkspaceModel.ActiveOrg)) RefreshOrgDetailFacade();
        };
        PropertyChanged += (_, e) =>
        {
            // Scope and RightTab changes on this view model count as mail-source changes.
            if (IsMailPoolSourceChange(e.PropertyName)) ScheduleOrgDetailEmailRefresh();
        };
        // Any change to RelatedEmails, whatever its action, schedules a recompute.
        RelatedEmails.CollectionChanged += (_, _) => ScheduleOrgDetailEmailRefresh();
    }

    /// <summary>
    /// 활성 조직을 가리키는 파사드를 새로 만들거나 닫는다. 닫히면 <c>null</c> — 상세 구간 표시 조건과 같은 기준.
    /// </summary>
    private void RebuildOrgDetail()
    {
        var nodes = Workspace.ActiveOrg;
        // A fresh facade is built from the active organization's id each time, and both bound
        // properties are raised together.
        _orgDetailModel = nodes is null ? null : new OrgDetailModel(this, nodes.Id);
        OnPropertyChanged(nameof(OrgDetail));
        OnPropertyChanged(nameof(ShowOrgDetail));
    }

    /// <summary>
    /// 파사드가 있을 때만 따라간다 — 활성 조직이 닫혔으면 파사드를 거두고, 아니면 그래프에서 값을 다시 읽는다(C5).
    /// </summary>
    private void RefreshOrgDetailFacade()
    {
        // Without a facade nothing happens; only RebuildOrgDetail creates one.
        if (_orgDetailModel is null) return;
        if (Workspace.ActiveOrg is null)
        {
            RebuildOrgDetail();
            return;
        }
        _orgDetailModel.RefreshFromGraph();
    }

    /// <summary>
    /// 메일 구간 재계산을 예약한다. 같은 순간의 중복 이벤트는 합치고 UI 의 뒤 차례로 넘긴다. UI 가 없으면 바로 돌린다.
    /// </summary>
    private void ScheduleOrgDetailEmailRefresh()
    {
        // The queued flag merges bursts: while a recompute is pending, further calls return.
        if (_orgDetailModel is null || _orgDetailEmailRefreshQueued) return;
        // Without a UI dispatcher the recompute runs synchronously and nothing is queued.
        if (!UiThread.HasUi)
        {
            _orgDetailModel.RefreshEmailsDerived();
            return;
        }
        _orgDetailEmailRefreshQueued = true;
        UiThread.PostBackgroundAsync(() =>
        {
            // The flag is cleared before the recompute so changes raised during it can queue
            // another; the facade may be gone by then, hence the null check.
            _orgDetailEmailRefreshQueued = false;
            _orgDetailModel?.RefreshEmailsDerived();
        });
    }

    // ---------- Bubbles ----------

    public double ContentWidth => Math.Max(_packBounds.Width, 1);
    /// <summary>
    /// Width and height never drop below 1, even for an empty pack.
    /// </summary>
    public double ContentHeight => Math.Max(_packBounds.Height, 1);
    /// <summary>
    /// 거품이 실제로 차지하는 영역의 가운데 X(286 재보정 C1). 원본 묶음(_packBounds)이 쥔 값을 그대로 실어 둔다.
    /// </summary>
    public double ContentMidX => _packBounds.MidX;
    public double ContentMidY => _packBounds.MidY;

    /// <summary>
    /// 표시 중인 사람을 패킹한다(정사각형 밀집, ADR43 §5). <paramref name="force"/>=false 이고 구성이 같으면 건너뛴다.
    /// 외부에서도 강제 다시심기를 부를 수 있게 연다.
    /// </summary>
    public void Repack(bool force)
    {
        // Only contacts in the current scope are packed.
        IReadOnlyList<CapsuleNode> contacts = Workspace.Contacts(Workspace.Scope);
        // The signature joins count, total EmailCount, scope key, color mode number and membership
        // hash, for example "12|340|org:a|2|-51"; changes that leave all five parts equal are
        // skipped.
        string signature
            = $"{contacts.Count}|{contacts.Sum(c => c.EmailCount)}|{ScopeKey(Workspace.Scope)}|{(int)Workspace.ColorMode}"
              + $"|{MembershipSignature(contacts, OrganizationNodes)}";
        if (!force && signature == _packSignature)
        {
            return;
        }
        // The signature is stored before packing, so a later unforced call with the same layout is
        // skipped.
        _packSignature = signature;

        // Organization color mode uses clustered packing; every other mode packs plainly with the
        // mode passed in.
        PackResult result = Workspace.ColorMode == PeopleColorMode.Organization
            ? _layout.PackClustered(contacts)
            : _layout.Pack(contacts, Workspace.ColorMode);
        _packed = result.Bubbles;
        _packBounds = result.Bounds;

        // 사람별·구독 모드에서만 붙은 거품끼리 색이 겹치지 않도록 이웃 구분 색 번호를 다시 배정한다(C11).
        if (Workspace.ColorMode is PeopleColorMode.PerPerson or PeopleColorMode.Subscriptions)
        {
            // TryAdd keeps the first index when an email repeats; in other modes _peopleColorIndex
            // keeps its previous map.
            int[] indices = NetworkWorkspaceTheme.DistinctNeighborColorIndices(
                _packed.Select(b => (b.Email, b.Center.X, b.Center.Y, b.Radius)).ToList());
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _packed.Count; i++) map.TryAdd(_packed[i].Email, indices[i]);
            _peopleColorIndex = map;
        }

        // A new list replaces RenderBubbles on every repack that is not skipped.
        RenderBubbles = _packed.Select(b =>
        {
            // 고른 칠·테두리 색을 거품에도 그대로 쓴다.
            (uint surface, uint border) = ChosenColors(b);
            return new RenderBubble(b.Email, b.Name, b.Center.X, b.Center.Y, b.Radius,
                surface, border);
        }).ToList();
    }

    /// <summary>
    /// 구성 지문 — 구성원의 귀속·색에 더해 조직 위치·크기·이름·색·구성원 수를 함께 훑어 모양이 바뀌면 다시 계산한다(슈퍼리뷰 3#2).
    /// </summary>
    internal static int MembershipSignature(IReadOnlyList<CapsuleNode> contacts,
        IReadOnlyList<OrganizationNode>? organizations = null)
    {
        // The 17/31 hash is order-sensitive and wraps on overflow in C#'s default unchecked
        // context; null ids and colors add 0.
        int hash = 17;
        foreach (CapsuleNode c in contacts)
        {
            hash = hash * 31 + (c.PrimaryOrganizationId?.GetHashCode(StringComparison.Ordinal) ?? 0);
            hash = hash * 31 + (c.ColorHex?.GetHashCode(StringComparison.Ordinal) ?? 0);
        }
        // A null organization list is treated as empty, so only contact data goes into the hash.
        foreach (OrganizationNode org in organizations ?? [])
        {
            hash = hash * 31 + org.Name.GetHashCode(StringComparison.Ordinal);
            hash = hash * 31 + (org.ColorHex?.GetHashCode(StringComparison.Ordinal) ?? 0);
            // Moving or resizing an organization changes the hash even when membership stays the
            // same.
            hash = hash * 31 + org.Position.GetHashCode();
            hash = hash * 31 + org.Size.GetHashCode();
            hash = hash * 31 + org.MemberEmails.Count;
        }
        return hash;
    }

    /// <summary>
    /// Organization scopes include their id, so switching between two organizations changes the
    /// signature; unknown kinds fall back to "all".
    /// </summary>
    private static string ScopeKey(NetworkScope scope) => scope.ScopeKind switch
    {
        NetworkScope.Kind.All => "all",
        NetworkScope.Kind.Ungrouped => "ungrouped",
        NetworkScope.Kind.Organization => "org:" + scope.OrganizationId,
        _ => "all",
    };

    /// <summary>
    /// 세계좌표의 가장 위 사람(ADR43 §3 안 겹침 — 겹칠 줄이 없다). 빈 곳이면 null.
    /// </summary>
    public (string Email, string Name)? BubbleAt(double worldX, double worldY)
    {
        // A linear scan returns the first bubble whose center lies within its radius, boundary
        // included.
        foreach (PackedBubble bubble in _packed!)
        {
            double dx = bubble.Center.X - worldX, dy = bubble.Center.Y - worldY;
            if (Math.Sqrt(dx * dx + dy * dy) <= bubble.Radius)
            {
                return (bubble.Email, bubble.Name);
            }
        }
        return null;
    }

    /// <summary>드래그 영역 안의 사람 이메일 — 거품 중심이 사각형 안에 든 사람만 잡는다.</summary>
    public IReadOnlyList<string> EmailsInside(double x, double y, double width, double height)
    {
        // Only bubble centers are tested, so a bubble partly inside the rectangle but with its
        // center outside is left out.
        var world = new RectD(x, y, width, height);
        return _packed!.Where(b => world.Contains(b.Center)).Select(b => b.Email).ToList();
    }

    // ---------- 속성 변화 분류 ----------

    public bool IsMailPoolSourceChange(string? propertyName) => propertyName is "RightTab" or "Scope";

    /// <summary>
    /// These classifiers compare raw property-name strings, so renaming a property without updating
    /// the literals would stop its trigger.
    /// </summary>
    public bool IsRepackTrigger(string? propertyName) => propertyName is "Scope" or "ColorMode";

    public bool IsActionSheetChange(string? propertyName) => propertyName == "ActionSheet";

    public bool IsActionErrorChange(string? propertyName) => propertyName == "ActionErrorMessage";

    public bool IsOpenedEmailChange(string? propertyName) => propertyName == "OpenedEmail";
}
