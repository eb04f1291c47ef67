/*
 * Tests WarehouseActionFlow against an in-memory IWorkImportOperations that records each submitted
 * RemoteCall and can be set to fail. A submit whose outcome is unknown keeps the call pending, so
 * the retry resends the same request id. A rejection clears the pending call. A pending call
 * restored from the store blocks new confirmations. A delete without a reason is refused before
 * anything is sent.
 */
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Tests;

/// <summary>The pending request of a warehouse action: kept when the answer is unknown, cleared when verified or rejected.</summary>
public sealed class WarehouseActionFlowTests
{
    /// <summary>
    /// The day passed to every ConfirmAsync; it is the same day as Stand.Now.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 1, 5);
    private readonly Warehouse _warehouse = new();
    private readonly WarehouseActionFlow _flow;

    public WarehouseActionFlowTests()
    {
        var session = new CurrentSession(AppPlatform.Wpf);
        // The admin is granted factory 1, the factory id every test passes to the flow.
        session.SignIn(new AppUser { Id = 7, UserTypeId = 1, UserName = "admin", FullName = "Quản trị", DelegateIds = [2],
            FactoryGrants = [new FactoryGrant { FactoryId = 1 }] });
        var ui = new Stand();
        _flow = new WarehouseActionFlow(_warehouse, new PresentationContext(ui, ui, ui, session, ui, ui, ui, ui), MenuId.WorkImportList);
    }

    [Fact]
    public async Task Confirm_IsRefusedWhileARequestIsPending()
    {
        // A call left pending for the same action, factory and id as the confirm below.
        _warehouse.Pending = new RemoteCall("workImport.confirm") { FactoryId = 1, Id = 3 };
        // Restored before confirming, so the refusal comes from the pending call and nothing new
        // is submitted.
        await _flow.RestoreAsync(1);

        await Assert.ThrowsAsync<ValidationException>(() => _flow.ConfirmAsync(1, Day, "workImport.confirm", "t", "d", "ok", 3));
        Assert.Empty(_warehouse.Submitted);
    }

    [Fact]
    public async Task UnansweredSubmit_StaysPendingUntilTheRetryIsVerified()
    {
        // A transport failure leaves the outcome unknown, so the flow is expected to keep the call
        // pending.
        _warehouse.Failure = new HttpRequestException("mất kết nối");

        await Assert.ThrowsAsync<HttpRequestException>(() => _flow.ConfirmAsync(1, Day, "workImport.confirm", "t", "d", "ok", 3));
        var pending = Assert.IsType<RemoteCall>(_flow.Pending);
        _warehouse.Failure = null;
        // Failure is cleared first, so this resubmit succeeds and returns the call's id 3.
        var result = await _flow.RetryAsync(pending);

        Assert.Equal(3, result.Id);
        Assert.Null(_flow.Pending);
        Assert.Equal(2, _warehouse.Submitted.Count);
        // Both submits carry one request id, so the retry repeats the first request instead of
        // starting a new one.
        Assert.Equal(_warehouse.Submitted[0].RequestId, _warehouse.Submitted[1].RequestId);
    }

    [Fact]
    public async Task RejectedSubmit_LeavesNothingPending()
    {
        // A rejection is a known outcome; the flow clears its pending call even though
        // Warehouse.Pending still holds it.
        _warehouse.Failure = new WorkImportRejectedException("Phiếu đã được xác nhận.");

        await Assert.ThrowsAsync<WorkImportRejectedException>(() => _flow.ConfirmAsync(1, Day, "workImport.confirm", "t", "d", "ok", 3));
        Assert.Null(_flow.Pending);
    }

    [Fact]
    public async Task Delete_NeedsAReason()
    {
        // A whitespace-only reason on the delete action fails validation, so nothing is submitted.
        await Assert.ThrowsAsync<ValidationException>(() => _flow.ConfirmAsync(1, Day, "workImport.delete", "t", "d", "ok", 3, "  "));
        Assert.Empty(_warehouse.Submitted);
    }

    /// <summary>The store as seen by the flow: a call that failed stays journaled as pending.</summary>
    private sealed class Warehouse : IWorkImportOperations
    {
        /// <summary>
        /// Returned by ReadPendingWorkImportActionAsync and overwritten on every submit.
        /// </summary>
        public RemoteCall? Pending;
        /// <summary>
        /// When set, each submit is still recorded but then fails with this exception.
        /// </summary>
        public Exception? Failure;
        public List<RemoteCall> Submitted { get; } = [];

        public Task<RemoteCall?> ReadPendingWorkImportActionAsync(long factoryId, MenuId origin) => Task.FromResult(Pending);

        public Task<WorkImportActionResult> SubmitWorkImportActionAsync(RemoteCall call)
        {
            Submitted.Add(call);
            // Any failed call stays journaled here, so only the flow's own rule can clear a rejected one.
            Pending = Failure is null ? null : call;
            return Failure is null ? Task.FromResult(new WorkImportActionResult(call.Id)) : Task.FromException<WorkImportActionResult>(Failure);
        }

        /// <summary>
        /// Reads these tests should not need throw, so an unexpected call fails the test.
        /// </summary>
        public Task<WorkImportAvailability> ReadWorkImportPreviewAsync(long factoryId, DateOnly day) => throw new NotSupportedException();
        public Task<long?> ReadCurrentWorkImportIdAsync(long factoryId) => throw new NotSupportedException();
        public Task<WorkImportReceiptDetails?> ReadWorkImportReceiptAsync(long factoryId, long id, MenuId origin) => throw new NotSupportedException();
    }

    /// <summary>
    /// Serves the navigator, dialog, share, clock, issue, device and connectivity parameters; every
    /// action completes at once and confirmations answer true.
    /// </summary>
    private sealed class Stand : IAppNavigator, IUserDialogs, IFileShare, IVietnamClock, IIssueWriter, IDeviceContextProvider, IInternetConnection
    {
        /// <summary>
        /// A fixed time, so the flow reads the same day on every run.
        /// </summary>
        public DateTime Now => new(2026, 1, 5, 8, 0, 0);
        public Task OpenAsync(PageRequest request) => Task.CompletedTask;
        public Task BackAsync() => Task.CompletedTask;
        public Task ShowMainAsync() => Task.CompletedTask;
        public Task ShowLoginAsync() => Task.CompletedTask;
        public Task AlertAsync(string title, string message) => Task.CompletedTask;
        public Task<bool> ConfirmAsync(string title, string message, string accept = "Xác nhận") => Task.FromResult(true);
        public Task<long[]> SelectManyAsync(string title, IReadOnlyList<SelectionOption> options, int maximum = int.MaxValue) =>
            Task.FromResult(Array.Empty<long>());
        public Task ShareAsync(string path, string title) => Task.CompletedTask;
        public Task WriteAsync(ErrorIssue issue) => Task.CompletedTask;
        public Task<string?> ExportAsync() => Task.FromResult<string?>(null);
        public DeviceContext Get() => new("1.0", "test", Guid.Empty.ToString("D"), "Windows");
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    }
}
