/*
 * AttendanceLine holds one entered quantity as text, parses it with Quantities.Parse, and turns it
 * into price and amount strings, using either a flat catalog price or a two-tier tariff where the
 * first FirstTierRemaining units bill at FirstRate and the rest at ExcessRate. Changing the text,
 * the tariff or the remaining tier raises change notifications for every derived string, so bound
 * views refresh together. TableExportDocuments turns worker list rows and attendance history rows
 * into TableExportDocument values. Each has columns, data rows in matching column order, and
 * header metadata; the attendance export also has a totals row.
 */
using System.Globalization;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation;

public sealed class AttendanceLine : ObservableObject
{
    private string _numberText = "";
    private string _error = "";
    /// <summary>
    /// Units still billable at the first-tier rate. It starts at 240 and is adjusted through the
    /// internal setter; at zero, PriceText shows only the excess rate.
    /// </summary>
    private decimal _firstTierRemaining = 240m;
    /// <summary>
    /// Used as Price only while no tariff is attached.
    /// </summary>
    private readonly decimal _catalogPrice;
    private RemovalRates? _removalRates;
    public int Index { get; init; }
    public long WorkId { get; init; }
    public string ProductIdText => WorkId > 0
        ? "ID sản phẩm: " + Display.Identifier(WorkId)
        : "";
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public decimal Price
    {
        // With a tariff, Price reports FirstRate, so the flat branch of AmountText is reached only
        // with the catalog price.
        get => RemovalTariff?.FirstRate ?? _catalogPrice;
        init => _catalogPrice = value;
    }
    public bool IsFixedProduct { get; init; }
    internal RemovalRates? RemovalTariff
    {
        get => _removalRates;
        set
        {
            // When Set reports no change, notifications are skipped.
            if (!Set(ref _removalRates, value))
            {
                return;
            }

            // Price and all amount texts depend on the tariff, so they must be re-raised after it
            // changes.
            Changed(nameof(Price));
            NotifyAmounts();
        }
    }
    internal decimal FirstTierRemaining
    {
        get => _firstTierRemaining;
        set
        {
            if (Set(ref _firstTierRemaining, value))
            {
                NotifyAmounts();
            }
        }
    }
    public bool IsMultiProduct => !IsFixedProduct;
    /// <summary>
    /// Two-digit index, for example 5 becomes "05".
    /// </summary>
    public string IndexText => Index.ToString("00", Display.Vietnam);
    public string PriceText
    {
        get
        {
            RemovalRates? tariff = RemovalTariff;
            if (tariff is null)
            {
                return Display.Rate(Price);
            }

            if (FirstTierRemaining == 0)
            {
                return Display.Rate(tariff.ExcessRate);
            }

            // Number parses on every read and throws ValidationException for bad text, which shows
            // as a dash. Example: with 10 units remaining, a quantity of 8 shows only the first
            // rate, while 12 shows "first / excess" because it crosses the tier.
            try
            {
                return Number <= FirstTierRemaining
                    ? Display.Rate(tariff.FirstRate)
                    : Display.Rate(tariff.FirstRate) + " / " + Display.Rate(tariff.ExcessRate);
            }
            catch (ValidationException)
            {
                return "—";
            }
        }
    }
    /// <summary>
    /// HasError is derived from Error, so it is notified only when the message actually changes.
    /// </summary>
    public string Error { get => _error; private set { if (Set(ref _error, value)) Changed(nameof(HasError)); } }
    public bool HasError => Error.Length > 0;
    public string NumberText
    {
        get => _numberText;
        set
        {
            // Null is stored as an empty string, so the getters never see null.
            if (!Set(ref _numberText, value ?? ""))
            {
                return;
            }

            // Parsing once here only validates and records the message. NotifyAmounts runs either
            // way, so the amount texts switch to or from the dash.
            try { _ = Number; Error = ""; }
            catch (ValidationException item) { Error = item.Message; }
            NotifyAmounts();
        }
    }
    /// <summary>
    /// Not cached, so every derived getter reparses and must catch ValidationException itself.
    /// </summary>
    public decimal Number => Quantities.Parse(NumberText);
    private void NotifyAmounts()
    {
        Changed(nameof(PriceText));
        Changed(nameof(AmountText));
        Changed(nameof(EnteredAmountText));
    }
    /// <summary>
    /// Blank input shows nothing instead of whatever AmountText would give for empty text.
    /// </summary>
    public string EnteredAmountText => string.IsNullOrWhiteSpace(NumberText) ? "" : AmountText;
    public string AmountText
    {
        // The first min(count, remaining) units use FirstRate and the rest use ExcessRate.
        // Example: 300 units, 240 remaining, rates 1000 and 800 give 240*1000 + 60*800 = 288000.
        // Decimal overflow shows "Vượt giới hạn" instead of throwing.
        get { try { decimal count = Number; RemovalRates? tariff = RemovalTariff; if (tariff is null) return Display.Money(count * Price); decimal first = Math.Min(count, FirstTierRemaining); return Display.Money(first * tariff.FirstRate + (count - first) * tariff.ExcessRate); } catch (ValidationException) { return "—"; } catch (OverflowException) { return "Vượt giới hạn"; } }
    }
}
public static class TableExportDocuments
{
    public static CymeLio.Application.Reporting.TableExportDocument Workers(CymeLio.Core.Models.AppState state, IReadOnlyList<ListRow> rows, string search, string department, bool includeInactive, DateTime exportedAt)
    {
        // ToDictionary throws on duplicate ids, and the later workers[row.Id] lookup throws if a
        // row's worker is absent from state.
        var workers = state.Workers.ToDictionary(item => item.Id);
        var parts = state.Parts.ToDictionary(item => item.Id);
        var data = rows.Select((row, index) =>
        {
            Worker worker = workers[row.Id];
            // Only department ids present in state.Parts are kept, written as invariant ids joined
            // by " · ", for the "ID bộ phận" column.
            string departments = string.Join(" · ", worker.DepartmentIds().Where(parts.ContainsKey).Select(Id));
            // Values must stay in the same order as the 22 columns below. Sex 1 and 2 are named,
            // and any other value falls to the undetermined label. Birthday becomes midnight of
            // that date, or null.
            return (IReadOnlyList<object>)[index + 1, Id(worker.Id), worker.Code, worker.FullName, worker.Name, worker.Sex == 1 ? "Nam" : worker.Sex == 2 ? "Nữ" : "Khác / chưa xác định", worker.Birthday?.ToDateTime(TimeOnly.MinValue), worker.Phone1, worker.Phone2, worker.Address, departments, row.Metadata, row.Status, worker.Note, worker.Note1, worker.Note2, worker.Note3, worker.Note4, worker.Note5, worker.CreatedDateTime, worker.UpdatedDateTime, "Xưởng " + worker.FactoryId];
        }).ToArray();
        // The file name stem includes seconds, so repeated exports differ.
        return new(
            "Danh sách công nhân",
            "Cong-nhan-" + exportedAt.ToString("yyyyMMdd-HHmmss"),
            [
                new CymeLio.Application.Reporting.ExportColumn("STT", CymeLio.Application.Reporting.ExportColumnKind.Integer),
                new CymeLio.Application.Reporting.ExportColumn("ID"),
                new CymeLio.Application.Reporting.ExportColumn("Mã công nhân"),
                new CymeLio.Application.Reporting.ExportColumn("Họ và tên"),
                new CymeLio.Application.Reporting.ExportColumn("Tên gọi"),
                new CymeLio.Application.Reporting.ExportColumn("Giới tính"),
                new CymeLio.Application.Reporting.ExportColumn("Ngày sinh", CymeLio.Application.Reporting.ExportColumnKind.Date),
                new CymeLio.Application.Reporting.ExportColumn("Điện thoại 1"),
                new CymeLio.Application.Reporting.ExportColumn("Điện thoại 2"),
                new CymeLio.Application.Reporting.ExportColumn("Địa chỉ"),
                new CymeLio.Application.Reporting.ExportColumn("ID bộ phận"),
                new CymeLio.Application.Reporting.ExportColumn("Bộ phận"),
                new CymeLio.Application.Reporting.ExportColumn("Trạng thái"),
                new CymeLio.Application.Reporting.ExportColumn("Ghi chú"),
                new CymeLio.Application.Reporting.ExportColumn("Ghi chú 1"),
                new CymeLio.Application.Reporting.ExportColumn("Ghi chú 2"),
                new CymeLio.Application.Reporting.ExportColumn("Ghi chú 3"),
                new CymeLio.Application.Reporting.ExportColumn("Ghi chú 4"),
                new CymeLio.Application.Reporting.ExportColumn("Ghi chú 5"),
                new CymeLio.Application.Reporting.ExportColumn("Ngày tạo", CymeLio.Application.Reporting.ExportColumnKind.DateTime),
                new CymeLio.Application.Reporting.ExportColumn("Cập nhật", CymeLio.Application.Reporting.ExportColumnKind.DateTime),
                new CymeLio.Application.Reporting.ExportColumn("Xưởng")
            ],
            data,
            [
                new("Xuất lúc (giờ Việt Nam)", Display.Time(exportedAt)),
                new("Bộ phận", department),
                new("Tìm kiếm", search),
                new("Trạng thái", includeInactive ? "Tất cả trạng thái" : "Đang làm"),
                new("Số công nhân", rows.Count.ToString(Display.Vietnam))
            ]);
    }

