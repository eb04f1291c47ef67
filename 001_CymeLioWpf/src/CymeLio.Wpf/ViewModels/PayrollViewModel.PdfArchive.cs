/*
 * Checks access for, and runs, the payroll view model's PDF work: opening the last archived
 * payslip PDF, printing one worker or the roster, and syncing print state through the journal.
 * Each check compares a snapshot, job or selection with the live session: database, factory,
 * server session, owner user, lock and block flags. Checks run again after each await, and the
 * file opener also gets one as a callback. This stops an open if the session changes during file
 * I/O. NotifyBatch and NotifyStages refresh the bound properties that depend on batch and sync
 * state.
 */
using System.IO;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
namespace CymeLio.Wpf.ViewModels;
public sealed partial class PayrollViewModel: ViewModelBase,IPreparedReportAccess{
 /// <summary>
 /// A snapshot is readable only for the selected month, the current database and the owner user. An
 /// empty DatabaseId skips the factory match, and an empty SessionId skips the server session
 /// match. A blocked account still passes when CanUsePreparedData holds.
 /// </summary>
 bool CanReadSnapshot(PayrollSnapshot snapshot)=>!IsLoading&&
  snapshot.Month==PayrollMonth.From(Month)&&snapshot.DatabaseId==Ui.Session.DatabaseId&&
  (snapshot.DatabaseId==Guid.Empty || snapshot.FactoryId==FactoryId)&&
  (snapshot.SessionId==Guid.Empty || snapshot.SessionId==Ui.Session.ServerSessionId)&&
  Ui.Session.User?.Id==_ownerId&&Ui.Session.AccountLockMessage==null&&
  PayrollAccess.CanView(Ui.Session.User,FactoryId,Ui.Session.DatabaseId==Guid.Empty)&&
  (!Ui.Session.AccountBlocked||CanUsePreparedData);
 string? VerifiedJournalScope=>Ui.Session.User?.Id==_ownerId && _source is ServerReportSource server ? server.VerifiedJournalScope(FactoryId) : null;
 /// <summary>
 /// Uses the snapshot's scope only when the snapshot is readable and the user may print. Otherwise
 /// it falls back to the scope verified by a server source, which is null for any other source or
 /// user.
 /// </summary>
 string? JournalScope=>_snapshot is {} snapshot && CanReadSnapshot(snapshot) &&
  PayrollAccess.CanPrint(Ui.Session.User,FactoryId,Ui.Session.DatabaseId==Guid.Empty) ?
   snapshot.Scope : VerifiedJournalScope;
 bool CanOpenArchive(PayrollPrintJob job)=>!IsLoading && job.Summary.Month==PayrollMonth.From(Month) &&
  job.Summary.Scope==JournalScope;
 async Task OpenLastPdfAsync(){
  if(_lastPdf is not {} job)return;
  var session=Ui.Session.ServerSessionId;
  // The check runs both before and after the background attribute change because the session can
  // change while that await is pending.
  if(!CanOpenArchive(job))throw new PermissionException("Phiếu chỉ được mở trọn bộ trong phiên hoặc sau khi xác minh.");
  await Task.Run(()=>File.SetAttributes(job.ArchivePath,FileAttributes.ReadOnly));
  if(!CanOpenArchive(job))throw new PermissionException("Phiếu chỉ được mở trọn bộ trong phiên hoặc sau khi xác minh.");
  // A worker id is passed only when exactly one worker was printed; any other count gives 0.
  var worker=job.Calculation.PrintedWorkerIds is[{}one]?one:0;
  await _files.OpenAsync(job.ArchivePath,()=>CanOpenArchive(job),
   "Phiếu lương · "+job.Summary.Month,new ReportPrintScope(MenuId.Reports,FactoryId,worker));
 }
 internal bool CanPrintWorker(PayrollSelection selection,PayrollPrintLayout layout)=>
  CanPrint && selection.HasPrintableWorkers && _snapshot?.BundleId==selection.BundleId &&
  (_pausedBatch==null || _pausedBatch.WorkerId==selection.WorkerId && _pausedBatch.PrintLayout==layout);
 internal string WorkerPrintCaption(PayrollSelection selection,PayrollPrintLayout layout,string caption)=>
  _pausedBatch is {}paused && paused.WorkerId==selection.WorkerId && paused.PrintLayout==layout ?
   "In tiếp " + caption : "In " + caption;
 internal Task PrintWorkerAsync(PayrollSelection selection,PayrollPrintLayout layout)=>
  RunAsync(()=>PrintAsync(selection,layout));
 async Task PrintRosterAsync(){
  // Returns without error while loading, after the cache is consumed, during a paused batch, or
  // when no workers are selected.
  if(IsLoading||_cacheConsumed||_pausedBatch!=null||_selection is not {Workers.Length:>0} selected)return;
  RequirePrintAccess(selected);
  var path=await _files.SavePayrollRosterAsync(selected,CancellationToken.None);
  if(path==null)return;
  // Checks access again because saving is awaited and the session may have changed meanwhile.
  RequirePrintAccess(selected);
  Success=$"Đã tạo bảng tổng hợp · {selected.WorkerCount} công nhân · {Display.Money(selected.NetTotal)}";
  await _files.OpenAsync(path,()=>HasPrintAccess(selected),
   "Bảng tổng hợp lương · "+selected.Month,new ReportPrintScope(MenuId.Reports,selected.FactoryId,0));
 }
 async Task SyncAsync(){
  if(JournalScope is not {}scope||_syncing)return;
  var session=Ui.Session.ServerSessionId;var month=Month;
  // Captures the session, month and scope at the start, so messages and the refresh apply only if
  // none of them changed during the sync.
  bool Current()=>Ui.Session.ServerSessionId==session && Month==month && JournalScope==scope;
  // The _syncing flag blocks a second concurrent sync. NotifyStages runs on both sides so the
  // stage texts and CanRetrySync reflect it.
  _syncing=true;NotifyStages();try{
   using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(4));
   // The printed jobs of the scope are confirmed through the journal (wpf-reports/calculate).
   await Task.Run(()=>_journal.SyncAsync(scope,_source,timeout.Token),timeout.Token);
   if(Current())Success="Đã lưu PDF và đồng bộ trạng thái tính lương.";
  }catch(Exception ex){
   // Only permission and validation messages are shown verbatim; any other failure gets a generic
   // retry hint.
   if(Current())Error="PDF đã lưu. Trạng thái tính lương đang chờ đồng bộ. "+(ex is PermissionException or ValidationException ? ex.Message :
    "Khi có kết nối, ứng dụng sẽ thử đồng bộ lại. Bạn cũng có thể chọn Thử đồng bộ lại.");
   await ReportDiagnostics.WriteAsync(Ui,ex,"WPF.Payroll.Sync",false);
  }finally{_syncing=false;NotifyStages();}
  // The refresh runs after the finally block. Filters are reapplied only when
  // RefreshJournalStateAsync returns true.
  if(Current() && await RefreshJournalStateAsync())ApplyFilters();
 }
 void RequirePrintAccess(PayrollSelection selected){
  // The factory and database match is enforced only when a database is open, meaning its id is
  // non-empty.
  if(Ui.Session.DatabaseId!=Guid.Empty&&(selected.FactoryId!=FactoryId||selected.DatabaseId!=Ui.Session.DatabaseId))
   throw new PermissionException("Bộ lương không thuộc xưởng hoặc cơ sở dữ liệu đang mở.");
  if(Ui.Session.User?.Id!=_ownerId||
   !PayrollAccess.CanView(Ui.Session.User,FactoryId,Ui.Session.DatabaseId==Guid.Empty)||
   _snapshot?.CanPrint!=true||!PayrollAccess.CanPrint(Ui.Session.User,FactoryId,Ui.Session.DatabaseId==Guid.Empty)||
   Ui.Session.AccountLockMessage!=null||
   (selected.SessionId!=Guid.Empty&&
    !PreparedReportAccess.Allows(Ui.Session,selected.SessionId,selected.OfflineUntil,selected.FactoryId,selected.DatabaseId))||
   Ui.Session.AccountBlocked&&!CanUsePreparedData)
   throw new PermissionException("Dữ liệu in đã hết quyền sử dụng. Kết nối lại để xác minh.");
 }
 /// <summary>
 /// Turns only PermissionException into false for use as the opener's callback; other exceptions
 /// propagate.
 /// </summary>
 bool HasPrintAccess(PayrollSelection selected){try{RequirePrintAccess(selected);return true;}catch(PermissionException){return false;}}
 void NotifyBatch(){
  foreach(var name in new[]{nameof(CanPrint),nameof(CanPrintRoster),nameof(CanChooseMonth),nameof(CanEditFilters),
   nameof(PrintCaption),nameof(HasBatchProgress),nameof(CanPause),nameof(BatchProgressText)})Changed(name);
  NotifyStages();
 }
 void NotifyStages(){Changed(nameof(LoadStageText));Changed(nameof(PdfStageText));Changed(nameof(CrmStageText));
  Changed(nameof(PrintScopeText));Changed(nameof(PrintAmountsText));Changed(nameof(CanRetrySync));}
 /// <summary>
 /// Picks the ready job for the scope and month whose file still exists, newest by file creation
 /// time, or null if none qualify.
 /// </summary>
 static PayrollPrintJob? LatestArchive(IEnumerable<PayrollPrintJob> jobs,string scope,PayrollMonth month)=>
  jobs.Where(job=>job.Ready&&job.Summary.Scope==scope&&job.Summary.Month==month&&File.Exists(job.ArchivePath))
   .OrderByDescending(job=>File.GetCreationTimeUtc(job.ArchivePath)).FirstOrDefault();
 static bool ArchiveMatches(PayrollPrintJob job,PayrollSnapshot snapshot)=>
  job.Summary.Scope==snapshot.Scope && job.Summary.Month==snapshot.Month;
}
