/*
 * Backs a picker where the user toggles options, narrows them with a search text, and then
 * confirms or cancels. The rows are built once from the options. Filtering only changes which of
 * them appear in Rows, and each row keeps its own selection, so a row hidden by the search stays
 * selected. Both commands end through the finish callback, which gets the selected ids on confirm
 * and null on cancel.
 */
using System.Collections.ObjectModel;

namespace CymeLio.Presentation.Modules;

public sealed class GroupMemberPickerViewModel : ObservableObject
{
    private readonly List<ListRow> _all;
    private readonly Func<long[]?, Task> _finish;

    public GroupMemberPickerViewModel(IReadOnlyList<SelectionOption> options, Func<long[]?, Task> finish)
    {
        _finish = finish;
        // Disabled options are dropped, and for a repeated id only the first option is kept, so
        // the lookup by id in ToggleAsync finds one row.
        _all = options
            .Where(option => option.IsEnabled)
            .DistinctBy(option => option.Id)
            .Select(option => new ListRow
            {
                Id = option.Id,
                Name = option.Name,
                Subtitle = option.Subtitle,
                OpenCommand = new AsyncCommand(() => ToggleAsync(option.Id))
            })
            .ToList();
        // The count and confirm properties are computed from _all, so each selection change must
        // notify them.
        foreach (var row in _all)
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName != nameof(ListRow.IsSelected)) return;
                Changed(nameof(SelectedCount));
                Changed(nameof(CanConfirm));
                Changed(nameof(ConfirmText));
            };
        ConfirmCommand = new AsyncCommand(async () =>
        {
            // With nothing selected, confirming does nothing.
            if (!CanConfirm) return;
            // Includes selected rows that the current search hides.
            await _finish(_all.Where(row => row.IsSelected).Select(row => row.Id).ToArray());
        });
        CancelCommand = new AsyncCommand(() => _finish(null));
        // Fills Rows with every row that matches the empty search.
        Filter();
    }

    public ObservableCollection<ListRow> Rows { get; } = new();

    private string _search = "";
    public string Search
    {
        get => _search;
        // Null is stored as empty, and filtering runs again only when the value actually changes.
        set { if (Set(ref _search, value ?? "")) Filter(); }
    }

    public int SelectedCount => _all.Count(row => row.IsSelected);

    public bool CanConfirm => SelectedCount > 0;

    public bool IsEmpty => Rows.Count == 0;

    public string ConfirmText => CanConfirm ? $"Thêm ({SelectedCount})" : "Thêm";

    public AsyncCommand ConfirmCommand { get; }

    public AsyncCommand CancelCommand { get; }

    private Task ToggleAsync(long id)
    {
        var row = _all.First(item => item.Id == id);
        row.IsSelected = !row.IsSelected;
        return Task.CompletedTask;
    }

    private void Filter()
    {
        var rows = _all
            .Where(row => Display.Matches(row.Name + " " + row.Subtitle, Search))
            .ToArray();
        CollectionReconciler.Apply(Rows, rows);
        Changed(nameof(IsEmpty));
    }
}
