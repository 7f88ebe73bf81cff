using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.Alarm;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Models;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// 연결 무결성 점검 도구. 워크플로 노드의 경로·시트 필드가 가리키는 연결(입력·출력)이
    /// 여전히 살아 있는지 검증하고, 발견된 끊김을 알람 센터(그룹=워크플로)로 알린다.
    ///
    /// 알람은 지문이 바뀔 때만 새로 울리고, 발견이 없으면 지문이 소거된다.
    ///
    /// 설계 결정: 필드에 토큰({{…}})이 섞여 있으면 판정 불가로 보고 점검에서 뺀다.
    /// </summary>
    public static class LinkIntegrityTool
    {
        /// <summary>
        /// 끊긴 연결 알람의 컨텍스트 키. 발견 참조(ContextPayload)는 node/field/target/reason —
        /// 워크플로 id는 알람의 WorkflowId로 실린다.
        /// </summary>
        public const string ContextKey = "link_check_broken";

        /// <summary>알람 아이콘(HIG SF Symbols).</summary>
        public const string AlarmIcon = "link.badge.plus";

        /// <summary>macOS 볼륨 마운트 경로 접두사.</summary>
        private const string MacVolumesPrefix = "/Volumes/";

        /// <summary>
        /// 끊김 사유 판정분(기계 식별용 JSON 원문).
        /// </summary>
        public static string RawValue(Reason reason)
        {
            // These strings go into the alarm payload and the fingerprints; renaming one changes
            // the stored fingerprints and re-raises alarms for existing breaks.
            return reason switch
            {
                Reason.FileMissing => "fileMissing",
                Reason.VolumeNotMounted => "volumeNotMounted",
                Reason.ParentUnreachable => "parentUnreachable",
                Reason.ParentNotWritable => "parentNotWritable",
                Reason.SheetUnreadable => "sheetUnreadable",
                _ => "unknown",
            };
        }

        /// <summary>
        /// 끊김 사유 → 지역화 키(사용자 표시 때 언어별로 조회).
        /// </summary>
        public static string ReasonKey(Reason reason)
        {
            return reason switch
            {
                Reason.FileMissing => "wf.linkCheck.reason.fileMissing",
                Reason.VolumeNotMounted => "wf.linkCheck.reason.volumeNotMounted",
                Reason.ParentUnreachable => "wf.linkCheck.reason.parentUnreachable",
                Reason.ParentNotWritable => "wf.linkCheck.reason.parentNotWritable",
                Reason.SheetUnreadable => "wf.linkCheck.reason.sheetUnreadable",
                _ => "wf.linkCheck.reason.fileMissing",
            };
        }
        public static string LocalizedText(Reason reason)
        {
            // An enum value outside the known ones falls back to the fileMissing text, while
            // RawValue returns "unknown" for it.
            return WorkflowLocalizer.L(ReasonKey(reason));
        }

        /// <summary>
        /// 연결 필드의 점검 방향.
        /// </summary>
        public enum Direction
        {
            /// <summary>읽는 쪽 — 존재해야 한다.</summary>
            Input,

            /// <summary>쓰는 쪽 — 도달(쓰기 가능)해야 한다.</summary>
            Output,
        }

        /// <summary>
        /// 경로 필드 정의 — 필드명 → 설정값 해소. 시트 필드는 SheetIntegrityTool.SheetReferences가 맡는다.
        /// </summary>
        private static readonly (string Name, Func<WorkflowNodeConfig, string?> Get)[]
            PathFields =
            {
                ("dataSheetImportPath", c => c.DataSheetImportPath),
                ("filePath", c => c.FilePath),
                ("fileDestination", c => c.FileDestination),
                ("attachmentCustomPath", c => c.AttachmentCustomPath),
                ("webCrawlDownloadPath", c => c.WebCrawlDownloadPath),
                ("documentExportPath", c => c.DocumentExportPath)
            };

        /// <summary>
        /// 필드의 점검 방향. 노드가 워크플로에 있으므로 유효 동작 모드를 해소할 수 있다
        /// (자동은 바인딩 연결 유무로, 명시 모드는 그대로). null은 점검 제외(사용자 지정이
        /// 아닌 첨부 폴더, 알려진 경로 필드가 아닌 명칭 등)다.
        /// </summary>
        public static Direction? ResolveDirection(string field, WorkflowNode node, WorkflowDefinition workflow)
        {
            var config = node.Config;
            switch (field)
            {
                case "dataSheetImportPath":
                    // UpdateField writes into an existing sheet file, so it is checked as an input
                    // that must already exist, before any mode resolution.
                    if (config.DataSheetWriteMode == DataSheetWriteMode.UpdateField) return Direction.Input;
                    var connections = workflow.Connections;
                    var mode = SheetModeTool.ResolveMode(
                        config.DataSheetMode,
                        WorkflowBindingConnectionExtensions.HasIncomingBindingConnection(node, connections),
                        WorkflowBindingConnectionExtensions.HasOutgoingBindingConnection(node, connections),
                        SheetModeTool.LegacyMode(config.DataSheetAction));
                    // Only the default resolved mode is treated as reading; every other mode
                    // checks the path as a write target.
                    return mode == default ? Direction.Input : Direction.Output;
                case "filePath":
                    // With no file action set, the field is skipped; unlisted actions are skipped
                    // as well.
                    if (config.FileAction is not { } action) return null;
                    return action switch
                    {
                        FileActionType.CreateDir => Direction.Output,
                        FileActionType.Copy or FileActionType.Move or FileActionType.Rename
                            or FileActionType.Delete or FileActionType.ListDir => Direction.Input,
                        _ => null,
                    };
                case "fileDestination":
                    return Direction.Output;
                case "attachmentCustomPath":
                    // The attachment path is checked only when the Custom save directory is
                    // selected; other choices return null and are skipped.
                    return config.AttachmentSaveDir == FileSearchDir.Custom ? Direction.Output : null;
                case "webCrawlDownloadPath":
                    return Direction.Output;
                case "documentExportPath":
                    return Direction.Output;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 원문 경로를 파일시스템 판정용 후보 목록(1순위가 원본)으로 정규화.
        /// ~ 확장 → 정규화 → 링크 대상 해소 → 유니코드 등가물(NFC·NFD) 순이고 중복은
        /// 제거한다. 후보 중 하나라도 존재하면 살아 있는 것으로 본다.
        /// </summary>
        public static List<string> NormalizedCandidates(string raw)
        {
            var candidates = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return candidates;
            // The JSON escape is undone before tilde expansion, so "~\/x" becomes "~/x" and is
            // expanded. For example, "~/Docs" becomes the profile folder combined with "Docs".
            var expanded = ExpandTilde(raw.Replace("\\/", "/")); // JSON 이스케이프(\/) 해제
            string? fullPath;
            try { fullPath = Path.GetFullPath(expanded); }
            catch (Exception exc)
            {
                // If GetFullPath throws, the expanded text is still checked, so a malformed path
                // is reported rather than skipped.
                fullPath = expanded;
                Serilog.Log.Debug("[LinkIntegrity] 경로 정규화 실패 — 원문을 후보로 code={Code}",
                    exc.GetType().Name);
            }
            var resolved = ResolveLink(fullPath);
            // The order fixes candidate priority: the full path comes first, and callers use
            // candidates[0] for volume and output checks. Ordinal dedupe drops NFC or NFD forms
            // that are identical to it.
            foreach (var c in new[]
                     {
                         fullPath, resolved, Normalize(fullPath, NormalizationForm.FormC),
                         Normalize(fullPath, NormalizationForm.FormD)
                     })
            {
                if (!string.IsNullOrEmpty(c) && !candidates.Contains(c, StringComparer.Ordinal))
                    candidates.Add(c);
            }
            return candidates;
        }

        /// <summary>선행 ~ 를 사용자 홈 폴더로 확장한다(~ 단독 또는 ~/, ~\ 만).</summary>
        private static string ExpandTilde(string path)
        {
            if (path.Length == 0 || path[0] != '~') return path;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home)) return path;
            if (path.Length == 1) return home;
            // Only "~" followed by a separator is expanded; "~name" forms are returned unchanged.
            if (path[1] == '/' || path[1] == '\\') return Path.Combine(home, path[2..]);
            return path;
        }

        private static string ResolveLink(string path)
        {
            try
            {
                // When no file exists, a DirectoryInfo is used even for a missing path;
                // ResolveLinkTarget then returns null and the path is kept.
                FileSystemInfo info = File.Exists(path) ? new FileInfo(path) : new DirectoryInfo(path);
                return info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? path;
            }
            catch (Exception exc)
            {
                Serilog.Log.Debug("[LinkIntegrity] 링크 대상 해소 실패 — 입력 경로 그대로 code={Code}", exc.GetType().Name);
                return path; // 해소할 수 없으면 입력 경로 그대로 — 존재/도달 점검이 판정
            }
        }

        private static string Normalize(string value, NormalizationForm form)
        {
            try { return value.Normalize(form); }
            catch (Exception exc)
            {
                Serilog.Log.Debug("[LinkIntegrity] 유니코드 정규화 실패 — 입력 그대로 form={Form} code={Code}",
                    form, exc.GetType().Name);
                return value;
            }
        }

        /// <summary>
        /// 경로가 마운트되지 않은 볼륨(/Volumes/&lt;볼륨&gt; 또는 존재하지 않는 경로 루트)에 있으면
        /// 그 볼륨 이름을, 아니면 null을 돌려준다.
        /// </summary>
        public static string? UnmountedVolumeName(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (path.StartsWith(MacVolumesPrefix, StringComparison.Ordinal))
            {
                var rest = path[MacVolumesPrefix.Length..];
                var slash = rest.IndexOf('/');
                var name = slash < 0 ? rest : rest[..slash];
                // "/Volumes/" alone or "/Volumes//x" gives an empty name, which is not treated as
                // a volume.
                if (name.Length == 0) return null;
                var mount = MacVolumesPrefix + name;
                // A volume counts as unmounted only when neither a directory nor a file exists at
                // /Volumes/<name>. For "/Volumes/Backup/a.txt" the name is "Backup".
                return !Directory.Exists(mount) && !File.Exists(mount) ? name : null;
            }
            try
            {
                var root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root)) return null;
                if (Directory.Exists(root)) return null; // 드라이브·루트는 존재
                // For "E:\\data" with no E: drive, this returns "E:".
                return root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception exc)
            {
                Serilog.Log.Debug("[LinkIntegrity] 경로 루트 판정 실패 — 볼륨 판정 생략 code={Code}",
                    exc.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// 읽기 방향 경로 점검 — 후보 중 하나라도 존재하면 null. 볼륨 판정은 원본 후보로
        /// 한다.
        /// </summary>
        public static Reason? InspectInputPath(string? raw)
        {
            var candidates = NormalizedCandidates(raw);
            if (candidates.Count == 0) return null;
            if (candidates.Any(p => File.Exists(p) || Directory.Exists(p))) return null;
            // The volume check uses the first candidate only, while existence accepts any
            // candidate; a file found under an NFD spelling still counts as present.
            return UnmountedVolumeName(candidates[0]) != null
                ? Reason.VolumeNotMounted
                : Reason.FileMissing;
        }

        /// <summary>
        /// 쓰기 방향 도달성 점검 — 대상에서 존재하는 조상까지 걸어 올라가 거기서 쓰기 시험;
        /// null이면 도달 가능. 마운트되지 않은 볼륨은 먼저 따로 판정한다.
        /// </summary>
        public static Reason? InspectOutputPath(string? raw)
        {
            var candidates = NormalizedCandidates(raw);
            if (candidates.Count == 0) return null;
            var target = candidates[0];
            // An unmounted volume is reported before the upward walk; otherwise the walk would
            // stop at "/" or "/Volumes" and report ParentUnreachable or a write failure instead.
            if (UnmountedVolumeName(target) != null) return Reason.VolumeNotMounted;
            for (var dir = target; !string.IsNullOrEmpty(dir); dir = ParentOf(dir))
            {
                // The walk never tests "/" itself, so a target whose only existing ancestor is the
                // Unix root is reported as ParentUnreachable.
                if (dir == "/") break;
                if (Directory.Exists(dir))
                    return IsDirectoryWritable(dir) ? null : Reason.ParentNotWritable;
            }
            return Reason.ParentUnreachable;
        }

        private static string? ParentOf(string path)
        {
            try { return Path.GetDirectoryName(path); }
            catch (Exception exc)
            {
                Serilog.Log.Debug("[LinkIntegrity] 상위 폴더 계산 실패 — 거기서 멈춤(도달 불가로 판정) code={Code}",
                    exc.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// 디렉터리 쓰기 가능 시험 — 이름이 충돌하지 않는 임시 파일을 만들고 닫을 때 지운다.
        /// 오류는 보수적으로 쓰기 불가로 본다.
        /// </summary>
        private static bool IsDirectoryWritable(string directory)
        {
            try
            {
                // The random GUID name together with CreateNew makes sure the probe never opens or
                // overwrites an existing file.
                var probe = Path.Combine(directory, ".lanrera-linkcheck-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                           bufferSize: 1, options: FileOptions.DeleteOnClose))
                { }
                return true;
            }
            catch (Exception exc)
            {
                Serilog.Log.Debug("[LinkIntegrity] 쓰기 시험 실패 — 쓸 수 없음으로 판정 code={Code}",
                    exc.GetType().Name);
                // Any exception, including permission or IO errors, counts as not writable, so a
                // transient error reports ParentNotWritable.
                return false;
            }
        }

        /// <summary>
        /// 워크플로 집합 전수 점검. 시트 로딩 가능 여부는 호출자가 넘긴 sheetLoadable로
        /// 판정한다. 순서는 워크플로 순회·노드·필드 선언 순.
        /// </summary>
        public static List<Finding> Scan(
            IEnumerable<WorkflowDefinition> workflows,
            Func<string, string, bool> sheetLoadable)
        {
            var findings = new List<Finding>();
            if (workflows is null) return findings;
            // 워크플로·시트별 조회 캐시
            var sheetLoadCache = new Dictionary<string, bool>(StringComparer.Ordinal);
            bool IsSheetLoadable(string workflowId, string sheetId)
            {
                // Ids joined with '|' form the cache key, so each workflow and sheet pair calls
                // sheetLoadable at most once per Scan; ids containing '|' could collide.
                var cacheKey = workflowId + "|" + sheetId;
                if (sheetLoadCache.TryGetValue(cacheKey, out var cached)) return cached;
                var loadable = sheetLoadable(workflowId, sheetId);
                sheetLoadCache[cacheKey] = loadable;
                return loadable;
            }
            foreach (var workflow in workflows)
            {
                if (workflow is null) continue;
                foreach (var node in workflow.Nodes)
                {
                    if (node is null) continue;
                    foreach (var (fieldName, getter) in PathFields)
                    {
                        // The value is trimmed before checking, so a whitespace-only field is
                        // skipped and a finding's Target holds the trimmed text.
                        var raw = getter(node.Config)?.Trim();
                        // Token checking happens before direction resolution, so a field with a
                        // template token is never tested, whatever its mode.
                        if (string.IsNullOrEmpty(raw) || raw.Contains("{{", StringComparison.Ordinal)) continue; // 토큰 포함은 판정 불가 — 평가하지 않는다
                        var direction = ResolveDirection(fieldName, node, workflow);
                        if (direction is null) continue;
                        var reason = direction == Direction.Input
                            ? InspectInputPath(raw)
                            : InspectOutputPath(raw);
                        if (reason is not { } r) continue;
                        findings.Add(new Finding(
                            workflow.Id, workflow.Name, node.Id, node.Name, fieldName, raw, r));
                    }
                    foreach (var (field, rawSheet) in SheetIntegrityTool.SheetReferences(node.Config))
                    {
                        var sheetId = rawSheet.Trim();
                        if (sheetId.Length == 0) continue;
                        if (sheetId.Contains("{{", StringComparison.Ordinal)) continue;
                        // References with the linked-file: prefix are skipped here; only plain
                        // sheet ids are passed to sheetLoadable.
                        if (sheetId.StartsWith("linked-file:", StringComparison.Ordinal)) continue;
                        if (IsSheetLoadable(workflow.Id, sheetId)) continue;
                        findings.Add(new Finding(
                            workflow.Id, workflow.Name, node.Id, node.Name, field, sheetId,
                            Reason.SheetUnreadable));
                    }
                }
            }
            return findings;
        }

        /// <summary>
        /// 워크플로 연결 무결성 끊김 1건의 식별 정보. 지문은 판정이 바뀌면 달라지는 문자열이다.
        /// </summary>
        public sealed record Finding(
            string WorkflowId,
            string? WorkflowName,
            string NodeId,
            string? NodeName,
            string Field,
            string Target,
            Reason Reason)
        {
            /// <summary>
            /// 알람 컨텍스트 페이로드 — 노드는 id가 아닌 이름(node), 사유는 기계 식별 원문(reason).
            /// </summary>
            public Dictionary<string, string> ContextPayload => new()
            {
                ["node"] = NodeName,
                ["field"] = Field,
                ["target"] = Target,
                ["reason"] = RawValue(Reason)
            };

            /// <summary>
            /// Fields are joined with '|', so a target or id containing '|' can produce the same
            /// fingerprint for two different findings; changing the field order or the reason text
            /// changes every stored fingerprint and re-raises alarms once.
            /// </summary>
            public string Fingerprint => $"{WorkflowId}|{NodeId}|{Field}|{Target}|{RawValue(Reason)}";
        }

        /// <summary>
        /// 끊김 발견이 산출한 알람 1건의 전달 데이터(제목·본문과 그 지역화 키·인자).
        /// </summary>
        public sealed record LinkAlarm(
            string Title,
            string Body,
            string Icon,
            string TitleKey,
            string[]? TitleArgs,
            string BodyKey,
            string[]? BodyArgs,
            string WorkflowId);

        /// <summary>
        /// 지문 판정으로 알람 1건을 만든다 — 발견 없음 → 지문 소거 후 null, 동일
        /// 지문 → null, 새 지문 → 지문 기록 후 알람 데이터. workflowId/workflowName은
        /// 실행 직전 점검의 대상 워크플로다.
        /// </summary>
        public static LinkAlarm? RaiseAlarm(
            IReadOnlyList<Finding> findings, Scope scope, Func<string, string?> readFingerprint,
            Action<string, string?> writeFingerprint,
            string? workflowId = null, string? workflowName = null)
        {
            if (findings is null || findings.Count == 0)
            {
                // Clearing on zero findings means that if the same links break again later, the
                // alarm is raised again instead of being suppressed by an old fingerprint.
                ClearFingerprint(scope, workflowId, writeFingerprint);
                return null;
            }
            // Sorting makes the fingerprint independent of scan order, so the same set of findings
            // reached in a different workflow or node order is still suppressed. Duplicate
            // findings stay in the joined string, so a repeat changes it.
            var fingerprint = string.Join("\n", findings.Select(f => f.Fingerprint).OrderBy(s => s, StringComparer.Ordinal));
            var key = FingerprintKey(scope, workflowId);
            var stored = readFingerprint(key);
            if (string.Equals(stored, fingerprint, StringComparison.Ordinal))
            {
                Serilog.Log.Debug("[LinkIntegrity] 동일 끊김 지문 — 알람 억제 ({Count}건)", findings.Count);
                return null; // 억제 — 지문이 바뀔 때만 재알림
            }
            // The fingerprint is written before the alarm is built, so a later failure in
            // localization still leaves this set recorded and the next identical scan stays
            // silent.
            writeFingerprint(key, fingerprint);
            // The title and body describe only findings[0], in scan order, while the count in
            // bodyMultiple covers all findings.
            var first = findings[0];
            var titleKey = string.Empty;
            string[]? titleArgs = null;
            string bodyKey;
            string[] bodyArgs;
            if (scope == Scope.Startup)
            {
                // An empty titleArgs sends Startup titles through the no-argument L overload
                // further down.
                titleArgs = [];
                var volumeName = first.Reason == Reason.VolumeNotMounted
                    ? UnmountedVolumeName(NormalizedCandidates(first.Target).FirstOrDefault() ?? first.Target)
                    : null;
                if (volumeName is not null)
                {
                    titleKey = "wf.linkCheck.alarm.volumeTitle";
                    bodyKey = "wf.linkCheck.alarm.volumeBody";
                    bodyArgs = [volumeName, first.Target];
                }
                else if (findings.Count == 1)
                {
                    titleKey = "wf.linkCheck.alarm.title";
                    bodyKey = "wf.linkCheck.alarm.bodySingle";
                    bodyArgs = [first.Target, first.WorkflowName];
                }
                else
                {
                    titleKey = "wf.linkCheck.alarm.title";
                    bodyKey = "wf.linkCheck.alarm.bodyMultiple";
                    bodyArgs = [findings.Count.ToString(CultureInfo.CurrentCulture), first.Target];
                }
            }
            else
            {
                titleKey = "wf.linkCheck.prerun.title";
                // An explicit workflowName takes precedence over the name stored in the first
                // finding.
                titleArgs = [workflowName ?? first.WorkflowName];
                bodyKey = "wf.linkCheck.prerun.body";
                bodyArgs = [first.NodeName, first.Target, LocalizedText(first.Reason)];
            }
            Serilog.Log.Warning("[LinkIntegrity] 끊긴 연결 {Count}건 — {Detail}",
                findings.Count,
                string.Join(", ", findings.Take(20).Select(f => $"{WorkflowRunTrace.RunShort(f.WorkflowId ?? string.Empty)}/{WorkflowRunTrace.RunShort(f.NodeId ?? string.Empty)}/{f.Field}={RawValue(f.Reason)}")));
            string title;
            if (titleArgs is not null && titleArgs.Length > 0) { var fmt = titleKey; object[] args = titleArgs; title = WorkflowLocalizer.L(fmt, args); }
            else title = WorkflowLocalizer.L(titleKey);
            string body;
            {
                var fmt = bodyKey; object[] args = bodyArgs; body = WorkflowLocalizer.L(fmt, args);
            }
            return new LinkAlarm(title, body, AlarmIcon, titleKey, titleArgs, bodyKey, bodyArgs, first.WorkflowId);
        }
        /// <summary>
        /// 알람 지문 기억 키 — 시동(startup)과 실행 직전(워크플로별)은 서로의 소거·기억을
        /// 덮어쓰지 않도록 분리한다.
        /// </summary>
        public static string FingerprintKey(Scope scope, string? workflowId) =>
            scope == Scope.Startup
                ? "lanrera.linkCheck.fingerprint.startup"
                : "lanrera.linkCheck.fingerprint.preRun." + (workflowId ?? "-");

        /// <summary>발견 0건 → 범위의 지문 기억을 소거한다.</summary>
        private static void ClearFingerprint(Scope scope, string? workflowId, Action<string, string?> writeFingerprint) =>
            writeFingerprint(FingerprintKey(scope, workflowId), null);

        /// <summary>
        /// 지문 판정으로 알람을 만들고 표시까지 한다 — 지문 저장소와 표시 훅은 hooks로 바꿀 수 있다.
        /// </summary>
        public static LinkAlarm? RaiseAndShowAlarm(
            IReadOnlyList<Finding> findings,
            Scope scope,
            LinkCheckHooks hooks,
            string? workflowId = null,
            string? workflowName = null)
        {
            // A null Fingerprints hook falls back to the shared store, so tests that pass no store
            // share state with the app.
            var fingerprints = hooks.Fingerprints ?? LinkCheckFingerprintStore.Shared;
            var alarm = RaiseAlarm(
                findings,
                scope,
                fingerprints.Read,
                (key, value) => fingerprints.Write(key, value),
                workflowId,
                workflowName);
            if (alarm is null) return null;
            // Show runs only when RaiseAlarm returns an alarm, so suppressed or empty scans
            // display nothing.
            var show = hooks.Show ?? (item => ShowInAlarmCenter(item));
            show(alarm);
            return alarm;
        }

        /// <summary>
        /// 알람을 알람 센터의 워크플로 그룹에 표시한다.
        /// </summary>
        public static void ShowInAlarmCenter(LinkAlarm alarm) => WorkflowAlarmCenter.Shared.Show(alarm.Title, alarm.Body, alarm.Icon, AlarmGroup.Workflow);
        public sealed record LinkCheckHooks(
            Func<string, string, bool> SheetLoadable,
            LinkCheckFingerprintStore? Fingerprints = null,
            Action<LinkAlarm>? Show = null);

        public enum Reason
        {
            FileMissing, VolumeNotMounted, ParentUnreachable, ParentNotWritable, SheetUnreadable
        }

        public enum Scope
        {
            Startup,  // 앱 시동 전수 점검
            PreRun    // 워크플로 1건 실행 직전
        }
    }
}
