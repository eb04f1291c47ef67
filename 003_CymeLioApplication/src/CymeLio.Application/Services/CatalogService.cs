/*
 * Manages the machine, Serial, department and timekeeping-product catalogs through two paths
 * chosen by the store type. With an IRemoteAppStore, saves, deletes and moves are sent as
 * RemoteCall requests, and the reply is checked before it is trusted. Otherwise the edit runs
 * inside ChangeAsync on the in-memory AppState. The static access checks, field rules, uniqueness
 * rules and PrepareWork serve both the local path and outside callers. Locally saved records are
 * replaced, not edited in place: the old object is removed and a new one with the same Id is
 * appended.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

/// <summary>
/// Quản lý danh mục máy, Serial, bộ phận và sản phẩm chấm công.
/// </summary>
public sealed class CatalogService(IAppStore store, CurrentSession session, IVietnamClock clock,
    IAuditWriter audit, IDeviceContextProvider device) : ServiceBase(store, session, clock, audit, device) {
    /// <summary>
    /// Chuyển từng chế độ danh mục sang đúng mã chức năng CRM.
    /// </summary>
    public static MenuId MenuFor(CatalogKind kind) => kind switch {
        CatalogKind.Machines => MenuId.Machines,
        CatalogKind.Serials => MenuId.Serials,
        CatalogKind.Parts => MenuId.DepartmentCatalog,
        CatalogKind.Works => MenuId.Parts,
        _ => throw new ValidationException("Loại danh mục không hợp lệ."),
    };
    /// <summary>
    /// Đọc dữ liệu theo quyền xem đúng của từng danh mục.
    /// </summary>
    public Task<AppState> LoadAsync(CatalogKind kind, Action<Func<Task>>? observations = null) =>
        ReadAsync(MenuFor(kind), "catalog." + kind.ToString().ToLowerInvariant() + ".load", observations);
    /// <summary>
    /// Kiểm tra quyền lưu đúng chức năng và đúng thao tác tạo/sửa/khóa.
    /// </summary>
    public static void RequireSaveAccess(AppState state, CurrentSession session, CatalogInput input) {
        // Department saves are always refused here, before any menu check, so no session can save
        // a Parts entry through this method.
        if (input.Kind == CatalogKind.Parts) {
            throw new ValidationException("Bộ phận là danh mục cố định và chỉ cho phép xem.");
        }
        // The menu comes from MenuFor, so a Works input is checked against MenuId.Parts and a
        // Parts input against MenuId.DepartmentCatalog. Machines need only this menu check.
        AppUser user = Access.Require(state, session, MenuFor(input.Kind));
        // An Id of 0 means a new record, so it needs the create permission; any other Id needs the
        // edit permission.
        if (input.Kind == CatalogKind.Serials) {
            Access.RequireAction(state, session, input.Id == 0
                ? ActionPermission.CreateSerial : ActionPermission.EditSerial);
        }
        // Only products go past this point; Serials and Machines are done.
        if (input.Kind != CatalogKind.Works) return;
        Access.RequireAction(state, session, input.Id == 0
            ? ActionPermission.CreateWork : ActionPermission.EditWork);
        // Saving a product as inactive counts as a delete, so it also needs DeleteWork.
        if (!input.IsActive) Access.RequireAction(state, session, ActionPermission.DeleteWork);
        // Any non-null Locked value counts as a lock change, even one equal to the stored value,
        // and needs an Admin user.
        if (input.Locked is not null && !user.IsAdmin) {
            throw new PermissionException("Chỉ Admin được thay đổi khóa sản phẩm.");
        }
    }
    /// <summary>
    /// Kiểm tra đồng thời xưởng nguồn, xưởng đích và toàn bộ quyền liên quan khi chuyển sản phẩm.
    /// </summary>
    public static void RequireMoveAccess(AppState state, CurrentSession session,
        CatalogInput input, long targetFactory) {
        // The source factory is the session's active factory, not a value from the input.
        long source = session.ActiveFactoryId;
        // Rejects non-product inputs, unsaved products (Id not positive), factories other than 1
        // and 5, moves within one factory, and inputs whose FactoryId differs from the active
        // factory. For example, active factory 1 with input.FactoryId 1 and target 5 passes.
        if (input.Kind != CatalogKind.Works || input.Id <= 0
            || source is not (1 or 5) || targetFactory is not (1 or 5)
            || source == targetFactory || source != input.FactoryId) {
            throw new ValidationException("Chọn xưởng đi và xưởng đến khác nhau.");
        }
        // Checks the usual save rights in the source factory first, including DeleteWork for
        // inactive products and Admin for lock changes.
        RequireSaveAccess(state, session, input);
        AppUser user = Access.Require(state, session, MenuId.Parts);
        // Checks the same rights again at the target factory, by passing targetFactory explicitly
        // to Access.Can and CanPerform.
        if (!Access.Can(user, MenuId.Parts, session.Platform, targetFactory)
            || !Access.CanPerform(user, ActionPermission.EditWork, session.Platform, targetFactory)
            || (!input.IsActive && !Access.CanPerform(
                user, ActionPermission.DeleteWork, session.Platform, targetFactory))) {
            throw new PermissionException("Bạn không có đủ quyền sửa sản phẩm tại xưởng đến.");
        }
    }
    /// <summary>
    /// Đổi xưởng sản phẩm chỉ hỗ trợ khi kết nối CRM.
    /// </summary>
    public bool SupportsWorkMoves => Store is IRemoteAppStore;
    /// <summary>
    /// Sends the move to CRM and accepts it only when the reply has both the archived source record
    /// and its new replacement.
    /// </summary>
    public async Task<CatalogSaveResult> MoveWorkAsync(CatalogInput destination) {
        // Only the remote store can do a move; there is no local path.
        if (Store is not IRemoteAppStore remote)
            throw new ValidationException("Đổi xưởng sản phẩm cần kết nối CRM.");
        long sourceFactory = Session.ActiveFactoryId;
        // The destination's FactoryId goes out as TargetFactoryId. The Catalog payload is
        // re-stamped with the source factory, so the server sees the record as it is now plus
        // where to send it.
        CatalogSaveResult? reply = (await remote.InvokeAsync(new RemoteCall("catalog.move") {
            TargetFactoryId = destination.FactoryId,
            Catalog = destination with { FactoryId = sourceFactory },
        })).Catalog;
        // The archived record must be the same Id, stay in the source factory, and be inactive.
        // The new item must have a different positive Id and be the archived record's
        // ReplacedById. It must also sit in the destination factory with the same PartId and the
        // requested lock, where a null Locked is read as false.
        if (reply?.Archived is not { } archived || archived.Id != destination.Id
            || archived.FactoryId != sourceFactory
            || archived.IsActive || reply.Item.Id <= 0
            || reply.Item.Id == archived.Id
            || archived.ReplacedById != reply.Item.Id
            || reply.Item.FactoryId != destination.FactoryId
            || reply.Item.PartId != destination.PartId
            || reply.Item.Locked != destination.Locked.GetValueOrDefault()) {
            // Any mismatch, or a reply with no Catalog, is reported as an IOException so the
            // caller reloads rather than trusting local state.
            throw new IOException("CRM chưa xác nhận đúng sản phẩm đã chuyển. Hãy tải lại danh mục để kiểm tra.");
        }
        return reply;
    }
    /// <summary>
    /// Kiểm tra quyền xóa sản phẩm chấm công.
    /// </summary>
    public static void RequireDeleteWorkAccess(AppState state, CurrentSession session) {
        // Checks the menu before the action permission, so a user without the products menu fails
        // on the menu check.
        Access.Require(state, session, MenuId.Parts);
        Access.RequireAction(state, session, ActionPermission.DeleteWork);
    }
    /// <summary>
    /// Xóa sản phẩm qua server khi bật CRM, nếu không dùng đường cục bộ.
    /// </summary>
    public async Task<long> DeleteWorkAsync(long id) {
        // The remote path returns only an Id through the base RemoteIdAsync. The local path
        // returns the Id of the record it marked deleted.
        if (Store is IRemoteAppStore remote)
            return await RemoteIdAsync(remote, new RemoteCall("catalog.delete") { Id = id });
        return (await DeleteWorkWithResultAsync(id)).Item.Id;
    }
    /// <summary>
    /// Xóa sản phẩm và trả lại đúng bản ghi đã lưu.
    /// </summary>
    public Task<CatalogSaveResult> DeleteWorkWithResultAsync(long id) {
        // Local delete runs inside ChangeAsync under the products menu, with an audit text that
        // holds the Id.
        if (Store is not IRemoteAppStore remote) {
            return ChangeAsync(MenuId.Parts, "catalog.delete", "Xóa sản phẩm chấm công #" + id,
            (state, _) => {
                RequireDeleteWorkAccess(state, Session);
                // Only active products match, so deleting a product that is already deleted throws
                // "not found".
                Work? item = state.Works.FirstOrDefault(w => w.Id == id && w.IsActive);
                if (item is null) throw new ValidationException("Không tìm thấy sản phẩm.");
                // This is a soft delete: the record stays in state.Works with IsDeleted set to 1.
                item.IsDeleted = 1;
                return new CatalogSaveResult(ToInput(item));
            });
        }
        // The remote delete sends no Catalog payload, so RemoteCatalogAsync skips its lock check
        // and falls back to the Works kind.
        return RemoteCatalogAsync(remote, new RemoteCall("catalog.delete") { Id = id });
    }
    /// <summary>
    /// Lưu danh mục qua server khi bật CRM, nếu không dùng đường cục bộ.
    /// </summary>
    public async Task<long> SaveAsync(CatalogInput input) {
        // Same split as DeleteWorkAsync: the remote path returns only the Id, the local path
        // returns the Id of the saved record.
        if (Store is IRemoteAppStore remote)
            return await RemoteIdAsync(remote, new RemoteCall("catalog.save") { Catalog = input });
        return (await SaveWithResultAsync(input)).Item.Id;
    }
    /// <summary>
    /// Lưu phần dữ liệu được sửa và trả lại đúng bản ghi lưu.
    /// </summary>
    public Task<CatalogSaveResult> SaveWithResultAsync(CatalogInput input) {
        // Local saves check access first, then the factory, the fields and the shared rules, and
        // only then branch by kind. A failure at any step throws before state is changed.
        if (Store is not IRemoteAppStore remote) {
            return ChangeAsync(MenuFor(input.Kind), "catalog.save", "Lưu danh mục " + input.Name,
            (state, _) => {
                RequireSaveAccess(state, Session, input);
                // The factory check applies only when a factory is active (ActiveFactoryId above
                // 0).
                if (Session.ActiveFactoryId > 0 && input.FactoryId != Session.ActiveFactoryId) {
                    throw new ValidationException("Xưởng của danh mục không khớp xưởng đang thao tác.");
                }
                // ValidateFields runs before Trim, because Trim would fail on a null code or name.
                ValidateFields(input.Code, input.Name);
                string code = input.Code.Trim().ToUpperInvariant();
                string name = input.Name.Trim();
                // An active input maps to IsDeleted 0, and an inactive one to 1.
                int isDeleted = input.IsActive ? 0 : 1;
                if (input.Kind is CatalogKind.Parts or CatalogKind.Works) {
                    Require(input.OrderNumber >= 0, "Thứ tự hiển thị phải là số nguyên không âm.");
                }
                // Every kind except departments must point at an active department. A Serial may
                // instead use PartId 0, meaning no department, and is then stored with a null
                // PartId.
                if (input.Kind != CatalogKind.Parts
                    && (input.Kind != CatalogKind.Serials || input.PartId != 0)
                    && !state.Parts.Any(item => item.Id == input.PartId && item.IsActive)) {
                    throw new ValidationException("Chọn bộ phận đang sử dụng.", "SelectedPart");
                }
                switch (input.Kind) {
                    case CatalogKind.Parts:
                        Unique(state.Parts.Select(item => (item.Id, item.Code, item.IsActive)), input.Id, code);
                        Part? existingPart = state.Parts.FirstOrDefault(item => item.Id == input.Id);
                        if (existingPart is not null
                            && MenuCatalog.All.Any(item => item.PartCode == existingPart.Code)) {
                            Require(existingPart.Code == code, "Mã của 6 bộ phận chấm công mặc định được giữ cố định.");
                        }
                        Require(input.Id == 0 || existingPart is not null, "Không tìm thấy bộ phận.");
                        long partId = existingPart?.Id ?? state.AllocateId(state.Parts);
                        if (existingPart is not null) state.Parts.Remove(existingPart);
                        state.Parts.Add(new Part { Id = partId, Code = code, Name = name,
                            OrderNumber = input.OrderNumber, IsDeleted = isDeleted });
                        return new CatalogSaveResult(input with { Id = partId, Code = code, Name = name });
                    case CatalogKind.Machines:
                        // Uniqueness ignores the record itself and any inactive records, so a code
                        // can be reused after the older record is deactivated.
                        Unique(state.Machines.Select(item => (item.Id, item.Code, item.IsActive)), input.Id, code);
                        Machine? existingMachine = state.Machines.FirstOrDefault(item => item.Id == input.Id);
                        // A non-zero Id must match an existing machine; Id 0 allocates a new one.
                        Require(input.Id == 0 || existingMachine is not null, "Không tìm thấy máy.");
                        long machineId = existingMachine?.Id ?? state.AllocateId(state.Machines);
                        if (existingMachine is not null) state.Machines.Remove(existingMachine);
                        state.Machines.Add(new Machine { FactoryId = input.FactoryId, Id = machineId, PartId = input.PartId, Code = code,
                            Name = name, IsDeleted = isDeleted
                          });
                        return new CatalogSaveResult(input with { Id = machineId, Code = code, Name = name });
                    case CatalogKind.Serials:
                        Serial? existingSerial = state.Serials.FirstOrDefault(item => item.Id == input.Id);
                        Require(input.Id == 0 || existingSerial is not null, "Không tìm thấy Serial.");
                        // Serials tied to a production lot are managed elsewhere and cannot be
                        // saved here.
                        if (existingSerial?.ProductionLotDate is not null) {
                            throw new PermissionException("Lô này được quản lý trong Quản lý Lô sản phẩm trên WPF.");
                        }
                        Unique(state.Serials.Select(item => (item.Id, item.Code, item.IsActive)), input.Id, code);
                        // A code that starts with eight digits and a dash must be a valid daily
                        // code. Other codes are not format-checked here.
                        if (System.Text.RegularExpressions.Regex.IsMatch(code, @"^\d{8}-")
                            && !SerialCodes.IsDaily(code)) {
                            throw new ValidationException(
                                "Mã Serial gồm 6 ký tự hoặc yyyyMMdd-01 đến yyyyMMdd-08 với ngày hợp lệ.",
                                nameof(input.Code));
                        }
                        // The code of an existing daily Serial is fixed. Only its name, note and
                        // active flag may change.
                        if (existingSerial is not null && SerialCodes.IsDaily(existingSerial.Code)
                            && code != existingSerial.Code) {
                            throw new ValidationException(
                                "Không đổi mã Serial theo ngày. Có thể sửa tên hoặc trạng thái sử dụng.",
                                nameof(input.Code));
                        }
                        // Daily codes are unique even against inactive Serials, which is stricter
                        // than Unique. For example, an inactive "20240101-01" still blocks a new
                        // one with the same code.
                        if (SerialCodes.IsDaily(code)) Require(state.Serials.All(item =>
                            item.Id == input.Id || !string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)),
                            "Mã Serial theo ngày đã tồn tại, kể cả khi ngừng sử dụng.");
                        // A null input note keeps the stored note; an explicit empty string clears
                        // it.
                        string note = input.Note ?? existingSerial?.Note ?? "";
                        // The limit counts runes, so a character made of a surrogate pair counts
                        // as one.
                        Require(note.EnumerateRunes().Count() <= 1_024, "Ghi chú tối đa 1.024 ký tự.");
                        long serialId = existingSerial?.Id ?? state.AllocateId(state.Serials);
                        if (existingSerial is not null) state.Serials.Remove(existingSerial);
                        // Existing Serials keep their creation time, converted to UTC. New ones
                        // are stamped with the current UTC time.
                        state.Serials.Add(new Serial { FactoryId = input.FactoryId, Id = serialId,
                            PartId = input.PartId == 0 ? null : input.PartId,
                            Code = code, Name = name, Note = note, IsDeleted = isDeleted,
                            CreatedDateTime = existingSerial is not null
                                ? existingSerial.CreatedDateTime?.ToUniversalTime() : DateTimeOffset.UtcNow
                          });
                        return new CatalogSaveResult(input with { Id = serialId, Code = code, Name = name, Note = note });
                    case CatalogKind.Works:
                        Work? existingWork = state.Works.FirstOrDefault(item => item.Id == input.Id);
                        Require(input.Id == 0 || existingWork is not null, "Không tìm thấy sản phẩm.");
                        // Single is safe after the active-department check above, which proved a
                        // match exists. It would still throw if two departments shared the Id.
                        Work saved = PrepareWork(input, existingWork, state.Parts.Single(item => item.Id == input.PartId),
                            state.Works);
                        // The Id is set after PrepareWork, since PrepareWork builds a Work without
                        // one.
                        saved.Id = existingWork?.Id ?? state.AllocateId(state.Works);
                        if (existingWork is not null) state.Works.Remove(existingWork);
                        state.Works.Add(saved);
                        return new CatalogSaveResult(ToInput(saved));
                    default: throw new ValidationException("Loại danh mục không hợp lệ.");
                }
            },
            AuditInputs.Catalog(input));
        }
        return RemoteCatalogAsync(remote, new RemoteCall("catalog.save") { Catalog = input });
    }
    /// <summary>
    /// Tạo sản phẩm chấm công với đủ quy tắc nghiệp vụ và bản ghi xưởng.
    /// </summary>
    public static Work PrepareWork(CatalogInput input, Work? existing, Part department,
        IEnumerable<Work> products) {
        // A record with ReplacedById was already moved by MoveWorkAsync and is now the archived
        // copy, so editing it is refused.
        if (existing?.ReplacedById is not null) {
            throw new ValidationException("Sản phẩm đã được chuyển. Hãy tải lại danh mục.");
        }
        ValidateFields(input.Code, input.Name);
        string code = input.Code.Trim().ToUpperInvariant();
        string name = input.Name.Trim();
        // For a locked product, the factory, code and name must stay the same. Code is compared
        // case-insensitively and name exactly, both after trimming.
        if (existing?.Locked == true) {
            if (input.FactoryId != existing.FactoryId
                || !string.Equals(code, existing.Code.Trim(), StringComparison.OrdinalIgnoreCase)
                || name != existing.Name.Trim()) {
                throw new ValidationException("Sản phẩm đang khóa. Hãy lưu mở khóa trước khi đổi xưởng, mã hoặc tên.");
            }
            // The stored code and name are kept as they are, so a locked record is not
            // re-normalized. Locked products also skip the managed-code length rule.
            code = existing.Code;
            name = existing.Name;
        } else if (!FactoryCatalog.ValidManagedCode(code)) {
            throw new ValidationException("Mã phải có từ 5 đến 12 ký tự.", nameof(input.Code));
        }
        // The department must be active, belong to the input's factory, and be the one the input
        // names.
        if (!department.IsActive || department.FactoryId != input.FactoryId || department.Id != input.PartId) {
            throw new ValidationException("Chọn bộ phận đang sử dụng tại xưởng đã chọn.",
                "SelectedPart");
        }
        Require(input.OrderNumber >= 0, "Thứ tự hiển thị phải là số nguyên không âm.");
        // The price must be from 0 to 999,999,999,999.999999 with at most six decimals. For
        // example, 1.2345678 fails because rounding it to six places changes it.
        Require(input.Price >= 0 && input.Price <= 999_999_999_999.999999m && decimal.Round(input.Price, 6) == input.Price,
            "Đơn giá phải không âm, có tối đa 6 chữ số thập phân và không vượt giới hạn.");
        // Uniqueness is checked only within the input's factory, so two factories may share a
        // product code.
        Unique(products.Where(item => item.FactoryId == input.FactoryId)
            .Select(item => (item.Id, item.Code, item.IsActive)), input.Id, code);
        // A null input unit keeps the existing unit, then falls back to empty. The 32-character
        // limit is checked after trimming.
        string unit = (input.Unit ?? existing?.Unit ?? "").Trim();
        if (unit.Length > 32 || unit.Any(char.IsControl)) {
            throw new ValidationException("Đơn vị tính tối đa 32 ký tự, không chứa ký tự điều khiển.",
                nameof(input.Unit));
        }
        // This rule holds only for active products in factory-1 departments coded GBN or GBD.
        // Inactive products skip it.
        if (input.IsActive
            && department.FactoryId == 1 && department.DepartmentCode is "GBN" or "GBD") {
            // The code must be the department code plus one of the four suffixes. For a GBN
            // department that means GBN240X1, GBN241X1, GBNHT240X1 or GBNHT241X1, in any letter
            // case.
            Require(new[] { "240X1", "241X1", "HT240X1", "HT241X1" }.Any(suffix =>
                code.Equals(department.DepartmentCode + suffix, StringComparison.OrdinalIgnoreCase)),
                "Chọn mã sản phẩm đúng ca và bậc 240/241 của Gỡ bánh X1.");
        }
        // The price is stored through WageAmounts.WholeDong. A null input lock keeps the existing
        // lock, or false for a new product.
        return new Work {
            FactoryId = input.FactoryId,
            PartId = department.Id,
            Code = code,
            Name = name,
            Unit = unit,
            Price = WageAmounts.WholeDong(input.Price),
            Locked = input.Locked ?? existing?.Locked ?? false,
            OrderNumber = input.OrderNumber,
            IsDeleted = input.IsActive ? 0 : 1,
        };
    }
    /// <summary>
    /// Chuyển sản phẩm thành dữ liệu sửa cục bộ.
    /// </summary>
    public static CatalogInput ToInput(Work work) => new(CatalogKind.Works, work.Id, work.PartId,
        work.Code, work.Name, work.Price, work.OrderNumber, work.IsActive) {
        FactoryId = work.FactoryId, Unit = work.Unit, Locked = work.Locked,
    };
    /// <summary>
    /// Dữ liệu sửa của mục danh mục theo loại và mã.
    /// </summary>
    public static IEnumerable<CatalogInput> ToInputs(AppState state, CatalogKind kind, long id) => kind switch {
        CatalogKind.Parts => state.Parts.Where(item => item.Id == id)
            .Select(item => new CatalogInput(kind, item.Id, 0, item.Code,
            item.Name, 0, item.OrderNumber, item.IsActive) { FactoryId = item.FactoryId }),
        CatalogKind.Machines => state.Machines.Where(item => item.Id == id)
            .Select(item => new CatalogInput(kind, item.Id, item.PartId,
            item.Code, item.Name, 0, 0, item.IsActive) { FactoryId = item.FactoryId }),
        CatalogKind.Serials => state.Serials.Where(item => item.Id == id)
            .Select(item => new CatalogInput(kind, item.Id,
            item.PartId.GetValueOrDefault(), item.Code, item.Name, 0, 0, item.IsActive) {
                FactoryId = item.FactoryId, Note = item.Note,
            }),
        _ => state.Works.Where(item => item.Id == id).Select(ToInput),
    };
    /// <summary>
    /// Chặn thiếu mã tên.
    /// </summary>
    public static void ValidateFields(string? code, string? name) {
        // The code is checked before the name, so when both are blank only the code error is
        // raised, keyed to the "Code" field.
        if (string.IsNullOrWhiteSpace(code)) throw new ValidationException("Nhập mã.", "Code");
        if (string.IsNullOrWhiteSpace(name)) throw new ValidationException("Nhập tên.", "Name");
    }
    /// <summary>
    /// Chấp nhận id tạm, đối chiếu trạng thái khóa và trả đúng bản ghi đã lưu.
    /// </summary>
    private static async Task<CatalogSaveResult> RemoteCatalogAsync(
        IRemoteAppStore remote, RemoteCall call) {
        // Sends the call first, then checks the reply when the request asked for a lock state.
        RemoteReply reply = await remote.InvokeAsync(call);
        // When a lock was requested, the reply must echo the lock, the factory and a positive Id.
        // For an edit (input Id above 0), the Id must also be unchanged.
        if (call.Catalog is { Locked: { } expectedLock } &&
            (reply.Catalog?.Item is not { Locked: { } actualLock } saved
             || actualLock != expectedLock || saved.FactoryId != call.Catalog.FactoryId
             || saved.Id <= 0 || (call.Catalog.Id > 0 && saved.Id != call.Catalog.Id))) {
            throw new IOException("CRM chưa xác nhận trạng thái khóa. Hãy tải lại danh mục để kiểm tra.");
        }
        // A full Catalog reply is returned as is; otherwise the result is rebuilt from a fresh
        // read.
        if (reply.Catalog is { } exactSave) return exactSave;
        AppState state = await remote.ReadAsync();
        // The reply Id is preferred. A reply Id of 0 or less falls back to the Id sent in the
        // call.
        long id = reply.Id > 0 ? reply.Id : call.Id;
        // Delete calls carry no Catalog, so they default to the Works kind.
        CatalogKind kind = call.Catalog?.Kind ?? CatalogKind.Works;
        // Single throws if the fresh state holds no record, or more than one, with that Id for the
        // kind.
        return new CatalogSaveResult(ToInputs(state, kind, id).Single());
    }
    /// <summary>
    /// Mã không được trùng với bản ghi khác đang hoạt động.
    /// </summary>
    private static void Unique(IEnumerable<(long Id, string Code, bool IsActive)> entries, long id, string code) =>
        Require(entries.All(item => item.Id == id
            || !item.IsActive
            || !string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)), "Mã danh mục đã tồn tại.");
}
