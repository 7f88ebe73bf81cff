/*
 * Links a database-type workflow node to a local CSV or xlsx file by storing the path and a
 * read/write mode on the node's config, then saves the workflow. ExecuteAsync first checks the
 * workflow and node. It then takes the caller's path, or builds one under Documents/Lanrera when
 * write mode has none, and checks the extension and the path sandbox. In write mode it turns
 * column_mappings into field mappings and creates a header-only file when none exists. If a file
 * is present afterwards, its header row and up to three data rows are read back, cached as the
 * node's columns and echoed in the result. The node config is changed only after all validation
 * passes, and one persist call at the end saves everything.
 */
using System.IO;
using System.Text;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// A tool that connects a database node to a local file (CSV/xlsx). When connected, the node's read/write targets that
/// file directly — round-trip.
/// </summary>
public sealed class ConfigureDataSheetFileTool : McpToolBase
{
    /// <summary>
    /// Shared services; Workflows can be null and is checked before use.
    /// </summary>
    private readonly IMcpServices _s;
    /// <summary>
    /// Passed only to PersistWithLayoutAsync when the edited workflow is saved.
    /// </summary>
    private readonly McpResolve _resolve;

    public ConfigureDataSheetFileTool(IMcpServices s, McpResolve resolve)
    {
        _s = s;
        _resolve = resolve;
    }

    public override string Name => "configure_data_sheet_file";

    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override string Description =>
        "Connects a database node (action_data_sheet/action_binding_data_sheet) to a local CSV/xlsx file " +
        "(file = DB). Once connected, the node reads from and writes to that file directly (round-trip). Specify mode (read/write); when write, use column_mappings (file header → " +
        "{{variable}}/prompt) to map what gets stored. Use this when an existing local file should serve as the DB instead of an internal sheet (create_data_sheet).";

    /// <summary>
    /// A new dictionary is built on each access.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new McpParamDef(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
        ["node"] = new McpParamDef(McpParamType.String, "Database node ID/index/name (action_data_sheet or action_binding_data_sheet)", Required: true),
        ["file_path"] = new McpParamDef(McpParamType.String, "Path to the local file to connect (.csv or .xlsx, under an allowed user directory) — omit in write mode to auto-create a new CSV under your Documents/Lanrera folder"),
        ["mode"] = new McpParamDef(McpParamType.String, "read (read rows from the file) or write (append rows to the file). Defaults to read."),
        ["column_mappings"] = new McpParamDef(McpParamType.Object, "write only: maps file headers (column names) → stored content ({{variable}}/prompt). Example: {\"Email\":\"{{senderEmail}}\",\"Subject\":\"{{subject}}\"}"),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // The camelCase alias workflowId is accepted when workflow_id is absent.
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId");
        if (workflowId == null) throw McpToolException.MissingParameter("workflow_id");
        // Only presence is checked here; ResolveNode interprets the value as an ID, index or name.
        if (!McpParams.Has(p, "node")) throw McpToolException.MissingParameter("node");
        if (_s.Workflows == null) return McpToolResult.Fail("Workflow store is unavailable.");

