/*
 * Code-behind for the product lot editor view that does nothing beyond loading its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Views;

public partial class ProductLotEditorView
{
    public ProductLotEditorView()
    {
        InitializeComponent();
    }
}
