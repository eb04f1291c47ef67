/*
 * Reconciles the packing department's recorded production for a business day against the
 * quantities already booked on confirmed import receipts, and runs the receipt and reconciliation
 * lifecycle on top of that difference. Production rebuilds per-product totals from active work
 * rows and their details, and Compare subtracts confirmed receipt lines from them. Version hashes
 * everything that feeds those numbers into a token that the caller must send back. Create and
 * Check verify permission, an open day, no pending receipt and a matching token, in that order,
 * before they read the remaining quantities. Confirm, Delete and Reopen then change state in the
 * shared WorkImportState, stamped with the injected clock.
 */
using System.Text.Json;
using System.Security.Cryptography;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;
public sealed class WorkImportService
{
    /// <summary>
    /// All three are fixed per instance, so every check and timestamp within one service object
    /// uses the same session and the same "now".
    /// </summary>
    private readonly WorkImportState _state; private readonly CurrentSession _session; private readonly DateTime _now;
    public WorkImportService(WorkImportState state, CurrentSession session, DateTime now) { _state = state; _session = session; _now = now; }
    /// <summary>
    /// Three conditions must all pass: the factory id must be 1 or 5, the actor must see the create
    /// menu, and the actor must hold the create action at that factory.
    /// </summary>
    public static bool CanCreateAt(AppUser actor, AppPlatform platform, long factoryId) => (factoryId == 1 || factoryId == 5) && Access.Can(actor, MenuId.WorkImportCreate, platform, factoryId) && Access.CanPerform(actor, ActionPermission.CreateWorkImport, platform, factoryId);
    private bool AllowedFactory(FactoryGrant g) => g.FactoryId == _session.ActiveFactoryId;
    /// <summary>
    /// Gate used by every public operation: the platform is checked first, then menu and action
    /// access against the source state, and the authorised user is returned.
    /// </summary>
    public AppUser Require(MenuId? menu = null, ActionPermission? action = null)
    {
        if (_session.Platform == AppPlatform.Wpf)
        {
            // On the desktop platform the active factory must be 1 or 5, and the user must also
            // hold a grant for it; a null user fails the `!= true` test and is rejected.
            if ((_session.ActiveFactoryId != 1 && _session.ActiveFactoryId != 5) || _session.User?.FactoryGrants.Any(g => g.FactoryId == _session.ActiveFactoryId) != true) throw new PermissionException("Bạn không có quyền nhập kho trên WinApp tại xưởng này.");
            // Asking for the create menu on desktop also forces the create action check, even when
            // the caller passed no action.
            if (menu == MenuId.WorkImportCreate) action ??= ActionPermission.CreateWorkImport;
        }
        else if (_session.Platform != AppPlatform.Mobile) throw new PermissionException("Phiên nhập kho không hợp lệ.");
        // The action is checked only when one was given or defaulted above, so Require() with no
        // arguments checks only the base session and menu access.
        var actor = Access.Require(_state.Source, _session, menu); if (action is { } a) Access.RequireAction(_state.Source, _session, a);
        return actor;
    }
    /// <summary>
    /// Throws ValidationException instead of returning partial totals whenever the source rows for
    /// the day are missing or contradictory.
    /// </summary>
    public static WorkImportQuantity[] Production(AppState source, DateOnly day)
    {
        // Exactly one "DG" part must exist; zero or several makes the packing department
        // ambiguous.
        var parts = source.Parts.Where(p => p.DepartmentCode == "DG").ToArray(); if (parts.Length != 1) throw new ValidationException("SOURCE_INCOMPLETE: Không xác định được duy nhất bộ phận Đóng gói.");
        long part = parts[0].Id; var all = source.WorkData.Where(r => r.IsActive).ToArray();
        // Group headers referenced by active packing rows versus those referenced by active rows
        // of other parts; a header found in both sets is rejected below.
        var packingRows = all.Where(r => r.PartId == part).ToArray(); var packingRowGroups = packingRows.Where(r => r.WorkGroupDataId > 0).Select(r => r.WorkGroupDataId).ToHashSet(); var otherGroups = all.Where(r => r.PartId != part && r.WorkGroupDataId > 0).Select(r => r.WorkGroupDataId).ToHashSet();
        // ToDictionary throws on a duplicate work id, so each product of the part must be unique.
        var headers = source.WorkGroupData.ToLookup(g => g.Id); var details = source.WorkDataDetails.Where(d => d.IsActive).ToLookup(d => d.WorkDataId); var products = source.Works.Where(w => w.PartId == part).ToDictionary(w => w.Id);
        void Invalid() => throw new ValidationException("SOURCE_INCOMPLETE: Chi tiết chấm công nhóm thiếu hoặc mâu thuẫn.");
        var actual = new Dictionary<long, decimal>();
        var packingGroups = source.WorkerGroups.Where(g => g.PartId == part).Select(g => g.Id).ToHashSet();
        // Unlike packingRowGroups, this set also includes headers referenced only by inactive
        // packing rows.
        var packingHeaders = source.WorkData.Where(r => r.PartId == part && r.WorkGroupDataId > 0).Select(r => r.WorkGroupDataId).ToHashSet();
        // Every active header of the day that belongs to packing must still be referenced by an
        // active packing row; otherwise its detail is treated as missing.
        foreach (var header in source.WorkGroupData.Where(g => g.IsActive && DateOnly.FromDateTime(g.CreatedDateTime) == day && (packingHeaders.Contains(g.Id) || packingGroups.Contains(g.WorkerGroupId))))
            if (!packingRowGroups.Contains(header.Id)) Invalid();
        // Rows sharing a group header form one group, and each row without a header forms its own
        // group keyed by its row id.
        foreach (var group in packingRows.GroupBy(r => r.WorkGroupDataId > 0 ? (true, r.WorkGroupDataId) : (false, r.Id)))
        {
            var rows = group.ToArray(); var date = DateOnly.FromDateTime(rows[0].CreatedDateTime); WorkGroupData header = null;
            // A group header must exist exactly once, be active and not be shared with another
            // part; its creation date then becomes the group's date.
            if (group.Key.Item1) { var h = headers[group.Key.Item2].ToArray(); if (h is not { Length: 1 } || h[0]?.IsActive != true || otherGroups.Contains(h[0].Id)) { Invalid(); return []; } header = h[0]; date = DateOnly.FromDateTime(header.CreatedDateTime); }
            // A group whose date and row dates all fall on other days is skipped. If only some
            // rows fall on the day, the check below rejects the group.
            if (date != day) { if (rows.All(r => DateOnly.FromDateTime(r.CreatedDateTime) != day)) continue; }
            if (rows.Any(r => DateOnly.FromDateTime(r.CreatedDateTime) != date) || date != day) Invalid();
            // When the header lists workers, they must be distinct and match the group's rows one
            // to one. For example, ids {4, 9} need exactly two rows, with workers 4 and 9.
            var workerIds = header?.WorkerIds; if (workerIds is { Length: > 0 }) { var set = workerIds.ToHashSet(); if (set.Count != workerIds.Length || rows.Length != workerIds.Length || !set.SetEquals(rows.Select(r => r.WorkerId))) Invalid(); }
            Dictionary<long, decimal> groupQuantities = null; foreach (var row in rows)
            {
                var rowDetails = details[row.Id].ToArray();
                if (rowDetails.Length == 0)
                    Invalid();
                var map = new Dictionary<long, decimal>();
                foreach (var d in rowDetails)
                {
                    // Each quantity must belong to a packing product, be non-negative and have at
                    // most two decimals; 1.25 passes and 1.255 fails.
                    if (!products.ContainsKey(d.WorkId) || d.Number < 0 || decimal.Round(d.Number, 2) != d.Number) Invalid();
                    // Several detail lines for the same product within one row are summed.
                    map[d.WorkId] = map.GetValueOrDefault(d.WorkId) + d.Number;
                }
                // Every row of a group must report the same product quantities, because the
                // group's output is counted once, not once per worker. Three workers each
                // recording 10.5 of a product add 10.5, not 31.5.
                if (groupQuantities is not null && (groupQuantities.Count != map.Count || groupQuantities.Any(x => !map.TryGetValue(x.Key, out var y) || y != x.Value))) Invalid();
                groupQuantities = map;
            }
            foreach (var (w, v) in groupQuantities!) actual[w] = actual.GetValueOrDefault(w) + v;
        }
        // Sorted by work id, with code and name taken from the packing product.
        return actual.OrderBy(x => x.Key).Select(x => { var w = products[x.Key]; return new WorkImportQuantity(x.Key, w.Code, w.Name, x.Value); }).ToArray();
    }
    public WorkImportDifference[] Compare(DateOnly day)
    {
        try
        {
            // Only active receipts with status 1 for the day count as imported; pending receipts
            // do not reduce the remaining quantity.
            var production = Production(_state.Source, day).ToDictionary(x => x.Id); var ids = _state.Receipts.Where(r => r.IsActive && r.Status == 1 && r.BusinessDate == day).Select(r => r.Id).ToHashSet();
            var imported = _state.Details.Where(d => d.IsActive && ids.Contains(d.WorkImportId)).GroupBy(d => d.WorkId).ToDictionary(g => g.Key, g => g.Sum(d => d.Number));
            // Covers products that were produced or imported. The difference, production minus
            // imported, is passed as the last value. For example, 12 produced and 5 imported gives
            // 7.
            return production.Keys.Union(imported.Keys).Order().Select(id => { var w = _state.Source.Works.SingleOrDefault(x => x.Id == id) ?? throw new ValidationException("SOURCE_INCOMPLETE: Thiếu sản phẩm."); decimal p = production.GetValueOrDefault(id)?.Number ?? 0, i = imported.GetValueOrDefault(id); return new WorkImportDifference(id, w.Code, w.Name, p, i, p - i); }).ToArray();
        }
        catch (OverflowException) { throw new ValidationException("SOURCE_INCOMPLETE: Số lượng vượt miền tính toán."); }
    }
    /// <summary>
    /// Builds an optimistic-concurrency token: a SHA-256 hex digest of the JSON of the comparison,
    /// the day's packing rows, their details and headers, all receipts and lines for the day, and
    /// the ids of active checkings.
    /// </summary>
    public string Version(DateOnly day)
    {
        // Compare runs first, so invalid source data throws before any hash is built.
        var result = Compare(day);
        long part = _state.Source.Parts.Single(p => p.DepartmentCode == "DG").Id;
        var packingGroups = _state.Source.WorkerGroups.Where(g => g.PartId == part).Select(g => g.Id).ToHashSet();
        var packingHeaders = _state.Source.WorkData.Where(r => r.PartId == part && r.WorkGroupDataId > 0).Select(r => r.WorkGroupDataId).ToHashSet();
        // Header selection here ignores IsActive, so deactivating a header still changes the
        // token.
        var headers = _state.Source.WorkGroupData.Where(g => DateOnly.FromDateTime(g.CreatedDateTime) == day && (packingHeaders.Contains(g.Id) || packingGroups.Contains(g.WorkerGroupId))).Select(g => g.Id).ToHashSet();
        var source = _state.Source.WorkData.Where(r => r.PartId == part && (DateOnly.FromDateTime(r.CreatedDateTime) == day || headers.Contains(r.WorkGroupDataId))).OrderBy(r => r.Id).ToArray();
        // Headers reached only through the collected rows are added, so edits to them also change
        // the hash.
        var sourceIds = source.Select(r => r.Id).ToHashSet(); headers.UnionWith(source.Where(r => r.WorkGroupDataId > 0).Select(r => r.WorkGroupDataId));
        var receipts = _state.Receipts.Where(r => r.BusinessDate == day).OrderBy(r => r.Id).ToArray(); var receiptIds = receipts.Select(r => r.Id).ToHashSet();
        // Every collection is ordered by id so that identical data always serialises to identical
        // bytes and hashes the same.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { day, result, source, details = _state.Source.WorkDataDetails.Where(d => sourceIds.Contains(d.WorkDataId)).OrderBy(d => d.Id), headers = _state.Source.WorkGroupData.Where(g => headers.Contains(g.Id)).OrderBy(g => g.Id), receipts, lines = _state.Details.Where(d => receiptIds.Contains(d.WorkImportId)).OrderBy(d => d.Id), checks = _state.Checkings.Where(r => r.IsActive && r.BusinessDate == day).OrderBy(r => r.Id).Select(r => r.Id) })));
    }
    /// <summary>
    /// Rejects the default date, days after the current clock date, and days already closed by an
    /// active checking.
    /// </summary>
    public void Day(DateOnly day) { if (day == default || day > DateOnly.FromDateTime(_now)) throw new ValidationException("Ngày nghiệp vụ không hợp lệ."); if (_state.Checkings.Any(c => c.IsActive && c.BusinessDate == day)) throw new ValidationException("BUSINESS_DATE_CLOSED: Ngày đã đối soát."); }
    /// <summary>
    /// Any active receipt with status 0 in the state blocks a new receipt or checking until it is
    /// confirmed or deleted.
    /// </summary>
    private void NoPending() { if (_state.Receipts.Any(r => r.IsActive && r.Status == 0)) throw new ValidationException("PENDING_IMPORT_EXISTS: Còn phiếu chưa xác nhận trong phân xưởng."); }
    /// <summary>
    /// A null or empty token never matches, so the caller must preview the day first and send back
    /// the Version it received.
    /// </summary>
    private void VersionMatches(DateOnly day, string expected) { if (string.IsNullOrEmpty(expected) || expected != Version(day)) throw new DataConflictException("SOURCE_CHANGED: Dữ liệu đã thay đổi. Tải lại và xem trước."); }
    public WorkImport Create(WorkImportInput input, bool all)
    {
        var actor = Require(MenuId.WorkImportCreate, ActionPermission.CreateWorkImport); Day(input.BusinessDate); NoPending(); VersionMatches(input.BusinessDate, input.ExpectedSourceVersion);
        // The remaining quantity per product is the comparison's difference, recomputed after the
        // token check.
        var remaining = Compare(input.BusinessDate).ToDictionary(x => x.Id);
        // With all set, one line is built for each product whose remaining difference is above
        // zero, and input.Lines is ignored.
        var lines = all ? remaining.Values.Where(x => x.Result > 0).Select(x => new WorkImportLine(x.Id, WorkImportNumbers.Format(x.Result))).ToArray() : input.Lines;
        // Rejects a null or empty line set, null lines and repeated work ids before any number is
        // parsed.
        if (lines is not { Length: > 0 } || lines.Any(l => l is null) || lines.Select(l => l.WorkId).Distinct().Count() != lines.Length) throw new ValidationException("QUANTITY_INVALID: Phiếu cần sản phẩm và tổng số lượng lớn hơn 0; không trùng sản phẩm.");
        var normalized = lines.Select(l => (WorkId: l.WorkId, Number: WorkImportNumbers.Parse(l.Number))).OrderBy(l => l.WorkId).ToArray();
        // Each line must name a product in the comparison and may not exceed its remaining
        // difference.
        foreach (var l in normalized) if (!remaining.TryGetValue(l.WorkId, out var x) || l.Number > x.Result) throw new ValidationException("QUANTITY_EXCEEDS_AVAILABLE: Sản phẩm " + l.WorkId + " không đủ số còn tại Đóng gói.");
        // The sum is computed only to surface decimal overflow as a validation error.
        try { _ = normalized.Sum(x => x.Number); }
        catch (OverflowException) { throw new ValidationException("Tổng số lượng vượt miền tính toán."); }
        var factory = _state.Source.Parts.Single(p => p.DepartmentCode == "DG").FactoryId;
        // Ids come from the state's per-entity counter, one for the receipt and one for each
        // detail.
        var r = new WorkImport { FactoryId = factory, Id = _state.Next(nameof(WorkImport)), BusinessDate = input.BusinessDate, CreatedDateTime = _now, CreatedByUserId = actor.Id };
        // Code and name are copied from the comparison, so the receipt keeps them even if the
        // product changes later.
        var d = normalized.Select(v => new WorkImportDetail { FactoryId = r.FactoryId, Id = _state.Next(nameof(WorkImportDetail)), WorkImportId = r.Id, WorkId = v.WorkId, Number = v.Number, WorkCodeSnapshot = remaining[v.WorkId].Code, WorkNameSnapshot = remaining[v.WorkId].Name }).ToArray();
        // Each detail renders as "(code)name: quantity;", joined with spaces, in work-id order.
        r.Description = string.Join(" ", d.Select(x => "(" + x.WorkCodeSnapshot + ")" + x.WorkNameSnapshot + ": " + WorkImportNumbers.Format(x.Number) + ";"));
        _state.Receipts.Add(r); _state.Details.AddRange(d); return r;
    }
    /// <summary>
    /// The creator can always read their own receipt; anyone else also needs the list menu.
    /// </summary>
    public WorkImport Receipt(long id) { var actor = Require(); var r = _state.Receipts.SingleOrDefault(x => x.Id == id) ?? throw new ValidationException("Không tìm thấy phiếu nhập kho."); if (actor.Id != r.CreatedByUserId) Require(MenuId.WorkImportList); return r; }

