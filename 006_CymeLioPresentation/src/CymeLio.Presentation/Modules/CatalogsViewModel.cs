/*
 * Lists one catalog kind (parts, machines, serials or works), optionally scoped to a single part
 * id given at construction. ReloadAsync loads an AppState snapshot through the catalog service,
 * sets up factory visibility, rebuilds the part picker and then runs Filter, which projects the
 * snapshot into cached ListRow objects and reconciles the bound Rows collection. Changes to
 * search, status, part and factory each re-run Filter, and ApplySavedItem patches the snapshot
 * after an edit so the list updates without a reload. Filter does nothing until _state is set, so
 * LoadAsync or EnsureLoadedAsync must run first.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using System.Linq;

namespace CymeLio.Presentation.Modules;

public sealed class CatalogsViewModel(CatalogKind kind, long partId, CymeLio.Application.Services.CatalogService service, PresentationContext ui) : ViewModelBase(ui), IEntityListViewModel
{
    private AppState? _state;
    /// <summary>
    /// Rows are cached by entity id so the same ListRow instances, with their open commands,
    /// survive every refilter; Filter removes entries whose ids are no longer in the snapshot.
    /// </summary>
    private readonly Dictionary<long, ListRow> _rowsById = [];
    private string _search = "";
    private bool _includeInactive;
    /// <summary>
    /// Filter reads this as 0 for active only, 1 for inactive only and 2 for both.
    /// </summary>
    private int _statusIndex;
    private PickerOption? _selectedPart;

    public string Title => kind switch
    {
        CatalogKind.Parts => "Bộ phận",
        CatalogKind.Machines => "Máy",
        CatalogKind.Serials => "Serial",
        _ => "Sản phẩm chấm công"
    };
    public string Search { get => _search; set { if (Set(ref _search, value)) Filter(); } }
    public bool IncludeInactive
    {
        get => _includeInactive;
        set
        {
            if (!Set(ref _includeInactive, value)) return;
            // Keeps the two filters in step: true maps to 2 and false to 0. The field is written
            // directly so the StatusIndex setter, and a second Filter, is not triggered.
            _statusIndex = value ? 2 : 0;
            Changed(nameof(StatusIndex));
            Filter();
        }
    }
    public ObservableCollection<PickerOption> Parts { get; } = [];
    public PickerOption? SelectedPart
    {
        get => _selectedPart;
        set
        {
            if (!Set(ref _selectedPart, value)) return;
            Filter();
        }
    }
    public int StatusIndex
    {
        get => _statusIndex;
        set
        {
            if (!Set(ref _statusIndex, value)) return;
            // Any non-zero index, including 1 (inactive only), counts as including inactive items.
            _includeInactive = value != 0;
            Changed(nameof(IncludeInactive));
            Filter();
        }
    }
    public string CountText => Rows.Count + " sản phẩm";
    /// <summary>
    /// Looks at Works whatever the kind and is true only after loading, when no work belongs to the
    /// scoped part, or no work exists at all when partId is 0.
    /// </summary>
    public bool HasNoProducts => _state is not null
        && !_state.Works.Any(item => partId == 0 || item.PartId == partId);
    public string EmptyTitle => HasNoProducts
        ? "Chưa có sản phẩm chấm công"
        : "Không tìm thấy sản phẩm";
    public string EmptyHint => HasNoProducts
        ? "Thêm sản phẩm để sử dụng khi chấm công."
        : "Thử tên, mã khác hoặc xóa bộ lọc.";
    public AsyncCommand ResetFiltersCommand => ActionCommand(() =>
    {
        Search = "";
        StatusIndex = 0;
        // Falls back to the first option, which UpdateParts always makes the id 0 "all parts"
        // entry.
        SelectedPart = Parts.FirstOrDefault(item => item.Id == partId)
            ?? Parts.FirstOrDefault();
    });
    public AsyncCommand RefreshCommand => ReadCommand(ReloadAsync);
    public ObservableCollection<ListRow> Rows { get; } = [];
    public AppState? EditorSnapshot => _state;
    public bool IsLoaded => _state is not null;
    public Task EnsureLoadedAsync() => _state is null ? LoadAsync() : Task.CompletedTask;
    /// <summary>
    /// Parts can never be added here; works need the CreateWork permission for the session user as
    /// found in the loaded users, who is null before loading; machines and serials always allow
    /// adding.
    /// </summary>
    public bool CanAdd => kind switch
    {
        CatalogKind.Parts => false,
        CatalogKind.Works => CymeLio.Application.Services.Access.CanPerform(_state?.Users.FirstOrDefault(user => user.Id == Ui.Session.User?.Id), ActionPermission.CreateWork, Ui.Session.Platform, PermissionFactoryId),
        _ => true
    };
    public AsyncCommand AddCommand => ReadCommand(async () =>
    {
        if (!CanAdd) throw new CymeLio.Core.Rules.PermissionException("Bạn không có quyền thêm sản phẩm.");
        // Opens the editor with id 0, prefilled with the selected part, or the scoped part when
        // nothing is selected.
        await Ui.Navigation.OpenAsync(new PageRequest(PageKind.CatalogEdit, 0, MenuId.Parts, kind, SelectedPart?.Id ?? partId, default, default, FactoryId));
    });
    public override Task LoadAsync() =>
        RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        // The whole load runs inside the UseFactory(0) scope, which is disposed when the method
        // returns.
        using var allFactories = Ui.Session.UseFactory(0);
        _state = await service.LoadAsync(kind, ReadObservations);
        Changed(nameof(IsLoaded));
        // Factories are configured before UpdateParts and Filter because both depend on
        // FactoryVisible and FactoryId.
        ConfigureFactories(_state, CymeLio.Application.Services.CatalogService.MenuFor(kind));
        UpdateParts();
        Changed(nameof(CanAdd));
        Filter();
    }
    private void UpdateParts()
    {
        if (_state is null) return;
        // Captures the current choice before the options are rebuilt so it can be restored by id.
        var selectedId = SelectedPart?.Id ?? partId;
        PickerOption[] options =
        [
            new PickerOption(0, "Tất cả bộ phận"),
            .. _state.Parts
                .OrderBy(item => item.OrderNumber)
                .Where(item => FactoryVisible(item.FactoryId) && (partId == 0 || item.Id == partId))
                .Select(item => new PickerOption(
                    item.Id,
                    FactoryId == 0 ? item.Name + " · Xưởng " + item.FactoryId : item.Name))
        ];
        CollectionReconciler.Apply(Parts, options);
        // Written to the field rather than through the setter so no Filter runs here; both callers
        // run Filter afterwards.
        _selectedPart = Parts.FirstOrDefault(item => item.Id == selectedId) ?? Parts.FirstOrDefault();
        Changed(nameof(SelectedPart));
    }

    protected override void OnFactoryChanged()
    {
        UpdateParts();
        Filter();
        Changed(nameof(CanAdd));
    }

    public void ApplySavedItem(CymeLio.Application.Services.CatalogSaveResult result)
    {
        // Results for another kind, or arriving before the first load, are ignored.
        if (_state is null || result.Item.Kind != kind)
            return;
        var input = result.Item;
        switch (kind)
        {
            case CatalogKind.Parts:
                Upsert(_state.Parts, new Part { Id = input.Id, FactoryId = input.FactoryId, Code = input.Code, Name = input.Name, OrderNumber = input.OrderNumber, IsDeleted = input.IsActive ? 0 : 1 });
                break;
            case CatalogKind.Machines:
                Upsert(_state.Machines, new Machine { Id = input.Id, FactoryId = input.FactoryId, PartId = input.PartId, Code = input.Code, Name = input.Name, IsDeleted = input.IsActive ? 0 : 1 });
                break;
            case CatalogKind.Serials:
                // A serial saved with part 0 is stored with no part.
                Upsert(_state.Serials, new Serial { Id = input.Id, FactoryId = input.FactoryId, PartId = input.PartId == 0 ? null : input.PartId, Code = input.Code, Name = input.Name, IsDeleted = input.IsActive ? 0 : 1 });
                break;
            default:
                // For works, any archived version returned by the save is stored first. Unit and
                // Locked fall back to the existing work's values when the input leaves them null,
                // and then to "" and false.
                if (result.Archived is not null)
                    Upsert(_state.Works, result.Archived);
                var current = _state.Works.FirstOrDefault(work => work.Id == input.Id);
                Upsert(_state.Works, new Work
                {
                    Id = input.Id,
                    FactoryId = input.FactoryId,
                    PartId = input.PartId,
                    Code = input.Code,
                    Name = input.Name,
                    Unit = input.Unit ?? current?.Unit ?? "",
                    Price = input.Price,
                    OrderNumber = input.OrderNumber,
                    IsDeleted = input.IsActive ? 0 : 1,
                    Locked = input.Locked ?? current?.Locked ?? false
                });
                break;
        }
        Filter();
    }

    private static void Upsert<T>(List<T> items, T saved) where T : Entity
    {
        // Replaces the entity with the same id, or appends it; order for parts and works is
        // restored in Filter by OrderNumber.
        var index = items.FindIndex(item => item.Id == saved.Id);
        if (index < 0) items.Add(saved);
        else items[index] = saved;
    }

    private void Filter()
    {
        if (_state is null)
            return;
        // Every kind is projected to one tuple shape: Item1 id, Item2 factory, Item3 code, Item4
        // name, Item5 active, Item6 part id (0 when none), Item7 price for works only.
        var source = kind switch
        {
            CatalogKind.Parts => _state.Parts.OrderBy(item => item.OrderNumber).Select(item => (item.Id, item.FactoryId, item.Code, item.Name, item.IsActive, 0L, (decimal?)null)),
            CatalogKind.Machines => _state.Machines.Select(item => (item.Id, item.FactoryId, item.Code, item.Name, item.IsActive, item.PartId, (decimal?)null)),
            CatalogKind.Serials => _state.Serials.Select(item => (item.Id, item.FactoryId, item.Code, item.Name, item.IsActive, item.PartId ?? 0, (decimal?)null)),
            _ => _state.Works.OrderBy(item => item.OrderNumber).Select(item => (item.Id, item.FactoryId, item.Code, item.Name, item.IsActive, item.PartId, (decimal?)item.Price))
        };
        var rows = source.ToArray();
        // The id lookup is only built for works, to fill each row's unit and lock state.
        var works = kind == CatalogKind.Works ? _state.Works.ToDictionary(work => work.Id) : [];
        var ids = rows.Select(item => item.Item1).ToHashSet();
        foreach (var id in _rowsById.Keys.Where(id => !ids.Contains(id)).ToArray()) _rowsById.Remove(id);
        foreach (var item in rows)
        {
            if (!_rowsById.TryGetValue(item.Item1, out var row))
            {
                var id = item.Item1;
                row = new ListRow { Id = id, OpenCommand = ReadCommand(() => Ui.Navigation.OpenAsync(new PageRequest(PageKind.CatalogEdit, id, MenuId.Parts, kind, partId, default, default, item.Item2))) };
                _rowsById.Add(id, row);
            }
            // All display fields are rewritten on every pass, cached rows included, so saved edits
            // show up.
            row.FactoryId = item.Item2;
            row.Name = item.Item4;
            row.Subtitle = item.Item3;
            row.Metadata = _state.Parts
                .FirstOrDefault(part => part.Id == item.Item6)?.Name ?? "";
            row.Status = item.Item5 ? "Đang sử dụng" : "Ngừng sử dụng";
            row.IsPaused = !item.Item5;
            row.Amount = item.Item7 is { } rate ? Display.Rate(rate) : "";
            var work = works.GetValueOrDefault(item.Item1);
            row.Unit = work?.Unit ?? "";
            row.LockState = work?.Locked == true ? "Đã khóa" : "Mở";
        }
        var ordered = rows
            .Where(item =>
            {
                // A row stays when its factory is visible, its status fits StatusIndex (2 any, 1
                // inactive, 0 active) and it belongs to the scoped part when partId is non-zero.
                if (!FactoryVisible(item.Item2) || !(StatusIndex == 2 || (StatusIndex == 1 ? !item.Item5 : item.Item5)) || !(partId == 0 || item.Item6 == partId))
                    return false;
                // The picker's part filter applies only to works; a selected id of 0 means all
                // parts.
                if (kind == CatalogKind.Works
                    && SelectedPart is { Id: > 0 } filterPart
                    && item.Item6 != filterPart.Id)
                    return false;
                // Search matches against the formatted id, code and name joined with spaces.
                return Display.Matches(
                    Display.Identifier(item.Item1) + " " + item.Item3 + " " + item.Item4,
                    Search);
            })
            .Select(item => _rowsById[item.Item1])
            .ToArray();
        // Positions are 1-based over the filtered rows, so the third visible row gets Index 3.
        for (var index = 0; index < ordered.Length; index++)
            ordered[index].Index = index + 1;
        // Reconciling instead of replacing keeps existing items in the bound collection and
        // applies only the differences.
        CollectionReconciler.Apply(Rows, ordered);
        Changed(nameof(CountText));
        Changed(nameof(EmptyTitle));
        Changed(nameof(EmptyHint));
    }
}
