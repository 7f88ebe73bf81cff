namespace Lanrera.Windows.Views.EmailControl;

public partial class EmailSenderViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}
