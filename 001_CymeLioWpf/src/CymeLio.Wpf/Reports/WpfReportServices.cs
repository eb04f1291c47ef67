/*
 * Carries a report source, report files and payroll journal together.
 */
using CymeLio.Application.Services;
namespace CymeLio.Wpf.Reports;
public sealed record WpfReportServices(IReportSource Source, IReportFiles Files, PayrollJournal Journal);
