/*
 * Lets a StackPanel be configured inline by running a callback on it and returning the same panel.
 */
using System;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>StackPanel 配置扩展。</summary>
internal static class StackPanelExt
{
    public static StackPanel With(this StackPanel p, Action<StackPanel> configure)
    {
        configure(p);
        return p;
    }
}
