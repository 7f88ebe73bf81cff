/*
 * Saves telemetry rows that could not be delivered as indented JSON files under Logs/FailedEvents
 * in the app support root, serializing and writing each row on a background task and ignoring any
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// Local failed-events archive. One .json per final-failed event.
/// </summary>
internal sealed class FailedEventsArchive
{
    private readonly string _directory;

    public FailedEventsArchive()
    {
        _directory = Path.Combine(TelemetryRuntime.AppSupportRoot, "Logs", "FailedEvents");
        try { Directory.CreateDirectory(_directory); } catch { /* swallow */ }
    }

    public void Persist(Dictionary<string, object?> row)
    {
        _ = Task.Run(() =>
        {
            try
            {
                var json = JsonSerializer.Serialize(row, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                });
                // The GUID in N format (32 hex digits, no dashes) gives each row its own file, so
                // rows never overwrite each other.
                var path = Path.Combine(_directory, $"event_{Guid.NewGuid():N}.json");
                File.WriteAllText(path, json);
            }
            catch { /* swallow */ }
        });
    }
}