        var definition = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (definition == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        // Passes the raw argument object rather than a string, so ResolveNode receives whatever
        // type the caller sent.
        var node = WorkflowGraphEdit.ResolveNode(McpParams.GetValueOrDefault(p, "node"), definition);
        if (node == null) return McpToolResult.Fail("node not found: " + (McpParams.String(p, "node") ?? "nil"));
        if (node.NodeType != WorkflowNodeType.ActionDataSheet && node.NodeType != WorkflowNodeType.ActionBindingDataSheet)
            return McpToolResult.Fail("The target must be a database node (action_data_sheet/action_binding_data_sheet) (node=" +
                                      node.NodeType.RawValue() + ").");

        // Any value other than a case-insensitive "write", including an absent or misspelled mode,
        // gives Read: "WRITE" gives Write, "append" gives Read.
        var mode = string.Equals(McpParams.String(p, "mode"), "write", StringComparison.OrdinalIgnoreCase)
            ? DataSheetMode.Write : DataSheetMode.Read;
        // A whitespace-only path counts as absent.
        var rawPath = (McpParams.String(p, "file_path") ?? string.Empty).Trim();

        string normalized;
        if (rawPath.Length == 0)
        {
            // When file_path is absent in write mode, automatically create and link a new CSV under Documents/Lanrera
            // so that the mapping has a file to write rows to. Read mode still requires an existing file.
            if (mode != DataSheetMode.Write)
                return McpToolResult.Fail("file_path is required for read mode (an existing .csv or .xlsx). For write mode you may omit it — a new CSV will be created under your Documents/Lanrera folder and mapped.");
            // Example: workflow "Leads/Q1" with node "Save" gives
            // Documents/Lanrera/Leads_Q1/Save.csv. The auto path always ends in .csv, so it passes
            // the extension check, but the sandbox check still runs on it.
            normalized = AutoWritePath(definition.Name, node.Name);
            Lanrera.Windows.Core.AutoCreatedFileLedger.RecordIfNew(normalized);
        }
        else
        {
            // Apart from trimming, the caller's path is used exactly as typed, and the checks
            // below run on it.
            normalized = rawPath;
        }

        // A connected source must be a CSV/xlsx — a file that the tabular read/write path can round-trip.
        var ext = Path.GetExtension(normalized).TrimStart('.').ToLowerInvariant();
        // The extension is lower-cased, so "Data.CSV" passes. A path with no extension gives an
        // empty ext and fails here.
        if (ext != "csv" && ext != "xlsx")
            return McpToolResult.Fail($"Unsupported format (.{ext}). Only csv or xlsx is allowed.");

        // Allow only paths under allowed user directories.
        if (WorkflowPathSandbox.Validate(normalized) is WorkflowPathSandbox.PathValidationResult.Denied denied)
            return McpToolResult.Fail("Path denied (only paths under allowed user directories are permitted): " + denied.Reason);

        // Reached only after the format and sandbox checks, so a rejected path never changes the
        // node.
        node.Config.DataSheetImportPath = normalized;
        node.Config.DataSheetMode = mode;

        // Optional keys such as column_mappings_set, created_file, columns, sample_rows and
        // mapping_hint are added below.
        var result = new Dictionary<string, object>
        {
            ["workflow_id"] = definition.Id,
            ["node_id"] = node.Id,
            ["file_path"] = normalized,
            ["mode"] = mode == DataSheetMode.Write ? "write" : "read",
        };

        if (mode == DataSheetMode.Write)
        {
            // Null when the argument is absent or has an unrecognised shape.
            var mappings = ParseColumnMappings(McpParams.GetValueOrDefault(p, "column_mappings"));
            // Null or empty mappings leave any existing DataSheetFieldMappings on the node
            // unchanged.
            if (mappings is { Count: > 0 })
            {
                // The file header name serves as both the ColumnId and the ColumnName of each mapping.
                node.Config.DataSheetFieldMappings = mappings
                    .Select(m => new DataSheetFieldMapping { ColumnId = m.Column, ColumnName = m.Column, SourceTemplate = m.Template })
                    .ToList();
                // Counts parsed entries only, so entries dropped for lacking a column or template
                // are not counted.
                result["column_mappings_set"] = mappings.Count;

                // When a write node's file doesn't exist yet, create it with just the mapped headers
                // (an existing file is left untouched).
                if (!File.Exists(normalized))
                {
                    // Empty header names are left out of the created file but remain in the field
                    // mappings.
                    var headers = mappings.Select(m => m.Column).Where(h => h.Length > 0).ToList();
                    if (headers.Count > 0)
                    {
                        // Runs outside the try below, so an exception here leaves ExecuteAsync
                        // before the workflow is persisted.
                        CreateEmptySheet(normalized, headers, ext);
                        result["created_file"] = true;
                    }
                }
            }
        }

        // Checked again so a file just created above is also read back. In read mode a missing
        // file is not an error: the node is linked, but no columns are echoed.
        if (File.Exists(normalized))
        {
            List<string> fileHeaders = new();
            List<List<string>> sampleRows = new();
            try
            {
                if (ext == "csv")
                {
                    // Returns null when no encoding could be determined; otherwise Item1 holds the
                    // decoded text.
                    var pin = CSVTableTool.DecodeWithEncoding(File.ReadAllBytes(normalized));
                    if (pin == null)
                        Log.Debug("[MCP/configure_data_sheet_file] 연결 csv 인코딩 판정 실패 — 헤더 echo 생략 file={File}", AiObservation.FileTag(normalized));
                    // A failed decode gives no rows, so headers stay empty and nothing is echoed
                    // or cached.
                    var rows = pin is { } decoded ? WorkflowDataSheetStore.ParseCsv(decoded.Item1) : new List<List<string>>();
                    if (rows.Count > 0)
                    {
                        fileHeaders = rows[0];
                        var data = rows.Skip(1).ToList();
                        // A type-metadata row directly under the header is skipped so the samples
                        // show real data.
                        if (data.Count > 0 && WorkflowDataSheetStore.IsTypeMetadataRow(data[0])) data.RemoveAt(0);
                        // At most three rows, and fewer when the file has fewer.
                        sampleRows = data.Take(3).ToList();
                    }
                }
                else
                {
                    // The xlsx grid is handled the same way as parsed CSV rows: row 0 is the
                    // header.
                    var grid = XlsxHelper.ReadGrid(normalized);
                    if (grid.Count > 0)
                    {
                        fileHeaders = grid[0];
                        var data = grid.Skip(1).ToList();
                        if (data.Count > 0 && WorkflowDataSheetStore.IsTypeMetadataRow(data[0])) data.RemoveAt(0);
                        sampleRows = data.Take(3).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is only logged, and the tool still succeeds with the file linked
                // but no columns returned.
                Log.Debug("[MCP/configure_data_sheet_file] 연결 파일 헤더 echo 생략 — 읽기 실패 {Kind} file={File}", ex.GetType().Name, AiObservation.FileTag(normalized));
            }
            // With no headers, DataSheetNewSheetColumns is left as it was.
            if (fileHeaders.Count > 0)
            {
                // Cache the file's headers on the node config.
                node.Config.DataSheetNewSheetColumns = SheetIntegrityTool.LinkedFileColumns(fileHeaders, node.Config.DataSheetNewSheetColumns);

                // Echo the file's actual columns and a few sample rows so columns can be referenced by name.
                result["columns"] = fileHeaders;
                // Each row is boxed as object so the result stays a dictionary of plain objects.
                result["sample_rows"] = sampleRows.Select(r => (object)r).ToList();
                result["mapping_hint"] = "Reference a column's value with {{<columnName>}} in downstream node config (e.g. recipientEmails:[\"{{Email}}\"], body using {{Company}}). For per-row processing (one action per row) set the database node's dataSheetForEachRow=true.";
            }
        }

        // Saves the definition with the config changes made above, through the shared
        // layout-persisting helper.
        await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, definition);
        return McpToolResult.Ok(result);
    }

    /// <summary>Auto path for write mode where file_path is absent: &lt;Documents&gt;/Lanrera/&lt;workflow name&gt;/&lt;node name&gt;.csv (characters banned in file names replaced).</summary>
    private static string AutoWritePath(string workflowName, string nodeName)
    {
        // The root is Lanrera under the current user's MyDocuments special folder.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lanrera");
        return Path.Combine(root, SanitizeFileComponent(workflowName), SanitizeFileComponent(nodeName) + ".csv");
    }

    private static string SanitizeFileComponent(string s)
    {
        // Each invalid file-name character becomes '_', then the result is trimmed. An empty or
        // whitespace-only name becomes "untitled", and the result is finally passed through
        // TextClip.Prefix with 60.
        var bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        foreach (var ch in s) sb.Append(bad.Contains(ch) ? '_' : ch);
        var t = sb.ToString().Trim();
        if (t.Length == 0) return "untitled";
        return TextClip.Prefix(t, 60);
    }

    /// <summary>Creates an empty file (header only) — xlsx through the grid writer, csv encoded as a new file and replaced atomically.</summary>
    private static void CreateEmptySheet(string path, List<string> headers, string ext)
    {
        // Creates missing parent folders, such as the per-workflow folder of an auto path.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (ext == "xlsx")
        {
            // The xlsx file holds one row, the header.
            XlsxHelper.WriteGrid(path, new List<List<string>> { headers });
            return;
        }

        // A new csv uses the new-file encoding.
        var bytes = CSVTableTool.EncodeLike(BuildCsvHeaderLine(headers), CSVTableTool.CsvTextEncoding.NewFile, out _);
        XlsxHelper.ReplaceFileAtomically(path, stream => stream.Write(bytes, 0, bytes.Length));
    }

    private static string BuildCsvHeaderLine(List<string> headers)
    {
        // A field containing a comma, quote or newline is wrapped in quotes with inner quotes
        // doubled: He said "hi" becomes "He said ""hi""".
        string Escape(string v) => (v.Contains(',') || v.Contains('"') || v.Contains('\n'))
            ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        // Joined with commas and ended with CRLF.
        return string.Join(",", headers.Select(Escape)) + "\r\n";
    }

    /// <summary>Parses the column_mappings argument as a dict array ([{column, template}]) or a dict ({fileHeader: template}) shape → [(Column, Template)] — passing an already-mapped DataSheetFieldMapping array also works.</summary>
    private static List<(string Column, string Template)>? ParseColumnMappings(object? raw)
    {
        // Null means no mappings, so the caller leaves existing field mappings alone.
        if (raw == null) return null;
        // The array shape is tried before the dictionary shape.
        var arr = McpParams.AsDictArray(raw);
        if (arr != null)
        {
            var outList = new List<(string Column, string Template)>();
            foreach (var item in arr)
            {
                // Both column/template and columnName/sourceTemplate keys are read, which lets
                // DataSheetFieldMapping-shaped items through. Items missing either value are
                // dropped.
                var col = McpParams.AsString(McpParams.GetValueOrDefault(item, "column"))
                          ?? McpParams.AsString(McpParams.GetValueOrDefault(item, "columnName"));
                var tpl = McpParams.AsString(McpParams.GetValueOrDefault(item, "template"))
                          ?? McpParams.AsString(McpParams.GetValueOrDefault(item, "sourceTemplate"));
                if (col != null && tpl != null) outList.Add((col, tpl));
            }
            // Can be empty, which the caller treats like no mappings.
            return outList;
        }
        // In the dictionary shape the key is the file header and the value is the template.
        var dict = McpParams.AsDict(raw);
        if (dict != null)
        {
            var outList = new List<(string Column, string Template)>();
            foreach (var (col, val) in dict)
            {
                // Values that AsString does not yield as a string are skipped.
                var tpl = McpParams.AsString(val);
                if (tpl != null) outList.Add((col, tpl));
            }
            return outList;
        }
        // Any other shape is ignored.
        return null;
    }
}
