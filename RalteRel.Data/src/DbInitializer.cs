using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Data.Seeding;

namespace RalteRel.Data;

/// <summary>
/// Brings the database up to date at start-up: applies the migrations, then the system and
/// accounting seeds (both idempotent), and the sample data when asked.
/// </summary>
public sealed class DbInitializer
{
    private readonly RalteRelDbContext _db;
    private readonly SystemSeeder _systemSeeder;
    private readonly AccountingSeeder _accountingSeeder;
    private readonly SampleDataSeeder _sampleDataSeeder;
    private readonly ILogger<DbInitializer> _logger;

    public DbInitializer(
        RalteRelDbContext db,
        SystemSeeder systemSeeder,
        AccountingSeeder accountingSeeder,
        SampleDataSeeder sampleDataSeeder,
        ILogger<DbInitializer> logger)
    {
        _db = db;
        _systemSeeder = systemSeeder;
        _accountingSeeder = accountingSeeder;
        _sampleDataSeeder = sampleDataSeeder;
        _logger = logger;
    }

    public async Task RunAsync(bool seedSamples, CancellationToken ct = default)
    {
        await _db.Database.MigrateAsync(ct);
        // Backups copy the -wal/-shm files beside the database.
        await _db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", ct);

        // The chart of accounts reads the currency from the settings row.
        await _systemSeeder.SeedAsync(ct);
        await _accountingSeeder.SeedAsync(ct);
        if (seedSamples)
            await _sampleDataSeeder.SeedAsync(ct);

        _logger.LogInformation("Database ready (samples: {SeedSamples}).", seedSamples);
    }
}
