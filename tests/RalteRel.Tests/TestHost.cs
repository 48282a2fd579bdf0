using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Core.Abstractions;
using RalteRel.Data;
using RalteRel.UI.Bootstrap;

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

    /// <summary>The program's own registrations (Bootstrap/ServiceConfiguration), less the window's.</summary>
    private static void Register(IServiceCollection services, IConfiguration configuration) =>
        services.AddRalteRelCore().AddRalteRelData(configuration).AddRalteRelBusiness();

    public async ValueTask DisposeAsync()
    {
        _scope.Dispose();
        await _root.DisposeAsync();
    }
}
