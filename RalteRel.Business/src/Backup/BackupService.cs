/*
 * Backs up and restores the SQLite shop database as zip archives, and lists existing backups from
 * their embedded metadata. CreateBackupAsync checkpoints the WAL, writes metadata.json, copies the
 * database files and optionally the imported images into a zip, then reopens the zip to verify it.
 * ListBackupsAsync and GetLastBackupDateAsync read that metadata back. RestoreAsync checks the
 * chosen zip, makes a safety backup through CreateBackupAsync, releases every connection, and then
 * overwrites the database file. All database access goes through the injected context, and
 * RestoreAsync disposes that context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities;
using RalteRel.Data;
using RalteRel.Shared.Constants;

namespace RalteRel.Business.Backup;

public sealed class BackupService : IBackupService
{
    /// <summary>
    /// Written into each backup's metadata and returned as BackupInfo.Version; it is not read from
    /// the assembly.
    /// </summary>
    private const string AppVersion = "1.0.0";

    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    private readonly ILogger<BackupService> _logger;

    public BackupService(RalteRelDbContext db, IClock clock, ILogger<BackupService> logger)
    {
        _db = db;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Creates the folder on every call, so callers such as GetLastBackupDateAsync can list it even
    /// before the first backup.
    /// </summary>
    public string GetDefaultBackupFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "RalteRel", "Backups");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public async Task<Result<BackupInfo>> CreateBackupAsync(BackupOptions options, CancellationToken ct = default)
    {
        // A blank destination fails before any file or database work starts.
        if (string.IsNullOrWhiteSpace(options.Destination))
            return Result<BackupInfo>.Fail("اختر مسار حفظ الباكاب.");

        try
        {
            Directory.CreateDirectory(options.Destination!);

            // WAL checkpoint to ensure .db itself is current.
            await _db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);", ct);

            var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
            var shopNameSafe = SanitizeFileName(settings?.ShopName ?? "RalteRel");
            var now = _clock.UtcNow.ToLocalTime();
            // The name has minute precision, so a second backup to the same folder in the same
            // minute gets the same path, and File.Create below overwrites that zip.
            var fileName = $"RalteRel-{shopNameSafe}-{now:yyyy-MM-dd-HH-mm}.zip";
            var fullPath = Path.Combine(options.Destination!, fileName);

            var dbPath = AppPaths.DatabasePath;
            if (!File.Exists(dbPath))
                return Result<BackupInfo>.Fail("ملف قاعدة البيانات غير موجود.");

            var saleCount = await _db.SaleInvoices.CountAsync(ct);
            var customerCount = await _db.Customers.CountAsync(ct);
            var productCount = await _db.Products.CountAsync(ct);
            // Snapshot size is the sum of three tables, for example 10 invoices, 5 customers and
            // 20 products give 35.
            var rowCount = saleCount + customerCount + productCount;
            var metadata = new BackupMetadata(
                AppVersion,
                settings?.ShopName ?? "—",
                _clock.UtcNow,
                settings?.CurrencyCode ?? "EGP",
                rowCount);

            await using (var fs = File.Create(fullPath))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // metadata.json
                var metaEntry = zip.CreateEntry("metadata.json", CompressionLevel.Optimal);
                await using (var s = metaEntry.Open())
                    await JsonSerializer.SerializeAsync(s, metadata,
                        new JsonSerializerOptions { WriteIndented = true }, ct);

                // data.db (+ WAL + SHM)
                await CopyToZip(zip, dbPath, "data.db", ct);
                // The WAL and SHM files are copied only if they exist; after the checkpoint the
                // WAL is usually empty or absent.
                if (File.Exists(dbPath + "-wal"))
                    await CopyToZip(zip, dbPath + "-wal", "data.db-wal", ct);
                if (File.Exists(dbPath + "-shm"))
                    await CopyToZip(zip, dbPath + "-shm", "data.db-shm", ct);

                // images (optional)
                if (options.IncludeImages)
                {
                    var imgFolder = AppPaths.ImportsPath;
                    if (Directory.Exists(imgFolder))
                        foreach (var f in Directory.EnumerateFiles(imgFolder, "*", SearchOption.AllDirectories))
                        {
                            // Entry names are relative to the imports folder with forward slashes,
                            // so imports\a\b.png becomes images/a/b.png on every platform.
                            var rel = "images/" + Path.GetRelativePath(imgFolder, f).Replace('\\', '/');
                            await CopyToZip(zip, f, rel, ct);
                        }
                }
            }

            // Verify by re-opening the zip read-only.
            try
            {
                // Opening the zip again reads its central directory, which is written when the
                // writing archive is disposed, so a truncated or unfinished file throws here.
                using var check = ZipFile.OpenRead(fullPath);
                if (check.GetEntry("metadata.json") == null || check.GetEntry("data.db") == null)
                {
                    // An incomplete zip is removed so it never appears in the backup list.
                    File.Delete(fullPath);
                    return Result<BackupInfo>.Fail("فشل التحقق من الباكاب.");
                }
            }
            catch
            {
                File.Delete(fullPath);
                return Result<BackupInfo>.Fail("فشل التحقق من الباكاب — الملف تالف.");
            }

            var info = new FileInfo(fullPath);
            _logger.LogInformation("Created backup {Path} ({Size:N0} bytes).", fullPath, info.Length);
            // The returned time is the zip's local last-write time, not the UTC time stored in the
            // metadata.
            return Result<BackupInfo>.Ok(new BackupInfo(
                fullPath, fileName, info.LastWriteTime, info.Length, metadata.ShopName, metadata.Version));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backup creation failed.");
            return Result<BackupInfo>.Fail("حدث خطأ: " + ex.Message);
        }
    }

    public async Task<List<BackupInfo>> ListBackupsAsync(string folder, CancellationToken ct = default)
    {
        if (!Directory.Exists(folder)) return new List<BackupInfo>();
        var result = new List<BackupInfo>();
        // Only the top level of the folder is scanned, and only .zip files are read.
        foreach (var path in Directory.EnumerateFiles(folder, "*.zip"))
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                var entry = zip.GetEntry("metadata.json");
                // Zips without metadata.json are not counted as backups.
                if (entry == null) continue;
                await using var s = entry.Open();
                var info = new FileInfo(path);
                var md = await JsonSerializer.DeserializeAsync<BackupMetadata>(s, cancellationToken: ct);
                if (md is null) continue;
                result.Add(new BackupInfo(path, Path.GetFileName(path), info.LastWriteTime, info.Length,
                    md.ShopName, md.Version));
            }
            catch
            {
                // Skip corrupt entries silently; listing shouldn't fail.
            }
        }
        // Sorted newest first by file write time, so FirstOrDefault gives the latest backup.
        return result.OrderByDescending(b => b.CreatedAt).ToList();
    }

    public async Task<Result> RestoreAsync(string backupPath, CancellationToken ct = default)
    {
        if (!File.Exists(backupPath))
            return Result.Fail("ملف الباكاب غير موجود.");

        try
        {
            // Validate before touching anything.
            using (var zipCheck = ZipFile.OpenRead(backupPath))
            {
                // Both required entries are checked before the safety backup or any file change.
                if (zipCheck.GetEntry("metadata.json") == null || zipCheck.GetEntry("data.db") == null)
                    return Result.Fail("ملف الباكاب غير صحيح.");
            }

            // Pre-restore safety snapshot to a separate temp location (zipped).
            var safetyTmp = Path.Combine(
                Path.GetTempPath(),
                $"RalteRel-pre-restore-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            // Without its safety copy the current database is not overwritten.
            var safety = await CreateBackupAsync(new BackupOptions(Path.GetDirectoryName(safetyTmp)!, true), ct);
            // The safety backup's errors are returned unchanged, and the live database is left as
            // it was.
            if (!safety.Success) return Result.Fail(safety.Errors);

            // Close EF connection, and the pooled ones that still hold the files, so we can swap files.
            await _db.Database.CloseConnectionAsync();
            await _db.DisposeAsync();
            // Clearing the pools closes the pooled SQLite handles that would otherwise keep the
            // database, WAL and SHM files open and block the delete and overwrite below.
            SqliteConnection.ClearAllPools();

            var dbPath = AppPaths.DatabasePath;
            // Removing the current WAL and SHM keeps pages from the replaced database from being
            // applied to the restored file.
            if (File.Exists(dbPath + "-wal")) File.Delete(dbPath + "-wal");
            if (File.Exists(dbPath + "-shm")) File.Delete(dbPath + "-shm");

            using (var zip = ZipFile.OpenRead(backupPath))
            {
                var entry = zip.GetEntry("data.db")!;
                await using var src = entry.Open();
                // File.Create truncates the existing database, so the restored file holds only the
                // bytes of the zipped data.db; pages written after its checkpoint come back from the
                // zipped WAL.
                await using var dst = File.Create(dbPath);
                await src.CopyToAsync(dst, ct);
                // The WAL is extracted only if the backup contains one. No SHM file is written
                // back.
                zip.GetEntry("data.db-wal")?.ExtractToFile(dbPath + "-wal", true);
            }

            _logger.LogInformation("Restored database from {Path}.", backupPath);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restore failed.");
            return Result.Fail("فشل الاستعادة: " + ex.Message);
        }
    }

    public async Task<DateTime?> GetLastBackupDateAsync(CancellationToken ct = default)
    {
        var folder = GetDefaultBackupFolder();
        var list = await ListBackupsAsync(folder, ct);
        return list.FirstOrDefault()?.CreatedAt;
    }

    /// <summary>
    /// FileShare.ReadWrite lets the source be read while SQLite or another process still has it
    /// open for writing.
    /// </summary>
    private static async Task CopyToZip(ZipArchive zip, string sourcePath, string entryName, CancellationToken ct)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        await using var dst = entry.Open();
        await src.CopyToAsync(dst, ct);
    }

    private static string SanitizeFileName(string name)
    {
        // Each character that is invalid in a file name becomes a dash, so "Shop/A" becomes
        // "Shop-A".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
        // A name that ends up blank falls back to "RalteRel" so the zip name always has a shop part.
        return string.IsNullOrWhiteSpace(name) ? "RalteRel" : name;
    }
}