    public static CymeLio.Application.Reporting.TableExportDocument Attendance(
        MenuId menu,
        IReadOnlyList<global::CymeLio.Presentation.Modules.AttendanceHistoryRow> rows,
        DateTime from,
        DateTime to,
        string search,
        DateTime exportedAt)
    {
        // One menu lookup gives the title, used in every row's department cell and the heading,
        // and the part code used in the file name.
        MenuDefinition department = MenuCatalog.Get(menu);
        // Eighteen values per row, matching the eighteen columns. Zero optional ids become blank
        // cells through OptionalId.
        var data = rows.Select((row, index) => (IReadOnlyList<object>)[
            index + 1,
            Id(row.Id),
            row.Reference,
            Id(row.PartId),
            department.Title,
            Id(row.WorkerId),
            row.WorkerCode,
            row.WorkerName,
            row.AttendanceTime,
            OptionalId(row.CreatorId),
            row.Creator,
            OptionalId(row.MachineId),
            OptionalId(row.SerialId),
            row.Equipment,
            OptionalId(row.WorkGroupDataId),
            row.Status,
            row.FactoryName,
            row.Amount
        ]).ToArray();
        // The totals row has the same width as the data rows: a label in the first cell, the sum
        // under the Money column in the last, and null elsewhere.
        object[] total = new object[18];
        total[0] = "Tổng tiền";
        // With no rows the sum is 0.
        total[total.Length - 1] = rows.Sum(row => row.Amount);
        return new(
            "Chấm công " + department.Title,
            $"Cham-cong-{department.PartCode}-{from:yyyyMMdd}-{to:yyyyMMdd}-{exportedAt:HHmmss}",
            [
                new CymeLio.Application.Reporting.ExportColumn("STT", CymeLio.Application.Reporting.ExportColumnKind.Integer),
                new CymeLio.Application.Reporting.ExportColumn("ID"),
                new CymeLio.Application.Reporting.ExportColumn("Số phiếu"),
                new CymeLio.Application.Reporting.ExportColumn("ID bộ phận"),
                new CymeLio.Application.Reporting.ExportColumn("Bộ phận"),
                new CymeLio.Application.Reporting.ExportColumn("ID công nhân"),
                new CymeLio.Application.Reporting.ExportColumn("Mã công nhân"),
                new CymeLio.Application.Reporting.ExportColumn("Họ và tên"),
                new CymeLio.Application.Reporting.ExportColumn("Ngày chấm công", CymeLio.Application.Reporting.ExportColumnKind.DateTime),
                new CymeLio.Application.Reporting.ExportColumn("ID người tạo"),
                new CymeLio.Application.Reporting.ExportColumn("Người tạo"),
                new CymeLio.Application.Reporting.ExportColumn("ID máy"),
                new CymeLio.Application.Reporting.ExportColumn("ID Serial"),
                new CymeLio.Application.Reporting.ExportColumn("Máy / Serial"),
                new CymeLio.Application.Reporting.ExportColumn("ID phiếu nhóm"),
                new CymeLio.Application.Reporting.ExportColumn("Trạng thái"),
                new CymeLio.Application.Reporting.ExportColumn("Xưởng"),
                new CymeLio.Application.Reporting.ExportColumn("Thành tiền", CymeLio.Application.Reporting.ExportColumnKind.Money)
            ],
            data,
            [
                new("Xuất lúc (giờ Việt Nam)", Display.Time(exportedAt)),
                new("Từ ngày đã áp dụng", from.ToString("dd/MM/yyyy")),
                new("Đến ngày đã áp dụng", to.ToString("dd/MM/yyyy")),
                new("Tìm kiếm", search),
                new("Trạng thái", "Tất cả trạng thái"),
                new("Số phiếu", rows.Count.ToString(Display.Vietnam))
            ],
            total);
    }

    /// <summary>
    /// Invariant culture keeps ids free of culture-specific formatting.
    /// </summary>
    private static string Id(long value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Zero is treated as "no id" and exported as an empty cell.
    /// </summary>
    private static string OptionalId(long value) => value == 0 ? "" : Id(value);
}
