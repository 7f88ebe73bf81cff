/*
 * Turns a workflow node's config, read through NodeEditContext, into view data for the settings
 * panels: visibility flags, labels, option lists and editable rows. Each returned row or option
 * carries callbacks that write edits back through ctx.Commit. ctx.Rebuild is invoked after changes
 * that alter which fields or rows are shown, such as a new body type or a deleted row. Most list
 * edits copy the current list, change the copy and commit the whole list. Rows find their item
 * again by a captured index. Headers, query parameters and form fields all use one generic row
 * builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
namespace Lanrera.Windows.Views.Workflow.SettingsPanels
{
    /// <summary>
    /// 节点设置面板使用的编辑辅助方法
    /// （键值行编辑、下拉选项生成、认证类型 / 请求体字段元数据、邮件编辑动作列表）。
    /// </summary>
    public static partial class NodeSettingsAssist
    {
        // 按认证类型决定要显示的字段与文案。
        internal static Lanrera.Windows.Views.Workflow.SettingsPanels.ApiAuthFieldsView ApiAuthFields(
            NodeEditContext ctx)
        {
            // A null auth type is handled like None. Only BearerToken, ApiKey and OAuth2 show the
            // key or token field, and OAuth2 also shows its own fields. The two Lanrera session
            // types show only a hint key.
            switch (ctx.Node.Config.ApiAuthType ?? ApiAuthType.None)
            {
                case ApiAuthType.BearerToken:
                    return new(ShowToken: true, ShowUsernamePassword: false, ShowOAuth2: false, HintKey: null,
                               TokenLabel: "Token", TokenPlaceholder: "Bearer token");
                // Basic auth hides the token field and shows username and password instead. The
                // token label and placeholder keep the same defaults as the None case.
                case ApiAuthType.BasicAuth:
                    return new(ShowToken: false, ShowUsernamePassword: true, ShowOAuth2: false, HintKey: null,
                               TokenLabel: "Token", TokenPlaceholder: "Bearer token");
                case ApiAuthType.ApiKey:
                    return new(ShowToken: true, ShowUsernamePassword: false, ShowOAuth2: false, HintKey: "wf.module.api.apiKeyHint",
                               TokenLabel: "API Key", TokenPlaceholder: "API Key");
                case ApiAuthType.OAuth2:
                    return new(ShowToken: true, ShowUsernamePassword: false, ShowOAuth2: true, HintKey: null,
                               TokenLabel: "Access Token", TokenPlaceholder: "Access Token");
                case ApiAuthType.LanreraSession:
                    return new(ShowToken: false, ShowUsernamePassword: false, ShowOAuth2: false,
                               HintKey: "wf.settings.apiRequest.lanreraSessionHint",
                               TokenLabel: "Token", TokenPlaceholder: "Bearer token");
                case ApiAuthType.LanreraMailAccess:
                    return new(ShowToken: false, ShowUsernamePassword: false, ShowOAuth2: false,
                               HintKey: "wf.settings.apiRequest.lanreraMailAccessHint",
                               TokenLabel: "Token", TokenPlaceholder: "Bearer token");
                // Reached for None, which also covers a null auth type, and for any value not
                // listed above. In that case every field is hidden and there is no hint.
                default:
                    return new(ShowToken: false, ShowUsernamePassword: false, ShowOAuth2: false, HintKey: null,
                               TokenLabel: "Token", TokenPlaceholder: "Bearer token");
            }
        }

        // 请求体类型下拉。
        internal static IReadOnlyList<NodeOption> ApiBodyTypes(NodeEditContext ctx) => Project(
            ctx.Node.Config.ApiBodyType ?? ApiBodyType.None,
            getLabel: v => WorkflowConfigEnumUI.DisplayName(v),
            setValue: v =>
            {
                // Rebuild follows the commit because the new body type changes what ApiBodyFields
                // returns, so the panel must be laid out again.
                ctx.Commit(cfg => cfg.ApiBodyType = v);
                ctx.Rebuild?.Invoke();
            });

        internal static Lanrera.Windows.Views.Workflow.SettingsPanels.ApiBodyFieldsView ApiBodyFields(
            NodeEditContext ctx)
        {
            // A null body type is handled like None, so no body editor is shown.
            switch (ctx.Node.Config.ApiBodyType ?? ApiBodyType.None)
            {
                // Json and Raw share the multiline text editor, and the two form encodings share
                // the key/value table.
                case ApiBodyType.Json:
                case ApiBodyType.Raw:
                    return new(ShowRawMultiline: true, ShowFormItems: false, ShowBinaryPath: false);
                case ApiBodyType.FormData:
                case ApiBodyType.FormUrlEncoded:
                    return new(ShowRawMultiline: false, ShowFormItems: true, ShowBinaryPath: false);
                case ApiBodyType.Binary:
                    return new(ShowRawMultiline: false, ShowFormItems: false, ShowBinaryPath: true);
                default:
                    return new(ShowRawMultiline: false, ShowFormItems: false, ShowBinaryPath: false);
            }
        }

        // Content-Type 提示 UI 的文案，映射单个请求体类型。
        internal static string ApiContentTypeLabel(NodeEditContext ctx) => ctx.Node.Config.ApiBodyType switch
        {
            ApiBodyType.Json => "application/json",
            ApiBodyType.FormData => "multipart/form-data",
            ApiBodyType.FormUrlEncoded => "application/x-www-form-urlencoded",
            ApiBodyType.Raw => "text/plain",
            ApiBodyType.Binary => "application/octet-stream",
            _ => "application/json",
        };

        // 请求体类型的胶囊选择器。
        internal static IReadOnlyList<NodeOption> ApiBodyTypeChips(NodeEditContext ctx)
        {
            // Read once, so each chip's Selected flag is fixed when the list is built.
            var cur = ctx.Node.Config.ApiBodyType ?? ApiBodyType.None;

            // Only these four types get chips. If the config holds Raw or Binary, no chip is
            // marked selected.
            return new[] { ApiBodyType.None, ApiBodyType.Json, ApiBodyType.FormData, ApiBodyType.FormUrlEncoded }
                .Select(v => new NodeOption(v.ToString(), WorkflowConfigEnumUI.DisplayName(v), "", "", "", v == cur,
                    () => { ctx.Commit(cfg => cfg.ApiBodyType = v); ctx.Rebuild?.Invoke(); }))
                .ToList();
        }

        // ---------- 请求头 / 查询参数 ----------

        // 支撑 KeyValueRowsView 的共享内联值编辑器。
        private static IReadOnlyList<KeyValueRowView> KeyValueRows<T>(
            Func<List<T>> getList,
            Action<List<T>> commitList,
            Action rebuild,
            Func<T, string> getKey, Func<T, string> getValue,
            Action<T, string> setKey, Action<T, string> setValue,
            Func<T, bool>? getEnabled = null, Action<T, bool>? setEnabled = null)
        {
            // A null list produces no rows rather than an error.
            var src = getList() ?? new List<T>();
            // Capacity is preset to the item count because the loop adds one row per item.
            var rows = new List<KeyValueRowView>(src.Count);

            for (var i = 0; i < src.Count; i++)
            {
                // Each row keeps only its index, not the item. Every callback re-reads the current
                // list by that index, so a delete rebuilds the rows: a row built before another row
                // was deleted would act on a different item, or go out of range.
                var idx = i; // 捕获
                // Without getEnabled every row reports enabled. Without both enable accessors,
                // ToggleEnabled does nothing.
                rows.Add(new KeyValueRowView(
                    Key: getKey(src[idx]),
                    Value: getValue(src[idx]),
                    SetKey: v =>
                    {
                        // The list is copied before the change, so commitList always receives a
                        // new list instance instead of the one it read.
                        var l = getList()!.ToList();
                        setKey(l[idx], v);
                        commitList(l);
                    },
                    SetValue: v =>
                    {
                        var l = getList()!.ToList();
                        setValue(l[idx], v);
                        commitList(l);
                    },
                    Delete: () =>
                    {
                        // Delete tolerates a null list and a stale index. The guard skips RemoveAt
                        // when idx is no longer inside the list.
                        var l = getList()?.ToList() ?? new List<T>();
                        if (idx < l.Count) l.RemoveAt(idx);
                        commitList(l);
                        // Rebuild is required because later items shift down. For example, with
                        // rows 0, 1 and 2, deleting row 0 moves the old item 1 to index 0, and the
                        // old row 1 would then edit the old item 2.
                        rebuild();
                    },
                    IsEnabled: getEnabled?.Invoke(src[idx]) ?? true,
                    ToggleEnabled: () =>
                    {
                        // Toggling needs both the reader and the writer. If either is missing, the
                        // row stays as it is.
                        if (getEnabled == null || setEnabled == null) return;
                        var l = getList()!.ToList();
                        // Flips the value read from the current list, not the IsEnabled snapshot
                        // taken when the row was built. A stale row therefore still toggles the
                        // real current state.
                        setEnabled(l[idx], !getEnabled(l[idx]));
                        commitList(l);
                    }));
            }

            return rows;
        }

        // 支撑 API 详情左中列的请求头列表。
        internal static IReadOnlyList<KeyValueRowView> ApiHeaderRows(NodeEditContext ctx) => KeyValueRows(
            getList: () => ctx.Node.Config.ApiHeaders,
            commitList: l => ctx.Commit(cfg => cfg.ApiHeaders = l),
            rebuild: () => ctx.Rebuild?.Invoke(),
            getKey: h => h.Key, getValue: h => h.Value,
            setKey: (h, v) => h.Key = v, setValue: (h, v) => h.Value = v,
            getEnabled: h => h.IsEnabled, setEnabled: (h, on) => h.IsEnabled = on);

        /// <summary>
        /// Appends one blank header. Unlike Delete, this method does not invoke ctx.Rebuild itself.
        /// </summary>
        internal static void AddApiHeader(NodeEditContext ctx)
        {
            // A null header list starts as a new empty list, so the first add works.
            var list = ctx.Node.Config.ApiHeaders?.ToList() ?? new List<ApiHeader>();
            list.Add(new ApiHeader());
            ctx.Commit(cfg => cfg.ApiHeaders = list);
        }

        // 支撑 API 详情左中列的查询参数列表。
        internal static IReadOnlyList<KeyValueRowView> ApiQueryRows(NodeEditContext ctx) => KeyValueRows(
            getList: () => ctx.Node.Config.ApiQueryParams,
            commitList: l => ctx.Commit(cfg => cfg.ApiQueryParams = l),
            rebuild: () => ctx.Rebuild?.Invoke(),
            getKey: q => q.Key, getValue: q => q.Value,
            setKey: (q, v) => q.Key = v, setValue: (q, v) => q.Value = v,
            getEnabled: q => q.IsEnabled, setEnabled: (q, on) => q.IsEnabled = on);

        internal static void AddApiQueryParam(NodeEditContext ctx)
        {
            // Same pattern as headers: copy the list, or start a new one when it is null, append a
            // blank item, then commit.
            var list = ctx.Node.Config.ApiQueryParams?.ToList() ?? new List<ApiQueryParam>();
            list.Add(new ApiQueryParam());
            ctx.Commit(cfg => cfg.ApiQueryParams = list);
        }

        // 支撑表单项表格（左中列）的表单字段行。
        internal static IReadOnlyList<KeyValueRowView> ApiFormDataRows(NodeEditContext ctx) => KeyValueRows(
            getList: () => ctx.Node.Config.ApiBodyFormData,
            commitList: l => ctx.Commit(cfg => cfg.ApiBodyFormData = l),
            rebuild: () => ctx.Rebuild?.Invoke(),
            getKey: f => f.Key, getValue: f => f.Value,
            setKey: (f, v) => f.Key = v, setValue: (f, v) => f.Value = v,
            getEnabled: f => f.IsEnabled, setEnabled: (f, on) => f.IsEnabled = on);

        internal static void AddApiFormDataItem(NodeEditContext ctx)
        {
            // Same append pattern for form-data items.
            var list = ctx.Node.Config.ApiBodyFormData?.ToList() ?? new List<ApiFormDataItem>();
            list.Add(new ApiFormDataItem());
            ctx.Commit(cfg => cfg.ApiBodyFormData = list);
        }

        // ---------- 响应参数处理（映射列） ----------

        internal static IReadOnlyList<ApiMappingRowView> ApiMappingRows(NodeEditContext ctx)
        {
            // Mirrors KeyValueRows, but each row also carries its own data-type dropdown and has
            // no enable toggle.
            var src = ctx.Node.Config.ApiResponseParsing ?? new List<ApiResponseMapping>();
            var rows = new List<ApiMappingRowView>(src.Count);

            for (var i = 0; i < src.Count; i++)
            {
                var idx = i; // 捕获
                var m = src[idx];

                // Each row gets its own option list, with the row's current DataType marked and an
                // icon from ApiDataTypeIcon.
                var typeOptions = Project(
                    m.DataType,
                    getLabel: v => WorkflowConfigEnumUI.DisplayName(v),
                    setValue: v =>
                    {
                        // Picking a type rewrites only the mapping at this row's index and commits
                        // the copied list.
                        var l = ctx.Node.Config.ApiResponseParsing!.ToList();
                        l[idx].DataType = v;
                        ctx.Commit(cfg => cfg.ApiResponseParsing = l);
                    },
                    getIcon: v => ApiDataTypeIcon(v));

                rows.Add(new ApiMappingRowView(
                    VariableName: m.VariableName,
                    JsonPath: m.JsonPath,
                    TypeOptions: typeOptions,
                    SetVariableName: v =>
                    {
                        // Field edits follow the same copy, set by index, commit pattern.
                        var l = ctx.Node.Config.ApiResponseParsing!.ToList();
                        l[idx].VariableName = v;
                        ctx.Commit(cfg => cfg.ApiResponseParsing = l);
                    },
                    SetJsonPath: v =>
                    {
                        var l = ctx.Node.Config.ApiResponseParsing!.ToList();
                        l[idx].JsonPath = v;
                        ctx.Commit(cfg => cfg.ApiResponseParsing = l);
                    },
                    Delete: () =>
                    {
                        // Same guarded delete as KeyValueRows. Rebuild is needed for the same
                        // index shift.
                        var l = ctx.Node.Config.ApiResponseParsing?.ToList() ?? new List<ApiResponseMapping>();
                        if (idx < l.Count) l.RemoveAt(idx);
                        ctx.Commit(cfg => cfg.ApiResponseParsing = l);
                        ctx.Rebuild?.Invoke();
                    }));
            }

            return rows;
        }

        // 数据类型枚举值映射的图标标记（对应 SF Symbol 名称）。
        internal static string ApiDataTypeIcon(ApiDataType v) => v switch
        {
            ApiDataType.String => "textformat",
            ApiDataType.Number => "number",
            ApiDataType.Boolean => "checkmark.circle",
            ApiDataType.Array => "list.bullet",
            ApiDataType.Object => "curlybraces",
            _ => "textformat",
        };

        internal static void AddApiMapping(NodeEditContext ctx)
        {
            // A null mappings list starts empty.
            var list = ctx.Node.Config.ApiResponseParsing?.ToList() ?? new();
            // New mappings start with the JsonPath prefix "$.", so the user only types the field
            // path after it.
            list.Add(new ApiResponseMapping { JsonPath = "$." });
            ctx.Commit(cfg => cfg.ApiResponseParsing = list);
        }

        // 报告时间范围选项。
        internal static IReadOnlyList<NodeOption> ScheduleReportRanges(NodeEditContext ctx) => Project(
            ctx.Node.Config.ScheduleReportRange ?? ScheduleReportRange.All,
            getLabel: v => WorkflowConfigEnumUI.DisplayName(v),
            setValue: v => ctx.Commit(cfg => cfg.ScheduleReportRange = v));

        // 邮件编辑节点专属 —— 已添加的动作列表（点击删除）。
        internal static IReadOnlyList<NodeOption> MailEditActionRows(NodeEditContext ctx)
        {
            // Each listed action becomes an option that is never marked selected. Clicking it
            // removes that action.
            var src = ctx.Node.Config.MailEditActions ?? new List<MailEditAction>();
            var rows = new List<NodeOption>(src.Count);
            for (var i = 0; i < src.Count; i++)
            {
                var idx = i; // 捕获
                // The row shows only the action type, so two actions of the same type appear as
                // identical rows.
                var t = src[idx].Type;
                rows.Add(new NodeOption(t.ToString(), WorkflowConfigEnumUI.DisplayName(t),
                    WorkflowConfigEnumUI.IconName(t), "", "", false,
                    () =>
                    {
                        // Unlike the copy-and-commit pattern, this removes in place from the
                        // config's list inside the commit. The null and range guard lets a stale
                        // row do nothing.
                        ctx.Commit(cfg =>
                        {
                            var l = cfg.MailEditActions;
                            if (l != null && idx < l.Count) l.RemoveAt(idx);
                        });
                        // Rebuild refreshes the indices of the remaining rows after the removal.
                        ctx.Rebuild?.Invoke();
                    }));
            }
            return rows;
        }

        // 邮件编辑节点专属 —— 添加菜单（全部动作类型）。
        internal static IReadOnlyList<NodeOption> MailEditActionChoices(NodeEditContext ctx) =>
            Enum.GetValues<MailEditActionType>().Select(t => new NodeOption(
                t.ToString(), WorkflowConfigEnumUI.DisplayName(t),
                WorkflowConfigEnumUI.IconName(t), "", "", false,
                () =>
                {
                    // Each click appends a new action of type t, so the same type can be added
                    // more than once.
                    ctx.Commit(cfg =>
                    {
                        // When the config has no action list yet, one is created and assigned
                        // back.
                        var l = cfg.MailEditActions ?? new List<MailEditAction>();
                        l.Add(new MailEditAction { Type = t });
                        cfg.MailEditActions = l;
                    });
                })).ToList();

        // 邮件分类模块专属 —— 标签编辑视图模型。
        internal static Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews.MailClassifyLabelsViewModel MailClassifyLabels(
            NodeEditContext ctx) => new(() => ctx.Node.Config, ctx.Commit);
    }
}
