/*
 * Reads a prepared payroll package from JSON and checks every worker payment against the work data
 * it was built from before returning it as WpfPayrollData. The package's schema version and the
 * uniqueness of payment and worker ids are checked first. Each payment's day totals, id lists,
 * deduction sums and SHA-256 fingerprint are then recomputed and compared, and any mismatch throws
 * InvalidDataException. Only after all payments pass are parts, receipts and version-gated
 * collections merged across workers; each schema step from 3 to 10 adds one more checked
 * collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Rules;

namespace CymeLio.Wpf.Reports;

public sealed partial class ServerReportSource : IReportSource, IPreparedPayrollCache, IWorkUniformSource, IWorkPunishmentSource, IWorkAdvanceSource, IWorkTaxSource, IWorkSupportSource, IWorkBonusSource, IWorkRewardSource
{
    /// <summary>
    /// formatVersion must equal the package's own SchemaVersion, so the caller decides which schema
    /// it expects and a package saved under another version is rejected rather than reinterpreted.
    /// </summary>
    private static WpfPayrollData ReadPaymentPackage(byte[] payload, int formatVersion)
    {
        // A JSON null payload deserializes to null and is turned into an exception instead of
        // empty payroll data.
        var package = JsonSerializer.Deserialize<WpfWorkerPaymentPackage>(payload, Json) ?? throw new InvalidDataException("Thiếu WorkerPayment đã chuẩn bị.");
        // Versions 2 through 10 are accepted. A duplicate payment Id or WorkerId makes the
        // Distinct count smaller than the array length, so each worker has at most one payment; an
        // empty Payments array passes.
        if (package.SchemaVersion is < 2 or > 10 ||
            package.SchemaVersion != formatVersion || package.Payments == null || package.Payments.Select(p => p.Id).Distinct().Count() != package.Payments.Length || package.Payments.Select(p => p.WorkerId).Distinct().Count() != package.Payments.Length)
        {
            throw new InvalidDataException("Danh sách WorkerPayment bị thiếu hoặc trùng.");
        }

        // Payments are checked one by one and the first mismatch throws with its id, so no partial
        // result is ever returned.
        foreach (var payment in package.Payments)
        {
            var document = payment.WorkData;
            // Receipts are grouped by calendar day at UTC+7, so a receipt recorded at 18:30 UTC
            // counts on the next day (01:30 local). Each day sums the whole-dong amounts of its
            // receipts and lists their ids in ascending order, and days are sorted by date.
            var days = document.Receipts.GroupBy(r => DateOnly.FromDateTime(r.RecordedAt.ToOffset(TimeSpan.FromHours(7)).DateTime)).Select(g => new WpfWorkerPaymentDay(g.Key, g.Sum(r => WageAmounts.WholeDong(r.Amount)), g.Select(r => r.Id).Order().ToArray())).OrderBy(d => d.Date).ToArray();
            // The work data's SchemaVersion must be exactly one below the package's. Each block
            // guarded by SchemaVersion < n is skipped for older packages; at version 5, for
            // example, uniforms, punishments and advances are checked and taxes onward are not. A
            // checked block requires every item to belong to this worker, the stored ids to equal
            // the sorted item ids, and the stored price to equal the decimal sum of item prices;
            // version 10 splits contributions by Kind into social insurance and trade union
            // totals. Stored days are sorted before comparison, so only their stored id order is
            // ignored. The fingerprint is the uppercase hex SHA-256 of the work data serialized
            // with the same options, so any changed field fails.
            if (payment.Id > 0 && payment.WorkerId == document.Worker.Id && document.SchemaVersion == package.SchemaVersion - 1 &&
                (package.SchemaVersion < 3 || (document.WorkUniforms != null && payment.WorkUniformIds != null && document.Worker.FactoryIds != null && !document.WorkUniforms.Any(u => u.WorkerId != payment.WorkerId) &&
                 payment.WorkUniformIds.SequenceEqual(document.WorkUniforms.Select(u => u.Id).Order()) && payment.WorkUniformPrice == document.WorkUniforms.Sum(u => (decimal)u.Price))) &&
                (package.SchemaVersion < 4 || (document.WorkPunishments != null && payment.WorkPunishmentIds != null && document.Worker.FactoryIds != null && !document.WorkPunishments.Any(u => u.WorkerId != payment.WorkerId) &&
                 payment.WorkPunishmentIds.SequenceEqual(document.WorkPunishments.Select(u => u.Id).Order()) && payment.WorkPunishmentPrice == document.WorkPunishments.Sum(u => (decimal)u.Price))) &&
                (package.SchemaVersion < 5 || (document.WorkAdvances != null && payment.WorkAdvanceIds != null && document.Worker.FactoryIds != null && !document.WorkAdvances.Any(u => u.WorkerId != payment.WorkerId) &&
                 payment.WorkAdvanceIds.SequenceEqual(document.WorkAdvances.Select(u => u.Id).Order()) && payment.WorkAdvancePrice == document.WorkAdvances.Sum(u => (decimal)u.Price))) &&
                (package.SchemaVersion < 6 || (document.WorkTaxes != null && payment.WorkTaxIds != null && document.Worker.FactoryIds != null && !document.WorkTaxes.Any(u => u.WorkerId != payment.WorkerId) &&
                 payment.WorkTaxIds.SequenceEqual(document.WorkTaxes.Select(u => u.Id).Order()) && payment.WorkTaxPrice == document.WorkTaxes.Sum(u => (decimal)u.Price))) &&
                (package.SchemaVersion < 7 || (document.WorkSupports != null && payment.WorkSupportIds != null && document.Worker.FactoryIds != null && !document.WorkSupports.Any(u => u.WorkerId != payment.WorkerId) &&
                 payment.WorkSupportIds.SequenceEqual(document.WorkSupports.Select(u => u.Id).Order()) && payment.WorkSupportPrice == document.WorkSupports.Sum(u => (decimal)u.Price))) &&
                (package.SchemaVersion < 8 || (document.WorkBonuses != null && payment.WorkBonusIds != null && document.Worker.FactoryIds != null && !document.WorkBonuses.Any(u => u.WorkerId != payment.WorkerId) &&
                 payment.WorkBonusIds.SequenceEqual(document.WorkBonuses.Select(u => u.Id).Order()) && payment.WorkBonusPrice == document.WorkBonuses.Sum(u => (decimal)u.Price))) &&
                (package.SchemaVersion < 9 || (document.WorkRewards != null && payment.WorkRewardIds != null && document.Worker.FactoryIds != null && !document.WorkRewards.Any(u => u.WorkerId != payment.WorkerId) &&
                 payment.WorkRewardIds.SequenceEqual(document.WorkRewards.Select(u => u.Id).Order()) && payment.WorkRewardPrice == document.WorkRewards.Sum(u => (decimal)u.Price))) &&
                (package.SchemaVersion < 10 || (document.WorkContributions != null && payment.WorkContributionIds != null && !document.WorkContributions.Any(u => u.WorkerId != payment.WorkerId) &&
                 payment.WorkContributionIds.SequenceEqual(document.WorkContributions.Select(u => u.Id).Order()) && payment.SocialInsurancePrice == document.WorkContributions.Where(u => u.Kind == "SocialInsurance").Sum(u => (decimal)u.Price) &&
                 payment.TradeUnionPrice == document.WorkContributions.Where(u => u.Kind == "TradeUnion").Sum(u => (decimal)u.Price))) &&
                document.Year == package.Year && document.Month == package.Month && payment.Code == $"{package.Year:0000}{package.Month:00}" &&
                payment.Price == document.Receipts.Sum(r => WageAmounts.WholeDong(r.Amount)) && payment.WorkDataIds.SequenceEqual(document.Receipts.Select(r => r.Id).Order()) && !document.Receipts.Any(r => r.WorkerId != payment.WorkerId) &&
                payment.Details.ReceiptCount == document.Receipts.Length && payment.Details.LineCount == document.Receipts.Sum(r => r.Lines.Length) && payment.Details.Days.Length == days.Length &&
                !payment.Details.Days.OrderBy(d => d.Date).Zip(days).Any(pair => pair.First.Date != pair.Second.Date || pair.First.Price != pair.Second.Price || !pair.First.WorkDataIds.Order().SequenceEqual(pair.Second.WorkDataIds)) &&
                payment.Fingerprint == Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document, Json))))
            {
                // All checks held, so the next payment is examined.
                continue;
            }
            // The message carries the payment id so the mismatching record can be located.
            throw new InvalidDataException($"WorkerPayment #{payment.Id} không khớp nội dung đã chốt.");
        }

        // The same part can appear in several workers' data, so parts are grouped by id across the
        // whole package.
        var parts = package.Payments.SelectMany(p => p.WorkData.Parts).GroupBy(p => p.Id).ToArray();
        // A part id carrying more than one distinct name is rejected; groups with a single name
        // collapse to their first entry below.
        if (parts.Any(g => g.Select(p => p.Name).Distinct().Count() != 1))
        {
            throw new InvalidDataException("Bộ phận trong WorkerPayment không nhất quán.");
        }

        // Workers come one per payment in package order, and receipts from all payments are
        // concatenated.
        return new WpfPayrollData(package.Year, package.Month, package.PreparedAt, package.Payments.Select(p => p.WorkData.Worker).ToArray(), parts.Select(g => g.First()).ToArray(), package.Payments.SelectMany(p => p.WorkData.Receipts).ToArray())
        {
            // Collections introduced after the package's schema version stay null rather than
            // empty, so a version-2 package yields null for all eight.
            ReceiptCreatedAt = package.ReceiptCreatedAt,
            WorkUniforms = package.SchemaVersion >= 3 ? package.Payments.SelectMany(p => p.WorkData.WorkUniforms).ToArray() : null,
            WorkPunishments = package.SchemaVersion >= 4 ? package.Payments.SelectMany(p => p.WorkData.WorkPunishments).ToArray() : null,
            WorkAdvances = package.SchemaVersion >= 5 ? package.Payments.SelectMany(p => p.WorkData.WorkAdvances).ToArray() : null,
            WorkTaxes = package.SchemaVersion >= 6 ? package.Payments.SelectMany(p => p.WorkData.WorkTaxes).ToArray() : null,
            WorkSupports = package.SchemaVersion >= 7 ? package.Payments.SelectMany(p => p.WorkData.WorkSupports).ToArray() : null,
            WorkBonuses = package.SchemaVersion >= 8 ? package.Payments.SelectMany(p => p.WorkData.WorkBonuses).ToArray() : null,
            WorkRewards = package.SchemaVersion >= 9 ? package.Payments.SelectMany(p => p.WorkData.WorkRewards).ToArray() : null,
            WorkContributions = package.SchemaVersion >= 10 ? package.Payments.SelectMany(p => p.WorkData.WorkContributions).ToArray() : null
        };
    }
}
