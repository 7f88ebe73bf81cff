/*
 * Sends one stored document and its sections, read from the given account's store, as JSON in a
 * POST to "/insights", but only while telemetry consent is granted. The JSON is built once, and
 * that same string is posted on each of up to four attempts. A missing document, a payload failure
 * or exhausted retries is logged and the method returns normally.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Manager.Networking;
using Serilog;

namespace Lanrera.Windows.Insights;

public sealed class InsightUploader
{
    /// <summary>
    /// Each value is a wait before the next retry, counted from the previous attempt, so three
    /// entries give four attempts at about 0, 1, 4 and 14 seconds.
    /// </summary>
    private static readonly double[] RetryIntervalsSec = [1.0, 3.0, 10.0];

    private readonly PersistenceController _persistence;
    private readonly ApiClient _api;

    public InsightUploader(PersistenceController persistence, ApiClient api)
    {
        _persistence = persistence;
        _api = api;
    }

    public async Task UploadAsync(
        string accountEmail,
        Guid documentId,
        CancellationToken ct = default)
    {
        // 1) 텔레메트리 동의 확인 — false이면 즉시 반환.
        if (!TelemetryRuntime.TelemetryConsentGranted)
        {
            Log.Verbose("[InsightUploader] telemetryConsentGranted=false, 업로드 건너뜀");
            return;
        }

        string json;
        string idForLog;
        try
        {
            // 2) documentId로 PDF 문서 + 섹션을 읽어 페이로드 JSON 빌드.
            await using var email = _persistence.OpenStoreFor(accountEmail).Create();
            var doc = await email.InsightDocuments
                .AsNoTracking()
                .Include(d => d.Sections)
                .FirstOrDefaultAsync(d => d.Id == documentId, ct);

            if (doc is null)
            {
                Log.Warning("[InsightUploader] document_fetch_failed: {Id}", documentId);
                return;
            }

            var payloadObj = InsightPayloadBuilder.Build(doc, doc.Sections.ToArray());
            json = payloadObj.ToJsonString();
            idForLog = documentId.ToString();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[InsightUploader] payload_build_failed");
            return;
        }

        // 3) 재시도 루프: 최초 시도(0s) + 1s/3s/10s offset 재시도.
        var totalAttempts = RetryIntervalsSec.Length + 1;
        int? lastStatusCode = null;

        for (var attempt = 0; attempt < totalAttempts; attempt++)
        {
            if (attempt > 0)
            {
                var delayMs = RetryIntervalsSec[attempt - 1];
                // This wait is outside the try, so cancellation here throws to the caller instead
                // of being logged.
                await Task.Delay(TimeSpan.FromSeconds(delayMs), ct);
            }

            try
            {
                // A fresh client and request body are made on every attempt and disposed after it.
                using var http = _api.CreateClient();
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await http.PostAsync("/insights", content, ct);

                // A non-success status does not throw; it is stored, and the loop moves on to the
                // next attempt.
                lastStatusCode = (int)response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    Log.Verbose(
                        "[InsightUploader] 업로드 성공: id={Id}, status={Status}",
                        idForLog, lastStatusCode);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Verbose(ex, "[InsightUploader] post attempt {Attempt} failed", attempt);
            }
        }

        // Reached only after every attempt fails; lastStatus stays null if no attempt got a
        // response.
        Log.Warning(
            "[InsightUploader] post_retry_exhausted: id={Id}, lastStatus={Status}",
            idForLog, lastStatusCode);
    }
}
