/*
 * Drives AttendanceEntryViewModel through a full cutting entry against the server, wired with a
 * test Ui and Session. ArgumentsAsync first seeds one machine and one serial into the state file
 * the server starts from. The test saves two workers and a 2000-priced product, then steps through
 * product, machine, serial, workers, worker confirmation and quantity, and confirms the review.
 * Session runs IAttendanceEntrySession over RemoteAppStore with no persisted draft. Ui resolves
 * every navigation, dialog, share and connectivity call at once: confirmations accept, selections
 * return nothing, and the internet is always available.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Infrastructure.Storage;
using CymeLio.Infrastructure.Transport;
using CymeLio.Presentation;
using CymeLio.Wpf.Services;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Tests;

/// <summary>"Chấm công" of Cắt bánh in AttendanceEntryViewModel, against the server stand-in, wired as AttendanceCreationDialogs wires it.</summary>
public sealed class AttendanceEntryFlowTests : StandInTest
{
    /// <summary>
    /// One instance serves as navigator, dialogs, file share and connection check in the
    /// PresentationContext.
    /// </summary>
    private readonly Ui _ui = new();
    /// <summary>
    /// Set in ArgumentsAsync to the id of the "CB" part at factory 1; workers and the product are
    /// saved under it.
    /// </summary>
    private long _part;

    protected override async Task<string[]> ArgumentsAsync()
    {
        // Machines and Serials are entered on the mobile app (WinApp may not save a machine), so the stand-in starts with one of each at X1.
        var state = Path.Combine(_folder, "state.json");
        // Edits the state file before the server starts, so the server loads the added machine and
        // serial from it through --state.
        _part = await new FileAppStore(state, _clock).UpdateAsync(s =>
        {
            var part = s.Parts.First(p => p.DepartmentCode == "CB" && p.FactoryId == 1).Id;
            s.Machines.Add(new Machine { Id = s.AllocateId(s.Machines), PartId = part, Code = "MC0001", Name = "Máy cắt 1" });
            s.Serials.Add(new Serial { Id = s.AllocateId(s.Serials), PartId = part, Code = "SR0001", Name = "Serial cắt 1" });
            return part;
        });
        return ["--state", state];
    }

    /// <summary>
    /// Exactly one progress step is current; Single throws if none or several are.
    /// </summary>
    private string CurrentStep(AttendanceEntryViewModel entry) => entry.Progress.Single(step => step.Current).Label;

    [Fact]
    public async Task A_cutting_receipt_of_two_workers_goes_through_their_confirmation_and_is_saved()
    {
        // The factory scope applies only to these saves and ends when the using block disposes it.
        using (_session.UseFactory(1))
        {
            var workers = new WorkerService(_store, _session, _clock, _tracking, _device);
            await workers.SaveAsync(new Worker { Code = "CN000041", FullName = "Phạm Văn Dũng" }, [_part]);
            await workers.SaveAsync(new Worker { Code = "CN000042", FullName = "Võ Văn Tâm" }, [_part]);
            // The unit price of 2000 is what the final total is built from.
            await new CatalogService(_store, _session, _clock, _tracking, _device)
                .SaveAsync(new CatalogInput(CatalogKind.Works, 0, _part, "CB0002", "Cắt bánh lớn", 2000m, 2, true));
        }
        var ui = new PresentationContext(_ui, _ui, _ui, _session, _clock, _tracking, _device, _ui, _tracking);
        var entry = new AttendanceEntryViewModel(MenuId.Cutting, 1, ui, new Session(_store, ui, Path.Combine(_folder, "products.json")));
        await entry.OpenAsync();
        // The product is picked by its detail text starting with its code.
        await entry.ChooseAsync(entry.Choices.Single(product => product.Detail.StartsWith("CB0002")));
        await entry.NextCommand.ExecuteAsync();
        // The machine and serial lists each hold only the one entry seeded in ArgumentsAsync, so
        // Single selects it.
        for (var step = 0; step < 2; step++) // the machine, then the Serial
        {
            await entry.ChooseAsync(entry.Choices.Single());
            await entry.NextCommand.ExecuteAsync();
        }
        // Choosing both workers moves the flow to the confirmation step without a NextCommand, as
        // the next assertion shows.
        foreach (var code in new[] { "CN000041", "CN000042" }) await entry.ChooseAsync(entry.Choices.Single(worker => worker.Code == code));
        Assert.Equal(("Xác nhận người", true), (CurrentStep(entry), entry.CanBack));
        // Back returns to the worker step; the two Next calls that follow pass the workers step
        // and their confirmation.
        await entry.BackCommand.ExecuteAsync();
        Assert.Equal("Công nhân", CurrentStep(entry));
        await entry.NextCommand.ExecuteAsync();
        await entry.NextCommand.ExecuteAsync(); // "Xác nhận công nhân"
        Assert.Equal(("", "Số lượng"), (entry.Error, CurrentStep(entry)));
        // Only the first row's quantity is entered, and the saved total is built from it.
        entry.Rows[0].NumberText = "10";
        await entry.NextCommand.ExecuteAsync();
        // The review is confirmed through ConfirmSaveAsync; Ui's ConfirmAsync returns true for any
        // prompt.
        await entry.ConfirmSaveAsync(entry.CurrentReview!);
        Assert.Equal(("", 20000m, 2), (entry.Error, entry.Saved?.Total, entry.Saved?.WorkDataIds.Length)); // 10 × 2 000 đ, one receipt each
    }

    /// <summary>AttendanceEntrySession over the same RemoteAppStore calls, with its draft kept in memory (ProtectedData is Windows-only).</summary>
    private sealed class Session(RemoteAppStore remote, PresentationContext ui, string products) : IAttendanceEntrySession
    {
        /// <summary>
        /// Keeps the last used products in the given file, dated by the UI clock; the callback does
        /// nothing.
        /// </summary>
        public IAttendanceProductDefaults ProductDefaults { get; } = new AttendanceProductDefaults(products, ui.Clock, () => { });
        /// <summary>
        /// Does nothing, so no access check stops the flow.
        /// </summary>
        public void CheckAccess() { }
        /// <summary>
        /// Reads the cutting catalog under factory 1; the "!" asserts that a catalog comes back.
        /// </summary>
        public async Task<AppState> CatalogAsync() { using var scope = ui.Session.UseFactory(1); return (await remote.ReadEntryCatalogAsync(MenuId.Cutting))!; }
        /// <summary>
        /// No draft is restored, so the entry always starts fresh.
        /// </summary>
        public Task<AttendanceEntryDraft?> RestoreAsync() => Task.FromResult<AttendanceEntryDraft?>(null);
        /// <summary>
        /// Checkpoints are discarded, so nothing is written between steps.
        /// </summary>
        public Task CheckpointAsync(AttendanceEntryDraft draft) => Task.CompletedTask;
        /// <summary>
        /// The workflow id is ignored; the call is submitted under factory 1.
        /// </summary>
        public async Task<AttendanceResult> SendAsync(RemoteCall call, Guid workflow) { using var scope = ui.Session.UseFactory(1); return await remote.SubmitEntryAsync(call); }
        /// <summary>
        /// Throws, so this cutting flow must never reach the member-working call.
        /// </summary>
        public Task SetMemberWorkingAsync(RemoteCall call, Guid workflow) => throw new NotSupportedException();
        public Task CompleteAsync() => Task.CompletedTask;
    }

    private sealed class Ui : IAppNavigator, IUserDialogs, IFileShare, IInternetConnection
    {
        public Task OpenAsync(PageRequest request) => Task.CompletedTask;
        public Task BackAsync() => Task.CompletedTask;
        public Task ShowMainAsync() => Task.CompletedTask;
        public Task ShowLoginAsync() => Task.CompletedTask;
        public Task AlertAsync(string title, string message) => Task.CompletedTask;
        public Task<bool> ConfirmAsync(string title, string message, string accept = "Xác nhận") => Task.FromResult(true);
        /// <summary>
        /// Returns no selection for any multi-select prompt.
        /// </summary>
        public Task<long[]> SelectManyAsync(string title, IReadOnlyList<SelectionOption> options, int maximum = int.MaxValue) => Task.FromResult(Array.Empty<long>());
        public Task ShareAsync(string path, string title) => Task.CompletedTask;
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    }
}
