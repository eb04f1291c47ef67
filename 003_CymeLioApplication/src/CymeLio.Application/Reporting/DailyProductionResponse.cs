/*
 * Pairs a daily production report and its workbook bytes with a database identifier.
 */
using System;
namespace CymeLio.Application.Reporting;

public sealed record DailyProductionResponse(Guid DatabaseId, DailyProduction Report, byte[] Workbook);
