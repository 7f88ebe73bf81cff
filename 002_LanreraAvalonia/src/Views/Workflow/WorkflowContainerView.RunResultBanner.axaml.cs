/*
 * Shows a banner that reports whether a workflow run succeeded or failed, restyling one shared
 * banner element for each outcome. ShowRunResultBanner sets the text, colours, icon, shape and
 * size, then calls AnimateBannerIn. For success only, it starts a three-second timer that calls
 * DismissRunResultBanner. A failure banner stays until the close-button handler OnDismissRunBanner
 * hides it. The _bannerTimer field is shared across calls, so each new banner stops the previous
 * timer first.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Avalonia.Views.Workflow.ChatUI;
using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowContainerView
{
    private void ShowRunResultBanner(bool success, string? failureMessage)
    {
        // When failureMessage is null, a localized fallback fills the failure format string.
        RunResultText.Text = KoreanLineBreak.KeepAll(success
            ? "мӢӨн–ү мҷ„лЈҢ"
            : string.Format(InsightLocalizer.L("wfc.runFailedFormat"), failureMessage ?? InsightLocalizer.L("wf.container.runFailed")));

        var accentKey = success ? "LanreraSuccessBrush" : "LanreraDestructiveBrush";
        RunResultText.Foreground = ResourceKeyBrushConverter.Lookup(accentKey);

        RunResultIcon.Symbol = success ? "checkmark.circle.fill" : "xmark.circle.fill";
        RunResultIcon.Brush = ResourceKeyBrushConverter.Lookup(accentKey);
        // NaN restores the default line height for the short success text, while failures get a
        // fixed spacing.
        RunResultText.LineHeight = success ? double.NaN : 16.4;
        // A 999 radius turns the success banner into a pill, whatever its height.
        RunResultBanner.CornerRadius = new CornerRadius(success ? 999 : 12);
        RunResultBanner.Padding = success ? new Thickness(ChatDividerHit, 6) : new Thickness(14, ChatDividerHit);
        RunResultBanner.BoxShadow = BoxShadows.Parse(success
            ? "0 0 13 0 #12000000"
            : "0 0 18 0 #1B000000");
        RunResultBanner.MinWidth = success ? 0 : 420;
        RunResultBanner.Width = success ? double.NaN : 620;
        RunResultBanner.MaxWidth = success ? double.PositiveInfinity : 680;
        RunResultText.TextAlignment = TextAlignment.Left;
        RunResultText.FontSize = success ? 11 : 12;
        RunResultClose.IsVisible = !success;

        // м„¬м„ё slide: opacity 0вҶ’1 + translateY(-8pxвҶ’0px)
        AnimateBannerIn();

        // Stopping the old timer keeps an earlier success timer from hiding this newer banner,
        // including a failure banner.
        _bannerTimer?.Stop();
        if (!success)
        {
            return; // мӢӨнҢЁ л°°л„ҲлҠ” мӮ¬мҡ©мһҗк°Җ лӢ«кё° лІ„нҠјмңјлЎңл§Ң лӢ«лҠ”лӢӨ.
        }

        _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _bannerTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire only once.
            _bannerTimer?.Stop();
            DismissRunResultBanner();
        };
        _bannerTimer.Start();
    }

    private void AnimateBannerIn()
    {
        RunResultBanner.Opacity = 0;
        RunResultBanner.RenderTransform = TransformOperations.Parse("translateY(-8px)");
        RunResultBanner.IsVisible = true;

        // Posting at Render priority lets the hidden, shifted start state apply first, so the
        // final values arrive as a change that transitions can animate.
        Dispatcher.UIThread.Post(() =>
        {
            RunResultBanner.Opacity = 1;
            RunResultBanner.RenderTransform = TransformOperations.Parse("translateY(0px)");
        }, DispatcherPriority.Render);
    }

    private void DismissRunResultBanner()
    {
        // The early return makes a second dismissal, from the timer or the close button, do
        // nothing.
        if (!RunResultBanner.IsVisible)
        {
            return;
        }
        RunResultBanner.Opacity = 0;
        RunResultBanner.IsVisible = false;
    }

    private void OnDismissRunBanner(object? sender, RoutedEventArgs e)
    {
        DismissRunResultBanner();
    }
}
