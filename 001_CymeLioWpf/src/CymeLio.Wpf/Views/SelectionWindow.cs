/*
 * Lets the user pick one or more lookup options and exposes the ids of the picked options through
 * SelectedIds once DialogResult is true. Each option is wrapped in a SelectionChoice, and the
 * choices are shown through the default collection view, filtered by Query. Setting Query triggers
 * Filter, and selecting or clearing a choice triggers UpdateCount, which recomputes the counts,
 * the action states and the enabled state of each choice against the maximum. Loaded sizes the
 * dialog from the number of choices and the layout kind, and Closed detaches the choice handlers.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CymeLio.Presentation;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Views;

// Reusable single/multi picker for lookup choices.
public partial class SelectionWindow : CymeLio.Wpf.Controls.DialogWindow
{
    /// <summary>
    /// The change callback runs Filter, which returns early until the view and the named elements
    /// exist.
    /// </summary>
    public static readonly DependencyProperty QueryProperty =
        DependencyProperty.Register(
            nameof(Query),
            typeof(string),
            typeof(SelectionWindow),
            new PropertyMetadata(string.Empty, (sender, _) => ((SelectionWindow)sender).Filter()));

    /// <summary>
    /// int.MaxValue means no limit; it hides the hint and the "/maximum" suffix in the count text.
    /// </summary>
    private readonly int _maximum;
    private readonly SelectionLayout _layout;

    public string Query
    {
        get => (string)GetValue(QueryProperty);
        set => SetValue(QueryProperty, value);
    }

    public bool IsDepartmentSelection { get; }

    public IReadOnlyList<SelectionChoice> Choices { get; }
    public ICollectionView ChoicesView { get; }

    /// <summary>
    /// Recomputed on each read from all choices, including those hidden by the current filter.
    /// </summary>
    public long[] SelectedIds => Choices.Where(item => item.IsSelected).Select(item => item.Id).ToArray();

    public SelectionWindow(
        string title,
        IReadOnlyList<SelectionOption> options,
        int maximum = int.MaxValue,
        SelectionLayout layout = SelectionLayout.List)
    {
        _maximum = maximum;
        _layout = layout;
        IsDepartmentSelection = layout == SelectionLayout.Departments;
        Choices = options.Select(item => new SelectionChoice(item)).ToArray();
        ChoicesView = CollectionViewSource.GetDefaultView(Choices);
        // The filter reads Query each time the view refreshes, and tests the name, subtitle and id
        // text joined with spaces.
        ChoicesView.Filter = item => item is SelectionChoice choice && Display.Matches(
            choice.Name + " " + choice.Subtitle + " " + choice.IdText, Query);
        InitializeComponent();
        Title = title;
        if (maximum == int.MaxValue)
        {
            SelectionHint.Visibility = Visibility.Collapsed;
        }
        else
        {
            SelectionHint.Text = "Chọn tối đa " + maximum + " mục.";
        }
        if (IsDepartmentSelection)
        {
            SearchInput.Placeholder = "Tìm bộ phận theo tên hoặc mã…";
        }

        DataContext = this;
        InputBindings.Add(new KeyBinding(ApplicationCommands.Find, Key.F, ModifierKeys.Control));
        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Find,
            (_, e) =>
            {
                SearchInput.FocusInput();
                e.Handled = true;
            }));
        foreach (var choice in Choices)
        {
            choice.PropertyChanged += OnChoiceChanged;
        }

        // Sets the initial count and enabled states before the first filter pass.
        UpdateCount();
        Filter();
        Closed += (_, _) =>
        {
            foreach (var choice in Choices)
            {
                choice.PropertyChanged -= OnChoiceChanged;
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Department choices lay out two per row; list pickers grow by row count within a clamped height.
        if (IsDepartmentSelection)
        {
            // With 5 choices: ceil(5/2)=3 rows, 286+3*60=466, within 430..646; with 12 or more the
            // height is 286+6*60=646.
            DesktopDialogLayout.Prepare(this, 820, Math.Clamp(
                286 + Math.Ceiling(Math.Min(12, Choices.Count) / 2d) * 60, 430, 646));
            return;
        }

        // With 3 choices: 240+198=438; with 1 the result is clamped up to 360, and with 8 (768) it
        // is clamped down to 720.
        double largeHeight = Math.Clamp(240 + Choices.Count * 66, 360, 720);
        if (_layout == SelectionLayout.AttendanceProducts)
        {
            // Up to three choices get a fixed minimum height; the dialog never exceeds the available area.
            var availableHeight = Math.Max(1, DesktopDialogLayout.DialogArea(Owner).Height - 32);
            const double desiredMinimum = 260;
            const double chrome = 100;
            const int threeProductRows = 250;
            var safeMinimum = Math.Min(desiredMinimum, availableHeight);
            var compactHeight = Math.Min(largeHeight, availableHeight) - chrome;
            const int productChoices = 1;
            // With 2 choices: max(340, 250+132)=382; with 1: max(340, 316)=340; with none or more
            // than three it is 0.
            var productMinimum = Choices.Count is >= productChoices and <= 3
                ? Math.Max(340, threeProductRows + Choices.Count * 66)
                : 0;
            MinHeight = safeMinimum;
            // With 700 available and 2 choices: compact is 372-100=272, productMinimum is 382, so
            // the height is 382 and MinHeight is 260.
            largeHeight = Math.Min(availableHeight, Math.Max(compactHeight, productMinimum));
        }

        DesktopDialogLayout.Prepare(this, 640, largeHeight);
    }

    private void OnChoiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectionChoice.IsSelected))
        {
            UpdateCount();
        }
    }

    private void UpdateCount()
    {
        var selected = Choices.Count(item => item.IsSelected);
        // Department example: "Đã chọn 3 / 10 bộ phận"; a list with maximum 5 shows "Đã chọn 3/5",
        // and an unlimited list shows "Đã chọn 3".
        SelectedCount.Text = IsDepartmentSelection
            ? $"Đã chọn {selected} / {Choices.Count} bộ phận"
            : "Đã chọn " + selected + (_maximum == int.MaxValue ? "" : "/" + _maximum);
        ClearSelectionAction.IsEnabled = selected > 0;
        // Select-all needs a visible unselected choice and room left in the quota.
        SelectAllAction.IsEnabled = ChoicesView.Cast<SelectionChoice>().Any(choice => choice.IsAllowed && !choice.IsSelected) && selected < _maximum;
        foreach (var choice in Choices)
        {
            // Once the quota is full only selected choices stay editable, so they can be removed.
            choice.IsEnabled = choice.IsAllowed && (choice.IsSelected || selected < _maximum);
        }

        // Any change of selection hides an earlier quota error.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Filter()
    {
        if (ChoicesView is null || ResultCount is null)
        {
            return;
        }

        ChoicesView.Refresh();
        var count = ChoicesView.Cast<object?>().Count();
        ResultCount.Text = count + (IsDepartmentSelection ? " bộ phận" : " kết quả");
        // The label changes while a query is typed because select-all acts only on the visible
        // matches.
        SelectAllAction.Content = string.IsNullOrWhiteSpace(Query) ? "Chọn tất cả" : "Chọn kết quả";
        SelectAllAction.IsEnabled =
            ChoicesView.Cast<SelectionChoice>().Any(choice => choice.IsAllowed && !choice.IsSelected) &&
            SelectedIds.Length < _maximum;
        EmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        // With maximum 5 and 3 selected, only the first 2 visible allowed unselected choices are
        // selected; a remaining value of zero or less selects nothing.
        var remaining = _maximum - SelectedIds.Length;
        foreach (var choice in ChoicesView.Cast<SelectionChoice>()
                     .Where(choice => choice.IsAllowed && !choice.IsSelected)
                     // This bulk action never exceeds the remaining quota.
                     .Take(remaining)
                     .ToArray())
        {
            choice.IsSelected = true;
        }
    }

    private void OnClearSelection(object sender, RoutedEventArgs e)
    {
        // Clears every choice, including those hidden by the current filter.
        foreach (var choice in Choices.Where(choice => choice.IsSelected))
        {
            choice.IsSelected = false;
        }
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Initial selections copied from the options are not capped, so this check can fail even
        // though the bulk actions respect the quota.
        if (SelectedIds.Length > _maximum)
        {
            ErrorText.Text = "Chỉ được chọn tối đa " + _maximum + " mục.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        DialogResult = true;
    }
}

// Wraps one option so the view can track its selected and enabled state.
public sealed class SelectionChoice(SelectionOption option) : CymeLio.Presentation.ObservableObject
{
    private readonly SelectionOption _option = option;
    /// <summary>
    /// IsAllowed always reflects the option's own flag, while IsEnabled is recomputed by
    /// UpdateCount from the quota.
    /// </summary>
    private bool _selected = option.IsSelected;
    private bool _enabled = option.IsEnabled;

    public long Id => _option.Id;
    public string IdText => Display.RecordId(Id);
    public string Name => _option.Name;
    public string Subtitle => _option.Subtitle;
    public bool IsAllowed => _option.IsEnabled;

    public bool IsEnabled
    {
        get => _enabled;
        // The internal setter keeps views from changing the enabled state; only the window code
        // sets it.
        internal set => Set(ref _enabled, value);
    }

    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
}
