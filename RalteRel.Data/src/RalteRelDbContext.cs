/*
 * Maps the shop's entities onto the database and hooks every save. Model building registers the
 * value converters, maps each Money property as an amount-and-currency pair, turns off Id
 * generation, and adds the IsDeleted query filters and unique indexes. Both SaveChanges overrides
 * call BeforeSave first. It stamps times, rewrites soft deletes as updates, and adds one AuditLog
 * per changed BaseEntity to the same save, with values serialized by ValuesJson.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.Entities.Audit;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.Entities.Identity;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Marketing;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.Entities.Printing;
using RalteRel.Core.Entities.Purchasing;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.Entities.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Data;

/// <summary>
/// The shop's database. Money is stored as two columns (amount and currency); phone numbers,
/// barcodes and rates as single values. Saving stamps CreatedAt/UpdatedAt, turns the removal of a
/// soft-deletable entity into IsDeleted = true, and writes an audit row per changed entity.
/// </summary>
public class RalteRelDbContext : DbContext
{
    /// <summary>
    /// When this is null, UserId and Username are left null on every AuditLog; saving and auditing
    /// still work.
    /// </summary>
    private readonly ICurrentUser? _currentUser;

    public RalteRelDbContext(DbContextOptions<RalteRelDbContext> options, ICurrentUser? currentUser = null)
        : base(options)
    {
        _currentUser = currentUser;
    }

    public DbSet<Settings> Settings => Set<Settings>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<UnitOfMeasure> UnitsOfMeasure => Set<UnitOfMeasure>();
    public DbSet<ProductProperty> ProductProperties => Set<ProductProperty>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<InventoryQuantity> InventoryQuantities => Set<InventoryQuantity>();
    public DbSet<InventoryMovement> InventoryMovements => Set<InventoryMovement>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<StockCountLine> StockCountLines => Set<StockCountLine>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SaleInvoice> SaleInvoices => Set<SaleInvoice>();
    public DbSet<SaleInvoiceLine> SaleInvoiceLines => Set<SaleInvoiceLine>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseInvoiceLine> PurchaseInvoiceLines => Set<PurchaseInvoiceLine>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<CashTransaction> CashTransactions => Set<CashTransaction>();
    public DbSet<CashShift> CashShifts => Set<CashShift>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<FiscalPeriod> FiscalPeriods => Set<FiscalPeriod>();
    public DbSet<Discount> Discounts => Set<Discount>();
    public DbSet<LoyaltyPointsTransaction> LoyaltyPointsTransactions => Set<LoyaltyPointsTransaction>();
    public DbSet<PrinterProfile> PrinterProfiles => Set<PrinterProfile>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    /// <summary>
    /// These conventions apply to every property of these types in every entity, so no entity maps
    /// them itself. A PhoneNumber becomes its E164 text, a Barcode its Value text, and a
    /// PercentageRate its decimal Value.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<PhoneNumber>().HaveConversion<PhoneNumberConverter>();
        configurationBuilder.Properties<Barcode>().HaveConversion<BarcodeConverter>();
        configurationBuilder.Properties<PercentageRate>().HaveConversion<PercentageRateConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Money's members are read-only, so each Money property is mapped by hand.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
        {
            // Ids are set in BaseEntity, so a new row added through a tracked parent's collection
            // must be inserted rather than taken for an existing row.
            if (typeof(BaseEntity).IsAssignableFrom(entityType.ClrType))
                modelBuilder.Entity(entityType.ClrType).Property(nameof(BaseEntity.Id)).ValueGeneratedNever();
            // Only properties declared exactly as Money match. Because they are found by
            // reflection, a Money property added to any entity is mapped without further code.
            foreach (var property in entityType.ClrType.GetProperties().Where(p => p.PropertyType == typeof(Money)))
            {
                // As a complex property, the two members become columns in the owner's own table,
                // named by EF's convention. For example, SaleInvoice.Total becomes Total_Amount
                // and Total_CurrencyCode.
                modelBuilder.Entity(entityType.ClrType).ComplexProperty(typeof(Money), property.Name, money =>
                {
                    money.Property(nameof(Money.Amount));
                    money.Property(nameof(Money.CurrencyCode));
                });
            }
        }

        // These filters hide rows with IsDeleted set from every query on these sets. An entity
        // removed through BeforeSave therefore stays in its table but disappears from reads unless
        // IgnoreQueryFilters is used.
        modelBuilder.Entity<User>().HasQueryFilter(e => !e.IsDeleted);
        modelBuilder.Entity<Product>().HasQueryFilter(e => !e.IsDeleted);
        modelBuilder.Entity<InventoryMovement>().HasQueryFilter(e => !e.IsDeleted);
        modelBuilder.Entity<StockCount>().HasQueryFilter(e => !e.IsDeleted);
        modelBuilder.Entity<Customer>().HasQueryFilter(e => !e.IsDeleted);
        modelBuilder.Entity<Supplier>().HasQueryFilter(e => !e.IsDeleted);
        modelBuilder.Entity<SaleInvoice>().HasQueryFilter(e => !e.IsDeleted);
        modelBuilder.Entity<Payment>().HasQueryFilter(e => !e.IsDeleted);
        modelBuilder.Entity<JournalEntry>().HasQueryFilter(e => !e.IsDeleted);

        // These unique indexes make the save fail on a duplicate account Code, a second fiscal
        // period for one Year and Month, a second quantity row for one product in one warehouse,
        // or a role given the same permission twice.
        modelBuilder.Entity<Account>().HasIndex(a => a.Code).IsUnique();
        modelBuilder.Entity<FiscalPeriod>().HasIndex(p => new { p.Year, p.Month }).IsUnique();
        modelBuilder.Entity<InventoryQuantity>().HasIndex(q => new { q.ProductId, q.WarehouseId }).IsUnique();
        modelBuilder.Entity<RolePermission>().HasIndex(rp => new { rp.RoleId, rp.PermissionId }).IsUnique();
        modelBuilder.Entity<AuditLog>().HasIndex(a => a.Timestamp);
    }

    /// <summary>
    /// Both overrides run BeforeSave before the base save, so the stamps and audit rows join the
    /// same save. The parameterless SaveChanges and SaveChangesAsync of DbContext route through
    /// these overloads.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        BeforeSave();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        BeforeSave();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void BeforeSave()
    {
        // One instant serves the whole save, so every stamped entity and every audit row written
        // by it carries the same time.
        var now = DateTime.UtcNow;
        // The entries are copied first because AuditLogs.Add below adds to the change tracker
        // while the loop runs.
        foreach (var entry in ChangeTracker.Entries<BaseEntity>().ToList())
        {
            AuditActionType action;
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Entity.CreatedAt = now;
                    action = AuditActionType.Create;
                    break;
                case EntityState.Modified:
                    entry.Entity.UpdatedAt = now;
                    action = AuditActionType.Update;
                    break;
                case EntityState.Deleted:
                    action = AuditActionType.Delete;
                    break;
                // Unchanged and detached entries are neither stamped nor audited.
                default:
                    continue;
            }

            // Old values are none for a new row, every original value for a delete, and only the
            // changed properties for an update, as ValuesJson decides from the entry's state at
            // this point.
            string? oldJson = action == AuditActionType.Create ? null : ValuesJson(entry, original: true);
            // Removing a soft-deletable entity becomes an update. Setting the state to Modified
            // marks all its properties modified, so the UPDATE writes the whole row with IsDeleted
            // true and the new UpdatedAt, while the audit row still records Delete.
            if (entry is { State: EntityState.Deleted, Entity: SoftDeletableEntity soft })
            {
                entry.State = EntityState.Modified;
                soft.IsDeleted = true;
                soft.UpdatedAt = now;
            }
            // New values are all current values for a new row, only the changed ones for an
            // update, and none for any delete, soft or not.
            string? newJson = action == AuditActionType.Delete ? null : ValuesJson(entry, original: false);

            // The audit row is tracked in this context, so it is inserted by the same save as the
            // change it records. EntityName is the CLR type name, such as SaleInvoice.
            AuditLogs.Add(new AuditLog
            {
                Timestamp = now,
                UserId = _currentUser?.UserId,
                Username = _currentUser?.Username,
                Action = action,
                EntityName = entry.Metadata.ClrType.Name,
                EntityId = entry.Entity.Id,
                OldValuesJson = oldJson,
                NewValuesJson = newJson,
            });
        }
    }

    /// <summary>
    /// The entity's values as JSON: all of them for a new or deleted row, only the changed ones
    /// for an update.
    /// </summary>
    private static string ValuesJson(EntityEntry entry, bool original)
    {
        // Modified is the only state that narrows the output; Added and Deleted entries give every
        // property.
        var onlyModified = entry.State == EntityState.Modified;
        var values = new Dictionary<string, object?>();
        foreach (var p in entry.Properties)
        {
            if (!onlyModified || p.IsModified)
                values[p.Metadata.Name] = original ? p.OriginalValue : p.CurrentValue;
        }
        // Money values become nested objects. An update that changes only Total's amount yields
        // Total with both Amount and CurrencyCode, for example Amount 150 and CurrencyCode EGP.
        foreach (var c in entry.ComplexProperties)
        {
            if (!onlyModified || c.IsModified)
                values[c.Metadata.Name] = c.Properties.ToDictionary(
                    ip => ip.Metadata.Name, ip => original ? ip.OriginalValue : ip.CurrentValue);
        }
        return JsonSerializer.Serialize(values, AuditJson);
    }

    // Arabic text stays readable on the Audit page instead of \uXXXX escapes.
    private static readonly JsonSerializerOptions AuditJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Each converter has a parameterless primary constructor so HaveConversion can create it. A
    /// phone is read back through PhoneNumber.Parse with a null second argument.
    /// </summary>
    private sealed class PhoneNumberConverter() : ValueConverter<PhoneNumber, string>(
        v => v.E164, s => PhoneNumber.Parse(s, null));

    private sealed class BarcodeConverter() : ValueConverter<Barcode, string>(
        v => v.Value, s => Barcode.Parse(s));

    /// <summary>
    /// A rate is rebuilt from the stored decimal with the PercentageRate constructor.
    /// </summary>
    private sealed class PercentageRateConverter() : ValueConverter<PercentageRate, decimal>(
        v => v.Value, d => new PercentageRate(d));
}
