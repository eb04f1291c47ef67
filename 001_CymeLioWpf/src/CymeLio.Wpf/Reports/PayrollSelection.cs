/*
 * Holds one month's payroll receipts and per-worker adjustment lists, and derives totals, the ids
 * of printed workers and the ids of pending items from them. Every adjustment list counts only
 * when PartId is null, so with a PartId set, only receipts affect totals, printed ids and the
 * printable check. ForWorker and SplitByWorker narrow a selection to single workers through `with`
 * copies that keep every other property. Each derived property is recomputed on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CymeLio.Wpf.Reports;

public sealed record PayrollSelection(
    string BundleId,
    string Scope,
    PayrollMonth Month,
    string Fingerprint,
    string Search,
    long? PartId,
    string Department,
    ReportWorker[] Workers,
    PayrollReceipt[] Receipts,
    Guid SessionId = default,
    DateTimeOffset OfflineUntil = default)
{
    public long FactoryId { get; init; }
    public Guid DatabaseId { get; init; }
    public string FactoryName => PayrollSnapshot.FactoryLabel(FactoryId, DatabaseId, Receipts);
    public int FormatVersion { get; init; }
    public PayrollPrintLayout PrintLayout { get; init; }
    public long? WorkerId { get; init; }
    /// <summary>
    /// Adjustment lists default to empty arrays, so sums, lookups and filters work when a caller
    /// never sets them; Sum over an empty array gives 0.
    /// </summary>
    public PayrollUniform[] WorkUniforms { get; init; } = [];
    public PayrollPunishment[] WorkPunishments { get; init; } = [];
    public PayrollAdvance[] WorkAdvances { get; init; } = [];
    public PayrollTax[] WorkTaxes { get; init; } = [];
    public PayrollSupport[] WorkSupports { get; init; } = [];
    public PayrollBonus[] WorkBonuses { get; init; } = [];
    public PayrollReward[] WorkRewards { get; init; } = [];
    public PayrollContribution[] WorkContributions { get; init; } = [];
    /// <summary>
    /// Each adjustment flag reduces to the same PartId null test; the separate names only label
    /// which list each total or id set is gating.
    /// </summary>
    public bool DeductUniforms => PartId is null;
    /// <summary>
    /// Each price is converted to decimal before summing. For example, uniforms priced 30 and 20
    /// give 50 when PartId is null and 0 when PartId is 5.
    /// </summary>
    public decimal UniformTotal => DeductUniforms ? WorkUniforms.Sum(u => (decimal)u.Price) : 0m;
    public bool DeductPunishments => PartId is null;
    public bool DeductAdvances => PartId is null;
    public bool DeductTaxes => PartId is null;
    public bool ApplySupports => PartId is null;
    public bool ApplyBonuses => PartId is null;
    public bool ApplyRewards => PartId is null;
    public decimal PunishmentTotal => DeductPunishments ? WorkPunishments.Sum(u => (decimal)u.Price) : 0m;
    public decimal AdvanceTotal => DeductAdvances ? WorkAdvances.Sum(u => (decimal)u.Price) : 0m;
    public decimal TaxTotal => DeductTaxes ? WorkTaxes.Sum(u => (decimal)u.Price) : 0m;
    public decimal SupportTotal => ApplySupports ? WorkSupports.Sum(u => (decimal)u.Price) : 0m;
    public decimal BonusTotal => ApplyBonuses ? WorkBonuses.Sum(u => (decimal)u.Price) : 0m;
    public decimal RewardTotal => ApplyRewards ? WorkRewards.Sum(u => (decimal)u.Price) : 0m;
    /// <summary>
    /// The Kind match is an exact, case-sensitive string comparison; contributions of any other
    /// kind add nothing here but still count in PrintedWorkerIds and NewContributionIds.
    /// </summary>
    public decimal SocialInsuranceTotal => PartId is null
        ? WorkContributions.Where(u => u.Kind == "SocialInsurance").Sum(u => (decimal)u.Price)
        : 0m;
    public decimal TradeUnionTotal => PartId is null
        ? WorkContributions.Where(u => u.Kind == "TradeUnion").Sum(u => (decimal)u.Price)
        : 0m;
    /// <summary>
    /// For example, receipts payable 1000, supports 50, bonuses 100, uniforms 30 and taxes 70 give
    /// 1000 + 50 + 100 - 30 - 70 = 1050.
    /// </summary>
    public decimal NetTotal => Total + SupportTotal + BonusTotal + RewardTotal
        - UniformTotal - PunishmentTotal - AdvanceTotal - TaxTotal - SocialInsuranceTotal - TradeUnionTotal;
    /// <summary>
    /// The ids come from receipts and gated adjustments, not from Workers, so a worker with only a
    /// bonus is included and a listed worker with nothing is not. The result is distinct and in
    /// ascending order.
    /// </summary>
    public long[] PrintedWorkerIds => Receipts.Select(r => r.WorkerId)
        .Concat(DeductUniforms ? WorkUniforms.Select(u => u.WorkerId) : [])
        .Concat(DeductPunishments ? WorkPunishments.Select(u => u.WorkerId) : [])
        .Concat(DeductAdvances ? WorkAdvances.Select(u => u.WorkerId) : [])
        .Concat(DeductTaxes ? WorkTaxes.Select(u => u.WorkerId) : [])
        .Concat(ApplySupports ? WorkSupports.Select(u => u.WorkerId) : [])
        .Concat(ApplyBonuses ? WorkBonuses.Select(u => u.WorkerId) : [])
        .Concat(ApplyRewards ? WorkRewards.Select(u => u.WorkerId) : [])
        .Concat(PartId is null ? WorkContributions.Select(u => u.WorkerId) : [])
        .Distinct().Order().ToArray();
    /// <summary>
    /// A null id returns this same instance unchanged. Single throws when the id is absent from
    /// Workers or appears there more than once.
    /// </summary>
    public PayrollSelection ForWorker(long? workerId) => workerId is null ? this : this with
    {
        WorkerId = workerId,
        Workers = [Workers.Single(w => w.Id == workerId)],
        Receipts = Receipts.Where(r => r.WorkerId == workerId).ToArray(),
        WorkUniforms = WorkUniforms.Where(u => u.WorkerId == workerId).ToArray(),
        WorkPunishments = WorkPunishments.Where(u => u.WorkerId == workerId).ToArray(),
        WorkAdvances = WorkAdvances.Where(u => u.WorkerId == workerId).ToArray(),
        WorkTaxes = WorkTaxes.Where(u => u.WorkerId == workerId).ToArray(),
        WorkSupports = WorkSupports.Where(u => u.WorkerId == workerId).ToArray(),
        WorkBonuses = WorkBonuses.Where(u => u.WorkerId == workerId).ToArray(),
        WorkRewards = WorkRewards.Where(u => u.WorkerId == workerId).ToArray(),
        WorkContributions = WorkContributions.Where(u => u.WorkerId == workerId).ToArray()
    };
    /// <summary>
    /// This is a lazy iterator: the lookups are built on the first MoveNext, not at the call. A
    /// lookup returns an empty sequence for a missing key, so a worker with no items gets empty
    /// arrays. Items whose WorkerId has no entry in Workers appear in no yielded selection.
    /// </summary>
    internal IEnumerable<PayrollSelection> SplitByWorker()
    {
        var receipts = Receipts.ToLookup(r => r.WorkerId);
        var uniforms = WorkUniforms.ToLookup(u => u.WorkerId);
        var punishments = WorkPunishments.ToLookup(u => u.WorkerId);
        var advances = WorkAdvances.ToLookup(u => u.WorkerId);
        var taxes = WorkTaxes.ToLookup(u => u.WorkerId);
        var supports = WorkSupports.ToLookup(u => u.WorkerId);
        var bonuses = WorkBonuses.ToLookup(u => u.WorkerId);
        var rewards = WorkRewards.ToLookup(u => u.WorkerId);
        var contributions = WorkContributions.ToLookup(u => u.WorkerId);
        foreach (var worker in Workers)
        {
            var id = worker.Id;
            yield return this with
            {
                WorkerId = id,
                Workers = [worker],
                Receipts = receipts[id].ToArray(),
                WorkUniforms = uniforms[id].ToArray(),
                WorkPunishments = punishments[id].ToArray(),
                WorkAdvances = advances[id].ToArray(),
                WorkTaxes = taxes[id].ToArray(),
                WorkSupports = supports[id].ToArray(),
                WorkBonuses = bonuses[id].ToArray(),
                WorkRewards = rewards[id].ToArray(),
                WorkContributions = contributions[id].ToArray()
            };
        }
    }
    /// <summary>
    /// Payable is summed for every receipt regardless of PartId or Status.
    /// </summary>
    public decimal Total => Receipts.Sum(r => r.Payable);
    public int WorkerCount => Workers.Length;
    /// <summary>
    /// This rebuilds the whole id union on each read.
    /// </summary>
    public int PrintedWorkerCount => PrintedWorkerIds.Length;

    /// <summary>
    /// The same gates as PrintedWorkerIds are applied, so this is true exactly when that array
    /// would be non-empty, without building it.
    /// </summary>
    internal bool HasPrintableWorkers => Receipts.Length > 0
        || (DeductUniforms && WorkUniforms.Length > 0)
        || (DeductPunishments && WorkPunishments.Length > 0)
        || (DeductAdvances && WorkAdvances.Length > 0)
        || (DeductTaxes && WorkTaxes.Length > 0)
        || (ApplySupports && WorkSupports.Length > 0)
        || (ApplyBonuses && WorkBonuses.Length > 0)
        || (ApplyRewards && WorkRewards.Length > 0)
        || (PartId is null && WorkContributions.Length > 0);

    /// <summary>
    /// Receipts are filtered by Draft status alone and are not gated by PartId, unlike the
    /// adjustment id lists below.
    /// </summary>
    public long[] NewReceiptIds => [.. Receipts.Where(r => r.Status == PayrollReceiptStatus.Draft).Select(r => r.Id).Order()];
    /// <summary>
    /// Items with IsDone equal to 0 are treated as pending; an empty array is returned whenever
    /// PartId is set, even if undone items exist.
    /// </summary>
    public long[] NewUniformIds => DeductUniforms
        ? [.. WorkUniforms.Where(u => u.IsDone == 0).Select(u => u.Id).Order()]
        : [];
    public long[] NewPunishmentIds => DeductPunishments
        ? [.. WorkPunishments.Where(u => u.IsDone == 0).Select(u => u.Id).Order()]
        : [];
    public long[] NewAdvanceIds => DeductAdvances
        ? [.. WorkAdvances.Where(u => u.IsDone == 0).Select(u => u.Id).Order()]
        : [];
    public long[] NewTaxIds => DeductTaxes
        ? [.. WorkTaxes.Where(u => u.IsDone == 0).Select(u => u.Id).Order()]
        : [];
    public long[] NewSupportIds => ApplySupports
        ? [.. WorkSupports.Where(u => u.IsDone == 0).Select(u => u.Id).Order()]
        : [];
    public long[] NewBonusIds => ApplyBonuses
        ? [.. WorkBonuses.Where(u => u.IsDone == 0).Select(u => u.Id).Order()]
        : [];
    public long[] NewRewardIds => ApplyRewards
        ? [.. WorkRewards.Where(u => u.IsDone == 0).Select(u => u.Id).Order()]
        : [];
    public long[] NewContributionIds => PartId is null
        ? [.. WorkContributions.Where(u => u.IsDone == 0).Select(u => u.Id).Order()]
        : [];
}
