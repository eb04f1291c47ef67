/*
 * Defines export column kinds and columns; Integer is an alias of Number, so both are formatted
 * alike.
 */
using System.Security;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Reporting;

public enum ExportColumnKind { Text, Number, Money, Rate, Date, DateTime, Integer = Number }

public sealed record ExportColumn(string Header, ExportColumnKind Kind = ExportColumnKind.Text);
