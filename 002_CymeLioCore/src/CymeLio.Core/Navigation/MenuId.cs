/*
 * Menu identifiers, mostly spaced by 50, with 325, 425 and 975 set between; zero is never a
 * member.
 */
namespace CymeLio.Core.Navigation;

public enum MenuId
{
    Workers = 100,
    Sorting = 150,
    DayRemoval = 200,
    NightRemoval = 250,
    Cutting = 300,
    SmallCutting = 325,
    Stamping = 350,
    Packing = 400,
    FlourHandling = 425,
    Reports = 450,
    Parts = 500,
    Machines = 550,
    Serials = 600,
    Groups = 650,
    TemporaryLeave = 700,
    Users = 750,
    WorkImportCreate = 800,
    WorkImportList = 850,
    WorkImportChecking = 900,
    WorkImportResults = 950,
    DepartmentCatalog = 975,
    ProductLots = 1000,
    TaskList = 1050,
    DryingAttendance = 1100,
    DoNyLon66Matchup = 1150,
    DoNyLay66Official = 1200,
    /// <summary>
    /// MobileApp and WpfApp take 1 and 2, below the lowest menu value of 100, so they stay distinct
    /// from every menu id.
    /// </summary>
    MobileApp = 1, WpfApp = 2, Attendance = 1250, Attendances = 1300, WorkerEdit = 1350, Settings = 1400, Admin = 1450,
    Dashboard = 1500, AccountingPayroll = 1550
}
