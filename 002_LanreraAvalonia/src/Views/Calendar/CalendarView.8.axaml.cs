using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Calendar;
public partial class CalendarView:UserControl {
}
