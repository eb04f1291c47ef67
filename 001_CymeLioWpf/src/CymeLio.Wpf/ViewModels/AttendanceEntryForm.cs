/*
 * Drives one attendance entry for a given menu and factory. The menu fixes the ordered step list
 * and the worker limit, LoadCatalog narrows the shared AppState to the factory's active part and
 * fills the lookup dictionaries, and the UI then changes Draft through SelectWorker and
 * ApplyProductDefaults. LoadCatalog has to run first, because every lookup, Valid check and
 * Prepare reads the dictionaries it builds. Prepare checks the steps again, reads and prices the
 * quantity rows, and returns an EntryReview that holds the AttendanceInput and its display text.
 */
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;

namespace CymeLio.Wpf.ViewModels;

/// <summary>Step-by-step attendance entry wizard. Supports single menus, grid menus,
/// group menus, removal two-person confirmation, and category catalog lists.</summary>
public sealed class AttendanceEntryForm(MenuId menu, long factory)
{
    private readonly MenuId _menu = menu;
    private readonly long _factory = factory;
    /// <summary>
    /// Holds an empty state until LoadCatalog replaces it; Group reads group work state from this
    /// snapshot.
    /// </summary>
    private AppState _catalog = new();

    public bool IsRemoval => _menu is MenuId.DayRemoval or MenuId.NightRemoval;

    /// <summary>
    /// Only removal menus at factory 1 get rate-based pricing through RemovalRates; every other
    /// menu keeps each product's own price.
    /// </summary>
    public bool Tiered => IsRemoval && _factory == 1;

    /// <summary>
    /// True for both removal menus, Cutting and Stamping.
    /// </summary>
    public bool Grid => IsRemoval || _menu is MenuId.Cutting or MenuId.Stamping;

    // Category-programmed fixed rows (picker row / confirmation row).
    public bool CatalogRows => _menu is MenuId.SmallCutting or MenuId.FlourHandling;

    /// <summary>
    /// SortingDefaultsApplied counts even when no product rows were added, so the empty product set
    /// of a worker who got defaults is still stored when another worker is picked.
    /// </summary>
    public bool HasSortingDraft => Draft.SortingDefaultsApplied || Draft.Products.Count != 0;


    public bool CanPickProducts => _menu is MenuId.Sorting or MenuId.Packing;

    /// <summary>
    /// True for Cutting, Stamping and removal at factory 5, whose step lists start with Product.
    /// </summary>
    public bool SelectsSingleProduct => Steps[0] == EntryStep.Product;

    /// <summary>
    /// Sorting, SmallCutting and Stamping take exactly one worker, so SelectWorker replaces the
    /// selection; the other menus toggle up to two workers.
    /// </summary>
    public int WorkerLimit => _menu is MenuId.Sorting or MenuId.SmallCutting or MenuId.Stamping ? 1 : 2;

    /// <summary>
    /// Built from the constructor's menu parameter, so constructing the form with any menu not
    /// listed here throws.
    /// </summary>
    public EntryStep[] Steps { get; } = menu switch
    {
        MenuId.Cutting => [EntryStep.Product, EntryStep.Machine, EntryStep.Serial, EntryStep.Workers, EntryStep.ConfirmWorkers, EntryStep.Quantity, EntryStep.Review],
        MenuId.Stamping => [EntryStep.Product, EntryStep.Serial, EntryStep.Workers, EntryStep.Quantity, EntryStep.Review],
        MenuId.Packing => [EntryStep.Group, EntryStep.Members, EntryStep.Quantity, EntryStep.Review],
        MenuId.DayRemoval or MenuId.NightRemoval => factory == 5
            ? [EntryStep.Product, EntryStep.Workers, EntryStep.ConfirmWorkers, EntryStep.Quantity, EntryStep.Review]
            : [EntryStep.Workers, EntryStep.ConfirmWorkers, EntryStep.Quantity, EntryStep.Review],
        MenuId.FlourHandling => [EntryStep.Workers, EntryStep.ConfirmWorkers, EntryStep.Quantity, EntryStep.Review],
        MenuId.Sorting or MenuId.SmallCutting => [EntryStep.Workers, EntryStep.Quantity, EntryStep.Review],
        _ => throw new ArgumentOutOfRangeException(nameof(menu))
    };