    /// <summary>
    /// Maps an operation name to its permission check without running the operation; an unknown
    /// name throws.
    /// </summary>
    public void AuthorizeCommand(string operation, long id)
    {
        switch (operation)
        {
            case "workImport.create":
            case "workImport.createAll": Require(MenuId.WorkImportCreate, ActionPermission.CreateWorkImport); break;
            case "workImport.confirm": Require(MenuId.WorkImportList, ActionPermission.ConfirmWorkImport); break;
            case "workImport.delete":
                // Deleting someone else's receipt additionally needs the delete action; the
                // creator needs only base access.
                if (Receipt(id).CreatedByUserId != _session.User!.Id)
                    Require(MenuId.WorkImportList, ActionPermission.DeleteWorkImport);
                break;
            case "workImportChecking.create": Require(MenuId.WorkImportChecking); break;
            case "workImportChecking.delete"
                    : Require(MenuId.WorkImportResults, ActionPermission.DeleteWorkImportChecking); break;
            default
                    : throw new ValidationException("Lệnh nhập kho không hợp lệ.");
        }
    }
    public WorkImport Confirm(long id, WorkImportLine[] expectedLines = null)
    {
        // The creator may never confirm their own receipt, and only an active pending receipt on
        // an open day can be confirmed.
        var actor = Require(MenuId.WorkImportList, ActionPermission.ConfirmWorkImport); var r = Receipt(id); if (actor.Id == r.CreatedByUserId) throw new PermissionException("SELF_CONFIRM_FORBIDDEN: Người tạo không được tự xác nhận."); if (r.IsActive != true || r.Status != 0) throw new ValidationException("RECEIPT_IMMUTABLE: Phiếu không còn ở trạng thái chưa xác nhận."); Day(r.BusinessDate);
        var lines = _state.Details.Where(d => d.IsActive && d.WorkImportId == id).ToArray();
        // A non-empty expectedLines must equal the receipt's current lines; null or empty skips
        // this check.
        if (expectedLines is { Length: > 0 } && !WorkImportInput.SameLines(expectedLines, lines.Select(d => new WorkImportLine(d.WorkId, WorkImportNumbers.Format(d.Number))))) throw new DataConflictException("RECEIPT_CHANGED: Chi tiết phiếu nhập kho đã thay đổi. Hãy tải lại và xác nhận.");
        // The receipt is still pending here, so Compare does not subtract it, and its lines are
        // tested against the full remaining quantity.
        var remaining = Compare(r.BusinessDate).ToDictionary(x => x.Id);
        // Every line must be positive and covered by the remaining difference; one failing line
        // rejects the whole receipt.
        if (lines.Length == 0 || lines.Any(d => d.Number <= 0 || !remaining.TryGetValue(d.WorkId, out var x) || x.Result < d.Number)) throw new ValidationException("QUANTITY_EXCEEDS_AVAILABLE: Không đủ số lượng để xác nhận toàn phiếu.");
        r.Status = 1; r.ApprovedDateTime = _now; r.ApprovedByUserId = actor.Id; return r;
    }
    public void Delete(long id, string reason)
    {
        AuthorizeCommand("workImport.delete", id);
        // Only an active pending receipt may be deleted; confirmed receipts are immutable.
        var r = Receipt(id); if (r.IsActive != true || r.Status != 0) throw new ValidationException("RECEIPT_IMMUTABLE: Chỉ được xóa phiếu chưa xác nhận.");
        // The reason is validated before any field changes, so a bad reason leaves the receipt
        // untouched.
        string clean = Reason(reason); r.IsDeleted = 1; r.DeletedByUserId = _session.User!.Id; r.DeletedDateTime = _now; r.DeleteReason = clean;
        // Every detail of the receipt is marked deleted, including details that were already
        // deleted.
        foreach (var d in _state.Details.Where(d => d.WorkImportId == id)) d.IsDeleted = 1;
    }
    public WorkImportChecking Check(DateOnly day, string expected)
    {
        // Same order of guards as Create, so a day with pending receipts or stale data cannot be
        // closed.
        var actor = Require(MenuId.WorkImportChecking); Day(day); NoPending(); VersionMatches(day, expected);
        var result = Compare(day);
        // Saves the full comparison and, as two separate quantity snapshots, the two compared
        // numbers for each product.
        var c = new WorkImportChecking { FactoryId = _state.Source.Parts.Single(p => p.DepartmentCode == "DG").FactoryId, Id = _state.Next(nameof(WorkImportChecking)), BusinessDate = day, CreatedDateTime = _now, CreatedByUserId = actor.Id, Result = result, Data1 = result.Select(x => new WorkImportQuantity(x.Id, x.Code, x.Name, x.Number1)).ToArray(), Data2 = result.Select(x => new WorkImportQuantity(x.Id, x.Code, x.Name, x.Number2)).ToArray() };
        // The code is "DS-" plus the day as yyyyMMdd plus the id. Once this checking is added, Day
        // rejects new work for that date.
        c.Code = "DS-" + day.ToString("yyyyMMdd") + "-" + c.Id; _state.Checkings.Add(c); return c;
    }
    /// <summary>
    /// Deleting the active checking reopens its day, since Day looks only at active checkings.
    /// </summary>
    public void Reopen(long id, string reason){ Require(MenuId.WorkImportResults, ActionPermission.DeleteWorkImportChecking); var c = _state.Checkings.SingleOrDefault(x => x.Id == id && x.IsActive) ?? throw new ValidationException("Đối soát không còn hiệu lực."); string clean = Reason(reason); c.IsDeleted = 1; c.DeletedByUserId = _session.User!.Id; c.DeletedDateTime = _now; c.DeleteReason = clean; }
    /// <summary>
    /// Length is checked before trimming, so surrounding spaces count toward the 1000-character
    /// limit; the trimmed text is stored.
    /// </summary>
    private static string Reason(string reason){ if (string.IsNullOrWhiteSpace(reason) || reason.Length > 1000 || reason.Contains('\0')) throw new ValidationException("Nhập lý do xóa, tối đa 1000 ký tự."); return reason.Trim(); }
}
