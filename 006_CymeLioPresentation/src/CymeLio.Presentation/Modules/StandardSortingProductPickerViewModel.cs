/*
 * Lets the user pick several products from a searchable list while keeping the order in which they
 * were picked. Each choice holds its own observable selection flag. The picker subscribes to every
 * choice in its constructor and keeps a list of selected ids, newest first. Search only narrows
 * the visible rows; selections live on the choice objects, so they survive any filtering.
 */
using System.Globalization;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class StandardSortingProductChoice(
    long id,
    string name,
    string code,
    decimal price,
    bool selected) : ObservableObject
{
    public long Id { get; } = id;
    public string Name { get; } = name;
    public string Code { get; } = code;
    public string PriceText => Display.Rate(price);
    public bool IsSelected
    {
        get => selected;
        set => Set(ref selected, value);
    }
    public string DisplayCode { get; } = FormatCode(code);

    /// <summary>
    /// ParseCombiningCharacters gives the start index of each text element, so the length is
    /// counted in visible characters, not UTF-16 units.
    /// </summary>
    internal static string FormatCode(string code)
    {
        int[] elements = StringInfo.ParseCombiningCharacters(code);
        // A 4-element code gets 6 no-break spaces to reach width 10. A 12-element code is cut at
        // the start of its 10th element, which keeps 9 elements and adds the ellipsis, again 10
        // wide.
        return elements.Length <= 10
            ? code + new string('\u00A0', 10 - elements.Length)
            : code[..elements[9]] + "…";
    }
}

public sealed class StandardSortingProductPickerViewModel : ObservableObject
{
    private readonly StandardSortingProductChoice[] _all;
    private readonly List<long> _newestSelections = [];
    private string _search = "";

    public StandardSortingProductPickerViewModel(IEnumerable<StandardSortingProductChoice> products)
    {
        // The input is enumerated once into an array that the picker owns.
        _all = [.. products];
        Rows = _all;
        foreach (StandardSortingProductChoice product in _all)
        {
            // The handler captures this choice, so every toggle updates the newest-first list and
            // the confirm count.
            product.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName != nameof(StandardSortingProductChoice.IsSelected))
                    return;
                // Removing before the insert keeps each id at most once. Re-selecting an id moves
                // it to the front, and deselecting drops it.
                _newestSelections.Remove(product.Id);
                if (product.IsSelected)
                    _newestSelections.Insert(0, product.Id);
                Changed(nameof(ConfirmText));
            };
        }
    }

    public IReadOnlyList<StandardSortingProductChoice> Rows { get; private set; }
    /// <summary>
    /// Unlike NewestSelections, these ids follow the original product order.
    /// </summary>
    public long[] SelectedIds => [.. _all.Where(item => item.IsSelected).Select(item => item.Id)];
    public IReadOnlyList<long> NewestSelections => _newestSelections;
    public string ConfirmText => $"Xác nhận ({_all.Count(item => item.IsSelected)})";

    public string Search
    {
        get => _search;
        set
        {
            // A null value is stored as an empty string. An unchanged value skips re-filtering.
            if (!Set(ref _search, value ?? ""))
                return;
            // The filter always starts from _all, not from the current Rows, so widening the
            // search brings rows back.
            Rows = [.. _all.Where(item => Display.Matches(item.Name, _search) || Display.Matches(item.Code, _search))];
            Changed(nameof(Rows));
        }
    }
}
