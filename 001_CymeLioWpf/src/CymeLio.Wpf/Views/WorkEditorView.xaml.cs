/*
 * Exposes how much taller the product form's content plus padding is than its viewport; a negative
 * result means spare room.
 */
using System.Windows;
using System.Windows.Controls;

namespace CymeLio.Wpf.Views;

public partial class WorkEditorView
{
    public WorkEditorView()
    {
        InitializeComponent();
    }

    public double ContentHeightDelta => ((FrameworkElement)ProductForm.Content).DesiredSize.Height + ProductForm.Padding.Top + ProductForm.Padding.Bottom - ProductForm.ViewportHeight;
}
