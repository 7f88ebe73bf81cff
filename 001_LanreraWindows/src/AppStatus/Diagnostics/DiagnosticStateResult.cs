/*
 * Immutable result bundling a JSON state object with its field names, failed fields, workflow
 * snapshots, run ids, error codes and elapsed milliseconds.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// Errors is null when omitted; record equality compares the JsonObject and lists by reference, not
/// by contents.
/// </summary>
public sealed record DiagnosticStateResult(
    JsonObject State,
    IReadOnlyList<string> FieldNames,
    IReadOnlyList<string> FailedFields,
    IReadOnlyList<DiagnosticWorkflowSnapshot> Workflows,
    IReadOnlyList<string> RunIds,
    IReadOnlyList<string> ErrorCodes,
    long ElapsedMs,
    IReadOnlyList<DiagnosticErrorMark>? Errors = null);
