/*
 * Contract for showing a view model as a detail dialog and closing it; the receipt variant awaits
 * its load before showing.
 */
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;

namespace CymeLio.Wpf.Services;

public interface IDesktopDetailDialogs
{
    Task ShowAsync(ViewModelBase content, string title);
    async Task ShowReceiptAsync(AttendanceHistoryDetailViewModel content, string title, Func<CancellationToken, Task> load)
    {
        await load(CancellationToken.None);
        await ShowAsync(content, title);
    }
    bool Close();
}
