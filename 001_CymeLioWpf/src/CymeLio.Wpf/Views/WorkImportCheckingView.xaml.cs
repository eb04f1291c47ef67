/*
 * Code-behind that only loads this control's XAML layout.
 */
using System.Windows.Controls;

namespace CymeLio.Wpf.Views;

public partial class WorkImportCheckingView : UserControl
{
    public WorkImportCheckingView() => InitializeComponent();
}
