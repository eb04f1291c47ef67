/*
 * Code-behind for the payroll view that only loads its XAML component.
 */
using System.Windows.Controls;

namespace CymeLio.Wpf.Views;

public partial class PayrollView
{
    public PayrollView()
    {
        InitializeComponent();
    }
}
