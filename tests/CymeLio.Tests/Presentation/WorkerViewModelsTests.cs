/*
 * Tests for the worker list and worker editor view models over the fixture data. The list test
 * checks the default order and the filtering by search text, part and inactive status. The editor
 * test checks that saving with an empty name is refused. It then checks that a valid save stores
 * the worker with its derived short name, department and factory, and navigates back.
 */
using CymeLio.Application.Services;
using CymeLio.Presentation.Modules;

namespace CymeLio.Tests.Presentation;

public class WorkerViewModelsTests
{
    [Fact]
    public async Task WorkersViewModel_lists_active_workers_by_name_and_filters_by_search_part_and_status()
    {
        var f = new PresentationFixture();
        // The list reads through a WorkerService built on the fixture's store and signed-in
        // session.
        var list = new WorkersViewModel(new WorkerService(f.Store, f.Session, f.Ui, f.Ui, f.Ui), f.Context);
        await list.EnsureLoadedAsync();
        Assert.Equal("", list.Error);
        // Only active workers are listed, ordered by name. The deleted worker 3 is left out.
        Assert.Equal(["Nguyễn Văn An", "Trần Thị Bình"], list.Rows.Select(row => row.Name));

        // Setting Search refilters at once, and the match ignores diacritics.
        list.Search = "binh"; // without diacritics
        Assert.Equal(["Trần Thị Bình"], list.Rows.Select(row => row.Name));

        list.Search = "";
        list.IncludeInactive = true;
        list.SelectedPart = list.Parts.Single(part => part.Id == 1);
        // With inactive workers included and part 1 chosen, workers 1 and 3 remain, ordered by
        // name.
        Assert.Equal(["Lê Văn Cường", "Nguyễn Văn An"], list.Rows.Select(row => row.Name));
        // The count text follows the filtered rows.
        Assert.Equal("2 công nhân", list.CountText);
    }

    [Fact]
    public async Task WorkerEditViewModel_rejects_an_empty_name_then_saves_the_worker()
    {
        var f = new PresentationFixture();
        // Built with id 0; the save later yields a newly assigned id.
        var editor = new WorkerEditViewModel(0, new WorkerService(f.Store, f.Session, f.Ui, f.Ui, f.Ui), f.Context) { FactoryId = 1 };
        await editor.LoadAsync();
        Assert.Equal("", editor.Error);
        editor.Draft.Code = "CN000010";
        // The chosen main department becomes the stored worker's PartId.
        editor.MainDepartmentId = 4;

        await editor.SaveCommand.ExecuteAsync();
        // The name check fails, reporting both the message and the field to highlight, and nothing
        // is saved.
        Assert.Equal(("Nhập họ và tên công nhân.", "FullName"), (editor.Error, editor.InvalidField));
        Assert.Null(editor.SavedResult);

        editor.Draft.FullName = "Phạm Văn Dũng";
        await editor.SaveCommand.ExecuteAsync();
        Assert.Equal("", editor.Error);
        // The new worker gets id 4, the next after the three seeded workers.
        Assert.Equal(4, editor.SavedResult!.Worker.Id);
        var stored = (await f.Store.ReadAsync()).Workers.Single(worker => worker.Id == 4);
        // Name is the last word of the full name, and FactoryId comes from the editor's FactoryId.
        Assert.Equal(("CN000010", "Phạm Văn Dũng", "Dũng", 4L, 1L), (stored.Code, stored.FullName, stored.Name, stored.PartId, stored.FactoryId));
        Assert.Equal(1, f.Ui.Backs); // the editor closes after saving
    }
}
