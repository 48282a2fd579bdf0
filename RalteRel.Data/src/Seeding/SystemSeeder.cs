/*
 * Fills an empty or partly filled database with its starting reference data: permissions, roles,
 * role-permission links, units of measure, a warehouse, a settings row, an admin user and expense
 * categories. SeedAsync runs one section after another on a single shared DbContext, and each
 * section saves its own changes. Later sections can therefore query rows that earlier ones wrote.
 * Permissions and role-permission links are reconciled by comparing against existing rows, so
 * entries added to the static arrays reach existing databases. The other sections insert only when
 * their table is completely empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.Entities.Identity;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteRel.Data.Seeding;

/// <summary>
/// First-run population of the system tables. Safe to call on every app
/// launch — every section guards against re-insertion. Most sections log
/// and skip if their target table already has rows.
/// </summary>
public sealed class SystemSeeder
{
    /// <summary>
    /// One context shared by every section; each section calls SaveChangesAsync itself, so rows
    /// inserted by an earlier section already have their Ids when a later section queries them.
    /// </summary>
    private readonly RalteRelDbContext _db;
    /// <summary>
    /// Used only in SeedAdminUserAsync; the (hash, salt) pair it returns is stored on the user
    /// instead of the plain password.
    /// </summary>
    private readonly IPasswordHasher _passwordHasher;
    private readonly ILogger<SystemSeeder> _logger;

    /// <summary>
    /// Full permission catalog. Code is a stable English identifier, NameAr
    /// is the Arabic display label shown in the Permissions UI. Add new codes
    /// by editing this array AND any role-permission map below — the seeder
    /// is idempotent, so re-running will append rather than duplicate.
    /// </summary>
    public static readonly (string Code, string NameAr, string? Description)[] PermissionCatalog =
    {
        ("Sales.Create",       "إنشاء فاتورة بيع",        "إصدار فواتير المبيعات للزبائن."),
        ("Sales.Refund",       "إرجاع مبيعات",            "قبول مرتجعات وإصدار فواتير دائنة."),
        ("Sales.Discount",     "تطبيق خصم على البيع",     "منح خصومات يدوية على فواتير البيع."),
        ("Sales.Void",         "إلغاء فاتورة بيع",        "إلغاء فواتير قبل تأكيدها."),

        ("Inventory.View",     "عرض المخزون",             "قراءة الأرصدة والحركات."),
        ("Inventory.Edit",     "تعديل المنتجات والأصناف", "إضافة/تعديل/حذف منتجات وفئات."),
        ("Inventory.Adjust",   "تسوية الجرد",             "تسوية رصيد المخزون يدوياً."),

        ("Customers.View",     "عرض العملاء",             "تصفح بيانات العملاء وأرصدتهم."),
        ("Customers.Edit",     "تعديل العملاء",           "إضافة/تعديل/حذف عملاء."),

        ("Suppliers.View",     "عرض الموردين",            "تصفح بيانات الموردين."),
        ("Suppliers.Edit",     "تعديل الموردين",          "إضافة/تعديل/حذف موردين."),

        ("Treasury.View",      "عرض الخزينة",             "تصفح المدفوعات والمصروفات والورديات."),
        ("Treasury.Edit",      "تعديل الخزينة",           "إضافة/تعديل دفعات ومصروفات وورديات."),

        ("Reports.View",       "عرض التقارير",            "فتح التقارير الإدارية والمحاسبية."),
        ("Reports.Export",     "تصدير التقارير",          "تصدير التقارير إلى PDF/Excel."),

        ("Settings.Edit",      "تعديل الإعدادات",         "تغيير إعدادات المحل العامة."),
        ("Users.Manage",       "إدارة المستخدمين",        "إضافة/تعديل/حذف مستخدمين وأدوار."),
        ("Backup.Run",         "تشغيل النسخ الاحتياطي",   "إنشاء واسترجاع نسخ احتياطية."),
        ("License.Activate",   "تفعيل الترخيص",           "تفعيل أو نقل ترخيص الجهاز."),

        // Accounting module.
        ("Accounting.View",    "عرض الحسابات والقيود", "تصفح دفتر اليومية والأستاذ والتقارير المحاسبية."),
        ("Accounting.Edit",    "إدارة الحسابات",        "إقفال الفترات وإجراء قيود يدوية."),
    };

    /// <summary>
    /// Role-permission mapping by role NameEn (matches `Role.NameEn`). Admin
    /// always gets every code in <see cref="PermissionCatalog"/>, so it is
    /// not listed here. Roles not mentioned get no permissions.
    /// </summary>
    private static readonly Dictionary<string, string[]> RolePermissionMap = new()
    {
        ["Cashier"] = new[]
        {
            "Sales.Create", "Sales.Refund", "Sales.Discount", "Sales.Void",
            "Customers.View", "Inventory.View", "Treasury.View",
        },
        ["StockKeeper"] = new[]
        {
            "Inventory.View", "Inventory.Edit", "Inventory.Adjust",
            "Suppliers.View", "Suppliers.Edit",
            "Customers.View", "Reports.View",
        },
        ["Accountant"] = new[]
        {
            "Treasury.View", "Treasury.Edit",
            "Customers.View", "Suppliers.View",
            "Reports.View", "Reports.Export",
            "Inventory.View",
        },
    };

    public SystemSeeder(RalteRelDbContext db, IPasswordHasher passwordHasher, ILogger<SystemSeeder> logger)
    {
        _db = db;
        _passwordHasher = passwordHasher;
        _logger = logger;
    }

    /// <summary>
    /// Credentials for the one user created when the Users table is empty; the password reaches the
    /// database only as the hasher's hash and salt.
    /// </summary>
    public const string DefaultAdminUsername = "admin";
    public const string DefaultAdminPassword = "admin123"; // shown to user, then forced to change on first login

    /// <summary>
    /// Inserted only into an empty Roles table, all with IsSystem set. NameEn must match the
    /// RolePermissionMap keys and the "Admin" literal used later, because links and the admin user
    /// are resolved by that name. New entries here reach only databases whose Roles table is still
    /// empty.
    /// </summary>
    private static readonly (string NameAr, string NameEn, string Description)[] SystemRoles =
    {
        ("مدير", "Admin", "كامل الصلاحيات."),
        ("كاشير", "Cashier", "إصدار فواتير المبيعات والخصومات والمرتجعات."),
        ("أمين مخزن", "StockKeeper", "إدارة المنتجات والمخزون والتسويات."),
        ("محاسب", "Accountant", "الخزينة والتقارير والمحاسبة."),
    };

    /// <summary>
    /// Each unit is stored as its own base with ConversionFactor 1, and only when the table has no
    /// rows.
    /// </summary>
    private static readonly (string Code, string Arabic, string English)[] BaseUnits =
    {
        ("PCS", "قطعة", "Piece"),
        ("KG", "كيلو", "Kilogram"),
        ("G", "جرام", "Gram"),
        ("BOX", "علبة", "Box"),
        ("L", "لتر", "Litre"),
        ("M", "متر", "Metre"),
    };

    /// <summary>
    /// Recurring maps to ExpenseCategory.IsRecurring, and Icon is stored as the given string. Each
    /// row is marked IsSystem.
    /// </summary>
    private static readonly (string Name, bool Recurring, string Icon)[] DefaultExpenseCategories =
    {
        ("إيجار", true, "home"),
        ("كهرباء", true, "bolt"),
        ("ماء", true, "droplet"),
        ("غاز", true, "fire"),
        ("إنترنت/تليفون", true, "wifi"),
        ("رواتب", true, "user"),
        ("مرتبات", true, "users"),
        ("نقل", false, "truck"),
        ("صيانة", false, "wrench"),
        ("تنظيف", false, "broom"),
        ("ضرائب", false, "receipt"),
        ("تأمين", false, "shield"),
        ("مستهلكات", false, "box"),
        ("متفرقات", false, "ellipsis"),
    };

    /// <summary>
    /// The order is required: role links need saved permissions and roles, and the admin user needs
    /// the Admin role. An exception in one section stops the later ones, while sections that
    /// already finished stay saved.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        await SeedPermissionsAsync(ct);
        await SeedRolesAsync(ct);
        await SeedRolePermissionsAsync(ct);
        await SeedUnitsOfMeasureAsync(ct);
        await SeedDefaultWarehouseAsync(ct);
        await SeedSettingsAsync(ct);
        await SeedAdminUserAsync(ct);
        await SeedExpenseCategoriesAsync(ct);

        _logger.LogInformation("System seed completed.");
    }

    // ---------- sections ----------

    /// <summary>
    /// Idempotent catalog sync: appends any code in <see cref="PermissionCatalog"/>
    /// that's not yet in the DB. Existing rows (custom Description or NameAr
    /// edits made via the admin UI) are preserved.
    /// </summary>
    private async Task SeedPermissionsAsync(CancellationToken ct)
    {
        var existingCodes = await _db.Permissions
            .Select(p => p.Code)
            .ToListAsync(ct);
        // Ordinal comparison is case-sensitive, so a stored "sales.create" would not match
        // "Sales.Create" and the catalog code would be added again. For example, if the database
        // holds the first 19 codes, the last 2 are added and the log reads "2 new permissions (21
        // total in catalog)".
        var existingSet = new HashSet<string>(existingCodes, StringComparer.Ordinal);

        int added = 0;
        foreach (var (code, nameAr, description) in PermissionCatalog)
        {
            if (existingSet.Contains(code)) continue;
            _db.Permissions.Add(new Permission
            {
                Code = code,
                NameAr = nameAr,
                Description = description,
            });
            added++;
        }

        // Nothing is saved or logged when every catalog code already exists.
        if (added > 0)
        {
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Seeded {Count} new permissions ({Total} total in catalog).",
                added, PermissionCatalog.Length);
        }
    }

    private async Task SeedRolesAsync(CancellationToken ct)
    {
        // Any existing role, even a custom one, skips the whole section. A system role deleted
        // later is therefore not recreated.
        if (await _db.Roles.AnyAsync(ct))
        {
            _logger.LogDebug("Roles already seeded; skipping.");
            return;
        }
        foreach (var (nameAr, nameEn, description) in SystemRoles)
        {
            _db.Roles.Add(new Role
            {
                NameAr = nameAr,
                NameEn = nameEn,
                Description = description,
                IsSystem = true,
            });
        }
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Seeded {Count} system roles.", SystemRoles.Length);
    }

    /// <summary>
    /// Wires every system role to its intended permission set. Admin gets the
    /// whole catalog. Other roles only get the codes listed in
    /// <see cref="RolePermissionMap"/>. Purely additive — any role-permission
    /// link an admin has set manually via the UI is left untouched.
    /// </summary>
    private async Task SeedRolePermissionsAsync(CancellationToken ct)
    {
        // Load the lookup tables in short queries to avoid LINQ→SQL fun with
        // multi-table joins on entities that don't have nav properties.
        var permissions = await _db.Permissions.ToListAsync(ct);
        // ToDictionary throws if two stored permissions share a Code, which would stop this
        // section and every section after it.
        var byCode = permissions.ToDictionary(p => p.Code);

        // Only IsSystem roles are considered, so a custom role named "Cashier" gets nothing from
        // the map.
        var systemRoles = await _db.Roles
            .Where(r => r.IsSystem)
            .ToListAsync(ct);

        var existing = await _db.RolePermissions
            .Select(rp => new { rp.RoleId, rp.PermissionId })
            .ToListAsync(ct);
        // Existing (RoleId, PermissionId) pairs are kept in a set, so each candidate link is
        // checked without another query.
        var existingSet = new HashSet<(Guid, Guid)>(
            existing.Select(x => (x.RoleId, x.PermissionId)));

        int added = 0;
        foreach (var role in systemRoles)
        {
            string[] codes;
            // Matched by exact NameEn. Admin receives every catalog code, but not permissions that
            // exist only in the database.
            if (role.NameEn == "Admin")
            {
                // For example, Cashier yields 7 codes. On a fresh database that is 7 new links. If
                // 3 are already linked, only 4 are added.
                codes = PermissionCatalog.Select(p => p.Code).ToArray();
            }
            else if (!RolePermissionMap.TryGetValue(role.NameEn, out codes!))
            {
                continue; // no permissions for this role
            }

            foreach (var code in codes)
            {
                // A mapped code with no stored permission is skipped silently instead of failing.
                if (!byCode.TryGetValue(code, out var p)) continue; // unknown code -> skip
                // Only missing pairs are added. A link still listed here but removed by hand is
                // created again on the next run.
                if (existingSet.Contains((role.Id, p.Id))) continue;

                _db.RolePermissions.Add(new RolePermission
                {
                    RoleId = role.Id,
                    PermissionId = p.Id,
                });
                added++;
            }
        }

        if (added > 0)
        {
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Seeded {Count} new role-permission links.", added);
        }
    }

    private async Task SeedUnitsOfMeasureAsync(CancellationToken ct)
    {
        // If even one unit exists, none of the base units are checked or added.
        if (await _db.UnitsOfMeasure.AnyAsync(ct))
        {
            _logger.LogDebug("Units of measure already seeded; skipping.");
            return;
        }
        // Base units all have conversion factor 1 against themselves.
        foreach (var (code, ar, en) in BaseUnits)
        {
            _db.UnitsOfMeasure.Add(new UnitOfMeasure
            {
                Code = code,
                NameAr = ar,
                NameEn = en,
                ConversionFactor = 1m,
            });
        }
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Seeded {Count} units of measure.", BaseUnits.Length);
    }

    private async Task SeedDefaultWarehouseAsync(CancellationToken ct)
    {
        // The warehouse is created with IsDefault only when no warehouse exists at all.
        if (await _db.Warehouses.AnyAsync(ct))
        {
            _logger.LogDebug("Warehouse already seeded; skipping.");
            return;
        }
        _db.Warehouses.Add(new Warehouse
        {
            NameAr = "المخزن الرئيسي",
            NameEn = "Main Warehouse",
            IsDefault = true,
        });
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Seeded default warehouse.");
    }

    private async Task SeedSettingsAsync(CancellationToken ct)
    {
        // A single Settings row is created, and only if the table is empty; later runs never
        // change its values.
        if (await _db.Settings.AnyAsync(ct))
        {
            _logger.LogDebug("Settings already seeded; skipping.");
            return;
        }
        _db.Settings.Add(new Settings
        {
            ShopName = "محل جديد",
            ShopType = ShopType.General,
            EnabledModules = "{\"loyalty\":false,\"multiBranch\":false,\"discounts\":true}",
            CurrencyCode = "EGP",
            TaxRate = PercentageRate.FromPercent(14m),
            FiscalYearStart = new DateOnly(DateTime.UtcNow.Year, 1, 1),
            Locale = "ar-EG",
            Timezone = "Africa/Cairo",
        });
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Seeded default Settings row.");
    }

    private async Task SeedExpenseCategoriesAsync(CancellationToken ct)
    {
        // Like the other table-empty guards, one existing category skips all the defaults.
        if (await _db.ExpenseCategories.AnyAsync(ct))
        {
            _logger.LogDebug("Expense categories already seeded; skipping.");
            return;
        }
        foreach (var (name, recurring, icon) in DefaultExpenseCategories)
        {
            _db.ExpenseCategories.Add(new ExpenseCategory
            {
                Name = name,
                IsRecurring = recurring,
                Icon = icon,
                IsSystem = true,
            });
        }
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Seeded {Count} expense categories.", DefaultExpenseCategories.Length);
    }

    private async Task SeedAdminUserAsync(CancellationToken ct)
    {
        // Any user skips this section, so the admin is not recreated while other users exist.
        if (await _db.Users.AnyAsync(ct))
        {
            _logger.LogDebug("Users already seeded; skipping.");
            return;
        }

        // This needs SeedRolesAsync to have saved first. If Roles had only custom rows, no Admin
        // exists and the throw aborts SeedAsync before the expense categories are seeded.
        var adminRole = await _db.Roles.FirstOrDefaultAsync(r => r.NameEn == "Admin", ct)
            ?? throw new InvalidOperationException("Admin role missing — seed roles before users.");

        var (hash, salt) = _passwordHasher.Hash(DefaultAdminPassword);

        // ForceChangePassword makes the first login require a new password in place of the
        // default.
        _db.Users.Add(new User
        {
            Username = DefaultAdminUsername,
            PasswordHash = hash,
            PasswordSalt = salt,
            FullName = "المدير",
            RoleId = adminRole.Id,
            IsActive = true,
            ForceChangePassword = true,
        });
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Seeded default admin user (must change password on first login).");
    }
}
