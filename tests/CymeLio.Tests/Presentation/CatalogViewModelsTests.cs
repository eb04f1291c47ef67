using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Presentation.Modules;

namespace CymeLio.Tests.Presentation;

public class CatalogViewModelsTests
{
    [Fact]
    public async Task CatalogEditViewModel_saves_a_new_product_into_the_chosen_department()
    {
        var f = new PresentationFixture();
        var editor = new CatalogEditViewModel(CatalogKind.Works, 0, 1, new CatalogService(f.Store, f.Session, f.Ui, f.Ui, f.Ui), f.Context) { FactoryId = 1 };
        await editor.LoadAsync();
        Assert.Equal(("", 1L, true), (editor.Error, editor.SelectedPart?.Id ?? 0, editor.CanSave));

        (editor.Code, editor.Name, editor.Price, editor.Unit, editor.Order) = ("lb0002", "Lựa bánh nhỏ", "333.75", "kg", "2");
        await editor.SaveCommand.ExecuteAsync();

        Assert.Equal("", editor.Error);
        // DefaultData seeds 6 products and 8 X1 removal products, so the new one gets id 15.
        var work = (await f.Store.ReadAsync()).Works.Single(item => item.Id == 15);
        // The code is upper-cased and the price cut to whole dong.
        Assert.Equal(("LB0002", "Lựa bánh nhỏ", 333m, "kg", 1L, 2), (work.Code, work.Name, work.Price, work.Unit, work.PartId, work.OrderNumber));
        Assert.Equal(15, editor.SavedResult!.Item.Id);
    }
}
