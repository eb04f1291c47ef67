/*
 * Builds the initial AppState: schema version 4, four user types, and six parts that each get one
 * starter work. It then installs the factory-1 removal products. InstallRemovalProducts is guarded
 * by X1RemovalProductsInstalled. For each factory-1 part in department GBN or GBD it adds four
 * kg-priced works, then soft-deletes that part's placeholder works coded 001 or 01.
 */
using CymeLio.Core.Models;

namespace CymeLio.Core.Seed;

public static class DefaultData
{
    public static AppState Create()
    {
        var state = new AppState
        {
            SchemaVersion = 4,
            UserTypes = [
                new UserType { Id = 1, Code = "ADMIN", Name = "Admin" },
                new UserType { Id = 2, Code = "MANAGER", Name = "Quản lý" },
                new UserType { Id = 3, Code = "STAFF", Name = "Nhân viên" },
                new UserType { Id = 4, Code = "OTHER", Name = "Khác" },
            ],
        };

        var parts = new[] { "LB", "GBN", "GBD", "CB", "DB", "DG" };
        var names = new[] { "Lựa bánh", "Gỡ bánh ngày", "Gỡ bánh đêm", "Cắt bánh", "Dập bánh", "Đóng gói" };
        for (var i = 0; i < parts.Length; i++)
        {
            // Each part and its starter work share the id, 1 through 6, so the work's PartId
            // points back at its own part.
            var id = i + 1;
            state.Parts.Add(new Part { Id = id, Code = parts[i], Name = names[i], OrderNumber = i + 1 });
            state.Works.Add(new Work
            {
                Id = id, PartId = id, Code = parts[i] + "01", Name = names[i], OrderNumber = 1,
            });
        }

        InstallRemovalProducts(state);

        return state;
    }

    public static bool InstallRemovalProducts(AppState state)
    {
        if (state.X1RemovalProductsInstalled)
        {
            return false;
        }

        foreach (var part in state.Parts.Where(p =>
            p.FactoryId == 1 && p.DepartmentCode is "GBN" or "GBD"))
        {
            var code = part.DepartmentCode;
            var baseName = code == "GBN" ? "Gỡ bánh ngày" : "Gỡ bánh đêm";
            (string Suffix, string Extra, int Price)[] products =
            [
                ("240X1", "", code == "GBN" ? 1_100 : 1_300),
                ("241X1", " (241kg)", code == "GBN" ? 1_300 : 1_600),
                ("HT240X1", " HT", 1_400),
                ("HT241X1", " HT (241kg)", code == "GBN" ? 1_500 : 1_600),
            ];
            foreach (var (suffix, extra, price) in products)
            {
                // A case-insensitive clash with an existing factory-1 code throws before the
                // installed flag is set, so the flag stays false.
                if (state.Works.Any(w => w.FactoryId == 1
                    && w.Code.Equals(code + suffix, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException($"Trùng mã sản phẩm {code}{suffix} ở X1.");
                }

                state.Works.Add(new Work
                {
                    Id = state.AllocateId(state.Works),
                    FactoryId = 1,
                    PartId = part.Id,
                    Code = code + suffix,
                    Name = baseName + extra,
                    Unit = "kg",
                    Price = price,
                });
            }

            // Codes are compared upper-cased, so both gbn01 and GBN001 on this part are
            // soft-deleted. The newly added codes end in X1 and never match.
            foreach (var placeholder in state.Works.Where(w => w.PartId == part.Id
                && w.FactoryId == 1
                && w.Code.ToUpperInvariant() is var placeholderCode
                && (placeholderCode == code + "001" || placeholderCode == code + "01")))
            {
                placeholder.IsDeleted = 1;
            }
        }

        // The flag is set only after every matching part has been processed, which makes later
        // calls return false without changes.
        state.X1RemovalProductsInstalled = true;
        return true;
    }
}
