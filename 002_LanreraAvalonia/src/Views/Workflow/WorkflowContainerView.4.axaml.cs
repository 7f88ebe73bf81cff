using System;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using W = Lanrera.Windows;
using Lanrera.Windows.Views.Workflow;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowContainerView : UserControl
{
    /// <summary>
    /// Property changes may be raised off the UI thread, so every refresh is marshalled onto it and
    /// runs after the handler returns.
    /// </summary>
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        switch (e.PropertyName)
        {
            case nameof(WorkflowViewModel.SelectedWorkflow):
                ChatPanel.SetHeaderTitle(Host?.SelectedWorkflow?.Name);
                RebuildWorkflows();
                UpdateMainContent();
                UpdateTopBar();
                break;
            case "ActiveEditor":
                UpdateMainContent();
                UpdateTopBar();
                break;
            default:
                RebuildWorkflows();
                UpdateTopBar();
                // Only an execution-count change refreshes the home view.
                if (e.PropertyName == "TotalExecutionCount")
                    RefreshHomeIfShown();
                break;
        }
    });

    // The inline workflow-name editor is the text box tagged with the wfNameEdit class.
    private static bool IsNameEdit(TextBox box) => box.Classes.Contains("wfNameEdit");

    // Cross-fades the sidebar from one view to another on the sidebar spring; a newer
    // fade (a higher sequence number) silently takes over.
    private void CrossFadeSidebar(Control incoming, Control outgoing)
    {
        var seq = ++_sidebarFadeSeq;
        var top = TopLevel.GetTopLevel(this);
        var inFrom = incoming.Opacity;
        var outFrom = outgoing.Opacity;
        var start = Stopwatch.GetTimestamp();
        var done = false;
        incoming.IsVisible = true;
        // The fading-out view must not take clicks. Finish restores hit testing once it is hidden.
        outgoing.IsHitTestVisible = false;

        void Finish()
        {
            // Without the sequence check, a superseded fade could finish late and hide the view
            // that a newer fade just brought in.
            if (done || seq != _sidebarFadeSeq) return;
            done = true;
            incoming.Opacity = 1;
            outgoing.IsVisible = false;
            // The hidden view is reset to full opacity so it starts visible the next time it is
            // shown.
            outgoing.Opacity = 1;
            outgoing.IsHitTestVisible = true;
        }

        void Frame(TimeSpan _)
        {
            if (done || seq != _sidebarFadeSeq) return;
            var elapsed = Stopwatch.GetElapsedTime(start).TotalSeconds;
            if (elapsed >= SidebarSpring.Settling.TotalSeconds)
            {
                Finish();
                return;
            }
            // Progress is clamped so overshoot cannot push either opacity out of range.
            var progress = Math.Clamp(SidebarSpring.Value(elapsed), 0, 1);
            // The fade starts from the current opacity, so an interrupted fade resumes smoothly.
            // For example, inFrom 0.4 at progress 0.5 gives 0.7.
            incoming.Opacity = inFrom + (1 - inFrom) * progress;
            outgoing.Opacity = outFrom * (1 - progress);
            top!.RequestAnimationFrame(Frame);
        }

        // When the control is not attached to a top level, no frames will arrive, so it jumps
        // straight to the end state.
        if (top == null)
        {
            Finish();
            return;
        }
        top.RequestAnimationFrame(Frame);
    }

    // Springs the chat column to the target width, fading the chat panel in or out
    // along with it.
    private void AnimateChatColumn(double target, bool opening)
    {
        var seq = ++_chatAnimSeq;
        _chatAnimating = true;
        var top = TopLevel.GetTopLevel(this);
        var from = ChatColumn.Width.Value;
        var start = Stopwatch.GetTimestamp();
        var done = false;
        if (opening) ChatPanel.IsVisible = true;

        void Finish()
        {
            // A newer animation bumps _chatAnimSeq, so a stale run must not write its end state
            // over the newer one's width or visibility.
            if (done || seq != _chatAnimSeq) return;
            done = true;
            _chatAnimating = false;
            ChatColumn.Width = new GridLength(target);
            ChatPanel.Opacity = 1;
            ChatPanel.IsVisible = opening;
            // Re-clamping runs only after the final width is set, never mid-animation.
            if (opening) ReclampChatColumn();
        }

        void Frame(TimeSpan _)
        {
            if (done || seq != _chatAnimSeq) return;
            var elapsed = Stopwatch.GetElapsedTime(start).TotalSeconds;
            var progress = ChatSpring.Value(elapsed);
            if (elapsed >= ChatSpring.Settling.TotalSeconds)
            {
                Finish();
                return;
            }
            // The spring may overshoot past 1 or below 0, so the width is only floored at zero.
            // Closing from 300 toward 0 at progress 1.05 gives -15, which is held at 0.
            ChatColumn.Width = new GridLength(Math.Max(0, from + (target - from) * progress));
            // Opacity, unlike width, is clamped so overshoot never leaves the 0..1 range.
            ChatPanel.Opacity = Math.Clamp(opening ? progress : 1 - progress, 0, 1);
            top!.RequestAnimationFrame(Frame);
        }

        // Detached from a top level, the column snaps to its target width.
        if (top == null)
        {
            Finish();
            return;
        }
        top.RequestAnimationFrame(Frame);
    }

    // ---- markup resources ---------------------------------------------------

    private static IBrush ShadeFaint() => new SolidColorBrush { Color = Color.FromUInt32(0x09000000u) };

    private static IBrush ShadeSoft() => new SolidColorBrush { Color = Color.FromUInt32(0x05000000u) };

    private static IBrush ShadeStrong() => new SolidColorBrush { Color = Color.FromUInt32(0x16000000u) };

    private static IBrush GlowFaint() => new SolidColorBrush { Color = Color.FromUInt32(0x09FFFFFFu) };

    private static IBrush GlowSoft() => new SolidColorBrush { Color = Color.FromUInt32(0x05FFFFFFu) };

    private static IBrush GlowStrong() => new SolidColorBrush { Color = Color.FromUInt32(0x16FFFFFFu) };

    private static ResourceKeyBrushConverter KeyBrushConverter() => new();

    private static SymbolFallbackGeometryConverter SymbolGeometryConverter() => new();

    private static IBrush Scrim() => new SolidColorBrush { Color = Color.FromUInt32(0x59000000u) };

    private static DataTemplate ConversationEntryTemplate() => new()
    {
        DataType = typeof(W.Views.Workflow.WorkflowContainerViewModel.ConversationEntry),
    };
}
