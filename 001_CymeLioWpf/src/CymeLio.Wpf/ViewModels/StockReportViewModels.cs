/*
 * Holds stock report view-model records: an owner snapshot of user, database, session and device
 * that is later compared against a fresh capture, plus rows and pending items that pair display
 * text with async commands.
 */
using System;
using CymeLio.Presentation;

namespace CymeLio.Wpf.ViewModels;
internal readonly record struct StockReportOwner(long? UserId, Guid DatabaseId, Guid SessionId, string DeviceId)
{
    internal static StockReportOwner Capture(PresentationContext ui)
    {
        return new StockReportOwner(
            ui.Session.User?.Id,
            ui.Session.DatabaseId,
            ui.Session.ServerSessionId,
            ui.Device.Get().DeviceId);
    }

    /// <summary>
    /// Fails when no user was captured or the account is blocked; otherwise every captured field
    /// must equal a fresh capture.
    /// </summary>
    internal bool IsCurrent(PresentationContext ui)
    {
        return UserId.HasValue
               && !ui.Session.AccountBlocked
               && this == Capture(ui);
    }
}

public sealed record StockReportRow(int Index, string Code, string BusinessDate, string Time, string Person, string Status, bool IsWarning, string SearchText, AsyncCommand OpenCommand)
{
    /// <summary>
    /// Defaults to Code unless an initializer sets it.
    /// </summary>
    public string DisplayCode { get; init; } = Code;
    public string FactoryName => $"Xưởng {FactoryId}";
    public long ReportId { get; init; }
    public long FactoryId { get; init; }
    public int ReceiptStatus { get; init; }
}

public sealed record StockPendingAction(string Text, AsyncCommand VerifyCommand);
public sealed record StockPendingReceipt(string Text, AsyncCommand OpenCommand);
