/*
 * Runs a file node. It first builds a target list, either the configured path or a search result,
 * then applies the configured action. Copy, move and rename replace the list with their
 * destinations. The resulting paths go into the run context, except after a delete. In find-only
 * mode, the first file can optionally be summarised by AI.
 */
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 파일 노드: 경로가 정해져 있으면 그 파일을, 없으면 검색어(또는 AI 가 지시문에서 뽑은 낱말)로 검색 폴더에서
/// 찾은 파일을 대상으로 한다. 처리 유형(복사·이동·이름 변경·삭제·폴더 만들기·목록)을 실행하고, 불러오기 방식이
/// 읽기면 내용을 AI 로 요약·변환해 싣는다. 결과 경로는 <c>file_result_path(s)</c> 로 하류(메일 첨부)에 넘긴다.
/// 모든 경로는 워크플로 경로 샌드박스를 통과해야 한다.
/// </summary>
public sealed class FileExecutor : INodeExecutor
{
    private readonly IWorkflowAiClient? _ai;
    private readonly FileNodeManager _manager = new();

    public FileExecutor(IWorkflowAiClient? ai) => _ai = ai;

    public async Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        var config = node.Config;
        var send = _ai is null ? null : new WorkflowActionSender(_ai.SendWorkflowActionRequestOutcomeAsync);
        var runTag = WorkflowRunTrace.RunShort(context.RunId);

        // 대상: 설정 경로 → 검색 결과.
        var paths = new List<string>();
        var rawPath = context.ResolveTemplate(config.FilePath ?? string.Empty).Trim();
        // A configured path wins for every action except CreateDir and ListDir, which read rawPath
        // themselves. With no path, only find, copy, move, rename and delete search; for example,
        // a Delete with an empty path deletes what the search found.
        if (rawPath.Length > 0 && config.FileAction is not FileActionType.CreateDir and not FileActionType.ListDir)
            paths.Add(_manager.ValidatePath(rawPath, node.Id));
        else if (config.FileAction is null or FileActionType.Copy or FileActionType.Move or FileActionType.Rename or FileActionType.Delete)
            paths.AddRange(await SearchAsync(node, config, context, send, ct).ConfigureAwait(false));

        string actionResult;
        switch (config.FileAction)
        {
            case FileActionType.CreateDir:
            {
                // CreateDir requires a path; an empty one throws InvalidConfiguration.
                var dir = _manager.CreateDirectory(_manager.ValidatePath(Required(rawPath, node), node.Id));
                paths = [dir];
                actionResult = "created";
                break;
            }
            case FileActionType.ListDir:
            {
                // Without a path, the search folder is listed instead. Hidden entries are left
                // out.
                var dir = rawPath.Length > 0 ? _manager.ValidatePath(rawPath, node.Id)
                    : _manager.ResolveSearchDirectory(config.FileSearchDirs);
                var list = _manager.ListDirectory(dir, includeHidden: false);
                context.Store("file_list", list);
                context.Store("file_list_count", list.Count);
                paths = [dir];
                actionResult = "listed";
                break;
            }
            case FileActionType.Copy or FileActionType.Move or FileActionType.Rename:
            {
                var action = config.FileAction.Value;
                // The destination is required even when there are no sources, so a missing
                // destination throws before the loop.
                var dstRaw = Required(context.ResolveTemplate(config.FileDestination ?? string.Empty).Trim(), node);
                var results = new List<string>();
                foreach (var src in paths)
                {
                    // Each destination is resolved against its own source, then validated. An
                    // empty source list simply yields no results.
                    var dst = _manager.ValidatePath(_manager.ResolveDestination(dstRaw, src, action), node.Id);
                    results.Add(action switch
                    {
                        FileActionType.Copy => _manager.Copy(src, dst),
                        FileActionType.Move => _manager.Move(src, dst),
                        _ => _manager.Rename(src, dst),
                    });
                }
                paths = results;
                // Gives "copy", "move" or "rename".
                actionResult = action.ToString().ToLowerInvariant();
                break;
            }
            case FileActionType.Delete:
                foreach (var path in paths) _manager.Delete(path);
                actionResult = "deleted";
                break;
            default:
                // A null action only finds files: "found" or "not_found".
                actionResult = paths.Count > 0 ? "found" : "not_found";
                break;
        }

        // After a delete, the deleted paths are not published. file_result_path is set only when
        // at least one path exists.
        if (config.FileAction != FileActionType.Delete)
        {
            if (paths.Count > 0) context.Store("file_result_path", paths[0]);
            context.Store("file_result_paths", (IReadOnlyList<string>)paths);
        }
        context.Store("file_action_result", actionResult);

