/*
 * Upgrades a loaded AppState in place to schema version 4 and reports whether anything changed.
 * Versions 1 to 3 first fill in missing worker parts from the active legacy links. Version 3 stops
 * at that point. Version 1 also extends each user's permission ids. Versions 1 and 2 then
 * normalize the admin accounts.
 */
using CymeLio.Core.Navigation;
namespace CymeLio.Core.Models
{
    public static class StateMigrations
    {
        public static bool Upgrade(AppState state)
        {
            if (state.SchemaVersion == 4)
            { return false; }
            // Any version other than 1 to 4 throws before the state is touched.
            if (state.SchemaVersion is < 1 or > 3)
            { throw new InvalidDataException("Phiên bản dữ liệu chưa được hỗ trợ."); }
            // Only active links count, grouped by factory and worker; a null link array acts as
            // empty.
            var workerLinks = (state.LegacyDepartmentLinks ?? Array.Empty<LegacyWorkerDepartmentLink>())
                .Where(l => l.IsActive).ToLookup(l => (l.FactoryId, l.WorkerId));
            foreach (var worker in state.Workers.Where(w => w.PartId == 0))
            {
                // A worker with PartId 0 takes its single distinct linked part, or stays 0 if it
                // has none. Two or more distinct parts throw, and by then earlier workers are
                // already changed.
                var parts = workerLinks[(worker.FactoryId, worker.Id)].Select(l => l.PartId).Distinct().ToArray();
                if (parts.Length > 1)
                { throw new InvalidDataException($"Cần xác nhận bộ phận chính/hỗ trợ cho công nhân #{worker.Id}."); }
                worker.PartId = parts.FirstOrDefault();
            }
            // Drops the consumed legacy links for every upgraded version.
            state.LegacyDepartmentLinks = null!;
            if (state.SchemaVersion == 3)
            { state.SchemaVersion = 4; return true; }
            if (state.SchemaVersion == 1)
                foreach (var user in state.Users)
                {
                    // Each version 1 user gains ids 1 and 2, plus the WPF menu ids up to 10400
                    // whose Menu value is already among its ids (all of them for admins),
                    // deduplicated and sorted.
                    var wpf = PermissionCatalog.WpfMenus.Where(item => item.Id <= 10400 &&
                        (user.IsAdmin || user.DelegateIds.Contains((int)item.Menu!.Value))).Select(item => item.Id);
                    user.DelegateIds = user.DelegateIds.Concat(new[] { 1, 2 }).Concat(wpf).Distinct().Order().ToArray();
                }
            // The admin with the lowest id is undeleted and given id 1, and every other admin gets
            // UserTypeId 3. With no admins, nothing changes here.
            var adminUsers = state.Users.Where(user => user.IsAdmin).OrderBy(user => user.Id).ToArray();
            var master = adminUsers.FirstOrDefault();
            if (master is not null) { master.IsDeleted = 0; master.DelegateIds = master.DelegateIds.Append(1).Distinct().Order().ToArray(); foreach (var extra in adminUsers.Skip(1)) { extra.UserTypeId = 3; } }
            state.SchemaVersion = 4; return true;
        }
    }
}
