#pragma warning disable CS0105
#pragma warning disable 1591
#pragma warning disable 169, 219, 414

namespace Lanrera.Avalonia.Views.MainUI.EmailList {
    
    public partial class MailDateHeaderCell : global::Avalonia.Controls.UserControl {
        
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
    }
}
#pragma warning restore CS0105
#pragma warning restore 1591
#pragma warning restore 169, 219, 414
