/*
 * Tests for the application state stores. The file-backed store is checked across two instances on
 * one file: the seeded defaults, persistence of an update, and no temporary file left behind. The
 * in-memory store is checked for rollback when an update delegate throws.
 */
using CymeLio.Core.Models;
using CymeLio.Infrastructure.Storage;

namespace CymeLio.Tests.Infrastructure;

public class FileAppStoreTests
{
    [Fact]
    public async Task A_new_store_on_the_same_file_sees_the_saved_state()
    {
        // Each run gets its own fresh directory, so runs never share a state file, and the store
        // must create the directory on first use.
        var path = Path.Combine(Path.GetTempPath(), "cymelio-" + Guid.NewGuid().ToString("N"), "state.json");
        var clock = new FixedClock(new DateTime(2026, 1, 5, 8, 0, 0));
        var first = new FileAppStore(path, clock);
        // A fresh file starts from seeded data, with six parts expected.
        Assert.Equal(6, (await first.ReadAsync()).Parts.Count);
        await first.UpdateAsync(state => { state.Workers.Add(new Worker { Id = 9, Code = "CN000009", FullName = "Nguyễn Văn A" }); return true; });

        // A second store instance on the same path can only see the worker by reading what the
        // first one wrote to disk.
        var second = await new FileAppStore(path, clock).ReadAsync();
        Assert.Equal("Nguyễn Văn A", Assert.Single(second.Workers).FullName);
        // After a save, no temporary file may remain next to the state file.
        Assert.False(File.Exists(path + ".tmp"));
        // The whole per-run directory is removed, including the state file.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}

public class MemoryAppStoreTests
{
    [Fact]
    public async Task A_failed_update_leaves_nothing_behind()
    {
        var store = new MemoryAppStore(new AppState(), new FixedClock(DateTime.MinValue));
        // The delegate changes the state and then throws, so the store must discard the half-done
        // change and pass the exception on.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.UpdateAsync<bool>(state =>
        {
            state.Workers.Add(new Worker { Id = 1 });
            throw new InvalidOperationException();
        }));
        // Nothing from the failed update is visible, so the worker added before the throw was
        // rolled back.
        Assert.Empty((await store.ReadAsync()).Workers);
        await store.UpdateAsync(state => { state.Workers.Add(new Worker { Id = 2 }); return true; });
        // A later successful update still works, and only its worker is present.
        Assert.Equal(2, Assert.Single((await store.ReadAsync()).Workers).Id);
    }
}
