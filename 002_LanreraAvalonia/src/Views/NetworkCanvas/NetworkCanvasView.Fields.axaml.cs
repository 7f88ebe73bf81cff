/*
 * Holds static values shared by every network canvas instance and redraws the canvas whenever its
 * size changes.
 */
namespace Lanrera.Avalonia.Views.NetworkCanvas {
    #nullable disable annotations
    using System;
    using System.Diagnostics.CodeAnalysis;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Data;
    using global::Avalonia.Input;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Transformation;
    using global::Avalonia.Platform.Storage;
    using global::Avalonia.Threading;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Animation;
    using global::Avalonia.Controls.Shapes;
    using global::Avalonia.Input.GestureRecognizers;
    
    public partial class NetworkCanvasView : UserControl {
        
        /// <summary>
        /// Application-specific string data format, created once and shared, so drag data tagged
        /// with this identifier can be told apart from plain text.
        /// </summary>
        private static readonly DataFormat<string> OrgDropFormat = DataFormat.CreateStringApplicationFormat("lanrera-emails");
        
        /// <summary>
        /// Fixed 280 ms span, shared by all instances because it is static.
        /// </summary>
        private static readonly TimeSpan MailOverlayDuration = TimeSpan.FromMilliseconds(280);
        
        /// <summary>
        /// Any resize triggers a full redraw, so the drawing keeps up with the control's new
        /// bounds.
        /// </summary>
        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) {
            RenderFrame();
        }
    }
}
