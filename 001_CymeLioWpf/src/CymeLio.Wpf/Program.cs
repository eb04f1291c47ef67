/*
 * Runs Velopack's startup handling without applying pending updates automatically, then starts the
 * WPF application.
 */
using System;
using System.Windows;
using Velopack;

namespace CymeLio.Wpf;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .Run();

        var application = new App();
        application.InitializeComponent();
        application.Run();
    }
}
