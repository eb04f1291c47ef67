/*
 * Declares the payroll print layouts; Individual shares Detailed's underlying value, so the two
 * compare equal.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using CymeLio.Core;
using CymeLio.Core.Models;

namespace CymeLio.Wpf.Reports;

public enum PayrollPrintLayout { Detailed, DailySummary, Individual = Detailed }
