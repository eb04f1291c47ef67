/*
 * A borderless dialog window that takes its look from the "DialogWindowStyle" resource and
 * replaces the system frame with WindowChrome. It closes through CloseDialogCommand or an
 * unmodified Escape press. Since the chrome leaves no caption area, OnApplyTemplate hooks the
 * template's PART_DialogHeader so the window can be dragged by its header.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Controls;

public class DialogWindow : Window
{
    FrameworkElement? _header;

    public static RoutedUICommand CloseDialogCommand { get; } = new("Đóng", nameof(CloseDialogCommand), typeof(DialogWindow));

    public DialogWindow()
    {
        SetResourceReference(StyleProperty, "DialogWindowStyle");
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Runs after the content is first rendered, in addition to the CenterOwner placement set
        // above.
        ContentRendered += (_, _) => DesktopDialogLayout.Center(this);
        // CaptionHeight 0 gives the window no system drag area, so moving it depends on the header
        // handler below.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            UseAeroCaptionButtons = false
        });
        CommandBindings.Add(new CommandBinding(CloseDialogCommand, (_, e) => { Close(); e.Handled = true; }));
    }

    public override void OnApplyTemplate()
    {
        // Detaches from the header of any earlier template, so a re-applied template does not
        // leave a stale handler behind.
        if (_header is not null) _header.MouseLeftButtonDown -= OnHeaderMouseDown;
        base.OnApplyTemplate();
        _header = GetTemplateChild("PART_DialogHeader") as FrameworkElement;
        if (_header is not null) _header.MouseLeftButtonDown += OnHeaderMouseDown;
    }

    void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left mouse button is down, so the handler returns early
        // otherwise.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        DragMove();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            Close();
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }
}
