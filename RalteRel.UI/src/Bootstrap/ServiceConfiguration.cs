using MudBlazor.Services;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Accounting;
using RalteRel.Accounting.Close;
using RalteRel.Accounting.Posting;
using RalteRel.Accounting.Reports;
using RalteRel.Business;
using RalteRel.Business.Audit;
using RalteRel.Business.Authentication;
using RalteRel.Business.Backup;
using RalteRel.Business.Configuration;
using RalteRel.Business.Dashboard;
using RalteRel.Business.Expenses;
using RalteRel.Business.Inventory;
using RalteRel.Business.Parties;
using RalteRel.Business.Printing;
using RalteRel.Business.Products;
using RalteRel.Business.Purchasing;
using RalteRel.Business.Sales;
using RalteRel.Business.Sales.Returns;
using RalteRel.Business.Treasury;
using RalteRel.Business.Treasury.Shifts;
using RalteRel.Business.Users;
using RalteRel.Core.Abstractions;
using RalteRel.Data;
using RalteRel.Licensing;
using RalteRel.Printing.Arabic;
using RalteRel.Printing.Renderers;
using RalteRel.Reports.Excel;
using RalteRel.Reports.Inventory;
using RalteRel.Reports.Parties;
using RalteRel.Reports.Sales;
using RalteRel.Reports.Treasury;
using RalteRel.Shared.Constants;
using Serilog;

namespace RalteRel.UI.Bootstrap;

public static class ServiceConfiguration
{
    public static IServiceCollection AddRalteRelCore(this IServiceCollection services)
    {
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IPasswordHasher, Business.Identity.PasswordHasher>();
        services.AddSingleton<IAppContext, DefaultAppContext>();
        return services;
    }

    public static IServiceCollection AddRalteRelData(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("Default")
                               ?? configuration["Database:ConnectionString"]
                               ?? $"Data Source={AppPaths.DatabasePath};Mode=ReadWriteCreate;Foreign Keys=True;";

        // Expand env vars if any (e.g. %APPDATA%)
        connectionString = Environment.ExpandEnvironmentVariables(connectionString);

        services.AddDbContext<RalteRelDbContext>(options =>
        {
            options.UseSqlite(connectionString);
        },
        contextLifetime: ServiceLifetime.Scoped,
        optionsLifetime: ServiceLifetime.Scoped);

        services.AddScoped<DbInitializer>();
        services.AddScoped<Data.Seeding.SystemSeeder>();
        services.AddScoped<Data.Seeding.AccountingSeeder>();
        services.AddScoped<Data.Seeding.SampleDataSeeder>();
        return services;
    }

    public static IServiceCollection AddRalteRelBusiness(this IServiceCollection services)
    {
        services.AddSingleton<CurrentUserService>();
        services.AddSingleton<ICurrentUser>(sp => sp.GetRequiredService<CurrentUserService>());
        services.AddSingleton<IPermissionService, PermissionService>();
        services.AddSingleton<Core.Abstractions.ISessionService, SessionService>();
        services.AddSingleton<LoginAttemptTracker>();

        services.AddScoped<Core.Abstractions.IAuthenticationService, AuthenticationService>();
        services.AddScoped<IUserManagementService, UserManagementService>();

        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<IUnitOfMeasureService, UnitOfMeasureService>();

        services.AddScoped<IPurchaseService, PurchaseService>();
        services.AddScoped<IStockCountService, StockCountService>();
        services.AddScoped<ISalesService, SalesService>();
        services.AddScoped<IReturnService, ReturnService>();
        services.AddScoped<IShiftService, ShiftService>();
        services.AddScoped<Business.Treasury.ITreasuryService, Business.Treasury.TreasuryService>();
        services.AddScoped<IExpenseService, ExpenseService>();

        // Accounting
        services.AddScoped<Accounting.IAccountService, Accounting.AccountService>();
        services.AddScoped<Accounting.IJournalingService, Accounting.JournalingService>();
        services.AddScoped<IPostingService, PostingService>();
        services.AddScoped<IAccountingReports, AccountingReports>();
        services.AddScoped<IPeriodCloseService, PeriodCloseService>();

        // Reports
        services.AddScoped<ISalesReports, SalesReports>();
        services.AddScoped<IInventoryReports, InventoryReports>();
        services.AddScoped<IPartyReports, PartyReports>();
        services.AddScoped<ITreasuryReports, TreasuryReports>();
        services.AddSingleton<IExcelExporter, ExcelExporter>();

        // Dashboard, backup, audit, settings, domain seeding and updates
        services.AddScoped<IDashboardService, DashboardService>();
        services.AddScoped<IBackupService, BackupService>();
        services.AddScoped<IAuditLogService, AuditLogService>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<Business.Configuration.IDomainSeeder, DomainSeeder>();
        services.AddScoped<Business.Updates.IUpdateService, Business.Updates.UpdateService>();

        services.AddSingleton<IHardwareFingerprint, HardwareFingerprint>();
        services.AddScoped<ILicenseService, LicenseService>();
        services.AddSingleton<IArabicTextProcessor, ArabicTextProcessor>();
        services.AddScoped<Business.Printing.IPrinterService, Business.Printing.PrinterService>();
        services.AddScoped<ReceiptRenderer>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ISupplierService, SupplierService>();
        return services;
    }

    public static IServiceCollection AddRalteRelBlazor(this IServiceCollection services)
    {
        services.AddWpfBlazorWebView();
#if DEBUG
        services.AddBlazorWebViewDeveloperTools();
#endif
        services.AddMudServices();
        services.AddTransient<MainWindow>();
        return services;
    }

    public static IServiceCollection AddRalteRelLogging(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        return services;
    }

    public static Serilog.ILogger BuildLogger()
    {
        return new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                AppPaths.LogFile,
                rollingInterval: Serilog.RollingInterval.Day,
                rollOnFileSizeLimit: false,
                fileSizeLimitBytes: 1_073_741_824,  // 1 GB per day
                shared: false,                      // not shared — only this process writes
                flushToDiskInterval: default,
                outputTemplate: "[{Timestamp:HH:mm:ss.fff} {Level:u3}] {SourceContext} :: {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 30)
            .WriteTo.SQLite(
                AppPaths.LogDb,
                tableName: "Events",
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                storeTimestampInUtc: true,
                retentionPeriod: TimeSpan.FromDays(60),
                batchSize: 100,
                maxDatabaseSize: 10,
                rollOver: true)
            .CreateLogger();
    }
}
