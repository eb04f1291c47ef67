/*
 * Tests for two attendance view models over the fixture's in-memory store and fixed clock. The
 * history test seeds receipts across days, departments and a deleted row, then checks the default
 * and chosen date filters, the sort order and the totals. The removal test walks one worker
 * through select, confirm, quantity and save. It checks the tiered total and that the lines are
 * cleared afterwards.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Presentation.Modules;
using CymeLio.Presentation.Modules.Removal;

namespace CymeLio.Tests.Presentation;

public class AttendanceViewModelsTests
{
    [Fact]
    public async Task AttendanceHistoryViewModel_lists_the_receipts_of_the_chosen_date_range()
    {
        var f = new PresentationFixture(state =>
        {
            // Local helper: each receipt is for worker 1, created by user 7 at 9:00 on the given
            // day of the month.
            WorkData Receipt(long id, long part, int day, decimal total) => new()
            {
                Id = id, PartId = part, WorkerId = 1, TotalPrice = total, CreatedByUserId = 7,
                CreatedDateTime = new DateTime(2026, 1, day, 9, 0, 0), Date = new DateOnly(2026, 1, day)
            };
            // Receipts 11–13 are in part 1 on days 3, 4 and 5. Receipt 14 is in part 4 on day 4.
            // Receipt 15 is in part 1 on day 4 but deleted.
            state.WorkData.AddRange([Receipt(11, 1, 3, 1_000), Receipt(12, 1, 4, 2_000), Receipt(13, 1, 5, 4_000),
                Receipt(14, 4, 4, 8_000), Receipt(15, 1, 4, 16_000) with { IsDeleted = 1 }]);
        });
        var history = new AttendanceHistoryViewModel(MenuId.Sorting, new AttendanceHistoryService(f.Store, f.Session, f.Ui, f.Ui, f.Ui), f.Context);
        await history.EnsureLoadedAsync();
        // The default range is the fixture clock's day only, so among the part 1 receipts just 13
        // qualifies.
        Assert.Equal([13L], history.Rows.Select(row => row.Id)); // today only

        (history.From, history.To) = (new DateTime(2026, 1, 3), new DateTime(2026, 1, 4));
        // Setting the range alone does not reload; the apply command does.
        await history.ApplyCommand.ExecuteAsync();

        // Sorting receipts of 3–4 January, newest first; the Cutting and the deleted receipt stay out.
        Assert.Equal("", history.Error);
        Assert.Equal([12L, 11], history.Rows.Select(row => row.Id));
        // The total is 1.000 + 2.000 = 3.000 đ, over two individual receipts.
        Assert.Equal(("3.000 đ", "2 phiếu cá nhân"), (history.Total, history.CountText));
    }

    [Fact]
    public async Task RemovalAttendanceViewModel_saves_the_confirmed_worker_at_the_X1_tiered_rates()
    {
        // The only worker seeded in part 2 is the one this removal screen should list.
        var f = new PresentationFixture(state => state.Workers.Add(new Worker { Id = 4, Code = "CN000004", FullName = "Đỗ Văn Em", PartId = 2 }));
        var removal = new RemovalAttendanceViewModel(MenuId.DayRemoval, new AttendanceService(f.Store, f.Session, f.Ui, f.Ui, f.Ui), f.Context);
        await removal.LoadAsync();
        // Rows.Single expects exactly one selectable worker; toggling selects it.
        await removal.Rows.Single().ToggleCommand.ExecuteAsync();
        await removal.ConfirmWorkersCommand.ExecuteAsync();
        // Confirming the worker creates one line, for the X1 removal product.
        Assert.Equal("GBN240X1", removal.Lines.Single().Code);

        removal.Lines[0].NumberText = "250";
        Assert.Equal("277.000 đ", removal.Total); // 240 kg × 1.100 đ + 10 kg × 1.300 đ
        await removal.SaveCommand.ExecuteAsync();

        Assert.Equal("", removal.Error);
        // The receipt keeps the saved total.
        Assert.Equal("277.000 đ", removal.Receipt!.Total);
        var saved = (await f.Store.ReadAsync()).WorkData.Single();
        // The saved receipt records the worker, part 2 and the tiered total.
        Assert.Equal((4L, 2L, 277_000m), (saved.WorkerId, saved.PartId, saved.TotalPrice));
        Assert.Empty(removal.Lines); // ready for the next worker
    }
}
