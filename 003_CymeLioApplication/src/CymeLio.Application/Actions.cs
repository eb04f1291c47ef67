using CymeLio.Core.Navigation;

namespace CymeLio.Application;

/// <summary>Action permissions under the names the WPF payroll editors use.</summary>
public static class Actions
{
    /// <summary>
    /// Aliases only: each constant equals the ActionPermission it names, so either name passes the
    /// same check.
    /// </summary>
    public static class Payroll
    {
        public const ActionPermission SalarySupportCreate = ActionPermission.CreateWorkSupport;
        public const ActionPermission SalaryWorkTaxAdd = ActionPermission.CreateWorkTax;
        public const ActionPermission SalaryWorkTaxDelete = ActionPermission.DeleteWorkTax;
    }
}
