/*
 * Finishes a pending rejection for a workflow run. The run's strip is taken out of `_rejectStrips`
 * and its timer is stopped. The run is then rejected through `DecideAsync`, and, if a known reason
 * chip was picked, that reason is recorded through `ApprovalManager`. `StripSection` holds
 * per-section state that other code fills in after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.Views.Workflow.Views;
using Serilog;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView : UserControl
{
    /// <summary>
    /// The key, mail id and heights are fixed at construction; the other fields and the
    /// ordinal-keyed collections are mutable and start empty.
    /// </summary>
    private sealed class StripSection
    {
        public StripSection(string key, string mailId, ReadingPaneBodyHeight heights)
        {
            Key = key;
            MailId = mailId;
            Heights = heights;
        }

        public string Key { get; }
        public string MailId { get; }
        public ReadingPaneBodyHeight Heights { get; }

        public string BodyDoc;
        public Dictionary<string, string> Parts { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public string CardsTemplate = string.Empty;
        public string CardsSig = string.Empty;
        public string BodySig = string.Empty;
        public int Rk = -1;
        public HashSet<string> TailPosted { get; } = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, string> SibBanners { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// A pending rejection for one email, with its reason chips, its timer and the Html flag that
    /// is passed on to `DecideAsync`.
    /// </summary>
    private sealed record RejectStrip(
        string EmailId,
        string ActionType,
        IReadOnlyList<RejectReasonChip> Chips,
        DispatcherTimer Timer,
        bool Html);

    private async Task FinishRejectAsync(string runId, string? chipKey)
    {
        // Because the strip is removed first, any later call for the same runId is logged and
        // ignored.
        if (!_rejectStrips.Remove(runId, out var strip))
        {
            Log.Information("[리딩펜/제안] 거부 사유 — 스트립 없음(이미 끝남) 무시 runId={RunId} 칩={HasChip}", runId, chipKey != null);
            return;
        }

        strip.Timer.Stop();

        // A null chipKey means rejecting without a reason; an unknown key is logged and then
        // handled the same way.
        RejectReasonChip chip = chipKey == null
            ? null
            : strip.Chips.FirstOrDefault(c => c.Key == chipKey);
        if (chipKey != null && chip == null)
        {
            Log.Information("[리딩펜/제안] 거부 사유 — 칩을 못 찾음 → 사유 없이 거부 runId={RunId}", runId);
        }

        // The rejection goes through before any reason is recorded, so a recording failure cannot
        // block it.
        await DecideAsync(runId, false, strip.Html);

        if (chip == null)
        {
            return;
        }

        try
        {
            // Suppress chips pass null kind and node id, recording only the flag; exceptions are
            // logged, not rethrown.
            ApprovalManager?.RecordRejectionReason(
                strip.EmailId,
                strip.ActionType,
                chip.IsSuppress ? null : chip.Kind,
                chip.IsSuppress ? null : chip.NodeId,
                chip.IsSuppress);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[리딩펜/제안] 거부 사유 기록 실패 runId={RunId} 억제={Suppress}", runId, chip.IsSuppress);
        }
    }
}
