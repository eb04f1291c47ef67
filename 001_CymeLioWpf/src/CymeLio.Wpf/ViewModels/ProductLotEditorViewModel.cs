/*
 * Edits the code, name and note of one product lot in a factory, for either a new lot or an
 * existing one, and submits the change through the store as a RemoteCall. The built request is
 * kept in _request until a submit succeeds, so a retry sends the same call again instead of
 * building a new one. While a request is held, the fields lock and the button label changes.
 * Permission is checked before confirming, again after confirming, and again after the submit
 * returns.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Presentation;

namespace CymeLio.Wpf.ViewModels;

public sealed class ProductLotEditorViewModel : ViewModelBase
{
    private readonly IProductLotStore _store; private readonly Serial? _original;
    private readonly string _operation; private readonly ClientDiagnosticContext _owner;
    private RemoteCall? _request; private string _code, _name, _note;
    public ProductLotEditorViewModel(IProductLotStore store, long factory, Serial? original, PresentationContext ui) : base(ui)
    {
        _store = store; _original = original;
        _operation = original is null ? "product-lots.create" : "product-lots.edit";
        _owner = new(ui.Session, ui.Device, factory); FactoryId = factory;
        // A new lot starts with the clock's current day as its name, formatted day/month/year with
        // invariant culture.
        _code = original?.Code ?? ""; _name = original?.Name ?? FormattableString.Invariant($"{ui.Clock.Now:dd/MM/yyyy}"); _note = original?.Note ?? "";
        // Passes a getter that reads the three fields as a tuple and a setter that assigns a tuple
        // back to them.
        TrackEdits(() => (Code, Name, Note), originalFields => (Code, Name, Note) = originalFields);
    }
    public bool Saved { get; private set; }
    public bool HasPending => _request is not null;
    public bool CodeReadOnly => HasPending || _original is not null && ProductLots.FixedCode(_original);
    /// <summary>
    /// The name of a new lot can't be typed, so it keeps the date default set in the constructor.
    /// </summary>
    public bool NameReadOnly => HasPending || _original is null;
    public string SaveLabel => HasPending ? "Kiểm tra kết quả" : "Lưu lô";
    public string Code { get => _code; set => Set(ref _code, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Note { get => _note; set => Set(ref _note, value); }
    public bool CanSave => _owner.MatchesOwner(Ui.Session, Ui.Device) && !Ui.Session.AccountBlocked
        && ProductLots.CanChange(Ui.Session.User, Ui.Session.Platform, FactoryId, _operation);
    public AsyncCommand SaveCommand => Command(async () =>
    {
        if (!CanSave) throw new PermissionException("Quyền thao tác lô tại xưởng đã thay đổi.");
        if (_request is null)
        {
            // Validation and confirmation run only when no request is held; a retry skips straight
            // to the submit.
            var change = ProductLots.Validate(new ProductLotChange(Code, Name, Note, _original), _original, null);
            if (!await ConfirmSaveAsync($"Lưu lô {change.Code} tại {FactoryName}?")) return;
            // Checked again because the session or rights can change while the confirmation dialog
            // is open.
            if (!CanSave) throw new PermissionException("Phiên hoặc quyền thao tác lô đã thay đổi.");
            SetRequest(new(_operation) { Id = _original?.Id ?? 0, FactoryId = FactoryId, DatabaseId = Ui.Session.DatabaseId, ProductLot = change });
        }
        try { await _store.SubmitProductLotAsync(_request); }
        catch { if (CanSave && (await _store.PendingProductLotAsync(FactoryId) is not { } call || call.RequestId != _request!.RequestId)) SetRequest(null); throw; }
        // If the session changed during the submit, Saved stays false and the request stays held.
        if (!CanSave) return;
        Saved = true; SetRequest(null); await CompleteEditAsync();
    }, nameof(SaveCommand));
    /// <summary>
    /// Raises change notices for every property that reads _request.
    /// </summary>
    private void SetRequest(RemoteCall? request)
    { _request = request; foreach (var property in (string[])[nameof(HasPending), nameof(CodeReadOnly), nameof(NameReadOnly), nameof(SaveLabel)]) Changed(property); }
}
