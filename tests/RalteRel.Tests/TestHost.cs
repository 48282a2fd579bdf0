using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Authentication;
using RalteRel.Core.Abstractions;
using RalteRel.Data;

namespace RalteRel.Tests;

/// <summary>
/// The program's services over a new SQLite file in a temporary folder, initialised by the
/// program's DbInitializer. Each test gets its own database; AppPaths point into a temporary
/// folder for the whole test run.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    [ModuleInitializer]
    internal static void PointAppPathsAtTemp()
    {
        var root = Path.Combine(Path.GetTempPath(), "ralterel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    private readonly ServiceProvider _root;
    private readonly IServiceScope _scope;

    private TestHost(ServiceProvider root, string folder)
    {
        _root = root;
        _scope = root.CreateScope();
        Folder = folder;
    }

    /// <summary>The temporary folder that holds this host's database.</summary>
    public string Folder { get; }

    public IServiceProvider Services => _scope.ServiceProvider;

    public RalteRelDbContext Db => Get<RalteRelDbContext>();

    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>A fresh scope, e.g. a second page or a database context that sees saved rows anew.</summary>
    public IServiceScope NewScope() => _root.CreateScope();

    public static async Task<TestHost> CreateAsync(bool seedSamples = false, IDictionary<string, string?>? settings = null)
    {
        var folder = Path.Combine(Path.GetTempPath(), "ralterel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var values = new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = $"Data Source={Path.Combine(folder, "data.db")};Foreign Keys=True;Pooling=False",
        };
        foreach (var (k, v) in settings ?? new Dictionary<string, string?>()) values[k] = v;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        Register(services, configuration);

        var root = services.BuildServiceProvider();
        using (var scope = root.CreateScope())
            await scope.ServiceProvider.GetRequiredService<DbInitializer>().RunAsync(seedSamples);
        return new TestHost(root, folder);
    }

    /// <summary>Signs in as the seeded admin through the program's authentication service.</summary>
    public async Task SignInAsAdminAsync()
    {
        var result = await Get<IAuthenticationService>().LoginAsync("admin", "admin123");
        Assert.True(result.Success, string.Join(", ", result.Errors));
    }

    /// <summary>Until the program's project builds, the registrations of its ServiceConfiguration.</summary>
    private static void Register(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IClock, RalteRel.Business.SystemClock>();
        services.AddSingleton<IPasswordHasher, RalteRel.Business.Identity.PasswordHasher>();
        services.AddDbContext<RalteRelDbContext>(o => o.UseSqlite(configuration.GetConnectionString("Default")));
        services.AddScoped<DbInitializer>();
        services.AddScoped<RalteRel.Data.Seeding.SystemSeeder>();
        services.AddScoped<RalteRel.Data.Seeding.AccountingSeeder>();
        services.AddScoped<RalteRel.Data.Seeding.SampleDataSeeder>();

        services.AddSingleton<CurrentUserService>();
        services.AddSingleton<ICurrentUser>(sp => sp.GetRequiredService<CurrentUserService>());
        services.AddSingleton<IPermissionService, PermissionService>();
        services.AddSingleton<ISessionService, SessionService>();
        services.AddSingleton<LoginAttemptTracker>();
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<RalteRel.Business.Users.IUserManagementService, RalteRel.Business.Users.UserManagementService>();
        services.AddScoped<RalteRel.Business.Products.IProductService, RalteRel.Business.Products.ProductService>();
        services.AddScoped<RalteRel.Business.Products.ICategoryService, RalteRel.Business.Products.CategoryService>();
        services.AddScoped<RalteRel.Business.Products.IUnitOfMeasureService, RalteRel.Business.Products.UnitOfMeasureService>();
        services.AddScoped<RalteRel.Business.Purchasing.IPurchaseService, RalteRel.Business.Purchasing.PurchaseService>();
        services.AddScoped<RalteRel.Business.Inventory.IStockCountService, RalteRel.Business.Inventory.StockCountService>();
        services.AddScoped<RalteRel.Business.Sales.ISalesService, RalteRel.Business.Sales.SalesService>();
        services.AddScoped<RalteRel.Business.Sales.Returns.IReturnService, RalteRel.Business.Sales.Returns.ReturnService>();
        services.AddScoped<RalteRel.Business.Treasury.Shifts.IShiftService, RalteRel.Business.Treasury.Shifts.ShiftService>();
        services.AddScoped<RalteRel.Business.Treasury.ITreasuryService, RalteRel.Business.Treasury.TreasuryService>();
        services.AddScoped<RalteRel.Business.Expenses.IExpenseService, RalteRel.Business.Expenses.ExpenseService>();
        services.AddScoped<RalteRel.Accounting.IAccountService, RalteRel.Accounting.AccountService>();
        services.AddScoped<RalteRel.Accounting.IJournalingService, RalteRel.Accounting.JournalingService>();
        services.AddScoped<RalteRel.Accounting.Posting.IPostingService, RalteRel.Accounting.Posting.PostingService>();
        services.AddScoped<RalteRel.Accounting.Reports.IAccountingReports, RalteRel.Accounting.Reports.AccountingReports>();
        services.AddScoped<RalteRel.Accounting.Close.IPeriodCloseService, RalteRel.Accounting.Close.PeriodCloseService>();
        services.AddScoped<RalteRel.Reports.Sales.ISalesReports, RalteRel.Reports.Sales.SalesReports>();
        services.AddScoped<RalteRel.Reports.Inventory.IInventoryReports, RalteRel.Reports.Inventory.InventoryReports>();
        services.AddScoped<RalteRel.Reports.Parties.IPartyReports, RalteRel.Reports.Parties.PartyReports>();
        services.AddScoped<RalteRel.Reports.Treasury.ITreasuryReports, RalteRel.Reports.Treasury.TreasuryReports>();
        services.AddSingleton<RalteRel.Reports.Excel.IExcelExporter, RalteRel.Reports.Excel.ExcelExporter>();
        services.AddScoped<RalteRel.Business.Dashboard.IDashboardService, RalteRel.Business.Dashboard.DashboardService>();
        services.AddScoped<RalteRel.Business.Backup.IBackupService, RalteRel.Business.Backup.BackupService>();
        services.AddScoped<RalteRel.Business.Audit.IAuditLogService, RalteRel.Business.Audit.AuditLogService>();
        services.AddScoped<RalteRel.Business.Configuration.ISettingsService, RalteRel.Business.Configuration.SettingsService>();
        services.AddScoped<RalteRel.Business.Configuration.IDomainSeeder, RalteRel.Business.Configuration.DomainSeeder>();
        services.AddScoped<RalteRel.Business.Updates.IUpdateService, RalteRel.Business.Updates.UpdateService>();
        services.AddSingleton<RalteRel.Licensing.IHardwareFingerprint, RalteRel.Licensing.HardwareFingerprint>();
        services.AddScoped<RalteRel.Licensing.ILicenseService, RalteRel.Licensing.LicenseService>();
        services.AddSingleton<RalteRel.Printing.Arabic.IArabicTextProcessor, RalteRel.Printing.Arabic.ArabicTextProcessor>();
        services.AddScoped<RalteRel.Business.Printing.IPrinterService, RalteRel.Business.Printing.PrinterService>();
        services.AddScoped<RalteRel.Printing.Renderers.ReceiptRenderer>();
        services.AddScoped<RalteRel.Business.Parties.ICustomerService, RalteRel.Business.Parties.CustomerService>();
        services.AddScoped<RalteRel.Business.Parties.ISupplierService, RalteRel.Business.Parties.SupplierService>();
    }

    public async ValueTask DisposeAsync()
    {
        _scope.Dispose();
        await _root.DisposeAsync();
    }
}
