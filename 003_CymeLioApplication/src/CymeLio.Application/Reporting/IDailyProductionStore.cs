/*
 * Declares an asynchronous read of one menu's production for one day.
 */
using CymeLio.Core.Navigation;

namespace CymeLio.Application.Reporting;

public interface IDailyProductionStore
{
    Task<DailyProduction> ReadProductionAsync(MenuId menu, DateOnly day);
}
