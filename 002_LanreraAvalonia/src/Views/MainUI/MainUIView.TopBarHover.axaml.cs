/*
 * Adds only state to the partial MainUIView class: a nullable brush, a disposable subscription, a
 * control, a tour state and a nullable hover flag, with no methods here that read them.
 */
using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.MainUI.Toolbar;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Windows.Views.Tour;

namespace Lanrera.Avalonia.Views.MainUI;

public partial class MainUIView : UserControl
{
    private IBrush? _toolbarMainAreaBackgroundBrush;
    private IDisposable? _topBarToggleHoverSubscription;
    private Control? _subscribedTopBarToggle;
    private TourState? _topBarHoverTourSession;
    /// <summary>
    /// Being a nullable bool, this holds a third value, null, besides true and false.
    /// </summary>
    private bool? _lastTopBarToggleHovered;
}
