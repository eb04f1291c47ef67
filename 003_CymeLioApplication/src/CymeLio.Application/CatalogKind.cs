/*
 * Lists catalog categories; singular names and Product reuse existing members' values.
 */
namespace CymeLio.Application;

public enum CatalogKind
{
    Parts,
    Machines,
    Serials,
    Works,
    Worker,
    Factories,
    Part = Parts, Machine = Machines, Serial = Serials, Work = Works,
    Product = Works
}
