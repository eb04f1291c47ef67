namespace CymeLio.Application;

public enum CatalogKind
{
    Parts,
    Machines,
    Serials,
    Works
}
