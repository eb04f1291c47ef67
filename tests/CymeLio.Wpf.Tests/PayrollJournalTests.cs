/*
 * Drives PayrollJournal.CreateAsync directly in a temporary folder, with a writer callback that
 * saves a fixed PDF. It then inspects the returned job, the journal's Read view and RecoverAsync.
 * The cases are a normal print, a print with nothing new to calculate, a receipt already requested
 * by an earlier ready job, a writer that throws, and a publish step that fails after the hash is
 * recorded. Every selection uses one scope string, so Read and RecoverAsync see all jobs created
 * within a test.
 */
using System.Security.Cryptography;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.Tests;

/// <summary>The local states of a payroll print job: recorded ready, already settled, reserved receipts, interrupted and recovered.</summary>
public sealed class PayrollJournalTests : IDisposable
{
    /// <summary>
    /// One scope for all selections, so every job of a test lands in the same journal view.
    /// </summary>
    private const string Scope = "0b7d3c2e-5a41-4f0e-8e6a-3d2c1b0a9f87/7/device-1/1";
    private static readonly byte[] Pdf = "%PDF-1.4 bảng lương"u8.ToArray();
    /// <summary>
    /// A fresh directory per test instance; Dispose deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cymelio-journal-").FullName;
    private readonly PayrollJournal _journal;

    public PayrollJournalTests() => _journal = new(Path.Combine(_folder, "payroll-journal"));

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Status 0 marks a receipt not yet calculated and 1 one already calculated; only status 0
    /// receipts are expected in Calculation.ReceiptIds.
    /// </summary>
    private static PayrollReceipt Receipt(long id, decimal amount, int status) =>
        new(id, 1, 1, "Phân loại", new DateTimeOffset(2026, 1, 5, 1, 0, 0, TimeSpan.Zero), amount, status, false, []);

    /// <summary>
    /// Each selection gets a new bundle id but the same scope, month, worker and 64-character
    /// fingerprint.
    /// </summary>
    private static PayrollSelection Selection(params PayrollReceipt[] receipts) =>
        new(Guid.NewGuid().ToString("D"), Scope, new PayrollMonth(2026, 1), new string('F', 64), "", null, "",
            [new ReportWorker(1, "CN001", "Lê Văn Cường", true, [1])], receipts) { FormatVersion = 10, FactoryId = 1 };

    private Task<PayrollPrintJob> PrintAsync(PayrollSelection selection, string name) =>
        _journal.CreateAsync(selection, Path.Combine(_folder, name), path => File.WriteAllBytes(path, Pdf));

    [Fact]
    public async Task A_printed_job_is_recorded_ready_with_its_pdf_hash_and_archive_until_the_server_acknowledges_it()
    {
        // Receipts 11 (status 0, 6250) and 12 (status 1, 3000) for one worker.
        var job = await PrintAsync(Selection(Receipt(11, 6250m, 0), Receipt(12, 3000m, 1)), "luong.pdf");

        // Both receipts are printed (6250 + 3000); only the new one (status 0) is asked to be calculated.
        Assert.Equal((true, false, 9250m, 1), (job.Ready, job.Acknowledged, job.Summary.Total, job.Summary.WorkerCount));
        Assert.Equal([11L, 12L], job.Summary.ReceiptIds);
        Assert.Equal([11L], job.Calculation.ReceiptIds);
        // The recorded hash is the uppercase hex SHA-256 of exactly the bytes the writer produced.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Pdf)), job.Calculation.PdfSha256);
        Assert.Equal(Pdf, File.ReadAllBytes(job.PdfPath));
        Assert.Equal(Pdf, File.ReadAllBytes(job.ArchivePath));
        var saved = Assert.Single(_journal.Read(Scope));
        Assert.Equal((job.Id, true, false, job.Calculation.PdfSha256), (saved.Id, saved.Ready, saved.Acknowledged, saved.Calculation.PdfSha256));
        // Only the published PDF and the journal folder sit at the top level; no working copy is
        // left beside them.
        Assert.Equal(["luong.pdf", "payroll-journal"], Directory.GetFileSystemEntries(_folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task A_print_of_only_calculated_receipts_has_nothing_to_acknowledge()
    {
        // A print holding only a calculated receipt is acknowledged at once, since there is
        // nothing to send.
        var job = await PrintAsync(Selection(Receipt(12, 3000m, 1)), "luong.pdf");

        Assert.Equal((true, true), (job.Ready, job.Acknowledged));
        Assert.Empty(job.Calculation.ReceiptIds);
    }

    [Fact]
    public async Task A_receipt_of_an_earlier_ready_job_is_left_out_of_the_next_request()
    {
        await PrintAsync(Selection(Receipt(11, 6250m, 0)), "thang1.pdf");

        // Receipt 11 already belongs to the first ready, unacknowledged job, so only 13 is
        // requested. Both jobs remain pending.
        var second = await PrintAsync(Selection(Receipt(11, 6250m, 0), Receipt(13, 1250m, 0)), "thang1-lai.pdf");

        Assert.Equal([13L], second.Calculation.ReceiptIds);
        Assert.Equal(2, _journal.Read(Scope).Count(j => j.Ready && !j.Acknowledged));
    }

    [Fact]
    public async Task A_print_that_failed_while_writing_the_pdf_stays_recorded_not_ready()
    {
        // The writer throws before producing any bytes, so the job is journaled without a hash and
        // never becomes ready.
        await Assert.ThrowsAsync<IOException>(() => _journal.CreateAsync(Selection(Receipt(11, 6250m, 0)),
            Path.Combine(_folder, "luong.pdf"), _ => throw new IOException("Ổ đĩa đầy.")));

        var job = Assert.Single(await _journal.RecoverAsync(Scope));
        Assert.Equal((false, false, ""), (job.Ready, job.Acknowledged, job.Calculation.PdfSha256));
    }

    [Fact]
    public async Task A_pdf_hashed_but_not_published_is_published_and_made_ready_on_recovery()
    {
        // A folder where the PDF should go makes the publish step fail after the hash is recorded.
        var pdf = Directory.CreateDirectory(Path.Combine(_folder, "luong.pdf")).FullName;
        // Publishing onto an existing directory raises an IOException subtype, hence
        // ThrowsAnyAsync rather than ThrowsAsync.
        await Assert.ThrowsAnyAsync<IOException>(() => PrintAsync(Selection(Receipt(11, 6250m, 0)), "luong.pdf"));
        Assert.False(Assert.Single(_journal.Read(Scope)).Ready);
        Directory.Delete(pdf);

        // Once the directory is removed, recovery publishes the already hashed PDF to the original
        // path, keeps an archive copy, and marks the job ready.
        var job = Assert.Single(await _journal.RecoverAsync(Scope));

        Assert.Equal((true, false), (job.Ready, job.Acknowledged));
        Assert.Equal(Pdf, File.ReadAllBytes(pdf));
        Assert.Equal(Pdf, File.ReadAllBytes(job.ArchivePath));
        Assert.True(Assert.Single(_journal.Read(Scope)).Ready);
    }
}