    /// <summary>
    /// Review, and any step not listed, falls through to the last label.
    /// </summary>
    public static string Label(EntryStep step) => step switch
    {
        EntryStep.Product => "Sản phẩm",
        EntryStep.Machine => "Máy",
        EntryStep.Serial => "Serial",
        EntryStep.Workers => "Công nhân",
        EntryStep.ConfirmWorkers => "Xác nhận người",
        EntryStep.Group => "Nhóm",
        EntryStep.Members => "Người đang làm",
        EntryStep.Quantity => "Số lượng",
        _ => "Xác nhận"
    };

    public AttendanceEntryDraft Draft { get; set; } = new();
    public Part? Part { get; private set; }
    public Dictionary<long, Work> Products { get; private set; } = [];
    public Dictionary<long, Worker> Workers { get; private set; } = [];
    public Dictionary<long, Serial> Serials { get; private set; } = [];
    public Dictionary<long, Machine> Machines { get; private set; } = [];
    public Dictionary<long, WorkerGroup> Groups { get; private set; } = [];
    /// <summary>
    /// Computed again on every read and null while the draft's group id is not among the loaded
    /// groups.
    /// </summary>
    public Application.Services.GroupWorkState? Group => Groups.ContainsKey(Draft.Group) ? Application.Services.GroupService.DescribeWorkState(_catalog, Draft.Group) : null;
    public Work? Product => Products.GetValueOrDefault(Draft.Product);

    public void LoadCatalog(AppState state)
    {
        _catalog = state;
        // SingleOrDefault also throws if more than one active part in the factory matches the
        // menu's part code.
        Part = state.Parts.SingleOrDefault(p => p.FactoryId == _factory && p.IsActive && p.DepartmentCode == MenuCatalog.Get(_menu).PartCode)
            ?? throw new ValidationException("Bộ phận không còn sử dụng trong xưởng này.");
        // ToDictionary throws on duplicate ids, so each catalog list needs unique ids.
        Products = state.Works.Where(p => p.FactoryId == _factory && p.PartId == Part.Id && p.IsActive).OrderBy(p => p.OrderNumber).ThenBy(p => p.Name).ToDictionary(p => p.Id);

        Workers = state.Workers.Where(w => w.FactoryId == _factory && w.IsActive && w.WorksIn(Part.Id))
            .OrderBy(w => w.FullName).ToDictionary(w => w.Id);
        // Serials are filtered only by factory, not by part, and the newest production lot comes
        // first.
        Serials = state.Serials.Where(s => s.FactoryId == _factory && s.IsActive)
            .OrderByDescending(s => s.ProductionLotDate).ThenByDescending(s => s.Code).ToDictionary(s => s.Id);
        Machines = state.Machines.Where(m => m.FactoryId == _factory && m.PartId == Part.Id && m.IsActive).ToDictionary(m => m.Id);
        Groups = state.WorkerGroups.Where(g => g.FactoryId == _factory && g.PartId == Part.Id && g.IsActive).ToDictionary(g => g.Id);
        UpdateRemovalProducts();
        // Catalog menus show one row per product, so a blank entry is added for each product that
        // has no row yet. Rows for products that left the catalog are removed only when blank; a
        // row holding text stays in the draft.
        if (CatalogRows)
        {
            foreach (var key in Products.Keys) Draft.Products.TryAdd(key, "");
            foreach (var id in Draft.Products.Where(p => !Products.ContainsKey(p.Key) && string.IsNullOrWhiteSpace(p.Value)).Select(p => p.Key).ToArray())
                Draft.Products.Remove(id);
        }
    }

