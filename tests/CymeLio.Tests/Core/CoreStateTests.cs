using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Core.Seed;

namespace CymeLio.Tests.Core;

public class DefaultDataTests
{
    [Fact]
    public void Seeds_departments_and_the_X1_removal_products_once()
    {
        // Seeding fixes the department order and 14 products, whose highest id equals the count. A
        // second install returns false, and clearing the flag while the products exist makes it
        // throw.
        var state = DefaultData.Create();
        Assert.Equal(["LB", "GBN", "GBD", "CB", "DB", "DG"], state.Parts.Select(p => p.DepartmentCode));
        Assert.Equal(14, state.Works.Count);
        Assert.Equal(1_300, state.Works.Single(w => w.Code == "GBD240X1").Price);
        Assert.Equal(14, state.Works.Max(w => w.Id));
        Assert.False(state.Works.Single(w => w.Code == "GBN01").IsActive);
        Assert.True(state.Works.Single(w => w.Code == "LB01").IsActive);
        Assert.False(DefaultData.InstallRemovalProducts(state));

        state.X1RemovalProductsInstalled = false;
        Assert.Throws<InvalidDataException>(() => DefaultData.InstallRemovalProducts(state));
    }
}

public class RemovalRatesTests
{
    [Fact]
    public void Prices_the_first_240_kg_at_the_first_rate_and_the_rest_at_the_excess_rate()
    {
        var state = DefaultData.Create();
        var part = state.Parts.Single(p => p.Code == "GBN");
        var rates = RemovalRates.For(part, [new Worker { Id = 1, PartId = part.Id }], state.Works)!;
        Assert.False(rates.HasSupport);
        // The first 240 kg span lines: 200 + 40 at 1,100, then the remaining 60 at 1,300. The
        // second line is split where it crosses 240.
        var lines = rates.PriceLines([new(0, 200m, 0m), new(0, 100m, 0m)]).ToArray();
        Assert.Equal([(200m, 1_100m), (40m, 1_100m), (60m, 1_300m)], lines.Select(l => (l.Number, l.UnitPrice)));
        Assert.Equal(rates.Excess.Id, lines[2].WorkId);

        // A worker whose SubPartId is this part switches pricing to the support products.
        var support = RemovalRates.For(part, [new Worker { Id = 2, PartId = 9, SubPartId = part.Id }], state.Works)!;
        Assert.Equal("GBNHT240X1", support.First.Code);
    }

    [Fact]
    public void Applies_only_to_X1_removal_and_needs_priced_products()
    {
        var state = DefaultData.Create();
        // Non-removal and X5 parts get null. A zero-priced removal product throws instead.
        Assert.Null(RemovalRates.For(state.Parts.Single(p => p.Code == "LB"), [], state.Works));
        Assert.Null(RemovalRates.For(new Part { FactoryId = 5, Code = "GBNX5" }, [], state.Works));
        var part = state.Parts.Single(p => p.Code == "GBD");
        state.Works.Single(w => w.Code == "GBD241X1").Price = 0;
        Assert.Throws<ValidationException>(() => RemovalRates.For(part, [], state.Works));
    }
}

public class StateMigrationsTests
{
    [Fact]
    public void Version_4_is_current_and_unknown_versions_are_refused()
    {
        // Version 4 returns false as a no-op, while versions below 1 or above 4 throw.
        Assert.False(StateMigrations.Upgrade(new AppState { SchemaVersion = 4 }));
        Assert.Throws<InvalidDataException>(() => StateMigrations.Upgrade(new AppState { SchemaVersion = 0 }));
        Assert.Throws<InvalidDataException>(() => StateMigrations.Upgrade(new AppState { SchemaVersion = 5 }));
    }

    [Fact]
    public void Version_3_moves_the_single_department_link_onto_the_worker()
    {
        // Worker 7's two links to part 3 collapse into one. Worker 8 keeps its PartId 2 despite a
        // link to 4. Afterwards the links are nulled and the version becomes 4.
        var state = new AppState
        {
            SchemaVersion = 3,
            Workers = [new Worker { Id = 7 }, new Worker { Id = 8, PartId = 2 }],
            LegacyDepartmentLinks = [new() { WorkerId = 7, PartId = 3 }, new() { WorkerId = 7, PartId = 3, Id = 1 }, new() { WorkerId = 8, PartId = 4 }],
        };
        Assert.True(StateMigrations.Upgrade(state));
        Assert.Equal([3L, 2L], state.Workers.Select(w => w.PartId));
        Assert.Null(state.LegacyDepartmentLinks);
        Assert.Equal(4, state.SchemaVersion);

        var ambiguous = new AppState
        {
            SchemaVersion = 3,
            Workers = [new Worker { Id = 7 }],
            LegacyDepartmentLinks = [new() { WorkerId = 7, PartId = 3 }, new() { WorkerId = 7, PartId = 4 }],
        };
        Assert.Throws<InvalidDataException>(() => StateMigrations.Upgrade(ambiguous));
    }

    [Fact]
    public void Version_1_grants_platforms_and_matching_wpf_menus_and_keeps_one_master_admin()
    {
        // Version 1 upgrades all the way to 4. Deleted admin 5 is kept as the active admin with
        // every listed Wpf menu id, while admin 6 drops to type 3.
        var state = new AppState
        {
            SchemaVersion = 1,
            Users =
            [
                new AppUser { Id = 5, UserTypeId = 1, IsDeleted = 1 },
                new AppUser { Id = 6, UserTypeId = 1 },
                new AppUser { Id = 7, UserTypeId = 3, DelegateIds = [100] },
            ],
        };
        Assert.True(StateMigrations.Upgrade(state));
        Assert.Equal([1, 2, 100, 10000], state.Users[2].DelegateIds);
        Assert.Equal([1, 2, 10000, 10050, 10100, 10150, 10200, 10250, 10300, 10350, 10400], state.Users[0].DelegateIds);
        Assert.True(state.Users[0].IsActive);
        Assert.Equal(3, state.Users[1].UserTypeId);
    }
}
