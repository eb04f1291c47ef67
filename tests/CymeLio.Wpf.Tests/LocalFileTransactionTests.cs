/*
 * Covers LocalFileTransaction.CommitAsync, which publishes (candidate, destination) file pairs,
 * and PayrollFile.CommitAsync, which publishes one PDF. Each test has its own temp folder. The
 * transaction tests check that every candidate replaces its destination, that an owner check
 * failing on the second file restores the first, and that overwrite: false leaves an existing
 * destination alone while reporting DestinationChanged. The payroll tests check that an archive
 * appearing beforehand throws FileChangedException, and that a candidate over 5 MiB is refused
 * before anything is published.
 */
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Tests;

public sealed class LocalFileTransactionTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, deleted recursively in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cymelio-files-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task Commit_PublishesEveryCandidateOverItsDestination()
    {
        var journal = Write("job.json", "old");
        var pdf = Path.Combine(_folder, "job.pdf");

        // Each pair is (candidate, destination): job.json exists with "old", while job.pdf does
        // not yet exist.
        var result = await LocalFileTransaction.CommitAsync(
            [(Write("job.json.tmp", "new"), journal), (Write("job.pdf.tmp", "pdf"), pdf)], CancellationToken.None);

        Assert.False(result.DestinationChanged);
        Assert.Equal("new", File.ReadAllText(journal));
        Assert.Equal("pdf", File.ReadAllText(pdf));
        // Only the destinations remain afterwards; both .tmp candidates have been consumed.
        Assert.Equal(["job.json", "job.pdf"], Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Commit_WhenTheOwnerCheckFailsOnTheSecondFile_RollsTheFirstBack()
    {
        var journal = Write("job.json", "old");
        var checks = 0;

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => LocalFileTransaction.CommitAsync(
            [(Write("job.json.tmp", "new"), journal), (Write("job.pdf.tmp", "pdf"), Path.Combine(_folder, "job.pdf"))],
            CancellationToken.None, checkOwner: () => { if (++checks == 2) throw new UnauthorizedAccessException(); }));

        // The first destination is back to "old", its candidate is restored at job.json.tmp, and
        // the PDF candidate was never moved.
        Assert.Equal("old", File.ReadAllText(journal));
        Assert.Equal("new", File.ReadAllText(journal + ".tmp"));
        Assert.Equal(["job.json", "job.json.tmp", "job.pdf.tmp"], Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Commit_WithoutOverwrite_KeepsTheDestinationSomeoneElseWrote()
    {
        var archive = Write("job.pdf", "theirs");

        var result = await LocalFileTransaction.CommitAsync([(Write("job.pdf.tmp", "ours"), archive)],
            CancellationToken.None, overwrite: false);

        // DestinationChanged is true, and both the existing file and the candidate are left as
        // they were.
        Assert.True(result.DestinationChanged);
        Assert.Equal("theirs", File.ReadAllText(archive));
        Assert.Equal("ours", File.ReadAllText(archive + ".tmp"));
    }
}

public sealed class PayrollFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("cymelio-payroll-file-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Commit_OfAnArchiveThatAppearedMeanwhile_ThrowsFileChanged()
    {
        var archive = Path.Combine(_folder, "job.pdf");
        File.WriteAllText(archive, "theirs");
        File.WriteAllText(archive + ".tmp", "ours");

        await Assert.ThrowsAsync<FileChangedException>(() =>
            PayrollFile.CommitAsync(archive + ".tmp", archive, CancellationToken.None, false));

        // The refusal leaves the archive that was already there unchanged.
        Assert.Equal("theirs", File.ReadAllText(archive));
    }

    [Fact]
    public async Task Commit_OfAFileOverFiveMegabytes_IsRefusedBeforeItIsPublished()
    {
        var path = Path.Combine(_folder, "job.pdf");
        // 5 × 1024 × 1024 + 1 = 5242881 bytes, one byte over 5 MiB.
        File.WriteAllBytes(path + ".tmp", new byte[5 * 1024 * 1024 + 1]);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            PayrollFile.CommitAsync(path + ".tmp", path, CancellationToken.None));

        // The destination is never created, so the size is checked before publishing.
        Assert.False(File.Exists(path));
    }
}
