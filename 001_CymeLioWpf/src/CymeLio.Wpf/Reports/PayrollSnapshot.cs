/*
 * Holds one month's payroll print data with eight kinds of per-worker adjustment entries, checks
 * it for integrity, and cuts a filtered view for printing. Validate first checks the header,
 * factory scope and ids, then tests each adjustment list against the worker set, the month range
 * and the factory scope, and finally tests each receipt against workers, parts and factory. Select
 * calls Validate first, so a selection is only built from data that passed. It then narrows
 * receipts by part and workers by month activity, search text and part, and returns new arrays in
 * a fixed order. FactoryLabel derives the display name from the factory id, the source id and the
 * receipts.
 */
using System.IO;
using System.Linq;
using CymeLio.Presentation;

namespace CymeLio.Wpf.Reports;

/// <summary>Tập dữ liệu in lương của một tháng, đã kiểm tra toàn vẹn.</summary>
public sealed record PayrollSnapshot(
    string BundleId,
    string Scope,
    PayrollMonth Month,
    DateTimeOffset LoadedAt,
    ReportWorker[] Workers,
    ReportPart[] Parts,
    PayrollReceipt[] Receipts,
    string Fingerprint,
    Guid SessionId = default,
    DateTimeOffset OfflineUntil = default,
    bool CanPrint = true)
{
    /// <summary>Xưởng (bằng chứng kho); mọi dữ liệu in/cache của bộ lương đều thuộc xưởng này.</summary>
    public long FactoryId { get; init; }
    /// <summary>Định danh DB nguồn; nguồn mới không được ghi đè bằng dữ liệu cũ.</summary>
    public Guid DatabaseId { get; init; }

    /// <summary>Tên xưởng theo cùng quy tắc với hóa đơn (X1/X5/X1 + X5).</summary>
    public string FactoryName => FactoryLabel(FactoryId, DatabaseId, Receipts);

    /// <summary>
    /// Copied unchanged into the selection built by Select.
    /// </summary>
    public int FormatVersion { get; init; }

    /// <summary>Một phiên chỉ một lần chạm backup thiếu nền; mọi lần đọc sau dùng backup bất biến đó.</summary>
    public bool CacheConsumed { get; init; }
    /// <summary>
    /// Each adjustment list defaults to an empty array, so Validate and Select can run on an
    /// instance that never set it.
    /// </summary>
    public PayrollUniform[] WorkUniforms { get; init; } = Array.Empty<PayrollUniform>();
    public PayrollPunishment[] WorkPunishments { get; init; } = Array.Empty<PayrollPunishment>();
    public PayrollAdvance[] WorkAdvances { get; init; } = Array.Empty<PayrollAdvance>();
    public PayrollTax[] WorkTaxes { get; init; } = Array.Empty<PayrollTax>();
    public PayrollSupport[] WorkSupports { get; init; } = Array.Empty<PayrollSupport>();
    public PayrollBonus[] WorkBonuses { get; init; } = Array.Empty<PayrollBonus>();
    public PayrollReward[] WorkRewards { get; init; } = Array.Empty<PayrollReward>();
    public PayrollContribution[] WorkContributions { get; init; } = Array.Empty<PayrollContribution>();

    /// <summary>Tên xưởng từ xưởng đã ghép vào bản in và định danh nguồn.</summary>
    internal static string FactoryLabel(long factoryId, Guid databaseId, PayrollReceipt[] receipts) => factoryId switch
    {
        1 => "Xưởng 1",
        5 => "Xưởng 5",
        0 when databaseId != Guid.Empty || receipts.Any(r => r.FactoryId is 1 or 5) => "X1 + X5",
        _ => "Chưa xác định xưởng"
    };

    /// <summary>
    /// Throws InvalidDataException for the first rule group that fails. The order is month, factory
    /// scope, header strings, ids, the eight adjustment lists, then receipts one at a time, so the
    /// message names that group, or the first bad receipt.
    /// </summary>
    public void Validate()
    {
        // Reads Month.Start before any other check and discards the value, so whatever that getter
        // does for this month happens before the rules below.
        _ = Month.Start;
        // 0 is the combined scope; FactoryLabel shows it as X1 + X5 when there is a source id or a
        // receipt from factory 1 or 5. Every later factory comparison relies on FactoryId being
        // one of these three values.
        if (FactoryId is not (0 or 1 or 5)) throw new InvalidDataException("Phạm vi xưởng của bộ lương không hợp lệ.");
        if (string.IsNullOrWhiteSpace(BundleId) || string.IsNullOrWhiteSpace(Scope) || string.IsNullOrWhiteSpace(Fingerprint))
            throw new InvalidDataException("Chưa đủ dữ liệu của tháng để in lương.");
        // Worker ids must be positive, unique and paired with a non-blank name, and part and
        // receipt ids must be unique. Receipt positivity is checked per receipt further down.
        if (Workers.Any(w => w.Id <= 0 || string.IsNullOrWhiteSpace(w.Name))
            || Workers.Select(w => w.Id).Distinct().Count() != Workers.Length
            || Parts.Select(p => p.Id).Distinct().Count() != Parts.Length
            || Receipts.Select(r => r.Id).Distinct().Count() != Receipts.Length)
            throw new InvalidDataException("Dữ liệu công nhân hoặc phiếu bị thiếu hay trùng mã.");
        // These sets give constant-time membership checks for the foreign keys tested in the lists
        // and receipts below.
        var people = Workers.Select(w => w.Id).ToHashSet();
        var parts = Parts.Select(p => p.Id).ToHashSet();
        // An entry needs a positive unique id, a known worker, and factory 1 or 5, which must
        // equal FactoryId when FactoryId is not 0. Its date must fall in [Month.Start,
        // Month.EndExclusive), and a date equal to EndExclusive fails. The price must be positive,
        // the note non-null and at most 1000 characters, and IsDone 0 or 1. The per-worker total
        // is summed as decimal so that a sum above long.MaxValue can be compared without
        // overflowing.
        if (WorkUniforms.Select(u => u.Id).Distinct().Count() != WorkUniforms.Length
            || WorkUniforms.Any(u => u.Id <= 0 || !people.Contains(u.WorkerId) || u.FactoryId is not (1 or 5)
                || (FactoryId > 0 && u.FactoryId != FactoryId) || u.Date < Month.Start || u.Date >= Month.EndExclusive || u.Price <= 0 || u.Note is null || u.Note.Length > 1000
                || u.IsDone is not (0 or 1))
            || WorkUniforms.GroupBy(u => u.WorkerId).Any(g => g.Sum(u => (decimal)u.Price) > long.MaxValue))
            throw new InvalidDataException("Dữ liệu đồng phục bị thiếu, trùng hoặc không thuộc tháng/xưởng của bộ lương.");
        // Same rules as uniforms, applied to punishments.
        if (WorkPunishments.Select(u => u.Id).Distinct().Count() != WorkPunishments.Length
            || WorkPunishments.Any(u => u.Id <= 0 || !people.Contains(u.WorkerId) || u.FactoryId is not (1 or 5)
                || (FactoryId > 0 && u.FactoryId != FactoryId) || u.Date < Month.Start || u.Date >= Month.EndExclusive || u.Price <= 0 || u.Note is null || u.Note.Length > 1000
                || u.IsDone is not (0 or 1))
            || WorkPunishments.GroupBy(u => u.WorkerId).Any(g => g.Sum(u => (decimal)u.Price) > long.MaxValue))
            throw new InvalidDataException("Dữ liệu phạt vi phạm bị thiếu, trùng hoặc không thuộc tháng/xưởng của bộ lương.");
        // Same rules as uniforms, applied to advances.
        if (WorkAdvances.Select(u => u.Id).Distinct().Count() != WorkAdvances.Length
            || WorkAdvances.Any(u => u.Id <= 0 || !people.Contains(u.WorkerId) || u.FactoryId is not (1 or 5)
                || (FactoryId > 0 && u.FactoryId != FactoryId) || u.Date < Month.Start || u.Date >= Month.EndExclusive || u.Price <= 0 || u.Note is null || u.Note.Length > 1000
                || u.IsDone is not (0 or 1))
            || WorkAdvances.GroupBy(u => u.WorkerId).Any(g => g.Sum(u => (decimal)u.Price) > long.MaxValue))
            throw new InvalidDataException("Dữ liệu tạm ứng bị thiếu, trùng hoặc không thuộc tháng/xưởng của bộ lương.");
        // Same rules as uniforms, applied to taxes.
        if (WorkTaxes.Select(u => u.Id).Distinct().Count() != WorkTaxes.Length
            || WorkTaxes.Any(u => u.Id <= 0 || !people.Contains(u.WorkerId) || u.FactoryId is not (1 or 5)
                || (FactoryId > 0 && u.FactoryId != FactoryId) || u.Date < Month.Start || u.Date >= Month.EndExclusive || u.Price <= 0 || u.Note is null || u.Note.Length > 1000
                || u.IsDone is not (0 or 1))
            || WorkTaxes.GroupBy(u => u.WorkerId).Any(g => g.Sum(u => (decimal)u.Price) > long.MaxValue))
            throw new InvalidDataException("Dữ liệu thuế TNCN bị thiếu, trùng hoặc không thuộc tháng/xưởng của bộ lương.");
        // Same rules as uniforms, applied to supports.
        if (WorkSupports.Select(u => u.Id).Distinct().Count() != WorkSupports.Length
            || WorkSupports.Any(u => u.Id <= 0 || !people.Contains(u.WorkerId) || u.FactoryId is not (1 or 5)
                || (FactoryId > 0 && u.FactoryId != FactoryId) || u.Date < Month.Start || u.Date >= Month.EndExclusive || u.Price <= 0 || u.Note is null || u.Note.Length > 1000
                || u.IsDone is not (0 or 1))
            || WorkSupports.GroupBy(u => u.WorkerId).Any(g => g.Sum(u => (decimal)u.Price) > long.MaxValue))
            throw new InvalidDataException("Dữ liệu tiền hỗ trợ bị thiếu, trùng hoặc không thuộc tháng/xưởng của bộ lương.");
        // Same rules as uniforms, applied to bonuses.
        if (WorkBonuses.Select(u => u.Id).Distinct().Count() != WorkBonuses.Length
            || WorkBonuses.Any(u => u.Id <= 0 || !people.Contains(u.WorkerId) || u.FactoryId is not (1 or 5)
                || (FactoryId > 0 && u.FactoryId != FactoryId) || u.Date < Month.Start || u.Date >= Month.EndExclusive || u.Price <= 0 || u.Note is null || u.Note.Length > 1000
                || u.IsDone is not (0 or 1))
            || WorkBonuses.GroupBy(u => u.WorkerId).Any(g => g.Sum(u => (decimal)u.Price) > long.MaxValue))
            throw new InvalidDataException("Dữ liệu tiền bonus bị thiếu, trùng hoặc không thuộc tháng/xưởng của bộ lương.");
        // Same rules as uniforms, applied to rewards.
        if (WorkRewards.Select(u => u.Id).Distinct().Count() != WorkRewards.Length
            || WorkRewards.Any(u => u.Id <= 0 || !people.Contains(u.WorkerId) || u.FactoryId is not (1 or 5)
                || (FactoryId > 0 && u.FactoryId != FactoryId) || u.Date < Month.Start || u.Date >= Month.EndExclusive || u.Price <= 0 || u.Note is null || u.Note.Length > 1000
                || u.IsDone is not (0 or 1))
            || WorkRewards.GroupBy(u => u.WorkerId).Any(g => g.Sum(u => (decimal)u.Price) > long.MaxValue))
            throw new InvalidDataException("Dữ liệu tiền thưởng bị thiếu, trùng hoặc không thuộc tháng/xưởng của bộ lương.");
        // Contributions differ from the other lists: there is no note rule, Kind must be one of
        // the two listed strings, and the date must be day 1 of the month. Instead of a sum cap,
        // each worker may have at most one entry per Kind, so a second SocialInsurance row for the
        // same worker fails.
        if (WorkContributions.Select(u => u.Id).Distinct().Count() != WorkContributions.Length
            || WorkContributions.Any(u => u.Id <= 0 || !people.Contains(u.WorkerId) || u.FactoryId is not (1 or 5)
                || (FactoryId > 0 && u.FactoryId != FactoryId) || u.Date < Month.Start || u.Date >= Month.EndExclusive || u.Price <= 0
                || u.Kind is not ("SocialInsurance" or "TradeUnion") || u.Date.Day != 1 || u.IsDone is not (0 or 1))
            || WorkContributions.GroupBy(u => (u.WorkerId, u.Kind)).Any(g => g.Count() != 1))
            throw new InvalidDataException("Dữ liệu tiền BHXH/Công đoàn bị thiếu, trùng hoặc không thuộc tháng/xưởng của bộ lương.");
        // Receipts are checked one at a time so the exception can name the first offending receipt
        // id.
        foreach (var r in Receipts)
        {
            // With a source id and combined scope, a receipt must carry factory 1 or 5, because 0
            // is rejected. With scope 5, a receipt of factory 0 or 5 passes and one of factory 1
            // fails.
            if (r.FactoryId is not (0 or 1 or 5)
                || (DatabaseId != Guid.Empty && FactoryId == 0 && r.FactoryId == 0)
                || (FactoryId > 0 && r.FactoryId > 0 && r.FactoryId != FactoryId))
                throw new InvalidDataException($"Phiếu #{r.Id} không thuộc xưởng của bộ lương.");
            // Content rules: the receipt needs a positive id, a known worker and part, and Status
            // 0 or 1. Its day must lie in the month, its amount must not be negative, and its
            // department must not be blank. It needs at least one line, and line ids must be
            // positive and unique, with a non-blank product name and no negative quantity, unit
            // price or amount.
            if (r.Id <= 0 || !people.Contains(r.WorkerId) || !parts.Contains(r.PartId)
                || r.Status is not (0 or 1) || r.Day < Month.Start || r.Day >= Month.EndExclusive || r.Amount < 0
                || string.IsNullOrWhiteSpace(r.Department) || r.Lines.Length == 0
                || r.Lines.Select(l => l.Id).Distinct().Count() != r.Lines.Length
                || r.Lines.Any(l => l.Id <= 0 || string.IsNullOrWhiteSpace(l.ProductName) || l.Quantity < 0 || l.UnitPrice < 0 || l.Amount < 0))
                throw new InvalidDataException($"Phiếu #{r.Id} chưa đủ dữ liệu để in lương.");
        }
    }

    /// <summary>
    /// A non-null partId must match a part in Parts; otherwise the Single call below throws
    /// InvalidOperationException.
    /// </summary>
    public PayrollSelection Select(string search, long? partId)
    {
        // Validating here means every selection is built only from data that passed all the rules
        // above.
        Validate();
        // A null partId keeps every receipt; otherwise only receipts of that part remain.
        var receipts = Receipts.Where(r => !partId.HasValue || r.PartId == partId).ToArray();
        // Collects every worker with any receipt or adjustment this month, regardless of part, so
        // that inactive workers with activity still appear.
        var monthWorkers = Receipts.Select(r => r.WorkerId)
            .Concat(WorkUniforms.Select(u => u.WorkerId))
            .Concat(WorkPunishments.Select(u => u.WorkerId))
            .Concat(WorkAdvances.Select(u => u.WorkerId))
            .Concat(WorkTaxes.Select(u => u.WorkerId))
            .Concat(WorkSupports.Select(u => u.WorkerId))
            .Concat(WorkBonuses.Select(u => u.WorkerId))
            .Concat(WorkRewards.Select(u => u.WorkerId))
            .Concat(WorkContributions.Select(u => u.WorkerId)).ToHashSet();
        // Workers who have a receipt in the chosen part.
        var partWorkers = receipts.Select(r => r.WorkerId).ToHashSet();
        // A worker is kept if they are active or had activity, and match the search. With a part
        // filter, they must also either have a receipt in that part, or have no activity at all
        // and list the part in PartIds. Sorting is by name under the Vietnamese culture ignoring
        // case, then by id so equal names keep a stable order. PartIds is copied so the selection
        // does not share that array with this snapshot.
        var workers = Workers
            .Where(w => (w.Active || monthWorkers.Contains(w.Id))
                && Display.Matches($"{w.Code} {w.Name}", search)
                && (!partId.HasValue || partWorkers.Contains(w.Id)
                    || (!monthWorkers.Contains(w.Id) && w.PartIds.Contains(partId.Value))))
            .OrderBy(w => w.Name, StringComparer.Create(Display.Vietnam, ignoreCase: true)).ThenBy(w => w.Id)
            .Select(w => w with { PartIds = w.PartIds.ToArray() }).ToArray();
        // Every list in the selection is filtered by these worker ids.
        var ids = workers.Select(w => w.Id).ToHashSet();
        // Receipts are ordered by RecordedAt then Id, and each receipt's lines by Id, so output
        // order does not depend on input order.
        var filteredReceipts = receipts
            .Where(r => ids.Contains(r.WorkerId))
            .OrderBy(r => r.RecordedAt).ThenBy(r => r.Id)
            .Select(r => r with { Lines = r.Lines.OrderBy(l => l.Id).ToArray() }).ToArray();
        // The part name defaults to the all-parts label when partId is null. Adjustment lists are
        // filtered by the selected workers only, not by part, so they keep all of a worker's
        // entries, ordered by Date then Id.
        return new PayrollSelection(BundleId, Scope, Month, Fingerprint, search.Trim(), partId,
            partId is null ? "Tất cả bộ phận" : Parts.Single(p => p.Id == partId).Name, workers, filteredReceipts, SessionId, OfflineUntil)
        {
            FormatVersion = FormatVersion,
            FactoryId = FactoryId,
            DatabaseId = DatabaseId,
            WorkUniforms = WorkUniforms.Where(u => ids.Contains(u.WorkerId)).OrderBy(u => u.Date).ThenBy(u => u.Id).ToArray(),
            WorkPunishments = WorkPunishments.Where(u => ids.Contains(u.WorkerId)).OrderBy(u => u.Date).ThenBy(u => u.Id).ToArray(),
            WorkAdvances = WorkAdvances.Where(u => ids.Contains(u.WorkerId)).OrderBy(u => u.Date).ThenBy(u => u.Id).ToArray(),
            WorkTaxes = WorkTaxes.Where(u => ids.Contains(u.WorkerId)).OrderBy(u => u.Date).ThenBy(u => u.Id).ToArray(),
            WorkSupports = WorkSupports.Where(u => ids.Contains(u.WorkerId)).OrderBy(u => u.Date).ThenBy(u => u.Id).ToArray(),
            WorkBonuses = WorkBonuses.Where(u => ids.Contains(u.WorkerId)).OrderBy(u => u.Date).ThenBy(u => u.Id).ToArray(),
            WorkRewards = WorkRewards.Where(u => ids.Contains(u.WorkerId)).OrderBy(u => u.Date).ThenBy(u => u.Id).ToArray(),
            WorkContributions = WorkContributions.Where(u => ids.Contains(u.WorkerId)).OrderBy(u => u.Date).ThenBy(u => u.Id).ToArray(),
        };
    }
}
