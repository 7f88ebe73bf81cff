/*
 * Builds the Avalonia settings panels for three node types: file search, web crawl and mail query.
 * Each builder reads the node's current Config once and then appends sections, toggles, steppers
 * and text boxes to the given StackPanel in a fixed top-to-bottom order. Every edit writes back
 * through ctx.Commit with a lambda that sets one Config field. Option lists and conditional
 * sections come from NodeSettingsAssist, and the CSS selector editor asks the host to rebuild via
 * ctx.Rebuild after rows are added or removed.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels
{
    /// <summary>
    /// 节点设置面板工厂（跨平台）：按节点类型构建 UI。
    /// </summary>
    public static partial class NodeSettingsPanelFactory
    {
        // ---------- 文件搜寻 action.file ----------
        private static void BuildFileSearch(StackPanel body, NodeEditContext ctx)
        {
            // The Config snapshot is read once; the controls below are seeded from it, and later
            // edits go through ctx.Commit rather than this local.
            var cfg = ctx.Node.Config;

            var scope = NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.module.action.file.accessScope"), "folder");
            body.Children.Add(scope);
            // Each foreach iteration captures its own opt, so every toggle's handler calls Apply
            // on the option it was built for, not on the last one in the list.
            foreach (var opt in NodeSettingsAssist.FileSearchScopes(ctx))
                scope.Children.Add(NodeSettingsBuilder.Toggle(opt.Label, null, opt.IsSelected,
                    _ => opt.Apply()));

            // Checked only while the panel is being built, so the folder path box appears or
            // disappears only when the panel is built again.
            if (NodeSettingsAssist.HasCustomSearchDir(ctx))
            {
                body.Children.Add(NodeSettingsBuilder.Section(
                    WorkflowLocalizer.L("wf.module.action.file.folderPath"), "link",
                    NodeSettingsBuilder.SingleCommit(cfg.FilePath ?? "",
                        text => ctx.Commit(c => c.FilePath = NodeSettingsBuilder.NullIfEmpty(text)),
                        WorkflowLocalizer.L("wf.module.action.file.folderPath"), true)));
            }

            body.Children.Add(NodeSettingsBuilder.Divider());
            // The selection modes are shown as an icon grid, with 2 passed as the last argument
            // alongside the shared accent colour.
            body.Children.Add(NodeSettingsBuilder.Section(
                WorkflowLocalizer.L("wf.module.action.file.selection"), "doc.on.doc",
                NodeSettingsBuilder.OptionIconGrid(NodeSettingsAssist.FileSelectModes(ctx), DsAccent, ctx, 2)));

            // The type filters and the mail-context toggle are added only in multi-select mode,
            // and like the folder box they are decided once per build.
            if (NodeSettingsAssist.IsFileSelectMulti(ctx))
            {
                var filter = NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.fileOutput.list"),
                    "line.3.horizontal.decrease.circle");
                body.Children.Add(filter);
                // Same per-iteration capture as the scope toggles: each filter toggle applies its
                // own option.
                foreach (var opt in NodeSettingsAssist.FileTypeFilters(ctx))
                    filter.Children.Add(NodeSettingsBuilder.Toggle(opt.Label, null, opt.IsSelected,
                        _ => opt.Apply()));
                // An unset FileUseMailContext shows as on (null ?? true), and the first flip
                // stores an explicit bool.
                body.Children.Add(NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.module.action.file.multiSelectHint"),
                    null, cfg.FileUseMailContext ?? true, v => ctx.Commit(c => c.FileUseMailContext = v)));
            }

            body.Children.Add(NodeSettingsBuilder.Divider());
            // Cleared text passes through NullIfEmpty before it is stored, and a null prompt is
            // shown as an empty box through ?? "".
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.module.action.file.aiPromptLabel"),
                "sparkles", NodeSettingsBuilder.MultilineCommit(cfg.FileAiPrompt ?? "",
                    text => ctx.Commit(c => c.FileAiPrompt = NodeSettingsBuilder.NullIfEmpty(text)), 64,
                    placeholder: WorkflowLocalizer.L("wf.module.action.file.aiPromptPlaceholder"))));

            body.Children.Add(NodeSettingsBuilder.Divider());
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.outputData"), "arrow.down.doc"));
            // A static card that lists the output variable names the node produces; it reads
            // nothing from Config.
            body.Children.Add(NodeSettingsBuilder.OutputInfoCard(DsAccent,
                ("doc", WorkflowLocalizer.L("wf.fileOutput.path"), "[String] file_result_path"),
                ("doc.on.doc", WorkflowLocalizer.L("wf.fileOutput.paths"), "[String] file_result_paths"),
                ("info.circle", WorkflowLocalizer.L("wf.fileOutput.result"), "found / found_multi")));
        }

        // ---------- 网页爬取 action.webCrawl ----------
        private static void BuildWebCrawl(StackPanel body, NodeEditContext ctx)
        {
            // Same pattern as file search: the layout is chosen from this snapshot and the Assist
            // predicates at build time.
            var cfg = ctx.Node.Config;

            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.webCrawl.mode")));
            // The crawl mode combo decides below whether a search query or a URL list is edited;
            // only one of the two is shown in a given build.
            body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.WebCrawlModes(ctx)));

            // The search branch edits the query, shows a privacy notice and a result-count stepper
            // seeded with 20 when WebCrawlMaxResults is unset.
            if (NodeSettingsAssist.IsWebCrawlSearch(ctx))
            {
                body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.outcome.web.query")));
                body.Children.Add(NodeSettingsBuilder.SingleCommit(cfg.WebCrawlSearchQuery ?? "",
                    text => ctx.Commit(c => c.WebCrawlSearchQuery = NodeSettingsBuilder.NullIfEmpty(text)),
                    WorkflowLocalizer.L("wf.settings.webCrawl.queryPlaceholder")));
                body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.notice.privacyTitle"), "lock.shield",
                    NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.notice.webSearch.privacy"))));
                body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.webCrawl.maxResultsTitle"), "number",
                    NodeSettingsBuilder.Stepper(WorkflowLocalizer.L("wf.settings.h113"), cfg.WebCrawlMaxResults ?? 20, 1, 200, 1,
                        v => ctx.Commit(c => c.WebCrawlMaxResults = v), WorkflowLocalizer.L("wf.countUnit"))));
            }
            else
            {
                body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.webCrawl.urls")));
                // URLs are shown one per line by joining with "\n", and on commit SplitList turns
                // the text back into the list, so the round trip is list → lines → list. A null
                // list is shown as an empty box.
                body.Children.Add(NodeSettingsBuilder.MultilineCommit(
                    string.Join("\n", cfg.WebCrawlUrls ?? new List<string>()),
                    text => ctx.Commit(c => c.WebCrawlUrls = NodeSettingsBuilder.SplitList(text)), 64,
                    placeholder: "https://example.com"));
            }

            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.webCrawl.extractMode")));
            body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.WebExtractModes(ctx)));

            // The extraction mode picks at most one extra editor: an AI prompt, the CSS selector
            // mapping, or nothing for other modes.
            if (NodeSettingsAssist.IsWebExtractAi(ctx))
            {
                body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.webCrawl.aiPrompt")));
                body.Children.Add(NodeSettingsBuilder.MultilineCommit(cfg.WebCrawlAiPrompt ?? "",
                    text => ctx.Commit(c => c.WebCrawlAiPrompt = NodeSettingsBuilder.NullIfEmpty(text)), 64,
                    placeholder: WorkflowLocalizer.L("wf.settings.webCrawl.aiPromptPlaceholder")));
            }
            else if (NodeSettingsAssist.IsWebExtractCss(ctx))
            {
                // Selector rows are built by a separate method because deleting or adding a row
                // triggers a panel rebuild.
                BuildWebCrawlSelectors(body, ctx);
            }

            // The timeout stepper shows 30 when WebCrawlTimeout is unset; the value is written
            // only when the user changes it.
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.apiRequest.timeoutSeconds"), "clock",
                NodeSettingsBuilder.Stepper(WorkflowLocalizer.L(""), cfg.WebCrawlTimeout ?? 30, 5, 120, 5,
                    v => ctx.Commit(c => c.WebCrawlTimeout = v), WorkflowLocalizer.L("common.secondsFormat"))));
            // Redirects default to on when unset. In the depth stepper after this, 0 is stored as
            // null, so an unset depth and 0 read back the same way: the stepper at 0 commits null,
            // and the next build shows null ?? 0 = 0.
            body.Children.Add(NodeSettingsBuilder.Toggle(WorkflowLocalizer.L("wf.settings.h114"), null, cfg.WebCrawlFollowRedirects ?? true,
                v => ctx.Commit(c => c.WebCrawlFollowRedirects = v)));
            // 最大爬取深度
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.webCrawl.maxDepth.section"), "arrow.triangle.branch",
                NodeSettingsBuilder.Stepper(WorkflowLocalizer.L("wf.webCrawl.maxDepth.label"), cfg.WebCrawlMaxDepth ?? 0, 0, 5, 1,
                    v => ctx.Commit(c => c.WebCrawlMaxDepth = v > 0 ? v : (int?)null), WorkflowLocalizer.L("wf.webCrawl.maxDepth.unit"))));

            // An empty user agent is stored through NullIfEmpty like the other free-text fields.
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.webCrawl.userAgent"), "globe",
                NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.webCrawl.userAgentDesc")),
                NodeSettingsBuilder.SingleCommit(cfg.WebCrawlUserAgent ?? "",
                    text => ctx.Commit(c => c.WebCrawlUserAgent = NodeSettingsBuilder.NullIfEmpty(text)),
                    WorkflowLocalizer.L("wf.settings.webCrawl.userAgentPlaceholder"), true)));

            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.settings.webCrawl.outputMode")));
            // The output mode combo is always added, whatever crawl and extraction modes are
            // chosen.
            body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.WebCrawlOutputModes(ctx)));
        }

        /// <summary>CSS 选择器映射：「字段名 → CSS 选择器」键值对行（可删除）+ 添加行 + 提示。</summary>
        private static void BuildWebCrawlSelectors(StackPanel body, NodeEditContext ctx)
        {
            // The rows, add button and hint are collected in one inner panel so they can be placed
            // as a single section body.
            var rows = new StackPanel();
            // Each row binds its name and selector setters directly. Delete removes the entry and
            // then calls Rebuild so the list is drawn again without it; if Rebuild is null, the
            // row is removed from config but stays on screen.
            foreach (var r in NodeSettingsAssist.WebCrawlSelectorRows(ctx))
                rows.Children.Add(NodeSettingsBuilder.KeyValueRow(r.Name, r.Selector, r.SetName, r.SetSelector,
                    () => { r.Delete(); ctx.Rebuild?.Invoke(); }));
            // Adding goes through NodeSettingsAssist, and the rebuild afterwards is what makes the
            // new row appear, because rows are only created here at build time.
            rows.Children.Add(NodeSettingsBuilder.AddButton(WorkflowLocalizer.L("wf.settings.webCrawl.addSelector"),
                () => { NodeSettingsAssist.AddWebCrawlSelector(ctx); ctx.Rebuild?.Invoke(); }));
            rows.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.settings.webCrawl.selectorHint")));

            // The section wraps the whole row panel, with the hint caption kept last beneath the
            // add button.
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.settings.webCrawl.selectorMapping"),
                "chevron.left.forwardslash.chevron.right", rows));
        }

        // ---------- 邮件查询 data.mailQuery ----------
        private static void BuildMailQuery(StackPanel body, NodeEditContext ctx)
        {
            // Mail query has no conditional parts; every control is added on every build.
            var cfg = ctx.Node.Config;

            body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.module.action.mailQuery.desc")));
            // The day window stepper defaults to 30 and the limit stepper below to 100 when unset;
            // each commits the number straight to Config.
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.module.action.mailQuery.days"), "clock",
                NodeSettingsBuilder.Stepper(WorkflowLocalizer.L("wf.module.action.mailQuery.days"), cfg.MailQueryDays ?? 30, 1, 365, 1,
                    v => ctx.Commit(c => c.MailQueryDays = v), WorkflowLocalizer.L("wf.countUnit"))));
            body.Children.Add(NodeSettingsBuilder.Section(WorkflowLocalizer.L("wf.module.action.mailQuery.limit"), "number",
                NodeSettingsBuilder.Stepper(WorkflowLocalizer.L("wf.module.action.mailQuery.limit"), cfg.MailQueryLimit ?? 100, 1, 2000, 10,
                    v => ctx.Commit(c => c.MailQueryLimit = v), WorkflowLocalizer.L("wf.countUnit"))));
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.mailQuery.collectMode")));
            body.Children.Add(NodeSettingsBuilder.OptionCombo(NodeSettingsAssist.MailQueryCollectModes(ctx)));
            body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.module.action.mailQuery.collectMode.hint")));
            body.Children.Add(NodeSettingsBuilder.Caption(WorkflowLocalizer.L("wf.module.action.mailQuery.defaultHint")));
            // 过滤条件（可选）
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.mailQuery.sender")));
            // The sender and keyword filters are optional. Clearing either box stores the result
            // of NullIfEmpty, and a null field shows as an empty box.
            body.Children.Add(NodeSettingsBuilder.SingleCommit(cfg.MailQuerySenderFilter ?? "",
                text => ctx.Commit(c => c.MailQuerySenderFilter = NodeSettingsBuilder.NullIfEmpty(text)),
                WorkflowLocalizer.L("wf.module.action.mailQuery.senderPlaceholder")));
            body.Children.Add(NodeSettingsBuilder.SectionLabel(WorkflowLocalizer.L("wf.module.action.mailQuery.keyword")));
            body.Children.Add(NodeSettingsBuilder.SingleCommit(cfg.MailQueryKeyword ?? "",
                text => ctx.Commit(c => c.MailQueryKeyword = NodeSettingsBuilder.NullIfEmpty(text)),
                WorkflowLocalizer.L("wf.module.action.mailQuery.keywordPlaceholder")));
        }
    }
}
