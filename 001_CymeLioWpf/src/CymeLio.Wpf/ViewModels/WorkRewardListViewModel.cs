/*
 * Wraps one payroll reward as a numbered row with display text for each column, plus its delete
 * command and a flag for whether deletion is allowed.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed record WorkRewardRow(int Index, PayrollReward Item, AsyncCommand DeleteCommand, bool CanDelete)
{
    public string Date => ReportText.Day(Item.Date);
    public string Factory => Item.FactoryCode;
    /// <summary>
    /// Blank or whitespace-only notes show a dash instead.
    /// </summary>
    public string Note => string.IsNullOrWhiteSpace(Item.Note) ? "—" : Item.Note;
    public string Amount => Display.Money(Item.Price);
    public string Status => Item.StatusText;
}