    public void SelectWorker(long id)
    {
        if (!Workers.ContainsKey(id)) throw new ValidationException("Công nhân không còn thuộc bộ phận.");
        if (WorkerLimit == 1)
        {
            // Picking the worker who is already the only selection changes nothing and skips the
            // rate refresh.
            if (Draft.Workers.SequenceEqual([id])) return;
            if (_menu is MenuId.Sorting or MenuId.SmallCutting)
            {
                // Each Sorting or SmallCutting worker keeps their own product rows. For example,
                // with worker 7 holding {3:"10"}, picking 9 stores that dictionary under 7 and
                // starts 9 empty; picking 7 again restores a copy of {3:"10"}.
                if (Draft.Workers.Length == 1 && (CatalogRows || HasSortingDraft)) Draft.WorkerProducts[Draft.Workers[0]] = Draft.Products;
                var restored = Draft.WorkerProducts.TryGetValue(id, out var saved);
                // The restored rows are copied, so later edits don't change the stored set.
                Draft.Products = restored ? new Dictionary<long, string>(saved!) : [];
                Draft.SortingDefaultsApplied = _menu is MenuId.Sorting && restored;
                // Blank catalog rows are added again, because a restored or empty set may lack
                // products added since.
                if (CatalogRows) foreach (var key in Products.Keys) Draft.Products.TryAdd(key, "");
            }
            Draft.Workers = [id];
        }
        else if (Draft.Workers.Contains(id)) Draft.Workers = [.. Draft.Workers.Where(w => w != id)];
        else if (Draft.Workers.Length < WorkerLimit) Draft.Workers = [.. Draft.Workers.Append(id).Order()];
        else throw new ValidationException("Chọn tối đa hai công nhân.");
        // Rates and the tiered product depend on the selected workers, so they are worked out
        // again after each change.
        UpdateRemovalProducts();
    }

    public void ApplyProductDefaults(IEnumerable<long> defaults)
    {
        // Ids not in the loaded catalog are skipped, and TryAdd keeps any quantity already
        // entered.
        foreach (var id in defaults.Where(Products.ContainsKey))
            Draft.Products.TryAdd(id, "");
        if (_menu is MenuId.Sorting) Draft.SortingDefaultsApplied = true;
    }

    /// <summary>
    /// Quantity and Review always pass here; their rows are checked by ReadQuantities.
    /// </summary>
    public bool Valid(EntryStep step) => step switch
    {
        EntryStep.Product => Product is not null,
        EntryStep.Serial => Serials.ContainsKey(Draft.Serial),
        EntryStep.Machine => Machines.ContainsKey(Draft.Machine),
        EntryStep.Group => Groups.ContainsKey(Draft.Group),
        EntryStep.Members => Group is { ActiveCount: > 0 },
        EntryStep.Workers or EntryStep.ConfirmWorkers => Draft.Workers.Length != 0 && Draft.Workers.Length <= WorkerLimit
            && Draft.Workers.Distinct().Count() == Draft.Workers.Length && Draft.Workers.All(Workers.ContainsKey),
        _ => true
    };

    /// <summary>
    /// Sorted ascending because Prepare compares it in order with Draft.ConfirmedMembers.
    /// </summary>
    public long[] WorkingMembers() => Group?.Members.Where(m => m.IsWorking && m.IsEligible).Select(m => m.Id).Order().ToArray() ?? [];

    public long[] People => _menu == MenuId.Packing ? Draft.ConfirmedMembers : Draft.Workers;
    /// <summary>
    /// People who are not in this part's worker list, such as group members, get a fallback label
    /// built from their id.
    /// </summary>
    public string PeopleLabel(long id) => Workers.TryGetValue(id, out var worker) ? worker.Code + " · " + worker.FullName : $"Công nhân #{id}";
    /// <summary>
    /// Joins the machine name, serial code and group name that are present, leaving out blank ones.
    /// </summary>
    public string Equipment => string.Join(" · ", new[] { Machines.GetValueOrDefault(Draft.Machine)?.Name, Serials.GetValueOrDefault(Draft.Serial)?.Code, Groups.GetValueOrDefault(Draft.Group)?.Name }.Where(v => !string.IsNullOrWhiteSpace(v)));


    public RemovalRates? Rates { get; private set; }

    private void UpdateRemovalProducts()
    {
        Rates = null;
        // Before LoadCatalog the worker dictionary is empty, so the Workers check fails and Part
        // is never read while null.
        if (!Tiered || !Valid(EntryStep.Workers)) return;
        Rates = RemovalRates.For(Part!, Draft.Workers.Select(id => Workers[id]), Products.Values);
        Draft.Product = Rates.First.Id;
    }

