/*
 * Decides payroll view and print rights from Reports menu access and the PrintPayroll action on
 * the Wpf platform. Factory 1 or 5 is checked alone. Factory 0 needs the right in both factories.
 * Any other factory is denied unless legacy mode skips the factory checks.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Application.Services;

public static class PayrollAccess
{
    public static bool CanView(AppUser user, long factory, bool legacy = false)
    {
        if (legacy)
            return Access.Can(user, MenuId.Reports, AppPlatform.Wpf);

        return factory is 1 or 5
            ? Access.Can(user, MenuId.Reports, AppPlatform.Wpf, factory)
            : factory == 0 && new[] { 1L, 5 }.All(f =>
                Access.Can(user, MenuId.Reports, AppPlatform.Wpf, f));
    }

    public static bool CanPrint(AppUser user, long factory, bool legacy = false)
    {
        // Printing always requires view rights first, and then the print permission on the same
        // factories.
        if (!CanView(user, factory, legacy)) return false;
        return legacy
            ? Access.CanPerform(user, ActionPermission.PrintPayroll, AppPlatform.Wpf)
            : (factory == 0 ? new long[] { 1, 5 } : [factory]).All(f =>
                Access.CanPerform(user, ActionPermission.PrintPayroll, AppPlatform.Wpf, f));
    }
}
