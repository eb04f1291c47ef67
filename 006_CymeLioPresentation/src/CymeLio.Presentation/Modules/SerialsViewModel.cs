/*
 * Lists the active serials usable for a part, with search, refresh and add. ReloadAsync drops the
 * loaded state and rows, loads the serial catalog, then runs Filter. Filter keeps one cached row
 * per serial id across calls, so existing rows are updated in place and rows for removed serials
 * are dropped. Rows that match Search are numbered from 1 and reconciled into Rows, while CanAdd,
 * recomputed from the loaded parts, gates adding.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class SerialsViewModel(
    long partId,
    CatalogService service,
    PresentationContext ui) : ViewModelBase(ui)
{
    private AppState? _state;
    private string _search = "";
    private readonly Dictionary<long, ListRow> _rowsById = [];
    public ObservableCollection<ListRow> Rows { get; } = [];
    /// <summary>
    /// With partId above zero, that part itself must be active; otherwise any active part whose
    /// DepartmentCode equals the Parts menu's PartCode qualifies.
    /// </summary>
    public bool CanAdd => _state is not null && _state.Parts.Any(part => part.IsActive
        && (partId > 0 ? part.Id == partId
            : part.DepartmentCode == MenuCatalog.Get(MenuId.Parts).PartCode));
    /// <summary>
    /// A null search is stored as an empty string.
    /// </summary>
    public string Search { get => _search; set { if (Set(ref _search, value ?? "")) Filter(); } }
    public AsyncCommand ResetSearchCommand => ActionCommand(() => Search = "");
    public AsyncCommand RefreshCommand => Command(ReloadAsync);
    /// <summary>
    /// New serials open the edit page with id 0 and the current partId.
    /// </summary>
    public AsyncCommand AddCommand => Command(async () => { if (!CanAdd) throw new ValidationException("Chưa có thiết lập phù hợp để thêm Serial."); await Ui.Navigation.OpenAsync(new PageRequest(PageKind.CatalogEdit, 0, MenuId.Reports, CatalogKind.Serial, partId)); });
    public override Task LoadAsync() => RunAsync(ReloadAsync);
    private async Task ReloadAsync()
    {
        // Clearing the state first makes CanAdd false and Filter a no-op while loading.
        _state = null;
        Rows.Clear();
        Changed(nameof(CanAdd));
        _state = await service.LoadAsync(CatalogKind.Serial, null);
        Changed(nameof(CanAdd));
        Filter();
    }
    private void Filter()
    {
        if (_state is null) return;
        // A partId of 0 shows every active serial; otherwise only serials of that part and serials
        // with no part are shown.
        var serials = _state.Serials.Where(serial => serial.IsActive
            && (partId == 0 || serial.PartId is null || serial.PartId == partId)).ToArray();
        var ids = serials.Select(serial => serial.Id).ToHashSet();
        // Cache entries for serials no longer listed are removed; ToArray avoids changing the
        // dictionary while its keys are being enumerated.
        foreach (var id in _rowsById.Keys.Where(id => !ids.Contains(id)).ToArray())
            _rowsById.Remove(id);
        foreach (var serial in serials)
        {
            if (!_rowsById.TryGetValue(serial.Id, out var row))
            {
                // Copied to a local so the command captures this serial's id.
                var id = serial.Id;
                row = new()
                {
                    Id = id,
                    OpenCommand = Command(() => Ui.Navigation.OpenAsync(
                        new PageRequest(PageKind.CatalogEdit, id, MenuId.Reports, CatalogKind.Serial, partId))),
                };
                _rowsById.Add(id, row);
            }
            // Name and code are refreshed even on cached rows.
            row.Name = serial.Name;
            row.Subtitle = serial.Code;
        }
        var filtered = serials.Where(serial => Display.Matches(serial.Code + " " + serial.Name, Search)).Select(serial => _rowsById[serial.Id]).ToArray();
        // Index is the 1-based position within the filtered results, so it changes as the search
        // changes.
        for (var i = 0; i < filtered.Length; i++) filtered[i].Index = i + 1;
        CollectionReconciler.Apply(Rows, filtered);
    }
}
