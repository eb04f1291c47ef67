/*
 * Code-behind for the workers view; it only loads its XAML components.
 */
using System.Windows;
using System.Windows.Controls;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Controls;

namespace CymeLio.Wpf.Views;

public partial class WorkersView
{
    public WorkersView()
    {
        InitializeComponent();
    }
}
