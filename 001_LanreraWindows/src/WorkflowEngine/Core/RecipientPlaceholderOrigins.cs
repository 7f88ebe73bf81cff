using System;
using System.Collections.Generic;
using System.Text;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// Origin classification for placeholders inside recipient fields.
    /// Recipients can never be resolved from raw incoming mail: they must arrive as explicit
    /// design-time data or via placeholders whose values are produced by an upstream node's public
    /// output (mostly AI nodes).
    /// </summary>
    public static class RecipientPlaceholderOrigins
    {
        /// <summary>Fixed key-set of the upstream recipient outputs (already field-value restricted).</summary>
        public static readonly IReadOnlySet<string> UpstreamRecipientKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "composed_recipients",
            "draft_recipients",
            "approval_draft_recipients",
            "auto_sent_to",
            "bulk_send_to",
        };

        /// <summary>
        /// Built once at type initialization from the managers' published output keys, so a key a
        /// manager adds later at runtime is not seen here.
        /// </summary>
        public static readonly IReadOnlySet<string> AiValueKeys = BuildAiValueKeys();
        public static readonly IReadOnlySet<string> ExternalValueKeys = BuildExternalValueKeys();

        // Only the single-value write-back outputs. Trigger names/prefixes stay native.
        private static readonly IReadOnlySet<WorkflowTriggerField> TriggerTextFields = new HashSet<WorkflowTriggerField>
        {
            WorkflowTriggerField.FullMail,
            WorkflowTriggerField.Subject,
            WorkflowTriggerField.CleanSubject,
            WorkflowTriggerField.Body,
            WorkflowTriggerField.BodyText,
            WorkflowTriggerField.AttachmentNames,
        };

        /// <summary>
        /// The API-response outputs plus the mail query and mail aggregate outputs.
        /// API-response mapping variables (<see cref="ApiMappingVariables"/>) are added on top by the
        /// caller that knows the workflow, since they are user-named at design time.
        /// </summary>
        private static HashSet<string> BuildExternalValueKeys()
        {
            // Ordinal comparison: a key differing only in case is not an external key.
            var set = new HashSet<string>(StringComparer.Ordinal)
            {
                "api_response_body",
                "api_response_json",
                "api_error_body",
                "api_response_headers",
                "api_status_code",
            };
            // Mail query and mail aggregate outputs count as incoming external data, not AI
            // values, so they are kept in recipient fields.
            set.UnionWith(MailQueryManager.PublicOutputKeys);
            set.UnionWith(MailAggregateManager.PublicOutputKeys);
            return set;
        }

        /// <summary>
        /// The user-named API-mapping variables of every API-request node in this workflow. They are the
        /// flow's incoming external data (e.g. an HR record) and rank with <see cref="ExternalValueKeys"/>.
        /// </summary>
        public static IReadOnlySet<string> ApiMappingVariables(WorkflowDefinition? workflow)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // A null workflow or node list yields an empty set, never null, so callers can pass
            // the result straight to Classify.
            if (workflow?.Nodes == null) return set;

            foreach (var node in workflow.Nodes)
            {
                // Only API-request nodes publish mapping variables; other node types are skipped
                // even if their config carries parsing entries.
                if (node.NodeType != WorkflowNodeType.ActionAPIRequest) continue;
                var mappings = node.Config.ApiResponseParsing;
                if (mappings == null || mappings.Count == 0) continue;

                foreach (var m in mappings)
                {
                    // Blank names are dropped; a name used by two nodes appears once because the
                    // set deduplicates.
                    if (!string.IsNullOrWhiteSpace(m.VariableName))
                        set.Add(m.VariableName);
                }
            }

            return set;
        }
        private static HashSet<string> BuildAiValueKeys()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // AI text/field/clean/compose nodes: own single-value outputs
            set.UnionWith(RecipientSuggestionManager.PublicOutputKeys);
            // AI summarisation
            set.UnionWith(MailSummaryManager.PublicOutputKeys);
            // web crawl extracts
            set.UnionWith(WebCrawlManager.PublicOutputKeys);
            // extraction-method extras the manager publishes dynamically (not all declared in PublicOutputs)
            set.UnionWith(new[]
            {
                "composed_subject", "composed_body",
                "draft_subject", "draft_body",
                "document_title", "document_body", "document_content",
                "mail_edit_body", "mail_edit_body_html",
                "file_transformed", "file_ai_result",
                "calendar_ai_extracted", "calendar_event_title",
                "calendar_proposed_title", "calendar_proposed_location",
                "trigger_ai_categories",
            });
            return set;
        }

        /// <summary>
        /// Summary and upstream-recipient origins count as AI, so Strip removes them from recipient
        /// fields along with plain AI values.
        /// </summary>
        public static bool IsAi(RecipientPlaceholderOrigin origin) =>
            origin == RecipientPlaceholderOrigin.Summary
            || origin == RecipientPlaceholderOrigin.UpstreamRecipients
            || origin == RecipientPlaceholderOrigin.Ai;

        /// <summary>
        /// <paramref name="outsideKeys"/> are the builder's external variables: exactly what <c>VarResolver</c>
        /// substitutes at runtime (API-mapping variables, plus—when the builder sits inside a container's
        /// detail chain—the container's result keys). They win before any upstream-chain resolution, so a
        /// workflow variable that shadows an internal-chain name resolves as external CONTENT rather than as
        /// an AI RECIPIENT. Null behaves as an empty set (evaluation, which has no external variables yet).
        /// </summary>
        public static RecipientPlaceholderOrigin Classify(string inner, IReadOnlySet<string>? outsideKeys = null)
        {
            // Null and empty names are never AI, so Strip keeps an empty "{{}}" verbatim.
            if (string.IsNullOrEmpty(inner)) return RecipientPlaceholderOrigin.Other;

            // Exact match wins (keys carry brackets/dots, so no extra trimming in this attempt).
            var exact = ClassifyExact(inner, outsideKeys);
            if (exact != null) return exact.Value;

            // One retry with all internal spaces removed, both sides. The builder feeds this the
            // Canonical (space-free) placeholder name; this tolerates legacy space-separated refs.
            var noSpace = inner.Replace(" ", string.Empty);
            // A name made only of spaces, such as "{{   }}", is treated as Other and kept.
            if (noSpace.Length == 0) return RecipientPlaceholderOrigin.Other;
            // The retry runs only when spaces were actually removed, since an unchanged string
            // already failed the exact match.
            if (noSpace != inner)
            {
                var retried = ClassifyExact(noSpace, outsideKeys);
                if (retried != null) return retried.Value;
            }

            // Outside keys are tried before localized labels, so a workflow variable wins over a
            // label that collapses to the same text.
            return ClassifyOutsideNoSpace(noSpace, outsideKeys)
                ?? ClassifyLabelNoSpace(noSpace)
                ?? RecipientPlaceholderOrigin.Other;
        }

        /// <summary>
        /// Classify one exact key, or null when no tier knows it (the caller moves on to its next
        /// attempt).
        /// </summary>
        private static RecipientPlaceholderOrigin? ClassifyExact(string key, IReadOnlySet<string>? outsideKeys)
        {
            // externally-written trigger fields
            if (WorkflowTriggerKeys.KeyToField.TryGetValue(key, out var trigger))
            {
                // Summary is checked before the text-field set, so trigger_summary counts as
                // Summary even if it were also listed as a text field.
                return trigger == WorkflowTriggerField.Summary
                    ? RecipientPlaceholderOrigin.Summary          // trigger_summary is an AI summary
                    : TriggerTextFields.Contains(trigger)
                        ? RecipientPlaceholderOrigin.Ai           // text write-back output
                        : RecipientPlaceholderOrigin.External;    // date/folder/state facts
            }

            // Pure membership over fixed framework output tables — touches no per-design variable, so it
            // runs before the outside tier and cannot be shadowed. API-mapping variables are user-named
            // lookups fed in from the workflow, the one thing that needs the outside tier's priority.
            var framework = OfInternal(key);
            // Framework keys are checked before outside keys, so a workflow variable reusing a
            // framework output name keeps the framework origin.
            if (framework != null) return framework;

            // The workflow's own variables are what the runtime substitutes for this key — the genuine
            // binding — and it stays ahead of the upstream chain so a shadowed chain name cannot win first.
            if (outsideKeys != null && outsideKeys.Contains(key)) return RecipientPlaceholderOrigin.External;

            // A localized output label → reverse-map → classify the internal key
            return WorkflowNodeOutputSchema.LocalizedKeyToInternal.TryGetValue(key, out var internalKey)
                ? OfInternal(internalKey)
                : null;
        }

        /// <summary>Pure membership lookup over the FRAMEWORK key tables (upstream / ai / external chain).
        /// Does NOT see the workflow's API-mapping variables.</summary>
        private static RecipientPlaceholderOrigin? OfInternal(string key)
        {
            // Order sets precedence when a key is in several tables: upstream recipients, then AI,
            // then external.
            if (UpstreamRecipientKeys.Contains(key)) return RecipientPlaceholderOrigin.UpstreamRecipients;
            if (AiValueKeys.Contains(key)) return RecipientPlaceholderOrigin.Ai;
            if (ExternalValueKeys.Contains(key)) return RecipientPlaceholderOrigin.External;
            return null;
        }

        /// <summary>The caller's external keys compared with all internal whitespace stripped.</summary>
        private static RecipientPlaceholderOrigin? ClassifyOutsideNoSpace(string noSpace, IReadOnlySet<string>? outsideKeys)
        {
            if (outsideKeys == null) return null;
            // Linear scan per lookup, since both sides must drop spaces before comparing and the
            // set cannot be probed directly.
            foreach (var ext in outsideKeys)
                if (ext.Replace(" ", string.Empty) == noSpace) return RecipientPlaceholderOrigin.External;
            return null;
        }

        /// <summary>A localized output label compared after both sides drop internal spaces.</summary>
        private static RecipientPlaceholderOrigin? ClassifyLabelNoSpace(string noSpace)
        {
            foreach (var (label, internalKey) in WorkflowNodeOutputSchema.LocalizedKeyToInternal)
                if (label.Replace(" ", string.Empty) == noSpace) return OfInternal(internalKey);
            return null;
        }

        /// <summary>
        /// One output entry per input, in order; null entries become empty strings, and a null
        /// sequence yields an empty list.
        /// </summary>
        public static RecipientFieldInspection Inspect(
            IEnumerable<string?> raws,
            IReadOnlySet<string>? outsideKeys = null)
        {
            var stripped = new List<string>();
            var ai = 0;
            var upstream = false;
            if (raws != null)
            {
                foreach (var raw in raws)
                {
                    // ai and upstream accumulate across all values, so the counts cover the whole
                    // field rather than one value.
                    stripped.Add(Strip(raw ?? string.Empty, outsideKeys, ref ai, ref upstream));
                }
            }
            return new RecipientFieldInspection(stripped, ai, upstream);
        }

        private static string Strip(string raw, IReadOnlySet<string>? outsideKeys, ref int ai, ref bool upstream)
        {
            // Skip the StringBuilder rebuild for plain (placeholder-free) strings.
            if (!raw.Contains("{{", StringComparison.Ordinal)) return raw;

            var sb = new StringBuilder(raw.Length);
            var i = 0;
            while (i < raw.Length)
            {
                // An unclosed "{{" falls through and is copied character by character, so text
                // after it is kept unchanged.
                if (raw[i] == '{' && i + 1 < raw.Length && raw[i + 1] == '{')
                {
                    var end = raw.IndexOf("}}", i + 2, StringComparison.Ordinal);
                    if (end >= 0)
                    {
                        // Placeholders do not nest: the first "}}" after "{{" ends it, e.g.
                        // "{{a{{b}}" gives the name "a{{b".
                        var inner = raw.Substring(i + 2, end - (i + 2));
                        var origin = Classify(inner, outsideKeys);
                        if (IsAi(origin))
                        {
                            ai++;
                            if (origin == RecipientPlaceholderOrigin.UpstreamRecipients) upstream = true;
                        }
                        else
                        {
                            // Non-AI placeholders are copied with their braces, e.g.
                            // "x{{api_status_code}}y" stays whole.
                            sb.Append(raw, i, end + 2 - i);
                        }
                        i = end + 2;
                        continue;
                    }
                }
                sb.Append(raw[i]);
                i++;
            }
            return sb.ToString();
        }
    }
}
