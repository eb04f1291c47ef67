/*
 * Computes a department's output quantity and money per product for one attendance day, using
 * active work rows, their detail lines and group receipts, and turns the result into an export
 * table. Build handles one factory. It groups rows into batches and checks that each batch's
 * lines, worker lists and totals agree, throwing ValidationException on any mismatch. It then uses
 * Allocate to split each batch's paid money across products and across attendance dates.
 * BuildCombined runs Build for factories 1 and 5 and concatenates the results, and a null
 * FactoryId marks that combined view for ToExcel and ProductName.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Reporting;

/// <summary>
/// Per-product output for one department for one day.
/// </summary>
public sealed record DailyProduction(
    long? FactoryId, MenuId Menu, DateOnly Day, DateTime AsOf,
    int Workers, int Operators, ProductOutput[] Products)
{
    /// <summary>Tên bộ phận lấy từ danh mục menu.</summary>
    public string Department => MenuCatalog.Get(Menu).Title;

    /// <summary>
    /// Written as a JSON string and also accepted from a string on read.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString
        | JsonNumberHandling.WriteAsString)]
    public decimal Total => Products.Sum(row => row.Amount);

    /// <summary>
    /// Digits are counted without the point and leading zeros: up to 15 stays numeric, since Excel
    /// keeps about 15 significant digits, and longer values go out as text. For 1234.5 the count is
    /// 5, while 10^15 has 16 digits and becomes text.
    /// </summary>
    private static object? ExcelValue(decimal value)
    {
        string text = value.ToString("0.############################", CultureInfo.InvariantCulture);
        return text.Replace(".", "").TrimStart('0').Length <= 15 ? value : text;
    }

    public TableExportDocument ToExcel()
    {
        string title = "Tổng sản lượng trong ngày";
        // A null FactoryId is the combined factory 1 and 5 report, shown as X1-X5 in the file
        // name.
        string scope = FactoryId.HasValue ? "X" + FactoryId : "X1-X5";
        string fileName = $"San-luong-{scope}-{MenuCatalog.Get(Menu).PartCode}-{Day:yyyyMMdd}";
        var columns = new[]
        {
            new ExportColumn("STT", ExportColumnKind.Number),
            new ExportColumn("Mã", ExportColumnKind.Text),
            new ExportColumn("Tên", ExportColumnKind.Text),
            new ExportColumn("Tổng số lượng", ExportColumnKind.Number),
            new ExportColumn("Tổng tiền (đ)", ExportColumnKind.Money),
        };
        // STT is the 1-based row position, and both numeric cells pass through ExcelValue.
        var rows = Products.Select((r, i) => (IReadOnlyList<object?>)new object?[]
        {
            i + 1, r.Code, ProductName(r), ExcelValue(r.Quantity), ExcelValue(r.Amount),
        }).ToArray();
        var info = new[]
        {
            new KeyValuePair<string, string>("Ngày chấm công", Day.ToString("dd/MM/yyyy")),
            new KeyValuePair<string, string>("Dữ liệu đến (giờ Việt Nam)", AsOf.ToString("dd/MM/yyyy HH:mm:ss")),
            new KeyValuePair<string, string>("Xưởng", FactoryId?.ToString(CultureInfo.InvariantCulture) ?? "Xưởng 1 và Xưởng 5"),
            new KeyValuePair<string, string>("Bộ phận", Department),
            new KeyValuePair<string, string>("Số công nhân được chấm", Workers.ToString()),
            new KeyValuePair<string, string>("Số người thực hiện chấm", Operators.ToString()),
        };
        // One cell per column: the label sits under STT and the total under the money column.
        var foot = (IReadOnlyList<object?>)new object?[] { "Tổng tiền", null, null, null, ExcelValue(Total) };
        return new TableExportDocument(title, fileName, columns, rows, info, foot);
    }

    /// <summary>
    /// In the combined view, each row is prefixed with its factory, because the same product can
    /// appear once per factory.
    /// </summary>
    public string ProductName(ProductOutput product)
        => FactoryId.HasValue ? product.Name : $"Xưởng {product.FactoryId} · {product.Name}";

    /// <summary>Xem gộp Xưởng 1 và Xưởng 5 chỉ trên di động, với menu chấm công và khi
    /// có quyền ở cả hai xưởng.</summary>
    public static bool CanReadBoth(AppUser user, MenuId menu, AppPlatform platform)
        => platform == AppPlatform.Mobile && MenuCatalog.IsAttendance(menu)
           && Access.Can(user, menu, platform, 1) && Access.Can(user, menu, platform, 5);

    /// <summary>Gộp kết quả của Xưởng 1 và Xưởng 5 thành một báo cáo.</summary>
    public static DailyProduction BuildCombined(AppState state, MenuId menu, DateOnly day,
        DateTime asOf, IReadOnlyDictionary<long, AttendanceSavedLine[]>? originals = null)
    {
        string partCode = MenuCatalog.Get(menu).PartCode;
        // Factory and part id are kept as pairs, so a row's part is only matched within its own
        // factory.
        var parts = state.Parts.Where(p => p.FactoryId is 1 or 5 && p.DepartmentCode == partCode)
            .Select(p => (p.FactoryId, p.Id)).ToHashSet();
        if (!parts.Any(p => p.FactoryId == 1) || !parts.Any(p => p.FactoryId == 5))
            throw new ValidationException("Không tìm thấy bộ phận ở cả hai xưởng.");
        var f1 = Build(state, menu, 1, day, asOf, originals);
        var f5 = Build(state, menu, 5, day, asOf, originals);
        // Counts cover both factories at once, so a WorkerId present in both is counted once, and
        // creator ids of 0 or below are not counted.
        var rows = state.WorkData.Where(r => r.IsActive && r.AttendanceDate() == day
            && parts.Contains((r.FactoryId, r.PartId))).ToArray();
        // Products are not merged across factories, and each keeps the factory it came from.
        return new DailyProduction(null, menu, day, asOf,
            rows.Select(r => r.WorkerId).Distinct().Count(),
            rows.Select(r => r.CreatedByUserId).Distinct().Count(id => id > 0),
            f1.Products.Select(p => p with { FactoryId = 1 })
                .Concat(f5.Products.Select(p => p with { FactoryId = 5 })).ToArray());
    }

    public static DailyProduction Build(AppState state, MenuId menu, long factory, DateOnly day,
        DateTime asOf, IReadOnlyDictionary<long, AttendanceSavedLine[]>? originals = null)
    {
        var parts = state.Parts
            .Where(p => p.FactoryId == factory && p.DepartmentCode == MenuCatalog.Get(menu).PartCode)
            .Select(p => p.Id).ToHashSet();
        // Ordering by Id makes batch.First() the lowest-Id row, which names its batch in errors
        // and supplies its detail lines.
        var rows = state.WorkData
            .Where(r => r.FactoryId == factory && parts.Contains(r.PartId) && r.IsActive)
            .OrderBy(r => r.Id).ToArray();
        // Only feeds the worker and operator counts.
        var payroll = rows.Where(r => r.AttendanceDate() == day).ToArray();
        var groups = state.WorkGroupData.Where(g => g.FactoryId == factory && g.IsActive)
            .ToDictionary(g => g.Id);
        // Ordered by Id so the line sequences compared below line up position by position.
        var lines = state.WorkDataDetails.Where(d => d.FactoryId == factory && d.IsActive)
            .OrderBy(d => d.Id).ToLookup(d => d.WorkDataId);
        var works = state.Works.Where(w => w.FactoryId == factory).ToDictionary(w => w.Id);
        var departmentGroups = state.WorkerGroups
            .Where(g => g.FactoryId == factory && parts.Contains(g.PartId)).Select(g => g.Id).ToHashSet();
        // Uses rows of every date: each active group receipt dated day for one of the department's
        // worker groups needs at least one row pointing to it.
        var allGroupRowIds = rows.Select(r => r.WorkGroupDataId).ToHashSet();
        foreach (var group in groups.Values.Where(g => g.AttendanceDate() == day && departmentGroups.Contains(g.WorkerGroupId)))
            if (!allGroupRowIds.Contains(group.Id))
                throw new ValidationException($"Chưa đủ phiếu công nhân của nhóm #{group.Id} để đối soát sản phẩm.");
        var products = new Dictionary<long, ProductOutput>();
        // Rows sharing a group receipt form one batch, as do rows sharing a positive production
        // batch; any other row is alone, e.g. row 42 gets (part, 0, 42).
        var rowBatchToken = (WorkData r) => (r.PartId, r.WorkGroupDataId,
            r.WorkGroupDataId > 0 ? 0L : r.ProductionBatchId is > 0 ? r.ProductionBatchId.Value : r.Id);
        int operatorGroupCount = 0;
        foreach (var batch in rows.GroupBy(rowBatchToken))
        {
            var first = batch.First();
            void Invalid(bool valid)
            {
                if (!valid)
                    throw new ValidationException($"Chưa đủ dữ liệu đối soát sản phẩm của phiếu #{first.Id}.");
            }
            // A missing receipt leaves groupReceipt null, and the batch date then falls back to
            // the first row's date.
            groups.TryGetValue(first.WorkGroupDataId, out var groupReceipt);
            var attendance = groupReceipt?.AttendanceDate() ?? first.AttendanceDate();
            // A batch is kept if its own date or any row's date is day, so batches spanning
            // several days still yield today's share of money.
            if (attendance != day && !batch.Any(r => r.AttendanceDate() == day)) continue;
            // For these two menus, only one kept batch may lack both a group receipt and a
            // production batch; a second one fails.
            if ((menu is MenuId.DoNyLon66Matchup or MenuId.DoNyLay66Official)
                    && first.WorkGroupDataId == 0 && (first.ProductionBatchId ?? 0) == 0)
                Invalid(++operatorGroupCount == 1);
            // Sorted sequences compare the worker lists as multisets, duplicates included, and an
            // empty receipt list skips the check.
            if (first.WorkGroupDataId > 0)
            {
                Invalid(groupReceipt is not null);
                if (groupReceipt!.WorkerIds.Length > 0) Invalid(groupReceipt.WorkerIds.Order().SequenceEqual(batch.Select(r => r.WorkerId).Order()));
            }
            // The first row's lines define the batch: they must be present, use a positive WorkId
            // and have no negative number or price.
            var all = lines[first.Id].ToArray(); Invalid(all.Length > 0 && all.All(l => l.WorkId > 0 && l.Number >= 0m && l.Price >= 0m));
            // Every other row must carry the same lines in the same order.
            foreach (var other in batch.Skip(1)) Invalid(lines[other.Id].Select(l => (l.WorkId, l.Number, l.Price)).SequenceEqual(all.Select(l => (l.WorkId, l.Number, l.Price))));
            AttendanceSavedLine[]? saved = null;
            originals?.TryGetValue(first.Id, out saved);
            if (saved is not null)
                Invalid(saved.Select(l => (l.WorkId, l.Number)).SequenceEqual(all.Select(l => (l.WorkId, l.Number))));
            // A line's amount uses the saved price at the same index, else ProductionPrice, else
            // Price times the batch size. For example, Number 10, Price 500 and 3 rows give 15000.
            var byWork = all.Select((l, i) => (Line: l, Amount: l.Number
                * (saved?[i].Price ?? l.ProductionPrice ?? l.Price * batch.Count())))
                .OrderBy(x => x.Line.WorkId).GroupBy(x => x.Line.WorkId).ToArray();
            var paid = batch.Sum(r => r.TotalPrice);
            // Each row's TotalPrice must be a whole, non-negative amount, and a group receipt's
            // total must equal their sum.
            Invalid(paid >= 0m && batch.All(r => r.TotalPrice >= 0m && r.TotalPrice == decimal.Truncate(r.TotalPrice)));
            if (groupReceipt is not null) Invalid(groupReceipt.TotalPrice == paid);
            var weights = byWork.Select(g => g.Sum(x => x.Amount)).ToArray();
            // With several products, the truncated weight sum must equal paid. Without saved
            // prices, and with a line lacking ProductionPrice, the weights must be whole and match
            // exactly.
            if (byWork.Length > 1)
            {
                Invalid(decimal.Truncate(weights.Sum()) == paid);
                if (saved is null && all.Any(l => l.ProductionPrice is null))
                    Invalid(weights.All(v => v == decimal.Truncate(v)) && weights.Sum() == paid);
            }
            // Holds the money still unassigned per product, and a single product takes all of
            // paid.
            var remainingWeights = byWork.Length == 1 ? new[] { paid } : Allocate(paid, weights);
            var todayWeights = new decimal[byWork.Length];
            // Dates are processed oldest first, each taking its share of the remainder. With paid
            // 100 as 40 for the day before and 60 for day, and weights [70,30], the earlier date
            // takes [28,12], leaving [42,18] for day.
            foreach (var date in batch.GroupBy(r => r.AttendanceDate()).OrderBy(g => g.Key))
            {
                var dateWeights = Allocate(date.Sum(r => r.TotalPrice), remainingWeights);
                if (date.Key == day) todayWeights = dateWeights;
                for (int i = 0; i < remainingWeights.Length; i++) remainingWeights[i] -= dateWeights[i];
            }
            for (int i = 0; i < byWork.Length; i++)
            {
                var work = byWork[i].First().Line; long id = work.WorkId;
                works.TryGetValue(id, out var matched);
                // Quantity counts only when the batch's own date is day, while the amount comes
                // from rows dated day. Both add up per WorkId across batches, and the amount is
                // truncated to whole units.
                decimal qty = attendance == day ? byWork[i].Sum(x => x.Line.Number) : 0m;
                var existing = products.GetValueOrDefault(id);
                products[id] = new(id,
                    string.IsNullOrWhiteSpace(work.WorkCodeSnapshot) ? matched?.Code ?? $"#{id}" : work.WorkCodeSnapshot,
                    work.ProductName(matched), work.WorkUnitSnapshot ?? "",
                    qty + (existing?.Quantity ?? 0m), decimal.Truncate(todayWeights[i] + (existing?.Amount ?? 0m)));
            }
        }
        return new DailyProduction(factory, menu, day, asOf,
            payroll.Select(r => r.WorkerId).Distinct().Count(),
            payroll.Select(r => r.CreatedByUserId).Distinct().Count(id => id > 0),
            products.Values.OrderBy(p => p.Code, StringComparer.Ordinal).ThenBy(p => p.ProductId).ToArray());
    }

    /// <summary>
    /// Splits a whole target in proportion to the weights by the largest-remainder method, so the
    /// result adds up to the target.
    /// </summary>
    private static decimal[] Allocate(decimal target, decimal[] weights)
    {
        decimal total = weights.Sum();
        if (target == 0) return new decimal[weights.Length];
        // A clone is returned because the caller subtracts the result from the array it passed in,
        // and a shared array would zero out today's share.
        if (target == total && weights.All(w => w == decimal.Truncate(w))) return (decimal[])weights.Clone();
        var result = new decimal[weights.Length]; var remainders = new decimal[weights.Length];
        for (int i = 0; i < weights.Length; i++)
        {
            // When the target equals the truncated total, each weight is floored and its fraction
            // is kept as the remainder.
            if (target == decimal.Truncate(total)) { result[i] = decimal.Truncate(weights[i]); remainders[i] = weights[i] - result[i]; }
            else
            {
                // Creating a BigInteger from a decimal drops any fraction, so weights and total
                // act as whole numbers here. The remainders share one scale and stay comparable.
                var product = new System.Numerics.BigInteger(weights[i]) * new System.Numerics.BigInteger(target);
                result[i] = (decimal)System.Numerics.BigInteger.DivRem(product, new System.Numerics.BigInteger(total), out var remainder);
                remainders[i] = (decimal)remainder;
            }
        }
        // Leftover units go one each to the largest remainders, and ties go to the earlier index.
        // For target 10 and weights [1,1,1], the floors [3,3,3] become [4,3,3].
        foreach (int i in Enumerable.Range(0, weights.Length).OrderByDescending(i => remainders[i]).Take((int)(target - result.Sum()))) result[i]++;
        return result;
    }
}
