/*
 * Converts between workflow JSON and WorkflowDefinition while keeping values the model cannot
 * hold. Deserialize moves keys outside the known top-level, node and config key sets into JSON
 * strings stored on the definition and its nodes, then decodes the rest through private DTOs. It
 * also keeps the raw objects of nodes with unrecognized types under a reserved key. Write rebuilds
 * the DTO from the model, turns config dates back into numeric seconds, and merges the preserved
 * keys in without overriding written ones. It then adds the envelope arrays, dates and unknown
 * nodes. The public static helpers inspect, fill or carry these preserved strings between an
 * earlier and a newer definition of the same workflow, matching nodes by id and type.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lanrera.Windows.WorkflowEngine.Config;
using CoreJsonOptions = System.Text.Json.JsonSerializerOptions;
using Serilog;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowGraphSerializer
{
    /// <summary>
    /// Shared by every read and write here, including the config decoding and the re-encoding in
    /// PreserveDroppedValues, so key names and enum spellings agree in both directions.
    /// </summary>
    static readonly CoreJsonOptions Options = CreateOptions();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read. Omitting
    /// nulls matters because PreserveDroppedValues treats a key missing from the re-encoded config
    /// as a value the model dropped.
    /// </summary>
    static CoreJsonOptions CreateOptions() => new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // 열거형은 전역 스네이크 케이스로 쓰되 속성에 적힌 별칭도 따른다 — macOS 도 읽을 수 있게
        Converters = { new AttributeAwareStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    /// <summary>
    /// Reserved key inside the definition's preserved top-level fields that holds the raw objects
    /// of nodes whose type could not be parsed. Deserialize fills it and WriteNativeEnvelope
    /// empties it back into the nodes array. UnknownNodeCount reports its length, or 0 when the key
    /// is absent or not an array.
    /// </summary>
    internal const string UnknownNodesKey = "__lanreraUnknownNodes";

    // 깨진 그래프가 조용히 날아가지 않도록: 모르는 노드 개수는 호출부가 로그·알림에 쓴다
    internal static int UnknownNodeCount(WorkflowDefinition def) =>
        (ParseObject(def.UnknownWireFieldsJson)[UnknownNodesKey] as JsonArray)?.Count ?? 0;

    // 형제 앱 macOS Core WorkflowGraphSerializer 와 wire contract 일치 (Windows v1.1.0).
    // 기존 WorkflowSerializer(WorkflowDefinition 직접 직렬화)를 대체한다.
    // macOS 와 달리 UnknownFields 항목/필드/노드-config JSON
    // property override 보존(1.0.0 C5 — lossless 불변식)을 추가 보존.

    static readonly HashSet<string> TopKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "name", "description", "isEnabled", "executionCount", "successCount", "failureCount",
        "createdVia", "nodes", "connections", "edges", "updatedAt",
    };

    /// <summary>
    /// config is removed from each node before TakeUnknown runs, so it never reaches the preserved
    /// node fields. At the top level, createdAt and the envelope arrays are absent from TopKeys, so
    /// they land in the preserved fields, where WriteNativeEnvelope looks for them.
    /// </summary>
    static readonly HashSet<string> NodeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "nodeType", "name", "positionX", "positionY", "outputBranchLabels",
        "attachedToNodeId", "manuallyPositioned", "config",
    };

    // 설정 모델이 직접 읽는 키 — 나머지는 보존 칸으로 간다
    static readonly HashSet<string> ConfigKeys = typeof(WorkflowNodeConfig)
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(p => p.GetCustomAttribute<JsonIgnoreAttribute>() == null)
        .Select(p => p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
            ?? JsonNamingPolicy.CamelCase.ConvertName(p.Name))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Works on a mutable parse tree: node configs and unknown keys are cut out first, so the DTO
    /// pass sees only known keys and every NodeDto.Config comes back null. Configs are decoded
    /// separately by index. A non-object root, such as an array, becomes an empty object, giving a
    /// definition with a new Guid id and the name Untitled.
    /// </summary>
    public WorkflowDefinition Deserialize(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject ?? new JsonObject();

        // One entry per raw node, by position, so index i lines up with dto.Nodes[i] later.
        // Non-object entries get empty placeholders to keep that alignment.
        var nodeConfigs = new List<(JsonObject Config, JsonObject Raw)>();
        // Copies are taken before config and unknown keys are removed, so a node of unknown type
        // is kept in its full original form.
        var droppedNodes = new List<JsonNode?>();
        if (root["nodes"] is JsonArray rawNodes)
            foreach (var n in rawNodes)
            {
                droppedNodes.Add(n?.DeepClone());
                if (n is not JsonObject obj)
                {
                    nodeConfigs.Add((new JsonObject(), new JsonObject()));
                    continue;
                }
                var config = obj["config"] as JsonObject ?? new JsonObject();
                // Removing config here keeps the DTO pass from decoding it. DecodeConfig handles
                // it instead, with per-field recovery.
                obj.Remove("config");
                nodeConfigs.Add((config, TakeUnknown(obj, NodeKeys)));
            }

        // The node loop above has already mutated the node objects inside root; only the top-level
        // keys are split here.
        var unknown = TakeUnknown(root, TopKeys);

        var dto = root.Deserialize<WorkflowDto>(Options) ?? new WorkflowDto();

        // Absent counters become 0 and an absent isEnabled becomes true. The preserved top-level
        // string is rewritten below if unknown nodes turn up.
        var def = new WorkflowDefinition
        {
            Id = dto.Id ?? Guid.NewGuid().ToString(),
            Name = dto.Name ?? "Untitled",
            Description = dto.Description,
            IsEnabled = dto.IsEnabled ?? true,
            ExecutionCount = dto.ExecutionCount ?? 0,
            SuccessCount = dto.SuccessCount ?? 0,
            FailureCount = dto.FailureCount ?? 0,
            CreatedVia = dto.CreatedVia,
            UnknownWireFieldsJson = unknown.ToJsonString(),
        };

        // 우리가 못 읽는 노드 종류(예전 빌드하고 골라 둔 것)는 다시 적을 때 되돌아온다
        // — 조용히 사라지면 만든 사람이 자기 작업이 날아간 걸 모른다
        JsonArray? droppedOnLoad = null;

        var srcList = dto.Nodes ?? [];
        for (var i = 0; i < srcList.Count; i++)
        {
            var dtoNode = srcList[i];
            // A missing nodeType is looked up as the empty string. When the lookup fails, the node
            // is left out of the model and, if its raw form was an object, queued for
            // preservation.
            var parsedType = WorkflowNodeTypeExtensions.FromRawValue(dtoNode.NodeType ?? "");
            if (parsedType == null)
            {
                if (i < droppedNodes.Count && droppedNodes[i] is JsonObject dropped)
                    (droppedOnLoad ??= new JsonArray()).Add(dropped);
                continue;
            }
            // Falls back to empty objects if the raw list is shorter than the DTO list.
            var (rawConfig, rawNodeUnknown) = i < nodeConfigs.Count
                ? nodeConfigs[i] : (new JsonObject(), new JsonObject());
            // DecodeConfig mutates rawConfig, moving unknown and undecodable keys into
            // configUnknown.
            var config = DecodeConfig(rawConfig, out var configUnknown, dtoNode.Id);
            var nodeType = parsedType.Value;
            // A raw action_mail_edit node whose config selects Classify mode loads as
            // ActionMailClassify; other modes keep the parsed type.
            if (dtoNode.NodeType == "action_mail_edit")
            {
                if (config.MailEditMode.GetValueOrDefault() == MailEditMode.Classify)
                    nodeType = WorkflowNodeType.ActionMailClassify;
            }
            // Both preserved strings are set even when they hold only "{}", so
            // InheritUnknownFields, which fills only nulls, leaves these nodes alone.
            var node = new WorkflowNode(nodeType, dtoNode.Name)
            {
                Id = string.IsNullOrEmpty(dtoNode.Id) ? Guid.NewGuid().ToString() : dtoNode.Id!,
                Position = new WorkflowPoint(dtoNode.PositionX ?? 0, dtoNode.PositionY ?? 0),
                OutputBranchLabels = dtoNode.OutputBranchLabels,
                AttachedToNodeId = dtoNode.AttachedToNodeId,
                ManuallyPositioned = dtoNode.ManuallyPositioned ?? false,
                Config = config,
                UnknownWireFieldsJson = rawNodeUnknown.ToJsonString(),
                UnknownConfigFieldsJson = configUnknown.ToJsonString(),
            };
            def.Nodes.Add(node);
        }

        // connections wins over edges when both are present; edges is read only as an alternate
        // name for the same list.
        var srcConns = dto.Connections ?? dto.Edges ?? [];
        foreach (var dtoConn in srcConns)
        {
            // Connections missing either endpoint are skipped, while missing ids get a fresh Guid
            // and missing indexes default to 0.
            if (string.IsNullOrEmpty(dtoConn.FromNodeId) || string.IsNullOrEmpty(dtoConn.ToNodeId))
                continue;
            def.Connections.Add(new WorkflowConnection
            {
                Id = string.IsNullOrEmpty(dtoConn.Id) ? Guid.NewGuid().ToString() : dtoConn.Id!,
                FromNodeId = dtoConn.FromNodeId!,
                ToNodeId = dtoConn.ToNodeId!,
                FromOutputIndex = dtoConn.FromOutputIndex ?? 0,
                ToInputIndex = dtoConn.ToInputIndex ?? 0,
                Label = dtoConn.Label,
            });
        }

        // Called only once both lists are complete, since it receives nodes and connections
        // together.
        LayoutConnectionTool.NormalizeFilterBranches(def.Connections, def.Nodes);

        if (droppedOnLoad != null)
        {
            // 원본 형태 그대로 다시 적힌다(보존) — 지원하는 버전으로 돌아가면 그대로 살아난다
            unknown[UnknownNodesKey] = droppedOnLoad;
            // unknown was already serialized into the definition above, so it is serialized again
            // to include the dropped nodes.
            def.UnknownWireFieldsJson = unknown.ToJsonString();
            Log.Debug("[WorkflowGraph] 모르는 노드 {Count}개 — 보존해 저장 때 되돌린다 wf={Id}",
                droppedOnLoad.Count, def.Id);
        }

        return def;
    }

    // Windows 는 executionCount/createdAt/updatedAt 를 leaf 필드 덮어쓰기로 관리하므로
    // (컨트롤러 미수정 원칙) Windows 가 원하는 값이 직렬화 결과를 이긴다 (v1.1.0 스펙).
    public string Serialize(WorkflowDefinition def) => Write(def, forComparison: false);

    // AutoReloadMonitor 전용: 실행 카운터는 매 실행마다 바뀌어 자동 리로드에서 제외,
    // 봉투 날짜도 비교에서 뺀다 — 카운터만 다른 전역 리로드 방지.
    public string SerializeForComparison(WorkflowDefinition def) => Write(def, forComparison: true);

    /// <summary>
    /// BuildDto keeps the order of def.Nodes, so nodes[i] matches def.Nodes[i] when the per-node
    /// preserved strings are merged. The loop bound checks both counts.
    /// </summary>
    static string Write(WorkflowDefinition def, bool forComparison)
    {
        var dto = BuildDto(def);
        // With the counters zeroed, two definitions that differ only in run counts produce the
        // same string.
        if (forComparison) { dto.ExecutionCount = 0; dto.SuccessCount = 0; dto.FailureCount = 0; }
        var root = JsonSerializer.SerializeToNode(dto, Options) as JsonObject ?? new JsonObject();

        if (root["nodes"] is JsonArray nodes)
        {
            for (var i = 0; i < nodes.Count && i < def.Nodes.Count; i++)
            {
                if (nodes[i] is not JsonObject obj) continue;
                if (obj["config"] is JsonObject config)
                {
                    // Dates go back to numeric seconds before the preserved config keys are
                    // merged, so only values the model wrote are converted.
                    LocalDatesToNative(config);
                    MergeUnknown(config, def.Nodes[i].UnknownConfigFieldsJson);
                }
                // MergeUnknown adds only keys the DTO did not already write, so model values win
                // over preserved copies.
                MergeUnknown(obj, def.Nodes[i].UnknownWireFieldsJson);
            }
        }

        // Runs last, so unknown nodes are appended after the model's nodes and preserved top-level
        // keys fill only the gaps.
        WriteNativeEnvelope(root, def, forComparison);

        return root.ToJsonString(Options);
    }

    /// <summary>
    /// Maps the model field by field. Null model values drop out of the written JSON because of
    /// WhenWritingNull, and Edges is never set.
    /// </summary>
    static WorkflowDto BuildDto(WorkflowDefinition def) => new()
    {
        Id = def.Id,
        Name = def.Name,
        Description = def.Description,
        IsEnabled = def.IsEnabled,
        ExecutionCount = def.ExecutionCount,
        SuccessCount = def.SuccessCount,
        FailureCount = def.FailureCount,
        CreatedVia = def.CreatedVia,
        Nodes = def.Nodes.Select(n => new NodeDto
        {
            Id = n.Id,
            NodeType = n.NodeType.RawValue(),
            Name = n.Name,
            PositionX = n.Position.X,
            PositionY = n.Position.Y,
            OutputBranchLabels = n.OutputBranchLabels,
            AttachedToNodeId = n.AttachedToNodeId,
            ManuallyPositioned = n.ManuallyPositioned,
            Config = n.Config,
        }).ToList(),
        Connections = def.Connections.Select(c => new ConnectionDto
        {
            Id = c.Id,
            FromNodeId = c.FromNodeId,
            ToNodeId = c.ToNodeId,
            FromOutputIndex = c.FromOutputIndex,
            ToInputIndex = c.ToInputIndex,
            Label = c.Label,
        }).ToList(),
    };

    // 형제 앱 macOS Core WorkflowGraphSerializer.decodeConfig 와 wire contract 일치
    static WorkflowNodeConfig DecodeConfig(JsonObject raw, out JsonObject unknown, string? nodeId = null)
    {
        // Collects config keys outside ConfigKeys and, later, keys that fail to decode or that the
        // model drops. raw is changed in place.
        unknown = new JsonObject();
        foreach (var key in raw.Select(p => p.Key).ToList())
        {
            if (!ConfigKeys.Contains(key))
            {
                unknown[key] = raw[key]?.DeepClone();
                raw.Remove(key);
            }
        }
        // Numeric dates become local strings first, so numeric and string inputs reach the model
        // in the same form.
        NativeDatesToLocal(raw);

        // C3 guard: 값 하나가 디코드를 실패시켜도 모든 것이 기본값으로 돌아가지 않도록,
        // 실패한 필드만 보존해 제거하고 나머지를 다시 읽는다(최대 64번).
        // 경로가 필드를 짚지 못하면 예외를 그대로 내보낸다.
        for (var i = 0; i < 64; i++)
        {
            // Each pass either returns or removes one key, so 64 passes bound the work. For
            // example, a config with two bad keys succeeds on the third pass.
            try
            {
                var decoded = raw.Deserialize<WorkflowNodeConfig>(Options)
                    ?? new WorkflowNodeConfig();
                // Runs only on the successful pass. It compares what remains in raw with what the
                // model would write back.
                PreserveDroppedValues(raw, decoded, unknown);
                return decoded;
            }
            catch (JsonException e) when (FailedKey(e.Path, raw) is { } key)
            {
                // Reached only when FailedKey found the key in raw; any other JsonException
                // bypasses this block and leaves the method. The log shows at most the first 8
                // characters of the node id.
                Log.Warning("[WorkflowGraph] 노드 {Node} 설정 {Key} 를 읽지 못함 — 원래 값 그대로 보관하고 나머지 설정은 살린다 ({Message})",
                    nodeId != null && nodeId.Length >= 8 ? nodeId[..8] : nodeId, key, e.Message);
                // Moving the key out keeps its raw value for saving and makes the next pass see a
                // smaller object.
                unknown[key] = raw[key]?.DeepClone();
                raw.Remove(key);
            }
        }
        // Reached after 64 failed passes. Keys already moved stay in unknown, but the returned
        // config holds only model defaults.
        return new WorkflowNodeConfig();
    }

    // 디코드된 모델을 다시 직렬화해 값이 나오지 않는 원래 키는 unknown 에 보존한다
    // — 모델이 버린 값이 저장 때 사라지지 않도록.
    static void PreserveDroppedValues(JsonObject raw, WorkflowNodeConfig decoded, JsonObject unknown)
    {
        // Because nulls are omitted, model properties left null after decoding are absent from
        // enc, so their raw values count as dropped.
        if (JsonSerializer.SerializeToNode(decoded, Options) is not JsonObject enc) return;
        foreach (var (key, node) in raw.ToList())
        {
            // JSON nulls in raw are not copied. Matching is case-insensitive, and raw keeps the
            // key, so the model and unknown can both hold it; at write time MergeUnknown keeps the
            // model's value when one is written.
            if (node is not null
                && !enc.Any(p => p.Value is not null
                    && string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)))
                unknown[key] = node.DeepClone();
        }
    }

    // 예외 경로의 첫 단계($.키 또는 $['키'])에서 원래 키를 찾는다.
    // 경로 머리를 읽지 못하면 null.
    static string? FailedKey(string? path, JsonObject raw)
    {
        // Group 1 comes from the dotted form and group 2 from the bracketed form. For $['a.b'][0]
        // the name is a.b, and deeper segments are ignored.
        if (path == null || PathHead.Match(path) is not { Success: true } m) return null;
        var name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        // Returns raw's own spelling of the key, so removal works even when the path casing
        // differs. Returns null if raw has no such key.
        return raw.Select(p => p.Key)
            .FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Moves every key not in known, compared case-insensitively, from source into a new object as
    /// clones. Keys are listed first because source changes inside the loop.
    /// </summary>
    static JsonObject TakeUnknown(JsonObject source, HashSet<string> known)
    {
        var unknown = new JsonObject();
        foreach (var key in source.Select(p => p.Key).ToList())
        {
            if (!known.Contains(key))
            {
                unknown[key] = source[key]?.DeepClone();
                source.Remove(key);
            }
        }
        return unknown;
    }

    /// <summary>
    /// Parses the preserved string afresh, so the caller's string is untouched. Empty or non-object
    /// strings add nothing. Keys go in ordinal order, so the same preserved keys are always
    /// appended in the same order.
    /// </summary>
    static void MergeUnknown(JsonObject target, string? unknownJson)
    {
        if (string.IsNullOrEmpty(unknownJson) || JsonNode.Parse(unknownJson) is not JsonObject unknown) return;
        // 대소문자만 다른 키라도 이미 적힌 값이 있으면 보존 값으로 덮어쓰지 않는다
        foreach (var key in unknown.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal).ToList())
        {
            if (!target.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                var v = unknown[key];
                // A node can have only one parent, so it is detached from the parsed object before
                // it is attached to target.
                unknown.Remove(key);
                target[key] = v;
            }
        }
    }

    // 네이티브 봉투 — macOS 앱이 워크플로우 파일에 두는 배열들
    static readonly string[] NativeRequiredArrays =
        { "activationHistory", "tasks", "documents", "monitoredAccounts" };

    // 네이티브 설정 날짜: 초-참조(Swift TimeInterval) 숫자 ↔ Windows 로컬 문자열
    // (상대 문자열은 읽기 호환을 위해 통과). 키는 WorkflowNodeConfig 의 Mail 날짜 2개뿐이다.
    static readonly string[] NativeDateConfigKeys =
        { "mailQueryStartDate", "mailQueryEndDate" };
    /// <summary>
    /// Epoch for the numeric seconds used in envelope and config dates; every conversion here adds
    /// seconds to, or subtracts them from, this UTC instant.
    /// </summary>
    static readonly DateTime AppleReferenceDate =
        new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    // 예외 경로의 머리: $.키 또는 $['키']
    static readonly Regex PathHead = new(@"^\$(?:\.([^.\[]+)|\['([^']+)'\])",
        RegexOptions.Compiled);

    // 봉투 배열은 보존 칸에서 꺼내 쓰고, 없으면 빈 배열로 만든다.
    // updatedAt 은 Windows 가 가진 값이 이긴다 (v1.1.0 스펙).
    static void WriteNativeEnvelope(JsonObject root, WorkflowDefinition def, bool forComparison)
    {
        // A fresh parse, so taking keys out here leaves def.UnknownWireFieldsJson unchanged.
        var unknown = ParseObject(def.UnknownWireFieldsJson);
        // 우리가 못 읽는 노드 종류 — 지원하는 버전으로 돌아가면 그대로 살아난다
        if (Take(unknown, UnknownNodesKey) is JsonArray droppedNodes
            && root["nodes"] is JsonArray nBack)
        {
            // Elements still belong to the taken array, so they are deep-cloned before they join
            // the nodes array.
            foreach (var d in droppedNodes) nBack.Add(d?.DeepClone());
        }
        // updatedAt 은 Windows 가 원하는 updated_at 복원값이 이긴다 (v1.1.0 스펙).
        _ = Take(unknown, "updatedAt");
        // In comparison mode createdAt is discarded and updatedAt is never written, while all four
        // arrays are written, present or not. Outside comparison and without preserved arrays, no
        // dates or arrays are added, though a preserved createdAt still returns through
        // MergeUnknown.
        if (forComparison)
        {
            // 비교: 봉투 날짜(작성 시각)는 실행마다 바뀌어 리로드 판정에서 제외
            Take(unknown, "createdAt");
            foreach (var key in NativeRequiredArrays)
                root[key] = Take(unknown, key) ?? new JsonArray();
        }
        else if (HasEnvelope(unknown))
        {
            // A preserved createdAt passes through as is; otherwise the model's CreatedAt is
            // written as seconds. For example, a UTC value exactly one day after the reference
            // writes 86400.
            root["createdAt"] = Take(unknown, "createdAt") ?? AppleSeconds(def.CreatedAt);
            root["updatedAt"] = AppleSeconds(def.UpdatedAt);
            foreach (var key in NativeRequiredArrays)
                root[key] = Take(unknown, key) ?? new JsonArray();
        }
        // 나머지 보존 필드도 되돌린다 (v1.1.0 스펙: 라운드트립).
        MergeUnknown(root, unknown.ToJsonString());
    }

    /// <summary>
    /// Empty or null strings and non-object JSON give an empty object. Malformed JSON throws
    /// JsonException, which the public helpers catch.
    /// </summary>
    static JsonObject ParseObject(string? json) => !string.IsNullOrEmpty(json)
        ? JsonNode.Parse(json) as JsonObject ?? new JsonObject()
        : new JsonObject();

    /// <summary>
    /// True when any one of the four array keys is present, even if the others are missing.
    /// </summary>
    static bool HasEnvelope(JsonObject unknown)
        => NativeRequiredArrays.Any(unknown.ContainsKey);

    /// <summary>
    /// A true result means Serialize will write createdAt, updatedAt and the four arrays for this
    /// definition.
    /// </summary>
    public static bool HasNativeEnvelope(WorkflowDefinition def)
    {
        // C3: 보존 칸이 이상하면(수기 편집·복사 손상) 봉투가 없는 것으로 본다
        try { return HasEnvelope(ParseObject(def.UnknownWireFieldsJson)); }
        catch (JsonException e)
        {
            Log.Debug("[WorkflowGraph] 보존 칸을 못 읽음 — macOS 봉투를 모르는 것으로 본다 wf={Id} ({Kind})",
                ShortId(def.Id), e.GetType().Name);
            return false;
        }
    }

    // 보존 칸에 빠진 봉투 배열을 빈 배열로 채워 둔다.
    public static void EnsureNativeEnvelope(WorkflowDefinition def)
    {
        // C3: 보존 칸이 현재 오류면 아무 말 없이 지우지 않는다 — 고칠 때 되살릴 수 있도록
        JsonObject unknown;
        try { unknown = ParseObject(def.UnknownWireFieldsJson); }
        catch (JsonException e)
        {
            Log.Debug("[WorkflowGraph] 보존 칸을 못 읽어 봉투 표시를 건너뜀 wf={Id} ({Kind})",
                ShortId(def.Id), e.GetType().Name);
            return;
        }
        // When nothing is added, the stored string is left exactly as it was. A null field gets
        // all four keys and is always written.
        var added = false;
        foreach (var key in NativeRequiredArrays)
        {
            if (!unknown.ContainsKey(key)) { unknown[key] = new JsonArray(); added = true; }
        }
        if (added || def.UnknownWireFieldsJson == null)
            def.UnknownWireFieldsJson = unknown.ToJsonString();
    }

    // source 의 보존 칸에서 target 에 없는 키를 채운다 — 워크플로우 자체와, id 와 종류가
    // 같은 노드끼리. 한쪽 보존 칸을 읽지 못하면 건너뛴다.
    public static bool AbsorbPreservedFields(WorkflowDefinition target, WorkflowDefinition source)
    {
        try
        {
            var changed = false;
            // td is null when source has nothing new, so target is rewritten only when at least
            // one key was added.
            var td = AddMissing(target.UnknownWireFieldsJson, source.UnknownWireFieldsJson);
            if (td != null)
            {
                target.UnknownWireFieldsJson = td;
                changed = true;
            }
            var sourceNodes = new Dictionary<string, WorkflowNode>(StringComparer.Ordinal);
            // TryAdd keeps the first source node for a duplicated id.
            foreach (var n in source.Nodes) sourceNodes.TryAdd(n.Id, n);
            foreach (var dv in target.Nodes)
            {
                // Nodes whose id is new, or whose type differs from the source node's type,
                // receive nothing.
                if (!sourceNodes.TryGetValue(dv.Id, out var tv) || tv.NodeType != dv.NodeType) continue;
                var wd = AddMissing(dv.UnknownWireFieldsJson, tv.UnknownWireFieldsJson);
                if (wd != null)
                {
                    dv.UnknownWireFieldsJson = wd;
                    changed = true;
                }
                var cd = AddMissing(dv.UnknownConfigFieldsJson, tv.UnknownConfigFieldsJson);
                if (cd != null)
                {
                    dv.UnknownConfigFieldsJson = cd;
                    changed = true;
                }
            }
            return changed;
        }
        catch (JsonException e)
        {
            Log.Debug("[WorkflowGraph] 보존 칸 흡수 건너뜀 — 한쪽 보존 칸을 못 읽음 wf={Id} ({Kind})",
                ShortId(target.Id), e.GetType().Name);
            return false;
        }
    }

    // 보존 칸이 비어 있는(null) 워크플로우나 노드가 있으면 이전 정의에서 물려받아야 한다
    public static bool NeedsUnknownFieldInheritance(WorkflowDefinition def)
        => def.UnknownWireFieldsJson is not { } ? true
            : def.Nodes.Any(n => n.UnknownWireFieldsJson == null || n.UnknownConfigFieldsJson == null);

    // 로그에는 id 앞 8자만
    static string? ShortId(string? id) => id is { Length: >= 8 } ? id[..8] : id;

    /// <summary>
    /// Returns the merged JSON only when it added a key, and null otherwise, which callers use as
    /// the change signal. For example, target {"a":1} and source {"A":2,"b":3} give {"a":1,"b":3},
    /// because A matches a.
    /// </summary>
    static string? AddMissing(string? targetJson, string? sourceJson)
    {
        if (string.IsNullOrEmpty(sourceJson)) return null;
        var source = ParseObject(sourceJson);
        if (source.Count == 0) return null;
        var target = ParseObject(targetJson);
        var changed = false;
        foreach (var key in source.Select(p => p.Key).ToList())
        {
            if (!target.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                target[key] = source[key]?.DeepClone();
                changed = true;
            }
        }
        return changed ? target.ToJsonString() : null;
    }

    /// <summary>
    /// Unlike AbsorbPreservedFields, this copies whole strings and only into null fields, so an
    /// existing "{}" blocks inheritance. Nodes are matched by id and type, using the first previous
    /// node for each id.
    /// </summary>
    public static void InheritUnknownFields(WorkflowDefinition target, WorkflowDefinition? previous)
    {
        if (previous == null) return;
        target.UnknownWireFieldsJson ??= previous.UnknownWireFieldsJson;
        // Skips building the lookup when no node has a null field.
        if (target.Nodes.All(n => n.UnknownWireFieldsJson != null && n.UnknownConfigFieldsJson != null)) return;
        var nodes = new Dictionary<string, WorkflowNode>(StringComparer.Ordinal);
        foreach (var node in previous.Nodes) nodes.TryAdd(node.Id, node);
        foreach (var node in target.Nodes)
        {
            if (nodes.TryGetValue(node.Id, out var old) && old.NodeType == node.NodeType)
            {
                node.UnknownWireFieldsJson ??= old.UnknownWireFieldsJson;
                node.UnknownConfigFieldsJson ??= old.UnknownConfigFieldsJson;
            }
        }
    }

    /// <summary>
    /// Removal detaches the value so the caller can attach it elsewhere. A key holding JSON null
    /// returns null, just like a missing key.
    /// </summary>
    static JsonNode? Take(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var v)) return null;
        obj.Remove(key);
        return v;
    }

    /// <summary>
    /// Local values are converted to UTC first, while Unspecified values are taken as already UTC,
    /// without shifting.
    /// </summary>
    static double AppleSeconds(DateTime t) =>
        ((t.Kind switch
        {
            DateTimeKind.Utc => t,
            DateTimeKind.Local => t.ToUniversalTime(),
            _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
        }) - AppleReferenceDate).TotalSeconds;

    // 숫자(기준일 이후 초) 날짜를 문화권과 무관한 "o" 형식의 로컬 문자열로 바꾼다
    static void NativeDatesToLocal(JsonObject config)
    {
        // Key lookup is case-insensitive and the value is rewritten under raw's spelling.
        // Non-numeric values stay as they are. For example, 3600 becomes the reference instant
        // plus one hour, written with the machine's local offset.
        foreach (var name in NativeDateConfigKeys)
        {
            if (config.Select(p => p.Key).FirstOrDefault(k =>
                    string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) is { } key
                && config[key] is JsonValue v
                && v.TryGetValue<double>(out var s))
            {
                config[key] = new DateTimeOffset(AppleReferenceDate.AddSeconds(s)).ToLocalTime()
                    .ToString("o", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Strings that do not parse as dates, such as relative ones, remain strings. Parsed strings
    /// without an offset are read as local time.
    /// </summary>
    static void LocalDatesToNative(JsonObject config)
    {
        foreach (var name in NativeDateConfigKeys)
        {
            if (config[name] is JsonValue v
                && v.TryGetValue<string>(out var s)
                && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
                config[name] = (d.UtcDateTime - AppleReferenceDate).TotalSeconds;
        }
    }

    /// <summary>
    /// Every property is nullable so Deserialize can tell a missing key from false or zero and
    /// apply its own defaults.
    /// </summary>
    sealed class WorkflowDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool? IsEnabled { get; set; }
        public int? ExecutionCount { get; set; }
        public int? SuccessCount { get; set; }
        public int? FailureCount { get; set; }
        public string? CreatedVia { get; set; }
        public List<NodeDto>? Nodes { get; set; }
        public List<ConnectionDto>? Connections { get; set; }
        /// <summary>
        /// Alternate list name accepted on read; BuildDto never fills it, so writes omit it.
        /// </summary>
        public List<ConnectionDto>? Edges { get; set; }
    }

    /// <summary>
    /// Config stays null on read because Deserialize removes config from each node beforehand. On
    /// write it carries the model's config.
    /// </summary>
    sealed class NodeDto
    {
        public string? Id { get; set; }
        public string? NodeType { get; set; }
        public string? Name { get; set; }
        public double? PositionX { get; set; }
        public double? PositionY { get; set; }
        public string[]? OutputBranchLabels { get; set; }
        public string? AttachedToNodeId { get; set; }
        public bool? ManuallyPositioned { get; set; }
        public WorkflowNodeConfig? Config { get; set; }
    }

    /// <summary>
    /// Both endpoints are required on read; a connection missing either one is skipped in
    /// Deserialize.
    /// </summary>
    sealed class ConnectionDto
    {
        public string? Id { get; set; }
        public string? FromNodeId { get; set; }
        public string? ToNodeId { get; set; }
        public int? FromOutputIndex { get; set; }
        public int? ToInputIndex { get; set; }
        public string? Label { get; set; }
    }
}
