/*
 * Keeps the page content tall enough for the header plus the payroll summary whenever a section
 * resizes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CymeLio.Wpf.Views;

public partial class MonthlyAttendanceView
{
    public MonthlyAttendanceView()
    {
        InitializeComponent();
    }

    private void OnSectionSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (PageContent is null || HeaderInfo is null || PayrollSummaryPanel is null)
        {
            return;
        }

        // Uses a floor of 460. Example: a header of 100 with margins 8 and 12, plus a summary of
        // 400, gives 520.
        var minimumHeight = Math.Max(460,
            HeaderInfo.ActualHeight + HeaderInfo.Margin.Top + HeaderInfo.Margin.Bottom
            + PayrollSummaryPanel.ActualHeight);
        if (Math.Abs(PageContent.MinHeight - minimumHeight) > 0.5)
        {
            PageContent.MinHeight = minimumHeight;
        }
    }
}
