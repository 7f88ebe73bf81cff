using System.Text.Json;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media.Transformation;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

/// <summary>
/// The editor jobs the rest of ComposeView calls: the agent's queued body, the link prompt, and
/// the fold-and-fly after sending.
/// </summary>
public partial class ComposeView
{
    /// <summary>
    /// Pastes the queued agent body into Quill once the editor is ready; until then it stays
    /// queued (EnsureEditorAsync flushes it when Quill arrives). A paste that does not reach Quill
    /// goes back into the queue.
    /// </summary>
    private async Task FlushPendingAgentBodyAsync()
    {
        var html = _pendingAgentBodyHtml;
        if (string.IsNullOrEmpty(html) || !_editorReady || !Editor.IsReady) return;
        _pendingAgentBodyHtml = null;
        try
        {
            // JSON serialisation gives a quoted, escaped JS string literal, so the HTML cannot
            // break out of the script.
            var lit = JsonSerializer.Serialize(html);
            var js = "(function(){try{if(!window.quill){return false;}"
                   + "window.quill.clipboard.dangerouslyPasteHTML(" + lit + ");return true;}catch(e){return false;}})()";
            if (await Editor.EvalBoolAsync(js)) return;
            _pendingAgentBodyHtml ??= html;
            Serilog.Log.Warning("[Compose] 에이전트 본문이 Quill 에 닿지 않음 — 대기열로 되돌림");
        }
        catch (Exception ex)
        {
            _pendingAgentBodyHtml ??= html;
            Serilog.Log.Warning(ex, "[Compose] 에이전트 본문 주입 실패 — 대기열로 되돌림");
        }
    }

    /// <summary>Asks for the link address and applies it to the selected text; focus returns to the body.</summary>
    private async Task PromptLinkAsync(string? existingUrl)
    {
        // The editor may change state while the dialog is open, so readiness is checked afterwards.
        var url = RichEditorLinkPrompt.AskUrl(existingUrl);
        try
        {
            if (url is not null && _editorReady)
                await Editor.ExecuteScriptAsync(RichEditorLinkPrompt.ApplyScript(url));
            else if (url is not null)
                Serilog.Log.Warning("[Compose] 편집기 링크 — 창을 닫는 사이 편집기가 준비 상태가 아니다 → 넣지 않음");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Compose] 편집기 링크 넣기 스크립트 실패 — 본문은 그대로");
        }
        Editor.FocusContent();
    }

    /// <summary>
    /// After a send: the screen folds and flies up over <see cref="FoldAndFlyMs"/>, then asks to
    /// close; the transform is reset so a reused view opens unfolded. The editor host is hidden
    /// while it plays, since the native surface would not follow the animation.
    /// </summary>
    private async void PlayFoldAndFlyThenClose()
    {
        if (_foldAndFlyPlaying) return;
        _foldAndFlyPlaying = true;
        SyncEditorHostVisibility();
        try
        {
            var duration = TimeSpan.FromMilliseconds(FoldAndFlyMs);
            Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = duration, Easing = new CubicEaseIn() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = duration, Easing = new CubicEaseIn() },
            };
            RenderTransform = TransformOperations.Parse("scale(0.6) translateY(-240px)");
            Opacity = 0;
            await Task.Delay(duration);
        }
        finally
        {
            RaiseCloseRequested();
            ResetFoldAndFly(this);
            _foldAndFlyPlaying = false;
            SyncEditorHostVisibility();
        }
    }
}
