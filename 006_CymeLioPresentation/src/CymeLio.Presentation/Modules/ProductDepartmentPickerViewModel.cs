/*
 * Shows a single-choice list of options and passes the chosen option's id, or null on cancel, to
 * the finish callback. Ticking a row or running its OpenCommand routes through Select, which
 * clears every other row.
 */
namespace CymeLio.Presentation.Modules;

public sealed class ProductDepartmentPickerViewModel : ObservableObject
{
    private readonly Func<long?, Task> _finish;

    public ProductDepartmentPickerViewModel(IReadOnlyList<SelectionOption> options, Func<long?, Task> finish)
    {
        _finish = finish;
        // Only the first option that is both selected and enabled starts ticked; any other
        // preselected options start cleared.
        var selected = options.FirstOrDefault(item => item.IsSelected && item.IsEnabled)?.Id;
        Rows = options.Select(option => new ListRow
        {
            Id = option.Id,
            Name = option.Name,
            IsEnabled = option.IsEnabled,
            IsSelected = option.Id == selected,
            OpenCommand = new(() => { if (option.IsEnabled) Select(option.Id); return Task.CompletedTask; })
        }).ToArray();
        foreach (var row in Rows)
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName != nameof(ListRow.IsSelected)) return;
                if (row.IsSelected) Select(row.Id);
                Changed(nameof(CanConfirm));
            };
    }

    public IReadOnlyList<ListRow> Rows { get; }
    public bool CanConfirm => Rows.Any(item => item.IsSelected && item.IsEnabled);
    public bool IsEmpty => Rows.Count == 0;
    /// <summary>
    /// Single would throw if two enabled rows were ticked; Select keeps at most one.
    /// </summary>
    public AsyncCommand ConfirmCommand => new(() => CanConfirm ? _finish(Rows.Single(item => item.IsSelected && item.IsEnabled).Id) : Task.CompletedTask);
    public AsyncCommand CancelCommand => new(() => _finish(null));

    private void Select(long id)
    {
        foreach (var other in Rows.Where(item => item.Id != id)) other.IsSelected = false;
        // Disabled rows are never ticked here, though the other rows are still cleared.
        var row = Rows.FirstOrDefault(item => item.Id == id && item.IsEnabled);
        if (row is not null) row.IsSelected = true;
    }
}
