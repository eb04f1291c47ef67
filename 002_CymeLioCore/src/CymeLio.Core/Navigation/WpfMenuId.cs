/*
 * Desktop menu ids start at 10000, apart from every MenuId value.
 */
namespace CymeLio.Core.Navigation;

public enum WpfMenuId
{
    Workers = 10000,
    Sorting = 10050,
    Cutting = 10100,
    Stamping = 10150,
    DayRemoval = 10200,
    NightRemoval = 10250,
    Packing = 10300,
    Users = 10350,
    Parts = 10400,
    Payroll = 10450,
    WorkImportList = 10500,
    WorkImportResults = 10550,
    WorkImportCreate = 10700,
    WorkImportChecking = 10750,
    ProductLots = 10800,
    /// <summary>
    /// These two fill 10600 and 10650, between 10550 and 10700.
    /// </summary>
    SmallCutting = 10600,
    FlourHandling = 10650
}
