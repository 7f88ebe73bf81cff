using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class FinalizeWorkflowTool : McpToolBase, IMcpOutwardPreview
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public FinalizeWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public Task<WorkflowOutwardSummary> PreviewOutwardAsync(IReadOnlyDictionary<string, object> p)
        => OutwardPreview.ForWorkflowAsync(_s, p);

    public override string Name => "finalize_workflow";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Validates and activates a workflow's configuration";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        ["enabled"] = new(McpParamType.Bool, "Whether to enable (default: true)"),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId")
            ?? throw McpToolException.MissingParameter("workflow_id");
        var enabled = McpParams.Bool(p, "enabled") ?? true;
        if (_s.Workflows == null || _s.GraphSupport == null)
            return McpToolResult.Fail("Workflow/graph service is unavailable");

        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId).ConfigureAwait(false);
        if (workflow == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId, default).ConfigureAwait(false);

        // At least one trigger node is required (daemon entry must exist).
        var triggers = workflow.Nodes.Where(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger).ToList();
        var hasEnd = workflow.Nodes.Any(n => n.NodeType.Category() == WorkflowNodeCategory.End);
        if (triggers.Count == 0)
            return McpToolResult.Fail("Validation failed: no trigger node",
                "wf.mcp.err.noTrigger");
        if (triggers.Count > 1)
        {
            // One workflow must have exactly one start condition. Never delete nodes automatically.
            var kinds = string.Join(", ", triggers.Select(t => t.NodeType.RawValue()));
            var idx  = triggers.Select(t => workflow.Nodes.FindIndex(n => n.Id == t.Id));
            return McpToolResult.Fail(
                $"Validation failed: a single workflow has multiple trigger nodes ({kinds} / indices [{string.Join(", ", idx)}]). " +
                "Split tasks with different trigger types into **separate workflows**. Connect shared data by reading and writing action_data_sheet from both. " +
                "[Recommended] Use modify_workflow to remove one unnecessary trigger node and finalize this workflow, then create the remaining trigger-based task as a separate workflow via create_workflow_skeleton.",
                "wf.mcp.err.multiTrigger");
        }
        if (!hasEnd)
            return McpToolResult.Fail("Validation failed: no end node",
                "wf.mcp.err.noEnd");

        // Accountable agent build. Only nodes (and outputs) this session added are touched.
        var trackedNodeIds = _s.AgentGraphState?.CurrentAgentAddedNodeIds ?? Array.Empty<string>();
        var autoWired = WorkflowGraphEdit.AutoWireDanglingOutputs(
            workflow.Nodes, workflow.Connections, trackedNodeIds);
        var trackedCount = trackedNodeIds.Count;
        var matchedInGraph = workflow.Nodes.Count(n => trackedNodeIds.Contains(n.Id));
        // After auto-wiring, a newly-added END node can still be left with NOTHING flowing into
        // it: the node the agent added was a dead-end branch whose outputs nothing re-connected (e.g. an
        // LLM whose true/false branches both pointed at some END, leaving the add_to_list True/False
        // outputs unconnected), or the agent created the end but never spliced it into the chain. Such an
        // orphan is never executed — the engine only visits nodes it reaches from the trigger — yet it is
        // reported as an isolated node (Error) and blocks both activation and manual run.
        var prunedEnds = WorkflowGraphEdit.PruneOrphanEndNodes(workflow.Nodes, workflow.Connections);

        // Reorder nodes by their dependencies before validation — AddNode appends when not
        // dependency-anchored.
        _s.GraphSupport.EnsureDependencyOrder(workflow.Nodes);

        // Every connected node must be checked in topological order. Agent-added nodes
        // get a SequenceNo from AddNode, but connection-only rewires and nodes whose sequence
        // could not be derived used to finalize unchecked.
        if (WorkflowOrdering.Validate(workflow.Nodes) is { } orderError)
            return McpToolResult.Fail(
                "Validation failed: " + orderError, "wf.mcp.err.nodeOrdering");

        // Completion gate — same algorithm as diagnose_workflow, and placeholders count as missing.
        // Continue on inconsistency and emit a single remediation summary.
        var wfArg = workflow;
        var diagIssues = await WorkflowPlaceholderIssues.ComputeAsync(workflow, _s.DataSheets).ConfigureAwait(false);
        var diag = WorkflowDiagnosisReport.Build(wfArg, diagIssues, _s.GraphSupport);
        if (diag["is_valid"] is not bool b || !b)
        {
            var problems = new List<string>();
            foreach (var n in diag["nodes"] as IEnumerable<Dictionary<string, object?>> ?? Enumerable.Empty<Dictionary<string, object?>>())
            {
                var status = n.GetValueOrDefault("status") as string ?? "ok";
                if (status is "missing_fields" or "bad_wiring")
                {
                    problems.Add(
                        $"node_index={n.GetValueOrDefault("index") ?? -1} ({n.GetValueOrDefault("name") as string ?? ""}): " +
                        $"{n.GetValueOrDefault("fix") as string ?? ""}");
                    // Hint each issue's acceptable fix-alternatives too.
                    foreach (var issue in n.GetValueOrDefault("issues") as IEnumerable<Dictionary<string, object?>>
                                          ?? Enumerable.Empty<Dictionary<string, object?>>())
                    {
                        if (issue.GetValueOrDefault("acceptable") is IReadOnlyList<string> alts && alts.Count > 0)
                            problems.Add("  acceptable (any ONE of these satisfies it):\n" +
                                         string.Join("\n", alts.Select(o => "    • " + o)));
                    }
                }
            }
            foreach (var gi in diag["graph_issues"] as IEnumerable<Dictionary<string, object?>> ?? Enumerable.Empty<Dictionary<string, object?>>())
                if (gi.GetValueOrDefault("severity") as string == "error")
                    problems.Add("graph: " + (gi.GetValueOrDefault("message") as string));
            return McpToolResult.Fail(
                // Intent decides whether to fix or just report.
                // Guard finalize retry loops — one preflight failure must not turn into repeated runaway calls.
                "Not ready to finalize — the workflow is incomplete. Do NOT call finalize_workflow again yet (repeating it only piles up failures). IMPORTANT — only start fixing if the user's CURRENT request was to build/modify/finalize this workflow. If the user only asked to explain/summarize/inspect it, do NOT edit any node — just report these validation problems in text and ask whether they want you to fix them. When repair IS the intent: fix the nodes below by their index, then call diagnose_workflow(workflow_id) to confirm is_valid:true, and only THEN finalize ONCE:\n" +
                string.Join("\n", problems),
                "wf.mcp.err.missingSettings");
        }

        // auto-create the data sheet(s) referenced by data-sheet nodes, and bind the created
        // sheet back onto the NODE. This is the bug behind "시트를 만들었는데요?": create_sheet made a sheet
        // that lived only in memory, and finalize then persisted nodes that still named a sheet that did not
        // exist — so the sheet vanished on the next restart.
        //   - create_new_sheet=true  → the sheet is created (or an equally-named one reused) and bound.
        var createdSheets = new List<Dictionary<string, object?>>();
        // 예약어 충돌로 탈락한 컬럼을 성공 응답 안에 숨기지 않는다. 주문서 E2E에서 "가격(완료됨)"
        // 컬럼이 말없이 사라졌고, 에이전트는 컬럼이 있다고 주장하다가 add_sheet_column으로 재생성을
        // 시도해 409 DuplicateSheetColumn 을 나서야 비로소 알았다.
        if (_s.DataSheets != null)
        {
            for (int idx = 0; idx < workflow.Nodes.Count; idx++)
            {
                var node = workflow.Nodes[idx];
                if (node.NodeType != WorkflowNodeType.ActionDataSheet &&
                    node.NodeType != WorkflowNodeType.ActionBindingDataSheet) continue;
                if (node.Config.DataSheetCreateNewSheet != true) continue;

                // 노드에 이미 실재하는 시트 id 가 바인딩돼 있으면 그 시트를 보존한다. 재생성하면
                // 못 읽던 시트를 대체해 데이터를 지운다(유저 사고).
                var boundSheetId = (node.Config.DataSheetId ?? string.Empty).Trim();
                if (boundSheetId.Length > 0 &&
                    await _s.DataSheets.LoadSheetAsync(workflow.Id, boundSheetId).ConfigureAwait(false) != null)
                {
                    node.Config.DataSheetCreateNewSheet = false;
                    Serilog.Log.Debug("[finalize][#2024] 이미 바인딩된 시트 유지 — 재생성 안 함 (sheetId: {SheetId})", boundSheetId);
                    continue;
                }

                var name    = node.Config.DataSheetNewSheetName ?? node.Config.DataSheetName ?? McpSummaryLocalizer.L("wf.datasheet.defaultSheetName");
                var columns = node.Config.DataSheetNewSheetColumns ?? node.Config.DataSheetColumns ?? new List<DataSheetColumn>();
                var syncStore = _s.DataSheets.SyncStore;

                // "명시적 시트 만들기" added a DUPLICATE sheet named "새 DM 시트". The bound id
                // stopped resolving, leaving this flow with no usable sheet — so this branch ran and
                // created a second "새 DM 시트".
                //
                // MU-2 invariant: never create a duplicate next to an equally-named sooner one. Resolve by
                // name (SheetIdResolveTool.MatchByName) and reuse that sheet,
                // adding back any columns it is missing.
                var existingSheets = await _s.DataSheets.LoadAllSheetsAsync(workflow.Id).ConfigureAwait(false);
                var match = SheetIdResolveTool.MatchByName(
                    name, existingSheets.Select(x => (x.Id, x.Name)));

                // An ambiguous match must NOT be reused: doing so binds an arbitrary sheet whose
                // CONTENTS the user didn't ask about, and create_sheet_datascope then reports "exists":true
                // for it, so the agent concludes "the sheet already exists" and never creates what was
                // asked — which is exactly what stranded the conversation behind finalize_workflow.
                // Create fresh instead; the warning below names the ids so nothing is hidden.
                var ambiguousCandidates = new List<string>();
                if (match.Kind is SheetIdResolveTool.NameMatchKind.AmbiguousExact
                               or SheetIdResolveTool.NameMatchKind.AmbiguousNormalized)
                {
                    var ambiguousKey = name.Trim().ToLowerInvariant();
                    ambiguousCandidates = existingSheets
                        .Where(x => x.Name.Trim().ToLowerInvariant() == ambiguousKey)
                        .Select(x => $"{x.Name} [{x.Id}]")
                        .ToList();
                    Serilog.Log.Warning(
                        "[finalize][#2556] 동명 시트 {N}건 — 재사용하지 않고 새로 만든다 (후보 {Candidates}개)",
                        match.Candidates.Count, ambiguousCandidates.Count);
                }
                var rejected = new List<string>();
                string? renamedFrom = null;
                var reuse = match.IsResolved && syncStore != null
                    ? existingSheets.FirstOrDefault(x => x.Id == match.SheetId)
                    : null;
                WorkflowDataSheet sheet;
                if (reuse != null)
                {
                    var have = new HashSet<string>(
                        reuse.Columns.Select(c => c.Name.Trim().ToLowerInvariant()), StringComparer.Ordinal);
                    var missing = columns.Where(c => !have.Contains(c.Name.Trim().ToLowerInvariant())).ToList();
                    foreach (var col in missing)
                    {
                        if (SheetIntegrityTool.RejectedReservedNames([col.Name]).Count > 0)
                        {
                            rejected.Add(col.Name.Trim());
                            continue;                // silently re-adding the dropped reserved column is forbidden
                        }
                        syncStore!.AddColumn(workflow.Id, reuse.Id, col);
                    }
                    sheet = await _s.DataSheets.LoadSheetAsync(workflow.Id, reuse.Id).ConfigureAwait(false) ?? reuse;
                    Serilog.Log.Debug("[finalize][#2024] 동명 시트 재사용 (컬럼 {N}개 보강) — 중복 생성 회피 sheetId={SheetId}",
                        missing.Count - rejected.Count, reuse.Id);
                }
                else if (syncStore != null)
                {
                    var outcome = syncStore.CreateSheetWithOutcome(workflow.Id, name, columns.ToList()); // persisted immediately
                    sheet = outcome.Sheet;
                    rejected.AddRange(outcome.RejectedColumns);
                    renamedFrom = outcome.RenamedFrom;
                }
                else
                {
                    sheet = await _s.DataSheets.CreateSheetAsync(workflow.Id, name, columns).ConfigureAwait(false);
                }

                node.Config.DataSheetId = sheet.Id;                  // bind the (now real) sheet onto the node
                node.Config.DataSheetCreateNewSheet = false;         // a bound sheet, not "create a new one" next run
                // The agent often names only the column (e.g. 제목) but omits ColumnId.
                // The runtime mapping engine prefers ColumnId, so fill it in from the sheet's columns by name.
                var fieldMappings = node.Config.DataSheetFieldMappings;
                if (fieldMappings is not null)
                {
                    var colIdByName = sheet.Columns
                        .GroupBy(c => c.Name)
                        .ToDictionary(g => g.Key, g => g.Last().Id);
                    foreach (var fm in fieldMappings)
                    {
                        if (string.IsNullOrEmpty(fm.ColumnId)
                            && !string.IsNullOrEmpty(fm.ColumnName)
                            && colIdByName.TryGetValue(fm.ColumnName, out var resolved))
                            fm.ColumnId = resolved;
                    }
                }
                var sheetInfo = new Dictionary<string, object?>
                {
                    ["sheet_id"]   = sheet.Id,
                    ["name"]       = sheet.Name,
                    ["node_index"] = idx,
                };

                var nextActions = new List<string>();
                if (rejected.Count > 0)
                {
                    Serilog.Log.Warning("[finalize][#2037] 예약어 컬럼 탈락 [{Cols}] — 시트 {SheetId}",
                        string.Join(", ", rejected), sheet.Id);
                    sheetInfo["rejected_columns"] = rejected;
                    sheetInfo["rejected_reason"] = "reserved_column_name";
                    nextActions.Add(
                        "These column names collide with workflow engine keys (e.g. {{summary}}, {{subject}}) " +
                        "and were NOT created: " + string.Join(", ", rejected) + ". " +
                        "Tell the user which columns were dropped, then call add_sheet_column with a " +
                        "non-colliding name (prefix it, e.g. 'article_" + rejected.FirstOrDefault() + "'). " +
                        "Do NOT claim the sheet has these columns.");
                }
                if (ambiguousCandidates.Count > 0)
                {
                    sheetInfo["ambiguous_name"] = name;
                    sheetInfo["ambiguous_candidates"] = ambiguousCandidates;
                    sheetInfo["ambiguous_reason"] = "duplicate_sheet_name";
                    nextActions.Add(
                        $"This workflow already has {ambiguousCandidates.Count} data sheets named \"{name}\", so the name " +
                        $"alone could not identify which one to use. A NEW, EMPTY sheet (id=\"{sheet.Id}\") was created and " +
                        $"bound to node_index {idx} instead — the existing sheets were left untouched and their rows will " +
                        "NOT appear in it. Tell the user this happened and ask which sheet they meant. " +
                        "Candidates (name [id]): " + SheetIdResolveTool.DescribeCandidates(ambiguousCandidates) + ". " +
                        "To bind an existing one instead, call add_workflow_node_config for that node with " +
                        @"dataSheetId set to that exact id. Do NOT claim the new sheet already holds their data.");
                }
                if (renamedFrom is not null)
                {
                    Serilog.Log.Debug("[finalize][#2024] 동명 자동 넘버링 — 요청 이름과 실제 이름이 다르다 sheetId={SheetId}", sheet.Id);
                    sheetInfo["renamed_from"] = renamedFrom;
                    sheetInfo["rename_reason"] = "duplicate_sheet_name";
                    nextActions.Add(
                        $"The requested sheet name \"{renamedFrom}\" was already taken, so the new sheet was auto-numbered to " +
                        $"\"{sheet.Name}\". Tell the user the name differs from what they asked for, and from now on refer to " +
                        $"this sheet by id=\"{sheet.Id}\" (or its exact new name) — \"{renamedFrom}\" points at a DIFFERENT sheet.");
                }
                if (nextActions.Count > 0) sheetInfo["next_action"] = string.Join(" ", nextActions);
                createdSheets.Add(sheetInfo);
                renamedFrom = null;
            }
        }

        if (autoWired.Count > 0 || prunedEnds.Count > 0) _s.GraphSupport.ApplyLayout(workflow.Nodes, workflow.Connections);

        // Schedule pattern wiring to final NodeConfig normalized fields
        foreach (var node in workflow.Nodes)
        {
            if (node.NodeType == WorkflowNodeType.TriggerSchedule)
                node.Config.DeriveScheduleDaemonFieldsIfNeeded();
        }

        var enabledSnapshot = enabled;

        // Finalize must also refuse a trigger-boundary mismatch (schedule trigger + flow
        // polling source). Activation guard outcomes are translated to McpToolResult instead of
        // being bypassed silently.
        var activation = _s.WorkflowMetadata != null
            ? await _s.WorkflowMetadata.SetEnabledAsync(workflow, enabledSnapshot).ConfigureAwait(false)
            : await WorkflowActivation.SetEnabledAsync(
                workflow, enabledSnapshot,
                (wf, _) => Task.FromResult(true), "finalize").ConfigureAwait(false);
        switch (activation.Outcome)
        {
            case WorkflowActivationOutcome.Blocked:
                return McpToolResult.Fail(ToggleWorkflowTool.ActivationBlockedMessage(activation.Issues!));
            case WorkflowActivationOutcome.SaveFailed:
                return McpToolResult.Fail("The workflow activation change could not be saved to the local store.");
        }
        await _s.Workflows.UpdateAsync(workflow).ConfigureAwait(false);
        _resolve.NotifyWorkflowListChanged();
        // AF2 — cron/runtime changes trigger OperationalState diff → WFCHG marker.
        _s.WorkflowNotifier?.NotifyAgentSessionActivityChanged();
        Serilog.Log.Information(
            "[MCP/finalize_workflow] 저장 wf={Id} name={Name} enabled={Enabled} 노드 {N}개 연결 {C}개 시트 생성 {S}개 자동배선 {W} 고아정리 {P} 종류=[{Types}]",
            workflow.Id, Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(workflow.Name), enabled, workflow.Nodes.Count, workflow.Connections.Count, createdSheets.Count, autoWired.Count, prunedEnds.Count,
            string.Join(",", workflow.Nodes.Take(30).Select(n => { try { return n.NodeType.RawValue(); } catch (Exception ex) { Serilog.Log.Debug("[MCP] 노드 종류 raw 값을 못 구해 enum 이름으로 ({Kind})", ex.GetType().Name); return n.NodeType.ToString(); } })));
        // id 를 드롭하지 않는다.

        if (prunedEnds.Count > 0)
            // 사용자 확인 검증(/디버그) — Error(orphan)가 사라진 근거 추적.
            Serilog.Log.Information(
                "[#1988 고아 종료 정리] pruned={Count} 저장됨 — 노드 {Nodes} (입력 없는 종료 = 실행 도달 불가 껍데기인데 isolatedNode(Error)로 활성화·실행을 막던 것)",
                prunedEnds.Count, string.Join(", ", prunedEnds.Select(r => WorkflowRunTrace.RunShort(r.NodeId ?? string.Empty))));

        if (autoWired.Count > 0)
            Serilog.Log.Information(
                "[#1988 자동 배선] wired={Wired} tracked={Tracked} matched={Matched} 저장됨 — {Detail}",
                autoWired.Count, trackedCount, matchedInGraph,
                string.Join(", ", autoWired.Select(r => $"{WorkflowRunTrace.RunShort(r.NodeId ?? string.Empty)}[port {r.Port}]")));
        else if (trackedCount > 0 && matchedInGraph == 0)
            Serilog.Log.Warning(
                "[#1988 자동 배선] 추적 stale — tracked={Tracked} matched=0. modify_workflow 의 노드 id 재발급으로 세션 추적이 무효화된 상태(알려진 한계).",
                trackedCount);

        var payload = new Dictionary<string, object?>
        {
            ["id"] = workflow.Id, ["name"] = workflow.Name,
            ["enabled"] = enabled,
            ["nodeCount"] = workflow.Nodes.Count, ["status"] = "finalized",
        };
        if (createdSheets.Count > 0) payload["created_sheets"] = createdSheets;
        if (autoWired.Count > 0)
        {
            payload["auto_connected"] = autoWired.Select(r => new Dictionary<string, object?>
            {
                ["node_id"] = r.NodeId,
                ["node_name"] = r.NodeName,
                ["output_port"] = r.Port,
                ["end_node_id"] = r.EndNodeId,
            }).ToList();
            payload["auto_connected_note"] =
                $"{autoWired.Count} unconnected output(s) on node(s) you added in this session were automatically " +
                "connected to new end nodes, so the workflow has no dangling branches. Tell the user about this " +
                "in one short sentence. Do NOT call connect_workflow_nodes for them — they are already wired and saved.";
        }
        if (prunedEnds.Count > 0)
        {
            // Tell the agent what was removed and why, so it does not "fix" anything by re-adding an end
            // node, and can mention the removal to the user honestly.
            payload["pruned_orphan_ends"] = prunedEnds.Select(r => new Dictionary<string, object?>
            {
                ["node_id"] = r.NodeId,
                ["node_name"] = r.NodeName,
            }).ToList();
            payload["pruned_orphan_ends_note"] =
                $"{prunedEnds.Count} end node(s) with no incoming connection were removed. " +
                "An end node with no input can never be reached at runtime, but it is reported as an " +
                "'isolated node' error that blocks both activation and execution. Removing it changes no " +
                "behaviour. Mention this to the user in one short sentence. Do NOT re-add them.";
        }
        return McpToolResult.Ok(payload);
    }
}
