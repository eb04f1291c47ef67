/*
 * Returns the first active part whose department code equals the cutting menu entry's part code,
 * and throws a ValidationException when no such part exists.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

internal static class CuttingMachineDepartment
{
    public static Part Resolve(AppState state)
    {
        return state.Parts.FirstOrDefault(part =>
            part.IsActive
            && part.DepartmentCode == MenuCatalog.Get(MenuId.Cutting).PartCode)
            ?? throw new ValidationException("Không tìm thấy bộ phận Cắt bánh đang sử dụng.");
    }
}