    /// <summary>
    /// Runs the same parsing as Prepare only for its exceptions and drops the parsed values.
    /// </summary>
    public static void ValidateQuantities(IReadOnlyList<EntryQuantityRow> rows) => ReadQuantities(rows);

    private static List<(EntryQuantityRow Row, decimal Number)> ReadQuantities(IReadOnlyList<EntryQuantityRow> rows)
    {
        var values = new List<(EntryQuantityRow Row, decimal Number)>();
        foreach (var row in rows)
        {
            if (!row.TryRead(out var number)) throw new ValidationException($"{row.Ordinal} · {row.Error}");
            // Zero and negative values are left out without an error, so a row of 0 is treated as
            // empty.
            if (number > 0) values.Add((row, number));
        }
        return values.Count > 0 ? values : throw new ValidationException("Cần nhập ít nhất một số lượng lớn hơn 0.");
    }

    public EntryReview Prepare(IReadOnlyList<EntryQuantityRow> rows)
    {
        // Every step before Quantity is checked in list order; the first one that fails becomes
        // Draft.Step so the wizard returns to it.
        foreach (var step in Steps.TakeWhile(s => s != EntryStep.Quantity))
            if (!Valid(step)) { Draft.Step = step; throw new ValidationException("Kiểm tra lại bước " + Label(step) + "."); }

        // The group's working members may change after they were confirmed; any difference, even
        // in order, sends the user back to Members.
        if (_menu == MenuId.Packing && !WorkingMembers().SequenceEqual(Draft.ConfirmedMembers))
        { Draft.Step = EntryStep.Members; throw new ValidationException("Thành viên đang làm của nhóm đã thay đổi. Vui lòng kiểm tra và xác nhận lại."); }

        var entered = new List<QuantityLine>();
        foreach (var (row, number) in ReadQuantities(rows))
        {
            if (!Products.TryGetValue(row.Id, out var product))
                throw new ValidationException($"Sản phẩm đã ngừng dùng. Bỏ số lượng của dòng {row.Ordinal}.");
            entered.Add(new(row.Id, number, product.Price));
        }
        // Rates are worked out again right before pricing so they match the current workers and
        // catalog.
        UpdateRemovalProducts();
        // Tiered removal prices the lines through Rates; otherwise each line keeps its product's
        // own price.
        var priced = Rates?.PriceLines(entered).ToArray() ?? [.. entered];
        var people = People.Order().ToArray();
        var cost = AttendanceCalculator.Calculate(priced, people.Length);
        var saved = priced.Select(WorkLine).ToArray();
        // Packing sends no worker list and gives the group id and the confirmed members through
        // the last argument; other menus send the sorted workers and group 0. The quantities come
        // from the unpriced lines.
        var input = new CymeLio.Application.AttendanceInput(_menu, _menu == MenuId.Packing ? [] : people, _menu == MenuId.Packing ? Draft.Group : 0,
            Draft.Machine, Draft.Serial, [.. entered.Select(l => new CymeLio.Application.AttendanceQuantity(l.WorkId, l.Number))], "", "",
            _menu == MenuId.Packing ? people : null)
        { ExpectedLines = saved, RequireGroupReceipt = Tiered || _menu == MenuId.FlourHandling,
          ExpectedDayRemovalSupport = _menu == MenuId.DayRemoval ? Rates?.HasSupport : null,
          ExpectedNightRemovalSupport = _menu == MenuId.NightRemoval ? Rates?.HasSupport : null };
        // Saved lines are grouped by unit and each group's numbers are added up, so lines of 2 and
        // 3 in the same unit give one entry of 5 with that unit; TrimEnd removes the trailing
        // space when the unit is blank.
        var units = saved.GroupBy(line => line.Unit).Select(group => (Display.Quantity(group.Sum(line => line.Number)) + " " + group.Key).TrimEnd()).ToArray();
        return new(input, saved, people.Select(PeopleLabel).ToArray(), Equipment, units, cost);
    }

    /// <summary>
    /// Code, name and unit come from the loaded catalog, while the number and unit price come from
    /// the priced line.
    /// </summary>
    private AttendanceSavedLine WorkLine(QuantityLine l) => new(l.WorkId, Products[l.WorkId].Code, Products[l.WorkId].Name, l.Number, l.UnitPrice) { Unit = Products[l.WorkId].Unit };
}
