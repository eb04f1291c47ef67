/*
 * Saves payroll, roster, import and reconciliation reports as PDF files and opens them in a print
 * preview, re-checking the caller's session and rights before and after each slow step. Payroll
 * printing goes through a batch runner that exists only when both a prepared cache and a batch
 * directory are supplied; members that need it throw InvalidOperationException otherwise. Each
 * check is a closure passed to Require, and with no session every check passes. StartOrResumeAsync
 * publishes its run's pause source in _pauseRequest so RequestPause can cancel that run. Preview
 * records audit entries only when a print scope, a signed-in user, a device provider and an audit
 * writer are all present.
 */
using System.Text.Json.Nodes;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using Navigation = CymeLio.Core.Navigation;

namespace CymeLio.Wpf.Reports;

public sealed class WindowsReportFiles(
	PayrollJournal journal,
	CurrentSession? session = null,
	IPreparedPayrollCache? cache = null,
	string? batchDirectory = null,
	PrintPdfStore? pdfs = null,
	IAuditWriter? audit = null,
	IDeviceContextProvider? device = null) : IReportFiles, IPausablePayrollFiles, IWorkUniformMutationGuard {

	/// <summary>
	/// Null unless both cache and batchDirectory were given.
	/// </summary>
	private readonly PayrollBatchRunner? _runner = cache is not null && batchDirectory is not null
		? new PayrollBatchRunner(cache, journal, batchDirectory) : null;
	/// <summary>
	/// Without an injected store, files go under the journal's print directory.
	/// </summary>
	private readonly PrintPdfStore _pdfs = pdfs ?? new PrintPdfStore(journal.PrintDirectory);
	/// <summary>
	/// Pause source of the run in progress, null between runs; a later run replaces an earlier
	/// one's source.
	/// </summary>
	private CancellationTokenSource? _pauseRequest;
	public Task ChangeUniformWhenIdleAsync(PayrollSelection selection, Func<Task> change, CancellationToken cancellationToken) =>
		(_runner ?? throw new InvalidOperationException("Ch\u01b0a c\u1ea5u h\u00ecnh \u0111\u1ee3t in l\u01b0\u01a1ng.")).ChangeUniformWhenIdleAsync(selection, change, cancellationToken);
	/// <summary>
	/// The Progress has no handler, so reports are dropped; the result is the outcome's Job, or
	/// null when StartOrResumeAsync returns null.
	/// </summary>
	public async Task<PayrollPrintJob> SavePayrollAsync(PayrollSelection selection, CancellationToken cancellationToken) =>
		(await StartOrResumeAsync(selection, new Progress<PayrollBatchProgress>(), cancellationToken))?.Job;
	public Task<PayrollBatchInfo?> FindPendingAsync(string scope, PayrollMonth month, CancellationToken cancellationToken) =>
		(_runner ?? throw new InvalidOperationException("Ch\u01b0a c\u1ea5u h\u00ecnh cache l\u01b0\u01a1ng.")).FindPendingAsync(scope, month, cancellationToken);
	public async Task<string> SavePayrollRosterAsync(PayrollSelection selection, CancellationToken cancellationToken) {
		IPreparedPayrollCache prepared = cache ?? throw new InvalidOperationException("In t\u1ed5ng h\u1ee3p b\u1eaft bu\u1ed9c d\u00f9ng cache l\u01b0\u01a1ng \u0111\u00e3 chu\u1ea9n b\u1ecb.");
		// The user id is captured now so later checks fail if another user has signed in
		// meanwhile.
		long? owner = session?.User?.Id;
		Require(() => session is null || session.User?.Id == owner && PreparedReportAccess.Allows(
			session, selection.SessionId, selection.OfflineUntil, selection.FactoryId, selection.DatabaseId) && PayrollAccess.CanPrint(
			session.User, selection.FactoryId, session.DatabaseId == Guid.Empty));
		string path = _pdfs.NewPath("Tong-hop-luong-" + selection.Month.Key);
		// The same check is handed to the writer as a callback so it can re-check while saving.
		await new PayrollRosterWriter(prepared).SaveAsync(selection, path,
			() => session is null || session.User?.Id == owner && PreparedReportAccess.Allows(
			session, selection.SessionId, selection.OfflineUntil, selection.FactoryId, selection.DatabaseId) && PayrollAccess.CanPrint(
			session.User, selection.FactoryId, session.DatabaseId == Guid.Empty), cancellationToken);
		return path;
	}

	/// <summary>
	/// Cancel can race with the disposal at the end of StartOrResumeAsync; ObjectDisposedException
	/// is swallowed so the pause still reaches the runner.
	/// </summary>
	public void RequestPause() { try { _pauseRequest?.Cancel(); } catch (ObjectDisposedException) { } _runner?.RequestPause(); }
	public async Task<PayrollBatchOutcome?> StartOrResumeAsync(
		PayrollSelection selection, IProgress<PayrollBatchProgress> progress, CancellationToken cancellationToken) {
		// A fresh source per run, disposed when the method leaves; its token is passed to the
		// runner separately from the caller's cancellation token.
		using var pause = new CancellationTokenSource();
		try {
			_pauseRequest = pause;
			PayrollBatchRunner runner = _runner ?? throw new InvalidOperationException("In l\u01b0\u01a1ng b\u1eaft bu\u1ed9c d\u00f9ng cache WorkerPayment \u0111\u00e3 chu\u1ea9n b\u1ecb.");
			long? owner = session?.User?.Id;
			Require(() => session is null || session.User?.Id == owner && PreparedReportAccess.Allows(
				session, selection.SessionId, selection.OfflineUntil, selection.FactoryId, selection.DatabaseId) && PayrollAccess.CanPrint(
				session.User, selection.FactoryId, session.DatabaseId == Guid.Empty));
			// A pending batch for the same scope and month supplies its output path so the run
			// resumes into it; with none, the path is null.
			PayrollBatchInfo? pending = await runner.FindPendingAsync(selection.Scope, selection.Month, cancellationToken);
			// Checked again because the session may have changed during the awaited lookup.
			Require(() => session is null || session.User?.Id == owner && PreparedReportAccess.Allows(
				session, selection.SessionId, selection.OfflineUntil, selection.FactoryId, selection.DatabaseId) && PayrollAccess.CanPrint(
				session.User, selection.FactoryId, session.DatabaseId == Guid.Empty));
			return await runner.RunAsync(
				selection, pending?.OutputPath, progress,
				() => session is null || session.User?.Id == owner && PreparedReportAccess.Allows(
				session, selection.SessionId, selection.OfflineUntil, selection.FactoryId, selection.DatabaseId) && PayrollAccess.CanPrint(
				session.User, selection.FactoryId, session.DatabaseId == Guid.Empty), cancellationToken, pause.Token);
		} finally {
			// Cleared only if no overlapping later run has replaced the field, so that run stays
			// pausable.
			if (ReferenceEquals(_pauseRequest, pause))
				_pauseRequest = null;
		}
	}

	public Task<string> SaveImportAsync(ImportReport report, CancellationToken cancellationToken) =>
		SaveAsync("Nhap-kho-" + report.Id, Navigation.MenuId.WorkImportList, report.FactoryId, () => A5Reports.Import(report), cancellationToken);

	public Task<string> SaveReconciliationAsync(ReconciliationReport report, CancellationToken cancellationToken) =>
		SaveAsync("Doi-soat-" + report.Id, Navigation.MenuId.WorkImportResults, report.FactoryId, () => A5Reports.Reconciliation(report), cancellationToken);

	private async Task<string> SaveAsync(
		string name, Navigation.MenuId menu, long factoryId, Func<A5ReportDocument> create, CancellationToken cancellationToken) {
		// Snapshot of user, server session and database; every later check requires all three
		// unchanged and the account not blocked. A factoryId of 0 or less passes null to
		// Access.Can, for example 0 → null.
		long? user = session?.User?.Id; Guid? sessionId = session?.ServerSessionId; Guid? databaseId = session?.DatabaseId;
		Require(() => session is null || !session.AccountBlocked && session.User?.Id == user &&
			session.ServerSessionId == sessionId && session.DatabaseId == databaseId && Access.Can(session.User, menu, Navigation.AppPlatform.Wpf, factoryId > 0 ? factoryId : null));
		string path = _pdfs.NewPath(name);
		// Stops before any background work if already cancelled.
		cancellationToken.ThrowIfCancellationRequested();
		await Task.Run(async () => {
			// The document is built on a thread-pool thread, then rights are re-checked before it
			// is written.
			A5ReportDocument document = create();
			// PDF serialization starts only after the exact current privilege has been checked.
			Require(() => session is null || !session.AccountBlocked && session.User?.Id == user &&
				session.ServerSessionId == sessionId && session.DatabaseId == databaseId && Access.Can(session.User, menu, Navigation.AppPlatform.Wpf, factoryId > 0 ? factoryId : null));
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// A unique sibling name, such as the target path plus a 32-digit hex Guid and ".tmp",
			// keeps concurrent saves from colliding.
			string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			// The finally deletes the temporary file on every path; File.Delete does not throw
			// when the file no longer exists.
			try {
				document.Save(temporary);
				// Reopening with FileShare.None and Flush(true) pushes the written bytes to disk
				// before the commit.
				using (var spooled = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
					spooled.Flush(true);
				// The commit receives one more check as a callback, which throws
				// PermissionException if rights were lost.
				await PayrollFile.CommitAsync(temporary, path, cancellationToken, true,
					() => Require(() => session is null || !session.AccountBlocked && session.User?.Id == user &&
					session.ServerSessionId == sessionId && session.DatabaseId == databaseId && Access.Can(session.User, menu, Navigation.AppPlatform.Wpf, factoryId > 0 ? factoryId : null)));
			} finally { File.Delete(temporary); }
		}, cancellationToken);
		// A last check after the background work, so a path is returned only while rights still
		// hold.
		Require(() => session is null || !session.AccountBlocked && session.User?.Id == user &&
			session.ServerSessionId == sessionId && session.DatabaseId == databaseId && Access.Can(session.User, menu, Navigation.AppPlatform.Wpf, factoryId > 0 ? factoryId : null));
		return path;
	}

	/// <summary>
	/// This overload allows preview only when there is no session.
	/// </summary>
	public Task OpenAsync(string path) => OpenAsync(path, () => session is null, "Xem tr\u01b0\u1edbc PDF");

	public Task OpenAsync(string path, Func<bool> allowed, string title) => OpenPreviewAsync(path, allowed, title, null);
	public Task OpenAsync(string path, Func<bool> allowed, string title, ReportPrintScope? scope) =>
		OpenPreviewAsync(path, allowed, title, scope);

	/// <summary>
	/// allowed is checked before the PDF is opened and again after that await.
	/// </summary>
	private async Task OpenPreviewAsync(string path, Func<bool> allowed, string title, ReportPrintScope? scope) {
		Require(allowed);
		var window = Services.DesktopDialogLayout.ActiveWindow;
		// Null unless scope, user, device and audit are all present; then no Record callback is
		// given to the window.
		AuditEntry? activity = scope is null || session?.User is not { } user || device is null || audit is null
			? null
			: new AuditEntry(Guid.Empty, default, user.Id, "report.print", title, device.Get(), false, "{}", "{}", "") {
				UserName = user.FullName,
				AccountName = user.UserName,
				Application = session.Application,
				AppSessionId = session.AppSessionId,
				SessionId = session.SessionId,
				ServerSessionId = session.ServerSessionId == Guid.Empty ? "" : session.ServerSessionId.ToString("D"),
				SourceDatabaseId = session.DatabaseId == Guid.Empty ? null : session.DatabaseId,
				FactoryId = scope.FactoryId <= 0 ? null : scope.FactoryId,
				EntityId = scope.TargetId,
				EntityType = scope.Menu == Navigation.MenuId.WorkImportList
					? "WorkImport"
					: scope.Menu == Navigation.MenuId.WorkImportResults ? "WorkImportChecking" : "Worker"
			};
		using PdfReportSource source = await PdfReportSource.OpenAsync(path);
		// Each phase writes a copy of activity with a new id, also used as the correlation id;
		// Success is true only for the "spooled" phase. The null-forgiving operators rely on
		// Record being passed only when activity is non-null, which already requires audit.
		async Task Record(string phase, DateTime time, long elapsedMs) {
			Guid id = Guid.NewGuid();
			try {
				await audit!.WriteAsync(activity! with {
					Id = id, Time = time, CorrelationId = id.ToString("N"), DurationMs = elapsedMs, Success = phase == "spooled",
					Request = new JsonObject { ["auditKind"] = "print", ["phase"] = phase, ["pageCount"] = source.PageCount }.ToJsonString()
				});
			} catch (Exception) {
				// Lifecycle logging must not masquerade the spooler result or abort an ongoing preview.
			}
		}
		Require(allowed);
		// ShowDialog blocks until the preview closes, with the captured active window as owner.
		new Views.ReportPrintWindow(source, title, allowed, activity is null ? null : Record) { Owner = window }.ShowDialog();
	}

	/// <summary>
	/// Runs the check once; a false result throws PermissionException, which stops whatever step
	/// called it.
	/// </summary>
	private static void Require(Func<bool> allowed) { if (!allowed()) throw new PermissionException("Quy\u1ec1n ho\u1eb7c phi\u00ean in \u0111\u00e3 thay \u0111\u1ed5i. K\u1ebft n\u1ed1i l\u1ea1i \u0111\u1ec3 x\u00e1c minh."); }
}
