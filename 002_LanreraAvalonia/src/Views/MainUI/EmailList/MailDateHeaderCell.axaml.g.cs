#pragma warning disable CS0105
#pragma warning disable 1591
#pragma warning disable 169, 219, 414

namespace Lanrera.Avalonia.Views.MainUI.EmailList {
    
    public class MailDateHeaderCell : global::Avalonia.Controls.UserControl {
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
        internal global::Avalonia.Controls.Border WeekdayHoverLayer;
        
        public static readonly global::Avalonia.Interactivity.RoutedEvent<MailDateHeaderClickedEventArgs> ClickedEvent =
            global::Avalonia.Interactivity.RoutedEvent.Register<MailDateHeaderCell, MailDateHeaderClickedEventArgs>("Clicked", global::Avalonia.Interactivity.RoutingStrategies.Bubble);
        
        public MailDateHeaderCell() {
            InitializeComponent(true);
        }
        
        private void OnHeaderPointerReleased(object sender, global::Avalonia.Input.PointerReleasedEventArgs e) {
            if (DataContext is not global::Lanrera.Windows.ViewModels.EmailDateSection section) return;
            var args = new MailDateHeaderClickedEventArgs(ClickedEvent, section);
            RaiseEvent(args);
            if (args.Handled) e.Handled = true;
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            var nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            WeekdayHoverLayer = nameScope != null ? global::Avalonia.Controls.NameScopeExtensions.Find<global::Avalonia.Controls.Border>(nameScope, "WeekdayHoverLayer") : null;
        }
    }
}
#pragma warning restore CS0105
#pragma warning restore 1591
#pragma warning restore 169, 219, 414
