using CymeLio.Application;
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation;

/// <summary>Page a view model asks the navigator to open.</summary>
public sealed record PageRequest(
    PageKind Kind,
    long Id = 0,
    MenuId Menu = default,
    CatalogKind Catalog = default,
    long PartId = 0,
    DateOnly From = default,
    DateOnly To = default,
    long FactoryId = 0,
    PermissionArea Area = PermissionArea.MobileMenus);
