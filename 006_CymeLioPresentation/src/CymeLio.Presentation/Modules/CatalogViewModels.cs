/*
 * Two screens for the machine catalog, limited to the department that
 * CuttingMachineDepartment.Resolve picks from the loaded catalog. MachinesViewModel reloads the
 * catalog and keeps active machines of that department. It then rebuilds its visible Rows from the
 * search text. MachineEditViewModel loads one machine, or none for a new one, and validates code
 * and name. It saves through CatalogService and then hands off to CompleteEditAsync. Both keep the
 * resolved department id in partId, and adding or saving stays blocked while it is zero.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class MachinesViewModel : ViewModelBase
{
    private readonly CatalogService service;
    private AppState? state;
    private long partId;
    private string search = "";
    /// <summary>
    /// Caches one ListRow per machine id, so a row object and its OpenCommand survive every
    /// re-filter and search change.
    /// </summary>
    private readonly Dictionary<long, ListRow> rowsById = [];

    public MachinesViewModel(CatalogService service, PresentationContext ui) : base(ui)
    {
        this.service = service;
    }

    public ObservableCollection<ListRow> Rows { get; } = [];
    public bool CanAdd => partId > 0;
    /// <summary>
    /// A null value becomes empty, and filtering only runs when the text actually changed.
    /// </summary>
    public string Search { get => search; set { if (Set(ref search, value ?? "")) Filter(); } }
    public AsyncCommand ResetSearchCommand => ActionCommand(() => Search = "");
    public AsyncCommand RefreshCommand => Command(ReloadAsync);
    public AsyncCommand AddCommand => Command(async () =>
    {
        if (!CanAdd) throw new ValidationException("Không tìm thấy bộ phận Cắt bánh đang sử dụng.");
        await Ui.Navigation.OpenAsync(new PageRequest(PageKind.CatalogEdit, 0, MenuId.Machines, CatalogKind.Machine, PartId: partId));
    });

    public override Task LoadAsync() => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        // Resetting first keeps CanAdd false during the load, and it stays false if loading or
        // Resolve throws.
        partId = 0;
        Changed(nameof(CanAdd));
        var source = await service.LoadAsync(CatalogKind.Machine);
        partId = CuttingMachineDepartment.Resolve(source).Id;
        // State is assigned only after partId is set, so Filter never pairs a new catalog with an
        // old department id.
        state = source;
        Changed(nameof(CanAdd));
        Filter();
    }

    private void Filter()
    {
        if (state is null) return;
        var machines = state.Machines.Where(machine => machine.IsActive && machine.PartId == partId).ToArray();
        var ids = machines.Select(machine => machine.Id).ToHashSet();
        // Removes cached rows for machines that are no longer active in this department.
        foreach (var id in rowsById.Keys.Where(id => !ids.Contains(id)).ToArray()) rowsById.Remove(id);
        foreach (var machine in machines)
        {
            if (!rowsById.TryGetValue(machine.Id, out var row))
            {
                var rowId = machine.Id;
                // The id is copied to a local for the closure, while partId is read from the field
                // when the command runs.
                row = new ListRow { Id = rowId, OpenCommand = Command(() => Ui.Navigation.OpenAsync(new PageRequest(PageKind.CatalogEdit, rowId, MenuId.Machines, CatalogKind.Machine, PartId: partId))) };
                rowsById.Add(rowId, row);
            }
            row.Name = machine.Name;
            row.Subtitle = machine.Code;
        }
        // Search is matched against code and name joined by a space, and machine order is kept.
        var rows = machines.Where(machine => Display.Matches(machine.Code + " " + machine.Name, Search)).Select(machine => rowsById[machine.Id]).ToArray();
        // Index is 1-based over the visible rows only, so three matches are numbered 1, 2, 3 even
        // when other machines are hidden.
        for (var item = 0; item < rows.Length; item++) rows[item].Index = item + 1;
        CollectionReconciler.Apply(Rows, rows);
    }
}

public sealed class MachineEditViewModel : ViewModelBase
{
    /// <summary>
    /// An id of zero or less means a new machine, which drives Title, RecordId and the save input.
    /// </summary>
    private readonly long id;
    private readonly CatalogService service;
    private bool loaded;
    private long partId;
    private string code = "";
    private string name = "";
    private bool isActive = true;
    /// <summary>
    /// Errors stay hidden until ValidateCode or ValidateName is called, so untouched fields show no
    /// message.
    /// </summary>
    private bool validateCode;
    private bool validateName;

    public MachineEditViewModel(long id, CatalogService service, PresentationContext ui) : base(ui)
    {
        this.id = id;
        this.service = service;
    }

    public string Title => id <= 0 ? "Thêm máy" : "Sửa máy";
    public string RecordId => id <= 0 ? "Tự động" : Display.Identifier(id);
    public string DepartmentName => "Cắt bánh";
    /// <summary>
    /// Starts at 6 and is widened on load to fit an existing longer code. For example, an
    /// 8-character code gives 8.
    /// </summary>
    public int MaximumCodeLength { get; private set; } = 6;
    public bool CanSave => loaded && partId > 0;
    public string Code { get => code; set { if (!Set(ref code, value ?? "")) return; Changed(nameof(CodeCount)); Changed(nameof(CodeError)); Changed(nameof(HasCodeError)); Changed(nameof(HasChanges)); } }
    public string Name { get => name; set { if (!Set(ref name, value ?? "")) return; Changed(nameof(NameError)); Changed(nameof(HasNameError)); Changed(nameof(HasChanges)); } }
    public bool IsActive { get => isActive; set { if (Set(ref isActive, value)) { Changed(nameof(StatusText)); Changed(nameof(StatusHint)); Changed(nameof(HasChanges)); } } }
    public string StatusText => IsActive ? "Đang sử dụng" : "Ngừng sử dụng";
    public string StatusHint => IsActive ? "Hiển thị trong danh sách máy" : "Ẩn khỏi danh sách đang sử dụng";
    public string CodeCount => Code.Length + "/6";
    /// <summary>
    /// The trimmed code must have exactly 6 characters, so " AB1234 " passes, while CodeCount
    /// counts the untrimmed text.
    /// </summary>
    public string CodeError => validateCode && Code.Trim().Length != 6 ? "Mã máy phải có đúng 6 ký tự." : "";
    public string NameError => validateName && string.IsNullOrWhiteSpace(Name) ? "Vui lòng nhập tên máy." : "";
    public bool HasCodeError => CodeError.Length > 0;
    public bool HasNameError => NameError.Length > 0;
    public CatalogSaveResult? SavedResult { get; private set; }
    public void ValidateCode() { validateCode = true; Changed(nameof(CodeError)); Changed(nameof(HasCodeError)); }
    public void ValidateName() { validateName = true; Changed(nameof(NameError)); Changed(nameof(HasNameError)); }

    public AsyncCommand SaveCommand => Command(async () =>
    {
        if (!CanSave) throw new ValidationException("Chưa tải được thông tin máy. Vui lòng mở lại màn hình.");
        ValidateCode();
        ValidateName();
        if (HasCodeError || HasNameError) return;
        if (Name.Trim().Length > 200) throw new ValidationException("Tên máy không được vượt quá 200 ký tự.");
        if (!await Ui.Dialogs.ConfirmMachineSaveAsync(Code.Trim())) return;
        // Code and Name are sent untrimmed. The fields then take the values returned by the save.
        SavedResult = await service.SaveWithResultAsync(new CatalogInput(CatalogKind.Machine, id, partId, Code, Name, 0, 0, IsActive));
        Code = SavedResult.Item.Code;
        Name = SavedResult.Item.Name;
        await CompleteEditAsync();
    });

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Loading runs only once, and later calls do nothing.
        if (loaded) return;
        var source = await service.LoadAsync(CatalogKind.Machine);
        var department = CuttingMachineDepartment.Resolve(source);
        if (id > 0)
        {
            // The machine must match both the id and the resolved department, otherwise loading
            // fails.
            var machine = source.Machines.FirstOrDefault(item => item.Id == id && item.PartId == department.Id) ?? throw new ValidationException("Không tìm thấy máy thuộc bộ phận Cắt bánh.");
            MaximumCodeLength = Math.Max(6, machine.Code.Length);
            Changed(nameof(MaximumCodeLength));
            Code = machine.Code;
            Name = machine.Name;
            IsActive = machine.IsActive;
            await service.RecordViewAsync(MenuId.Machines, "Machines", id, "Xem " + Title + " · " + Name);
        }
        partId = department.Id;
        loaded = true;
        Changed(nameof(CanSave));
        // The snapshot is taken after the loaded values are applied, so they form the baseline.
        // The callback writes them back.
        TrackEdits(() => new { Code, Name, IsActive }, original => { Code = original.Code; Name = original.Name; IsActive = original.IsActive; });
    });
}
