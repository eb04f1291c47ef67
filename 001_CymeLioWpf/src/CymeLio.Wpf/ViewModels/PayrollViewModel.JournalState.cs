/*
 * Projects the saved print-job journal onto the payroll snapshot, marking receipts and work items
 * as calculated or pending. Only jobs flagged Ready count, and an acknowledged job outranks an
 * unacknowledged one that lists the same id. ApplyJournalState returns true only when it replaces
 * the snapshot, which is when the caller reapplies filters. The same partial class also holds thin
 * command wrappers, pause handling and busy-state notifications.
 */
using System.ComponentModel;
using System.Linq;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.ViewModels;
public sealed partial class PayrollViewModel:ViewModelBase,IPreparedReportAccess{
private bool ApplyJournalState(IReadOnlyList<PayrollPrintJob>saved){
var ready=saved.Where(j=>j.Ready).ToArray();
Set(ref _hasPending,ready.Any(j=>!j.Acknowledged),"HasPending");
// When the last PDF job reappears in the journal with a different Acknowledged flag, the refreshed
// job replaces it so that HasPdf listeners update.
if(_lastPdf is{} archive&&ready.FirstOrDefault(job=>job.Id==archive.Id)is{}refreshed&&archive.Acknowledged!=refreshed.Acknowledged)Set(ref _lastPdf,refreshed,"HasPdf");
NotifyStages();
// HasPending and the stages are refreshed before this check, so they stay current even when no
// snapshot is loaded yet.
if(_snapshot is null)return false;
// An id found in both the done and pending sets counts as done, because isPending below requires
// that it is absent from done.
var done=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.ReceiptIds).ToHashSet();
var pending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.ReceiptIds).ToHashSet();
PayrollReceipt[]?receipts=null;
// Copy-on-write: the array is cloned at the first row that differs, so receipts stays null when
// nothing changed. For example, an id listed only by an unacknowledged job keeps its Status and
// gets PendingCalculation set to true.
for(var index=0;index<_snapshot.Receipts.Length;index++){var row=_snapshot.Receipts[index];var status=done.Contains(row.Id)?PayrollReceiptStatus.Calculated:row.Status;var isPending=!done.Contains(row.Id)&&pending.Contains(row.Id);if(status!=row.Status||isPending!=row.PendingCalculation){receipts??=(PayrollReceipt[])_snapshot.Receipts.Clone();receipts[index]=row with{Status=status,PendingCalculation=isPending};}}
// A null id list counts as empty. For each category, IsDone becomes 1 for acknowledged ids and is
// otherwise left as it was. PendingCalculation is recomputed on every pass, so it clears once no
// unacknowledged job lists the id.
var uniformAcknowledged=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.WorkUniformIds??[]).ToHashSet();
var uniformPending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.WorkUniformIds??[]).ToHashSet();
var uniforms=_snapshot.WorkUniforms.Select(u=>u with{IsDone=uniformAcknowledged.Contains(u.Id)?1:u.IsDone,PendingCalculation=!uniformAcknowledged.Contains(u.Id)&&uniformPending.Contains(u.Id)}).ToArray();
var punishmentAcknowledged=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.WorkPunishmentIds??[]).ToHashSet();
var punishmentPending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.WorkPunishmentIds??[]).ToHashSet();
var punishments=_snapshot.WorkPunishments.Select(u=>u with{IsDone=punishmentAcknowledged.Contains(u.Id)?1:u.IsDone,PendingCalculation=!punishmentAcknowledged.Contains(u.Id)&&punishmentPending.Contains(u.Id)}).ToArray();
var advanceAcknowledged=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.WorkAdvanceIds??[]).ToHashSet();
var advancePending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.WorkAdvanceIds??[]).ToHashSet();
var advances=_snapshot.WorkAdvances.Select(u=>u with{IsDone=advanceAcknowledged.Contains(u.Id)?1:u.IsDone,PendingCalculation=!advanceAcknowledged.Contains(u.Id)&&advancePending.Contains(u.Id)}).ToArray();
var taxAcknowledged=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.WorkTaxIds??[]).ToHashSet();
var taxPending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.WorkTaxIds??[]).ToHashSet();
var taxes=_snapshot.WorkTaxes.Select(u=>u with{IsDone=taxAcknowledged.Contains(u.Id)?1:u.IsDone,PendingCalculation=!taxAcknowledged.Contains(u.Id)&&taxPending.Contains(u.Id)}).ToArray();
var supportAcknowledged=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.WorkSupportIds??[]).ToHashSet();
var supportPending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.WorkSupportIds??[]).ToHashSet();
var supports=_snapshot.WorkSupports.Select(u=>u with{IsDone=supportAcknowledged.Contains(u.Id)?1:u.IsDone,PendingCalculation=!supportAcknowledged.Contains(u.Id)&&supportPending.Contains(u.Id)}).ToArray();
var bonusAcknowledged=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.WorkBonusIds??[]).ToHashSet();
var bonusPending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.WorkBonusIds??[]).ToHashSet();
var bonuses=_snapshot.WorkBonuses.Select(u=>u with{IsDone=bonusAcknowledged.Contains(u.Id)?1:u.IsDone,PendingCalculation=!bonusAcknowledged.Contains(u.Id)&&bonusPending.Contains(u.Id)}).ToArray();
var rewardAcknowledged=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.WorkRewardIds??[]).ToHashSet();
var rewardPending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.WorkRewardIds??[]).ToHashSet();
var rewards=_snapshot.WorkRewards.Select(u=>u with{IsDone=rewardAcknowledged.Contains(u.Id)?1:u.IsDone,PendingCalculation=!rewardAcknowledged.Contains(u.Id)&&rewardPending.Contains(u.Id)}).ToArray();
var contributionAcknowledged=ready.Where(j=>j.Acknowledged).SelectMany(j=>j.Calculation.WorkContributionIds??[]).ToHashSet();
var contributionPending=ready.Where(j=>!j.Acknowledged).SelectMany(j=>j.Calculation.WorkContributionIds??[]).ToHashSet();
var contributions=_snapshot.WorkContributions.Select(u=>u with{IsDone=contributionAcknowledged.Contains(u.Id)?1:u.IsDone,PendingCalculation=!contributionAcknowledged.Contains(u.Id)&&contributionPending.Contains(u.Id)}).ToArray();
// Compares element by element with Equals. If nothing differs, the snapshot is kept and no event
// fires.
if(receipts is null&&uniforms.SequenceEqual(_snapshot.WorkUniforms)&&punishments.SequenceEqual(_snapshot.WorkPunishments)&&advances.SequenceEqual(_snapshot.WorkAdvances)&&taxes.SequenceEqual(_snapshot.WorkTaxes)&&supports.SequenceEqual(_snapshot.WorkSupports)&&bonuses.SequenceEqual(_snapshot.WorkBonuses)&&rewards.SequenceEqual(_snapshot.WorkRewards)&&contributions.SequenceEqual(_snapshot.WorkContributions))return false;
// All categories are swapped in with one replacement, so JournalSnapshotChanged receives a
// consistent snapshot.
_snapshot=_snapshot with{Receipts=receipts??_snapshot.Receipts,WorkUniforms=uniforms,WorkPunishments=punishments,WorkAdvances=advances,WorkTaxes=taxes,WorkSupports=supports,WorkBonuses=bonuses,WorkRewards=rewards,WorkContributions=contributions};
JournalSnapshotChanged?.Invoke(_snapshot);
return true;
}
/// <summary>
/// Overlapping calls return at once instead of queuing, and finally clears the guard even after a
/// failure. The success message is shown only when pending work went from true to false. A failure
/// sets Error and writes diagnostics.
/// </summary>
public async Task NotifyJournalChangedAsync(){if(_refreshingJournal)return;_refreshingJournal=true;try{var wasPending=HasPending;if(await RefreshJournalStateAsync())ApplyFilters();if(wasPending&&!HasPending){Error="";Success="Đã đồng bộ trạng thái tính lương.";}}catch(Exception ex){Error="Chưa đọc được trạng thái đồng bộ lương. Hãy tải lại để xác minh.";await ReportDiagnostics.WriteAsync(Ui,ex,"WPF.Payroll.JournalRefresh",false);}finally{_refreshingJournal=false;}}
/// <summary>
/// Each command runs through RunAsync. The daily summary calls PrintAsync with a null first
/// argument and the DailySummary layout.
/// </summary>
Task PrintDailySummaryAsync()=>RunAsync(()=>PrintAsync(null,PayrollPrintLayout.DailySummary));Task PrintRosterForPrintAsync()=>RunAsync(PrintRosterAsync);Task OpenPdfAsync()=>RunAsync(OpenLastPdfAsync);Task RetrySync()=>RunAsync(SyncAsync);
/// <summary>
/// The pause reaches the file service only if it implements IPausablePayrollFiles, but the flag and
/// progress text are set either way. OnBusyChanged reacts only to IsBusy, re-raising the six
/// properties that depend on it.
/// </summary>
Task RequestPause(){(_files as IPausablePayrollFiles)?.RequestPause();_pauseRequested=true;_progressText="Đang tạm dừng sau công nhân hiện tại…";NotifyBatch();return Task.CompletedTask;}void OnBusyChanged(object?d,PropertyChangedEventArgs e){if(e.PropertyName=="IsBusy"){Changed("CanPrint");Changed("CanPrintRoster");Changed("CanEditFilters");Changed("CanChooseFactory");Changed("CanChooseMonth");Changed("CanRetrySync");}}}
