/*
 * Decides which headed sections a generated document must contain and turns them into a prompt
 * instruction. Resolve keeps the user's sections that have a title and otherwise falls back to a
 * preset for the document type. PromptGuide renders the chosen list as one "## Title" line each,
 * with the hint after a dash when there is one. Because Resolve always returns at least one
 * section, its output never hits PromptGuide's empty case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class DocumentTemplateTool
    {
        private const string GuideHeader = "Follow this exact section structure (headings):";

        private const string HeadingPrefix = "## ";

        private const string HintSeparator = " — ";

        // 제목이 있는 사용자 섹션이 없으면 문서 종류의 기본 프리셋을 쓴다.
        public static IReadOnlyList<Lanrera.Windows.WorkflowEngine.Config.DocumentSection> Resolve(IReadOnlyList<Lanrera.Windows.WorkflowEngine.Config.DocumentSection>? userSections, Lanrera.Windows.WorkflowEngine.Config.WorkflowDocumentType docType)
        {
            if (userSections != null)
            {
                // Blank or whitespace-only titles are dropped one by one: user sections titled ""
                // and "Risks" resolve to just "Risks", and the preset is used only when none
                // remain.
                List<Lanrera.Windows.WorkflowEngine.Config.DocumentSection> list = userSections.Where((Lanrera.Windows.WorkflowEngine.Config.DocumentSection s) => !string.IsNullOrWhiteSpace(s.Title)).ToList();
                if (list.Count > 0)
                {
                    return list;
                }
            }

            return DefaultPreset(docType);
        }

        public static IReadOnlyList<Lanrera.Windows.WorkflowEngine.Config.DocumentSection> DefaultPreset(Lanrera.Windows.WorkflowEngine.Config.WorkflowDocumentType docType)
        {
            // 문서 종류별 기본 섹션. 그 외 종류는 Summary 하나.
            switch (docType)
            {
                case Lanrera.Windows.WorkflowEngine.Config.WorkflowDocumentType.Report:
                    return new List<Lanrera.Windows.WorkflowEngine.Config.DocumentSection>
                    {
                        new Lanrera.Windows.WorkflowEngine.Config.DocumentSection("Overview", null),
                        new Lanrera.Windows.WorkflowEngine.Config.DocumentSection("Key Points", null),
                        new Lanrera.Windows.WorkflowEngine.Config.DocumentSection("Conclusion", null)
                    };
                case Lanrera.Windows.WorkflowEngine.Config.WorkflowDocumentType.TaskStatus:
                    return new List<Lanrera.Windows.WorkflowEngine.Config.DocumentSection>
                    {
                        new Lanrera.Windows.WorkflowEngine.Config.DocumentSection("Table of Contents", null),
                        new Lanrera.Windows.WorkflowEngine.Config.DocumentSection("Status", null),
                        new Lanrera.Windows.WorkflowEngine.Config.DocumentSection("Detailed Schedule", null)
                    };
                // File and every other type get the same single Summary section; each call builds
                // a new list.
                case Lanrera.Windows.WorkflowEngine.Config.WorkflowDocumentType.File:
                    return new List<Lanrera.Windows.WorkflowEngine.Config.DocumentSection>
                    {
                        new Lanrera.Windows.WorkflowEngine.Config.DocumentSection("Summary", null)
                    };
                default:
                    return new List<Lanrera.Windows.WorkflowEngine.Config.DocumentSection>
                    {
                        new Lanrera.Windows.WorkflowEngine.Config.DocumentSection("Summary", null)
                    };
            }
        }

        public static string PromptGuide(IReadOnlyList<Lanrera.Windows.WorkflowEngine.Config.DocumentSection> sections)
        {
            // An empty list yields an empty string with no header line, so appending the result
            // adds nothing.
            if (sections.Count == 0)
            {
                return string.Empty;
            }

            // Hints are trimmed and only a non-empty result is appended: title "Risks" with hint "
            // top three " gives "## Risks — top three", and a whitespace-only hint gives "##
            // Risks".
            IEnumerable<string> lines = from s in sections
                                        select HeadingPrefix + s.Title + ((s.Hint?.Trim() is { Length: > 0 } hint) ? (HintSeparator + hint) : string.Empty);
            return "Follow this exact section structure (headings):\n" + string.Join("\n", lines);
        }
    }
}
