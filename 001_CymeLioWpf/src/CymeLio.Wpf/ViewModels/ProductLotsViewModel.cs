/*
 * Lists product lots across factories with search, created-day and factory filters, and opens
 * create, edit and delete actions for factories 1 and 5. ReloadAsync reads all lots and each
 * visible factory's pending RemoteCall, then ApplyFilters rebuilds Rows from the cached _lots.
 * Write actions are disabled until a load finishes and while a factory has a pending call; that
 * call can be re-sent with the verify commands. Each action that submits or closes an editor ends
 * by reloading, or by refreshing that factory's pending call.
 */
using System.Collections.Generic;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed record ProductLotRow(int Index, Serial Lot)
{
    public string Factory => $"Xưởng {Lot.FactoryId}";
    /// <summary>
    /// Shown at UTC+7, so a lot created at 17:30 UTC displays as 00:30 on the next day.
    /// </summary>
    public string CreatedAt => Lot.CreatedDateTime is { } created
        ? FormattableString.Invariant($"{created.ToOffset(TimeSpan.FromHours(7)):dd/MM/yyyy HH:mm}")
        : "—";
}

public sealed class ProductLotsViewModel : ViewModelBase
{
    private IProductLotStore _store; private IDesktopDetailDialogs _dialogs;
    private readonly ClientDiagnosticContext _owner;
    /// <summary>
    /// _pending maps a factory id to its unfinished RemoteCall; ReloadAsync only fills it for
    /// factories 1 and 5.
    /// </summary>
    private Serial[] _lots = []; private readonly Dictionary<long, RemoteCall> _pending = new(); private bool _loaded;
    private string _search = ""; private DateTime? _createdOn; private ProductLotRow[] _rows = []; private ProductLotRow? _selected;
    private CancellationTokenSource? _read;
    public ProductLotsViewModel(IProductLotStore store, IDesktopDetailDialogs dialogs, PresentationContext ui) : base(ui)
    { _store = store; _dialogs = dialogs; _owner = new(ui.Session, ui.Device, 0); }
    /// <summary>
    /// False once the session or device no longer matches the one captured at construction, or the
    /// account is blocked.
    /// </summary>
    private bool Current => _owner.MatchesOwner(Ui.Session, Ui.Device) && !Ui.Session.AccountBlocked;
    public string Search { get => _search; set { if (Set(ref _search, value ?? "")) ApplyFilters(); } }
    public DateTime? CreatedOn { get => _createdOn; set { if (Set(ref _createdOn, value)) ApplyFilters(); } }
    public ProductLotRow[] Rows { get => _rows; private set => Set(ref _rows, value); }
    public ProductLotRow? Selected { get => _selected; set { if (Set(ref _selected, value)) ChangedActions(); } }
    public string CountText => _loaded ? $"{Rows.Length:N0} lô" : "";
    public bool CanCreateX1 => CanWrite(1, "product-lots.create");
    public bool CanCreateX5 => CanWrite(5, "product-lots.create");
    public bool CanEdit => Selected is { } row && CanWrite(row.Lot.FactoryId, "product-lots.edit");
    public bool CanDelete => Selected is { } row && CanWrite(row.Lot.FactoryId, "product-lots.delete");
    public bool PendingX1 => _pending.ContainsKey(1);
    public bool PendingX5 => _pending.ContainsKey(5);
    public AsyncCommand CreateX1Command => ReadCommand(() => EditAsync(1), nameof(CreateX1Command));
    public AsyncCommand CreateX5Command => ReadCommand(() => EditAsync(5), nameof(CreateX5Command));
    public AsyncCommand EditCommand => ReadCommand(() => CanEdit && Selected is { } row ? EditAsync(row.Lot.FactoryId, row.Lot) : Task.CompletedTask, nameof(EditCommand));
    public AsyncCommand DeleteCommand => Command(DeleteAsync, nameof(DeleteCommand));
    public AsyncCommand VerifyX1Command => Command(() => VerifyAsync(1), nameof(VerifyX1Command));
    public AsyncCommand VerifyX5Command => Command(() => VerifyAsync(5), nameof(VerifyX5Command));
    public AsyncCommand RefreshCommand => ReadCommand(ReloadAsync, nameof(RefreshCommand));
    /// <summary>
    /// FactoryId 0 makes ApplyFilters keep lots from every factory.
    /// </summary>
    public AsyncCommand ResetFiltersCommand => ActionCommand(() => { Search = ""; CreatedOn = null; FactoryId = 0; ConfigureFactories(null, MenuId.ProductLots, true, allLabel: "Tất cả xưởng"); ApplyFilters(); }, nameof(ResetFiltersCommand));
    public override Task LoadAsync() => RunAsync(ReloadAsync);
    public void CancelRead() => _read?.Cancel();
    protected override void OnFactoryChanged() => ApplyFilters();
    private async Task ReloadAsync()
    {
        // Clearing _loaded first disables every write action while the read runs.
        _loaded = false; Changed(nameof(CountText)); ChangedActions();
        if (!Current) return;
        // Stored in _read so CancelRead can cancel this read; the finally block clears it.
        using var read = _read = new CancellationTokenSource();
        try
        {
            using (Ui.Session.UseFactory(0))
            {
                var directory = await _store.ReadProductLotsAsync(read.Token);
                // A stale or cancelled read returns here and leaves the previous lots and pending
                // calls in place.
                if (!Current || read.IsCancellationRequested) return;
                var pending = new Dictionary<long, RemoteCall>();
                foreach (var factory in (long[])[1, 5])
                    if (CanView(factory) && await _store.PendingProductLotAsync(factory) is { } call) pending[factory] = call;
                if (!Current || read.IsCancellationRequested) return;
                ConfigureFactories(null, MenuId.ProductLots, true, allLabel: "Tất cả xưởng");
                // The pending map is rebuilt only after both reads have succeeded, so a failure
                // partway leaves the old map in place.
                _lots = directory.Lots; _pending.Clear(); foreach (var item in pending) _pending.Add(item.Key, item.Value);
                _loaded = true; ApplyFilters();
            }
        }
        catch { _lots = []; ApplyFilters(); throw; }
        finally { _read = null; ChangedActions(); }
    }
    private void ApplyFilters()
    {
        var selectedId = Selected?.Lot.Id;
        var date = CreatedOn is { } selected ? DateOnly.FromDateTime(selected) : (DateOnly?)null;
        // The day filter uses the same UTC+7 day as CreatedAt, so 17:30 UTC matches the following
        // day.
        Rows = _lots.Where(lot => (FactoryId == 0 || lot.FactoryId == FactoryId) && CanView(lot.FactoryId)
            && (date is null || lot.CreatedDateTime is { } created && DateOnly.FromDateTime(created.UtcDateTime.AddHours(7)) == date)
            && (string.IsNullOrWhiteSpace(Search) || Display.Matches($"{lot.Code} {lot.Name} {lot.Note}", Search)))
            .Select((lot, index) => new ProductLotRow(index + 1, lot)).ToArray();
        // Selection is kept by lot Id and becomes null when that lot is filtered out.
        Selected = Rows.FirstOrDefault(row => row.Lot.Id == selectedId);
        Changed(nameof(CountText));
    }
    private bool CanView(long factory) => Current && ProductLots.CanView(Ui.Session.User, Ui.Session.Platform, factory);
    /// <summary>
    /// Writing needs a finished load, no pending call in that factory, the same session, and the
    /// rule's permission.
    /// </summary>
    private bool CanWrite(long factory, string operation) => _loaded && !_pending.ContainsKey(factory) && Current
        && ProductLots.CanChange(Ui.Session.User, Ui.Session.Platform, factory, operation);
    private void ChangedActions()
    { foreach (var property in (string[])[nameof(CanCreateX1), nameof(CanCreateX5), nameof(CanEdit), nameof(CanDelete), nameof(PendingX1), nameof(PendingX5)]) Changed(property); }
    private async Task EditAsync(long factory, Serial? lot = null)
    {
        if (!CanWrite(factory, lot is null ? "product-lots.create" : "product-lots.edit")) return;
        var editor = new ProductLotEditorViewModel(_store, factory, lot, Ui);
        await _dialogs.ShowAsync(editor, lot is null ? "Tạo lô sản phẩm" : "Sửa lô sản phẩm");
        if (!Current) return;
        // A saved edit reloads everything. Otherwise only the factory's pending call is re-read,
        // since the editor may have left an unfinished request with the store.
        if (editor.Saved) await ReloadAsync();
        else if (CanView(factory)) await RefreshPendingAsync(factory);
    }
    private async Task DeleteAsync()
    {
        if (!CanDelete || Selected is not { Lot: var lot }) return;
        // Permission is checked again after the confirmation dialog closes.
        if (!await Ui.Dialogs.ConfirmAsync("Xóa lô sản phẩm", $"Xóa lô {lot.Code} · {lot.Name} tại Xưởng {lot.FactoryId}?", "Xóa lô") || !CanWrite(lot.FactoryId, "product-lots.delete")) return;
        await SubmitAsync(new("product-lots.delete") { Id = lot.Id, FactoryId = lot.FactoryId, DatabaseId = Ui.Session.DatabaseId,
            ProductLot = new(lot.Code, lot.Name, lot.Note, lot) });
    }
    /// <summary>
    /// Re-sends the stored pending call for the factory; does nothing if there is none.
    /// </summary>
    private Task VerifyAsync(long factory) => _pending.TryGetValue(factory, out var call) ? SubmitAsync(call) : Task.CompletedTask;
    private async Task SubmitAsync(RemoteCall call)
    { try { await _store.SubmitProductLotAsync(call); } catch { if (CanView(call.FactoryId)) await RefreshPendingAsync(call.FactoryId); throw; }
      if (Current) await ReloadAsync(); }
    private async Task RefreshPendingAsync(long factory)
    { var call = await _store.PendingProductLotAsync(factory); if (!Current) return;
      // A null result clears the factory's pending entry; otherwise the entry is replaced with the
      // new call.
      if (call is null) _pending.Remove(factory); else _pending[factory] = call; ChangedActions(); }
}
