/*
 * Checks the Windows-side stores in a temporary folder. The data directory is the argument after
 * --data, made absolute. A saved session reads back equal from a new store on the same folder. The
 * device id is a GUID that stays the same across contexts created on one folder.
 */
using CymeLio.Application;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Tests;

public sealed class WindowsStoresTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("cymelio-wpf-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void DataDirectory_TakesTheFolderAfterDataArgument()
    {
        // The flag before --data is ignored; only the value after --data is resolved against the
        // current directory.
        Assert.Equal(Path.GetFullPath("x1-data"), WindowsPaths.DataDirectory(["--veloapp-updated", "--data", "x1-data"]));
    }

    [Fact]
    public async Task SessionStore_ReadsBackTheSavedSessionFromItsFolder()
    {
        var saved = new RememberedSession(7, "stamp", new DateTime(2025, 3, 1, 8, 0, 0), Guid.Parse("11111111-2222-3333-4444-555555555555"),
            "device-1", "ABC123", "key") { RequiresActivationCode = true };
        await new WindowsSessionStore(_folder).SaveAsync(saved);

        // A new store instance does the read, so the value comes from the folder and not from the
        // saving instance.
        var read = await new WindowsSessionStore(_folder).ReadAsync();

        Assert.Equal(saved, read);
    }

    [Fact]
    public void DeviceContext_KeepsTheSameDeviceIdInTheDataFolder()
    {
        // Two separate contexts on one folder must return the same id; the first Get creates it
        // and the second reads it.
        var first = new WindowsDeviceContext(_folder).Get();
        var second = new WindowsDeviceContext(_folder).Get();

        Assert.True(Guid.TryParse(first.DeviceId, out _));
        Assert.Equal(first.DeviceId, second.DeviceId);
        Assert.Equal("Windows", second.Platform);
    }
}
