/*
 * Formats dates, weekdays, times and quantities as Vietnamese report text using the
 * Display.Vietnam culture.
 */
using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using CymeLio.Presentation;
using CymeLio.Wpf;

namespace CymeLio.Wpf.Reports;

public static class ReportText
{
    /// <summary>
    /// DayOfWeek counts Sunday as 0, so Monday (1) prints Thứ 2 and Saturday (6) prints Thứ 7.
    /// </summary>
    public static string Weekday(DateOnly value) => value.DayOfWeek == DayOfWeek.Sunday ? "Chủ nhật" : $"Thứ {(int)value.DayOfWeek + 1}";

    public static string Number(decimal value) => value.ToString("#,##0.############################", Display.Vietnam);

    /// <summary>
    /// Shifts the instant to UTC+7 before formatting, whatever offset it arrived with.
    /// </summary>
    public static string Time(DateTimeOffset value) => value.ToOffset(TimeSpan.FromHours(7)).ToString("dd/MM/yyyy HH:mm", Display.Vietnam);

    public static string Day(DateOnly value) => value.ToString("dd/MM/yyyy", Display.Vietnam);
}
