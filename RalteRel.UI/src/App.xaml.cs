/*
 * Starts the WPF application. It creates the app folders, configures Serilog, then builds and
 * starts a generic host with the app's service registrations. It then initializes the database in
 * a scope and shows the main window resolved from the container. MainWindow reads App.Services in
 * its constructor, so the window can only be resolved after AppHost is assigned. On exit the host
 * is stopped and disposed and the log is flushed, while unhandled exceptions are logged and
 * written as crash report files.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RalteRel.Data;
using RalteRel.Shared.Constants;
using RalteRel.UI.Bootstrap;
using Serilog;

namespace RalteRel.UI;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Assigned once in OnStartup; until then, reading Services dereferences null.
    /// </summary>
    public static IHost AppHost { get; private set; } = null!;
    public static IServiceProvider Services => AppHost.Services;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        AppPaths.EnsureAllExist();

        Log.Logger = ServiceConfiguration.BuildLogger();
        Log.Information("RalteRel starting. AppData={AppData}", AppPaths.AppDataRoot);

        AppHost = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureAppConfiguration((_, cfg) =>
            {
                cfg.SetBasePath(AppContext.BaseDirectory);
                // A missing appsettings.json is allowed, so the host still starts with its default
                // configuration sources.
                cfg.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
            })
            .ConfigureServices((ctx, services) =>
                services
                    .AddRalteRelLogging(ctx.Configuration)
                    .AddRalteRelCore()
                    .AddRalteRelData(ctx.Configuration)
                    .AddRalteRelBusiness()
                    .AddRalteRelBlazor())
            .Build();

        // Blocks the UI thread until hosted services have started, before the database or window
        // are touched.
        AppHost.StartAsync().GetAwaiter().GetResult();

        // Matches the flag anywhere in the command line and ignores case, so --SEED-SAMPLES also
        // enables sample seeding.
        var seedSamples = System.Linq.Enumerable.Any(e.Args, a =>
            string.Equals(a, "--seed-samples", StringComparison.OrdinalIgnoreCase));

        // A dedicated scope lets DbInitializer and any scoped dependencies it resolves be disposed
        // once initialization finishes.
        using (var scope = AppHost.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<DbInitializer>().RunAsync(seedSamples).GetAwaiter().GetResult();
        }

        // These are registered after database initialization, so exceptions thrown earlier in
        // OnStartup reach neither handler.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        var mainWindow = AppHost.Services.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;
        mainWindow.Show();
        base.OnStartup(e);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        try
        {
            // Failures while stopping are only logged. The finally block still disposes the host
            // and flushes the log, and it flushes last so this warning is written.
            AppHost.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error stopping host");
        }
        finally
        {
            AppHost.Dispose();
            Log.CloseAndFlush();
        }

        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "Unhandled UI exception");
        WriteCrashReport(e.Exception, "UI");
        // Marks the exception handled so the application keeps running instead of shutting down.
        e.Handled = true;
        System.Windows.MessageBox.Show(
            "حدث خطأ غير متوقع وتم تسجيله في مجلد التقارير. لن تفقد بياناتك.\nإذا استمرت المشكلة، أعد تشغيل البرنامج.",
            "مدير إكس",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Throw objects that are not Exception instances are ignored; this handler cannot stop the
        // process from terminating.
        if (e.ExceptionObject is Exception ex)
        {
            Log.Fatal(ex, "Unhandled domain exception. Terminating={IsTerminating}", e.IsTerminating);
            WriteCrashReport(ex, "Domain");
        }
    }

    /// <summary>
    /// Writes a crash report to the CrashReports folder with full exception details,
    /// version, OS, and working-set snapshot. Best-effort — if this fails we don't
    /// want to re-throw inside the crash handler.
    /// </summary>
    private static void WriteCrashReport(Exception ex, string source)
    {
        try
        {
            // The stamp has one-second resolution, so two reports in the same second share a file
            // name and the later one overwrites the earlier.
            var stamp = System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var path  = System.IO.Path.Combine(AppPaths.CrashReportsPath, $"crash-{stamp}.txt");
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
            // The working set is converted with integer division, e.g. 157,286,400 bytes becomes
            // 150 MB.
            var body = $"""
                RalteRel crash report
                Source:     {source}
                Version:    {version}
                OS:         {System.Environment.OSVersion}
                Time:       {System.DateTime.Now:O}
                WorkingSet: {System.Environment.WorkingSet / 1024 / 1024} MB
                Cores:      {System.Environment.ProcessorCount}

                --- Exception ---
                {ex}
                """;
            System.IO.File.WriteAllText(path, body);
        }
        catch { /* swallow — crash reporter must never throw */ }
    }
}
