/*
 * Loads the catalog once, then fills the edit form from the item with the given id, or from
 * defaults when the id is not positive. It also records the view and starts edit tracking.
 * Tracking gets a snapshot of the editable fields and a callback that restores them.
 */
using System.Globalization;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed partial class CatalogEditViewModel
{
    /// <summary>Reads the catalog (or takes the list's snapshot), then fills the form of the item or of a new one.</summary>
    async Task LoadCatalogAsync()
    {
        // _loaded is set only after every step succeeds, so a load that throws can be run again.
        if (_loaded) return;
        // The scope from UseFactory(0) covers the whole load and is disposed on return, including
        // when an exception is thrown.
        using var allFactories = Ui.Session.UseFactory(0);
        // A snapshot passed in from the list is used as is, and the service is not called.
        var state = initialState ?? await service.LoadAsync(kind, ReadObservations);
        _owner = new ClientDiagnosticContext(Ui.Session, Ui.Device, FactoryId);
        _principal = state.Users.FirstOrDefault(user => user.Id == Ui.Session.User?.Id);
        var work = kind == CatalogKind.Work ? state.Works.FirstOrDefault(item => item.Id == id) : null;
        // A positive id that is not found throws; zero or a negative id means a new item.
        CatalogInput? item = id <= 0 ? null : CatalogService.ToInputs(state, kind, id).FirstOrDefault()
            ?? throw new ValidationException("Không tìm thấy dữ liệu danh mục.");
        var menu = CatalogService.MenuFor(kind);
        ConfigureFactories(state, menu, allowAll: false);
        // This reads as id == 0 || (IsWork && SupportsWorkMoves). It copies Factories before the
        // second ConfigureFactories call, which passes the item's factory as fixedId.
        ProductFactories = id == 0 || IsWork && service.SupportsWorkMoves ? [.. Factories] : [];
        if (item is not null) ConfigureFactories(state, menu, allowAll: false, fixedId: item.FactoryId);
        _state = state;
        UpdateFactoryParts();
        // An existing item uses its own part, a new one uses partId; a part that is not in Parts
        // leaves the selection null.
        SelectedPart = Parts.FirstOrDefault(part => part.Id == (item?.PartId ?? partId));
        Code = item?.Code ?? "";
        Name = item?.Name ?? "";
        // Up to six decimals with trailing zeros dropped: 12.50 becomes "12.5", and 0 becomes "0".
        Price = (item?.Price ?? 0m).ToString("0.######", CultureInfo.InvariantCulture);
        Unit = item?.Unit ?? "";
        Order = (item?.OrderNumber ?? 0).ToString(CultureInfo.InvariantCulture);
        IsActive = item?.IsActive ?? true;
        _originalLocked = _locked = item?.Locked ?? false;
        _savedWorkIsActive = work?.IsActive == true;
        IsArchived = work?.ReplacedById is not null;
        CanChangeCode = CanSave && !_originalLocked;
        // These properties are not raised by the assignments above, so they are notified here.
        foreach (var property in new[] { nameof(Locked), nameof(IsArchived), nameof(ProductFactories), nameof(ProductFactory),
                     nameof(CanChooseProductFactory), nameof(CanSave), nameof(CanChangeStatus), nameof(CanDelete),
                     nameof(CanManageLock), nameof(IsWorkIdentityReadOnly) })
            Changed(property);
        // Only existing items are recorded; the label uses the Name just filled in.
        if (id > 0) await service.RecordLoadedViewAsync(state, menu, kind.ToString(), id, "Xem " + Title + " · " + Name, ReadObservations);
        _loaded = true;
        TrackEdits(() => (Code, Name, Price, Unit, Order, IsActive, Part: SelectedPart?.Id, Locked, Target: _targetFactory?.Id),
            original =>
            {
                Code = original.Code; Name = original.Name; Price = original.Price; Unit = original.Unit;
                Order = original.Order; IsActive = original.IsActive;
                _locked = original.Locked; Changed(nameof(Locked));
                // The target factory is cleared and OnFactoryChanged runs only when it differs
                // from the snapshot, before the part is looked up again in Parts.
                if (_targetFactory?.Id != original.Target) { _targetFactory = null; OnFactoryChanged(); }
                SelectedPart = Parts.FirstOrDefault(part => part.Id == original.Part);
            });
    }
}
