/*
 * Lets the user pick ids from a list of options, up to a maximum, while search narrows what is
 * shown but not what is selected. A change to any row's IsSelected triggers UpdateSelection, which
 * recounts and enables or disables rows to keep the limit. Filter copies the matching rows into
 * Rows. Confirm passes the selected ids of all rows, shown or not, to the finish callback, and
 * cancel passes null.
 */
using System.Collections.ObjectModel;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class SelectionViewModel : ObservableObject
{
    private readonly List<ListRow> _all;
    /// <summary>
    /// Ids that were enabled in the options; an option that starts disabled can never be enabled by
    /// the limit logic.
    /// </summary>
    private readonly HashSet<long> _allowed;
    private readonly int _maximum;
    private readonly Func<long[]?, Task> _finish;
    private string _search = "";
    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) Filter(); }
    }
    public ObservableCollection<ListRow> Rows { get; } = [];
    /// <summary>
    /// int.MaxValue means there is no limit, so the "/maximum" part is left out.
    /// </summary>
    public string CountText => "Đã chọn " + _all.Count(item => item.IsSelected) +
        (_maximum == int.MaxValue ? "" : "/" + _maximum);
    public string ConfirmText => "Xác nhận (" + _all.Count(item => item.IsSelected) + ")";
    public string ResultText => Rows.Count + " kết quả";
    public string LimitHint => _maximum == int.MaxValue ? "Chạm vào dòng để chọn hoặc bỏ chọn."
        : "Chọn tối đa " + _maximum + " mục.";
    public AsyncCommand ConfirmCommand => new(() => _finish(
        _all.Where(item => item.IsSelected).Select(item => item.Id).ToArray()));
    public AsyncCommand CancelCommand => new(() => _finish(null));

    public SelectionViewModel(IReadOnlyList<SelectionOption> options, int maximum,
        Func<long[]?, Task> finish)
    {
        _maximum = maximum;
        _finish = finish;
        _allowed = options.Where(item => item.IsEnabled).Select(item => item.Id).ToHashSet();
        _all = options.Select(item => new ListRow
        {
            Id = item.Id,
            Name = item.Name,
            Subtitle = item.Subtitle,
            Initials = item.Initials,
            IsSelected = item.IsSelected,
            IsEnabled = item.IsEnabled,
            OpenCommand = new AsyncCommand(() => ToggleAsync(item.Id)),
        }).ToList();
        // Subscribing to each row keeps counts and enabled states correct however IsSelected gets
        // changed.
        foreach (var item in _all)
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ListRow.IsSelected)) UpdateSelection();
            };
        UpdateSelection();
        Filter();
    }

    private Task ToggleAsync(long id)
    {
        var row = _all.First(item => item.Id == id);
        // Disabled rows ignore taps; the change reaches UpdateSelection through the
        // PropertyChanged subscription made in the constructor.
        if (row.IsEnabled) row.IsSelected = !row.IsSelected;
        return Task.CompletedTask;
    }

    private void UpdateSelection()
    {
        var selected = _all.Count(item => item.IsSelected);
        // At the limit, unselected rows are disabled while selected ones stay enabled so they can
        // be cleared; for example, with a maximum of 3 and 3 selected, only those 3 can be tapped.
        foreach (var item in _all)
            item.IsEnabled = _allowed.Contains(item.Id) && (item.IsSelected || selected < _maximum);
        Changed(nameof(CountText));
        Changed(nameof(ConfirmText));
    }
    private void Filter()
    {
        // Search matches against the name and subtitle joined by a space.
        CollectionReconciler.Apply(Rows, _all.Where(item => Display.Matches(
            item.Name + " " + item.Subtitle, Search)).ToArray());
        Changed(nameof(ResultText));
    }
}
