/*
 * Keeps a crash-recoverable journal of payroll PDF print jobs on disk: one JSON record per job, in
 * a folder named by the SHA-256 of its scope, beside an archived copy of the PDF. CreateAsync
 * persists a job before its PDF exists, then records the PDF hash, commits the file, archives it
 * and marks it ready, rewriting the record after each step. RecoverCoreAsync picks up from
 * whichever of those steps a crash left behind. SyncAsync submits ready jobs' calculations to an
 * IReportSource and marks them acknowledged once the reply matches. PrunePdfAsync hands
 * acknowledged archives to PrintPdfStore for expiry. CreateAsync, RecoverAsync, SyncAsync and
 * PrunePdfAsync serialize on one semaphore, while ScopesFor and Read do not take it.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;

namespace CymeLio.Wpf.Reports;

public sealed class PayrollJournal
{
    /// <summary>
    /// Used both to serialize and to deserialize job records, and writes each record as compact
    /// JSON.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    string _directory;
    /// <summary>
    /// Single-slot semaphore: while it is held, only one create, recover, sync or prune pass of
    /// this instance touches the journal.
    /// </summary>
    readonly SemaphoreSlim _gate;
    public PayrollJournal(string directory){_directory=directory;_gate=new(1,1);}
    /// <summary>
    /// Scans every JSON record under the root, at any depth, and returns the distinct scopes that
    /// ReportFactoryScope.Owned accepts or that end in /userId/deviceId. For example, for user 42
    /// and device "d1" a scope "x/42/d1" is returned. Runs without the gate.
    /// </summary>
    public string[] ScopesFor(long userId,string deviceId)
    {
        // A journal root that was never created yields no scopes rather than an enumeration error.
        if(!Directory.Exists(_directory))return[];
        var scopes=new HashSet<string>(StringComparer.Ordinal);
        foreach(var path in Directory.EnumerateFiles(_directory,"*.json",SearchOption.AllDirectories))
            using(var file=OpenMetadata(path))
            using(var json=JsonDocument.Parse(file)){
            // Only Summary.Scope is read, from the raw document, so the full record does not have
            // to deserialize here.
            var current=json.RootElement.GetProperty("Summary").GetProperty("Scope").GetString();
            if(current is not null&&(ReportFactoryScope.Owned(current,userId,deviceId)||current.EndsWith($"/{userId}/{deviceId}",StringComparison.Ordinal)))scopes.Add(current);
        }
        return scopes.ToArray();
    }
    /// <summary>
    /// Loads each job record directly inside the scope's folder. A record throws if it fails to
    /// deserialize, names another scope in its summary or calculation, or has a calculation
    /// RequestId that differs from its Id. So one bad file fails the whole read and every caller
    /// built on it.
    /// </summary>
    public IReadOnlyList<PayrollPrintJob> Read(string scope)
    {
        // A scope with no folder yet has no jobs.
        var folder=Folder(scope);if(!Directory.Exists(folder))return[];
        return [..Directory.EnumerateFiles(folder,"*.json").Select(path=>{
            using var file=OpenMetadata(path);var job=JsonSerializer.Deserialize<PayrollPrintJob>(file,Json)??throw new InvalidDataException("Không đọc được tác vụ in lương đã lưu.");
            if(job.Summary.Scope!=scope||job.Calculation.Scope!=scope||job.Calculation.RequestId!=job.Id)throw new InvalidDataException("Tác vụ in không khớp phạm vi tài khoản.");
            return job;
        })];
    }
    /// <summary>
    /// Returns a ready job for the selection. That is either the existing ready job named by jobId,
    /// after checking it matches, or a new job whose PDF writePdf creates at the temp path it is
    /// given.
    /// </summary>
    public async Task<PayrollPrintJob> CreateAsync(PayrollSelection selection,string pdfPath,Action<string> writePdf,CancellationToken cancellationToken=default,Guid? jobId=null,bool consumesCache=false)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Finish any interrupted job of this scope before reusing or allocating.
            var existing=await RecoverCoreAsync(selection.Scope,cancellationToken);
            // A jobId naming a job that is not ready, meaning one recorded before its PDF hash, is
            // not reused. Control falls through and the job is rebuilt under the same id,
            // replacing that record.
            var reuse=jobId is null?null:existing.SingleOrDefault(j=>j.Id==jobId);
            if(reuse is not null&&reuse.Ready)
            {
                // A ready job is only reused when it matches the prepared selection.
                if(reuse.Calculation.BundleId!=selection.BundleId||reuse.Calculation.Fingerprint!=selection.Fingerprint
                    ||!reuse.Summary.ReceiptIds.SequenceEqual(selection.Receipts.Select(r=>r.Id))
                    ||!reuse.Summary.WorkUniformIds.SequenceEqual(selection.DeductUniforms?selection.WorkUniforms.Select(u=>u.Id):[])
                    ||!reuse.Summary.WorkPunishmentIds.SequenceEqual(selection.DeductPunishments?selection.WorkPunishments.Select(u=>u.Id):[])
                    ||!reuse.Summary.WorkAdvanceIds.SequenceEqual(selection.DeductAdvances?selection.WorkAdvances.Select(u=>u.Id):[])
                    ||!reuse.Summary.WorkTaxIds.SequenceEqual(selection.DeductTaxes?selection.WorkTaxes.Select(u=>u.Id):[])
                    ||!reuse.Summary.WorkSupportIds.SequenceEqual(selection.ApplySupports?selection.WorkSupports.Select(u=>u.Id):[])
                    ||!reuse.Summary.WorkBonusIds.SequenceEqual(selection.ApplyBonuses?selection.WorkBonuses.Select(u=>u.Id):[])
                    ||!reuse.Summary.WorkRewardIds.SequenceEqual(selection.ApplyRewards?selection.WorkRewards.Select(u=>u.Id):[])
                    ||!reuse.Summary.WorkContributionIds.SequenceEqual(selection.PartId.HasValue?[]:selection.WorkContributions.Select(u=>u.Id)))throw new InvalidDataException("Tác vụ PDF không khớp dữ liệu chuẩn bị.");
                return reuse;
            }
            // Only ready jobs reserve ids, and reserved ids are withheld from the new calculation
            // so they are not submitted twice. With NewReceiptIds 1,2,3 and a ready job holding 2,
            // requestReceipts is 1,3. The summary still lists every selected receipt.
            var reserved=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.ReceiptIds).ToHashSet();
            var requestReceipts=selection.NewReceiptIds.Where(id=>!reserved.Contains(id)).ToArray();
            var reservedUniforms=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.WorkUniformIds??[]).ToHashSet();
            var reservedPunishments=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.WorkPunishmentIds??[]).ToHashSet();
            var reservedAdvances=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.WorkAdvanceIds??[]).ToHashSet();
            var reservedTaxes=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.WorkTaxIds??[]).ToHashSet();
            var reservedSupports=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.WorkSupportIds??[]).ToHashSet();
            var reservedBonuses=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.WorkBonusIds??[]).ToHashSet();
            var reservedRewards=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.WorkRewardIds??[]).ToHashSet();
            var reservedContributions=existing.Where(j=>j.Ready).SelectMany(j=>j.Calculation.WorkContributionIds??[]).ToHashSet();
            var requestUniforms=selection.NewUniformIds.Where(id=>!reservedUniforms.Contains(id)).ToArray();
            var requestPunishments=selection.NewPunishmentIds.Where(id=>!reservedPunishments.Contains(id)).ToArray();
            var requestAdvances=selection.NewAdvanceIds.Where(id=>!reservedAdvances.Contains(id)).ToArray();
            var requestTaxes=selection.NewTaxIds.Where(id=>!reservedTaxes.Contains(id)).ToArray();
            var requestSupports=selection.NewSupportIds.Where(id=>!reservedSupports.Contains(id)).ToArray();
            var requestBonuses=selection.NewBonusIds.Where(id=>!reservedBonuses.Contains(id)).ToArray();
            var requestRewards=selection.NewRewardIds.Where(id=>!reservedRewards.Contains(id)).ToArray();
            var requestContributions=selection.NewContributionIds.Where(id=>!reservedContributions.Contains(id)).ToArray();
            var id=jobId??Guid.NewGuid();
            // The summary records what was printed. Each optional list is empty when its Deduct or
            // Apply flag is off, and contributions are listed only when no PartId is set. These
            // are the same rules, in the same order, that the reuse check above compares against.
            var summary=new PayrollPrintSummary(selection.Scope,selection.Month,selection.Search,selection.Department,selection.PrintedWorkerCount,selection.Total,selection.Receipts.Select(r=>r.Id).ToArray())
            {WorkUniformIds=selection.DeductUniforms?selection.WorkUniforms.Select(u=>u.Id).ToArray():[],WorkUniformPrice=selection.UniformTotal,WorkPunishmentIds=selection.DeductPunishments?selection.WorkPunishments.Select(u=>u.Id).ToArray():[],WorkPunishmentPrice=selection.PunishmentTotal,WorkAdvanceIds=selection.DeductAdvances?selection.WorkAdvances.Select(u=>u.Id).ToArray():[],WorkAdvancePrice=selection.AdvanceTotal,WorkTaxIds=selection.DeductTaxes?selection.WorkTaxes.Select(u=>u.Id).ToArray():[],WorkTaxPrice=selection.TaxTotal,WorkSupportIds=selection.ApplySupports?selection.WorkSupports.Select(u=>u.Id).ToArray():[],WorkSupportPrice=selection.SupportTotal,WorkBonusIds=selection.ApplyBonuses?selection.WorkBonuses.Select(u=>u.Id).ToArray():[],WorkBonusPrice=selection.BonusTotal,WorkRewardIds=selection.ApplyRewards?selection.WorkRewards.Select(u=>u.Id).ToArray():[],WorkRewardPrice=selection.RewardTotal,WorkContributionIds=selection.PartId is null?selection.WorkContributions.Select(u=>u.Id).ToArray():[],SocialInsurancePrice=selection.SocialInsuranceTotal,TradeUnionPrice=selection.TradeUnionTotal};
            // The calculation starts with an empty hash. Each optional list is set only from the
            // FormatVersion that introduced it (3 for uniforms and printed workers, up to 10 for
            // contributions) and is null below that; SyncAsync skips null lists when checking
            // replies.
            var calculation=new PayrollCalculation(id,selection.BundleId,selection.Scope,selection.Fingerprint,requestReceipts,"")
            {WorkUniformIds=selection.FormatVersion>=3?requestUniforms:null,WorkPunishmentIds=selection.FormatVersion>=4?requestPunishments:null,WorkAdvanceIds=selection.FormatVersion>=5?requestAdvances:null,WorkTaxIds=selection.FormatVersion>=6?requestTaxes:null,WorkSupportIds=selection.FormatVersion>=7?requestSupports:null,WorkBonusIds=selection.FormatVersion>=8?requestBonuses:null,WorkRewardIds=selection.FormatVersion>=9?requestRewards:null,WorkContributionIds=selection.FormatVersion>=10?requestContributions:null,PrintedWorkerIds=selection.FormatVersion>=3?selection.PrintedWorkerIds:null};
            // PartId is likewise dropped for formats before 3.
            calculation.PartId=selection.FormatVersion<3?null:selection.PartId;
            // True when filtering left nothing new to claim in any list; the value is stored on
            // the job.
            bool noNewReceipts=requestReceipts.Length==0&&requestUniforms.Length==0&&requestPunishments.Length==0&&requestAdvances.Length==0&&requestTaxes.Length==0&&requestSupports.Length==0&&requestBonuses.Length==0&&requestRewards.Length==0&&requestContributions.Length==0;
            var job=new PayrollPrintJob(id,summary,Path.GetFullPath(pdfPath),ArchivePath(selection.Scope,id),calculation,false,noNewReceipts,consumesCache){WorkerId=selection.WorkerId,PrintLayout=selection.PrintLayout};
            await WriteAsync(job,cancellationToken);
            // A job is first durable without a SHA. Only then generate and
            // verify the file, and durably record its hash and ready state.
            // A crash after file close therefore can be replayed, not lost.
            string temporary=job.PdfPath+"."+id.ToString("N")+".tmp";
            cancellationToken.ThrowIfCancellationRequested();
            // writePdf must create the PDF at the temp path. That name, PdfPath plus the job id in
            // N format plus .tmp, is the one RecoverCoreAsync probes, so the two must change
            // together.
            writePdf(temporary);
            // Reopening exclusively and flushing with flushToDisk forces the written bytes to
            // storage before they are hashed and the hash is recorded.
            using (var stream=new FileStream(temporary,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) stream.Flush(true);
            // Convert.ToHexString yields uppercase hex, the same form HasHash produces, so its
            // ordinal comparison matches.
            string hash=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(temporary)));
            job=job with{Calculation=job.Calculation with{PdfSha256=hash}};
            // Recording the hash before the commit lets recovery tell where a crash happened. A
            // crash right after this write leaves the hash matching the temp file; a crash after
            // the commit leaves it matching PdfPath.
            await WriteAsync(job,cancellationToken);
            await PayrollFile.CommitAsync(temporary,job.PdfPath,cancellationToken,true,null);
            // The archive is copied from the committed PDF and must exist before Ready is set,
            // since pruning and VerifyArchive read it.
            await ArchiveAsync(job,cancellationToken);
            job=job with{Ready=true};
            await WriteAsync(job,cancellationToken);
            return job;
        }finally{_gate.Release();}
    }
    /// <summary>
    /// Takes the gate around RecoverCoreAsync and returns every job in the scope, ready or not,
    /// after finishing interrupted ones.
    /// </summary>
    public Task<IReadOnlyList<PayrollPrintJob>> RecoverAsync(string scope,CancellationToken ct=default)
    {
        // Keep directory scanning and SHA-256 replay done off the UI thread.
        return Task.Run<IReadOnlyList<PayrollPrintJob>>(async()=>{await _gate.WaitAsync(ct).ConfigureAwait(false);try{return await RecoverCoreAsync(scope,ct).ConfigureAwait(false);}finally{_gate.Release();}},ct);
    }
    /// <summary>Completes archive and ready replay; assumes the scope gate is held.</summary>
    async Task<IReadOnlyList<PayrollPrintJob>> RecoverCoreAsync(string scope,CancellationToken ct)
    {
        var result=new List<PayrollPrintJob>();
        foreach(var recovered in Read(scope))
        {
            var job=recovered;
            // Only jobs past the hash step are replayed. A record without a hash, whose PDF was
            // never confirmed, is returned unready as it stands.
            if(!job.Ready&&job.Calculation.PdfSha256.Length>0)
            {
                string committed=job.PdfPath, recovery=committed+"."+job.Id.ToString("N")+".tmp";
                // The committed file is checked first; if it already carries the recorded hash,
                // the crash came after the commit.
                if(HasHash(committed,job.Calculation.PdfSha256))job=job with{Ready=true};
                else if(HasHash(recovery,job.Calculation.PdfSha256))
                {
                    if(File.Exists(committed))
                        // Deleting an unrecorded output could lose the only copy.
                        throw new IOException("Tệp PDF đã thay đổi; cần phục hồi tác vụ in trước khi in tiếp.");
                    // Otherwise the crash fell between recording the hash and the commit, so the
                    // temp file is committed now.
                    await PayrollFile.CommitAsync(recovery,committed,ct,false,null);
                    job=job with{Ready=true};
                }
                else throw new IOException("Thiếu PDF của tác vụ chưa hoàn tất. Cần phục hồi trước khi in tiếp.");
                // The archive and ready record are written for every replayed job. ArchiveAsync
                // returns at once when the archive already matches, so repeating this step is
                // harmless.
                await ArchiveAsync(job,ct);await WriteAsync(job,ct);
            }
            result.Add(job);
        }
        return result;
    }
    /// <summary>
    /// Submits each ready, unacknowledged calculation to source and marks the job acknowledged only
    /// when the reply echoes its request id, bundle, PDF hash and every id list. The first mismatch
    /// throws, leaving that job and later ones unacknowledged for a retry; earlier ones stay
    /// acknowledged.
    /// </summary>
    public async Task SyncAsync(string scope,IReportSource source,CancellationToken cancellationToken=default)
    {
        await _gate.WaitAsync(cancellationToken);try{
        var jobs=await RecoverCoreAsync(scope,cancellationToken);
        foreach(var job in jobs.Where(j=>j.Ready&&!j.Acknowledged))
        {
            var ack=await source.CalculateAsync(job.Calculation,cancellationToken);
            // Id lists are compared after sorting, so the reply may return them in any order. A
            // list that is null in the calculation is not checked, while a null reply to a
            // non-null list counts as a mismatch.
            if(ack.RequestId!=job.Id||ack.BundleId!=job.Calculation.BundleId
                || !string.Equals(ack.PdfSha256,job.Calculation.PdfSha256,StringComparison.Ordinal)
                || ack.ReceiptIds.Length!=job.Calculation.ReceiptIds.Length
                || !ack.ReceiptIds.Order().SequenceEqual(job.Calculation.ReceiptIds.Order())
                || (job.Calculation.WorkUniformIds is not null && (ack.WorkUniformIds==null || !ack.WorkUniformIds.Order().SequenceEqual(job.Calculation.WorkUniformIds.Order())))
                || (job.Calculation.WorkPunishmentIds is not null && (ack.WorkPunishmentIds==null || !ack.WorkPunishmentIds.Order().SequenceEqual(job.Calculation.WorkPunishmentIds.Order())))
                || (job.Calculation.WorkAdvanceIds is not null && (ack.WorkAdvanceIds==null || !ack.WorkAdvanceIds.Order().SequenceEqual(job.Calculation.WorkAdvanceIds.Order())))
                || (job.Calculation.WorkTaxIds is not null && (ack.WorkTaxIds==null || !ack.WorkTaxIds.Order().SequenceEqual(job.Calculation.WorkTaxIds.Order())))
                || (job.Calculation.WorkSupportIds is not null && (ack.WorkSupportIds==null || !ack.WorkSupportIds.Order().SequenceEqual(job.Calculation.WorkSupportIds.Order())))
                || (job.Calculation.WorkBonusIds is not null && (ack.WorkBonusIds==null || !ack.WorkBonusIds.Order().SequenceEqual(job.Calculation.WorkBonusIds.Order())))
                || (job.Calculation.WorkRewardIds is not null && (ack.WorkRewardIds==null || !ack.WorkRewardIds.Order().SequenceEqual(job.Calculation.WorkRewardIds.Order())))
                || (job.Calculation.WorkContributionIds is not null && (ack.WorkContributionIds==null || !ack.WorkContributionIds.Order().SequenceEqual(job.Calculation.WorkContributionIds.Order()))))
                    throw new InvalidDataException("Máy chủ chưa xác nhận đúng tác vụ in. Đã giữ yêu cầu để thử lại.");
            // Only the Acknowledged flag changes; the stored calculation stays as it was sent.
            await WriteAsync(job with{Acknowledged=true},cancellationToken);
        }
        }finally{_gate.Release();}
    }
    /// <summary>
    /// The archive sits beside the job record in the scope folder, as &lt;id&gt;.pdf next to
    /// &lt;id&gt;.json.
    /// </summary>
    internal string ArchivePath(string scope,Guid id)=>Path.GetFullPath(Path.Combine(Folder(scope),id.ToString("N")+".pdf"));
    /// <summary>
    /// Scope folders have 64-character hex names, so they never share this subfolder's name.
    /// </summary>
    internal string PrintDirectory=>Path.Combine(_directory,"print-pdfs");
    /// <summary>
    /// Walks every record under the root and passes the archive of each ready, acknowledged,
    /// self-consistent job to PrintPdfStore.DeleteExpired with cutoffUtc.
    /// </summary>
    internal async Task PrunePdfAsync(DateTime cutoffUtc,CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);try
        {
            if(!Directory.Exists(_directory)||(File.GetAttributes(_directory)&FileAttributes.ReparsePoint)!=0)return; // NEVER follow scope-tree links.
            // Skipping reparse points during recursion keeps the walk inside the journal tree.
            EnumerationOptions options=new(){RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint};
            foreach(var path in Directory.EnumerateFiles(_directory,"*.json",options))
            {
                // Cancellation is checked between records. A listed failure on one record is
                // traced by exception type only and skipped, so the remaining records are still
                // processed.
                ct.ThrowIfCancellationRequested();try
                {
                    using var file=OpenMetadata(path);var job=JsonSerializer.Deserialize<PayrollPrintJob>(file,Json);
                    if(job is null||!job.Ready||!job.Acknowledged||job.Summary is null||job.Calculation is null||job.Summary.Scope!=job.Calculation.Scope||job.Id!=job.Calculation.RequestId)continue;
                    string expected=ArchivePath(job.Summary.Scope,job.Id);
                    // The record must sit at exactly the path this journal writes for its own
                    // scope and id, and its stored ArchivePath must equal the derived one. A
                    // record copied into another folder, or pointing elsewhere, therefore never
                    // leads to a deletion. Comparison ignores case.
                    if(!string.Equals(Path.GetFullPath(path),Path.ChangeExtension(expected,".json"),StringComparison.OrdinalIgnoreCase)
                        ||!string.Equals(Path.GetFullPath(job.ArchivePath),expected,StringComparison.OrdinalIgnoreCase))continue;
                    PrintPdfStore.DeleteExpired(expected,cutoffUtc);
                }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException){System.Diagnostics.Trace.WriteLine("Payroll PDF retention: "+ex.GetType().Name);}
            }
        }finally{_gate.Release();}
    }
    /// <summary>
    /// Read-only handle that still lets others read, delete or rename the file while it is open.
    /// </summary>
    static FileStream OpenMetadata(string path)=>new(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);
    /// <summary>
    /// Throws unless the archive exists and its SHA-256 equals the recorded hash.
    /// </summary>
    internal static void VerifyArchive(PayrollPrintJob job)
    {
        if(!HasHash(job.ArchivePath,job.Calculation.PdfSha256))throw new IOException("Thiếu bản lưu PDF lương hoặc nội dung đã thay đổi.");
    }
    static bool HasHash(string path,string hash)
    {
        // A missing file counts as no match; the stream is hashed without loading the whole file.
        if(!File.Exists(path))return false;using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream))==hash;
    }
    /// <summary>
    /// An archive already holding the recorded hash is left alone, and one with other content is
    /// never overwritten but raises an error. Otherwise the PDF is copied to a temp file, flushed
    /// and committed.
    /// </summary>
    static async Task ArchiveAsync(PayrollPrintJob job,CancellationToken ct)
    {
        if(HasHash(job.ArchivePath,job.Calculation.PdfSha256))return;
        if(File.Exists(job.ArchivePath))throw new IOException("Bản lưu PDF của tác vụ đã thay đổi.");
        string temp=job.ArchivePath+".tmp";
        File.Copy(job.PdfPath,temp,true);using(var stream=new FileStream(temp,FileMode.Open,FileAccess.ReadWrite,FileShare.None))stream.Flush(true);// Durably flush before Move can publish the replayable archive.
        await PayrollFile.CommitAsync(temp,job.ArchivePath,ct,false,null);
    }
    /// <summary>
    /// Names the scope folder by the uppercase hex SHA-256 of the UTF-8 scope, 64 characters long.
    /// Any scope, slashes included, therefore maps to one flat folder name.
    /// </summary>
    string Folder(string scope)=>Path.Combine(_directory,Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(scope))));
    /// <summary>
    /// Each record is written to a temp file, flushed to disk and only then committed over
    /// &lt;id&gt;.json; the scope folder is created on demand.
    /// </summary>
    async Task WriteAsync(PayrollPrintJob job,CancellationToken ct)
    {
        string folder=Folder(job.Summary.Scope);Directory.CreateDirectory(folder);string path=Path.Combine(folder,job.Id.ToString("N")+".json"),temp=path+".tmp";
        using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,job,Json);stream.Flush(true);}
        await PayrollFile.CommitAsync(temp,path,ct,true,null);
    }
}