        // 읽기 방식이면 첫 파일을 AI 로 요약·변환한다.
        if (config.FileLoadMode is FileLoadMode.LoadIntoWorkflow or FileLoadMode.ReadAndTransform
            && config.FileAction is null && paths.Count > 0 && send is not null)
        {
            // AI reading happens only in find-only mode with a sender and a result, and it reads
            // just the first path. Mail context is empty unless FileUseMailContext is true.
            var prompt = context.ResolveTemplate(config.FileAiPrompt ?? string.Empty);
            var email = config.FileUseMailContext == true ? context.TriggerEmail : EmailEntitySnapshot.Empty;
            var summary = await _manager.SummarizeFileAsync(send, paths[0], prompt, email, ct: ct).ConfigureAwait(false);
            // An empty summary is not stored.
            if (!string.IsNullOrEmpty(summary)) context.Store("file_ai_result", summary);
        }

        Log.Information("[FileExecutor] {Node} {Action} → {Result} 대상 {Count}개 (run {Run})",
            WorkflowRunTrace.NodeLabel(node), config.FileAction?.ToString() ?? "find", actionResult, paths.Count, runTag);
        return NodeExecutionResult.ContinueResult;
    }

    private static string Required(string value, WorkflowNode node) =>
        value.Length > 0 ? value : throw WorkflowExecutionException.InvalidConfiguration(node.Id, WorkflowLocalizer.L("wf.file.error.pathRequired"));

    /// <summary>검색: 검색어(없으면 AI 가 지시문에서 뽑은 낱말)로 찾고, 형식으로 거르고, 하나·여러 개를 고른다.</summary>
    private async Task<IReadOnlyList<string>> SearchAsync(WorkflowNode node, WorkflowNodeConfig config,
        WorkflowExecutionContext context, WorkflowActionSender? send, CancellationToken ct)
    {
        var dirs = _manager.ResolveSearchDirectories(config.FileSearchDirs);
        var prompt = context.ResolveTemplate(config.FileAiPrompt ?? string.Empty);
        var keyword = context.ResolveTemplate(config.FileSearchQuery ?? string.Empty).Trim();
        // AI keyword extraction happens only when the query resolves empty, AI is enabled and the
        // prompt is non-empty.
        if (keyword.Length == 0 && config.FileAiEnabled == true && prompt.Length > 0)
            keyword = (await _manager.ExtractSearchKeywordAsync(send, prompt, ct).ConfigureAwait(false))?.Trim() ?? string.Empty;
        // No keyword means no filesystem search at all.
        if (keyword.Length == 0) return Array.Empty<string>();

        var matches = _manager.FilterByType(_manager.FindFiles(dirs, keyword), config.FileTypeGroups);
        // Zero matches trigger exactly one retry with a reformulated keyword. That retry again
        // needs AI to be enabled and a prompt.
        if (matches.Count == 0 && config.FileAiEnabled == true && prompt.Length > 0)
        {
            var retry = (await _manager.ReformulateSearchKeywordAsync(send, prompt, new[] { keyword }, ct).ConfigureAwait(false))?.Trim();
            if (!string.IsNullOrEmpty(retry))
                matches = _manager.FilterByType(_manager.FindFiles(dirs, retry), config.FileTypeGroups);
        }
        if (matches.Count == 0) return Array.Empty<string>();

        if (config.FileSelectMode == FileSelectMode.Multi)
        {
            // In Multi mode the AI picks from the matches using the mail's subject, body and
            // sender. When it picks nothing, or AI is unavailable, every match is returned.
            if (config.FileUseMailContext == true && send is not null)
            {
                var email = context.TriggerEmail;
                var picked = await _manager.SelectAttachmentsForMailAsync(send, matches, email.Subject,
                    Utilities.TextClip.Prefix(email.BodyTextForAi ?? string.Empty, 1000), email.Email ?? string.Empty, ct).ConfigureAwait(false);
                if (picked is { Count: > 0 })
                {
                    // The AI's picks and the choosing node's id are stored for later nodes.
                    context.Store("file_ai_selected_paths", picked);
                    context.Store("file_ai_selected_node", node.Id);
                    return picked;
                }
            }
            return matches.Select(m => m.Path).ToList();
        }

        // In single mode, AI picking needs more than one match. Otherwise, or when it returns
        // empty, the first match is used.
        if (config.FileAiEnabled == true && send is not null && matches.Count > 1 && prompt.Length > 0)
        {
            var best = await _manager.SelectBestMatchAsync(send, prompt, matches, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(best)) return [best];
        }
        return [matches[0].Path];
    }
}
