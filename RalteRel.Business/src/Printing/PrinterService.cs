/*
 * Manages receipt-printer profiles in the database and turns one into a working printer. Reads are
 * no-tracking; writes change tracked profiles and save once, with ClearDefaultAsync unmarking
 * current defaults inside that same save so only the chosen default stays marked. Build maps the
 * connection type to a transport wrapped in an EscPosPrinter, and TestPrintAsync builds one and
 * renders a sample page through ReceiptRenderer.
 */
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Printing;
using RalteRel.Data;
using RalteRel.Printing.Arabic;
using RalteRel.Printing.EscPos;
using RalteRel.Printing.Exceptions;
using RalteRel.Printing.Renderers;
using RalteRel.Printing.Transports;

namespace RalteRel.Business.Printing;

/// <summary>
/// Printer profiles in the database; at most one is the default. GetDefaultAsync falls back to the
/// first profile by name when none is marked default.
/// </summary>
public sealed class PrinterService : IPrinterService
{
    private readonly RalteRelDbContext _db;
    private readonly IArabicTextProcessor _arabic;
    private readonly ReceiptRenderer _renderer;

    public PrinterService(RalteRelDbContext db, IArabicTextProcessor arabic, ReceiptRenderer renderer)
    {
        _db = db;
        _arabic = arabic;
        _renderer = renderer;
    }

    public Task<List<PrinterProfileListItem>> GetAllAsync(CancellationToken ct = default) =>
        _db.PrinterProfiles.AsNoTracking().OrderBy(p => p.Name)
            .Select(p => new PrinterProfileListItem(p.Id, p.Name, p.Vendor, p.Model, p.ConnectionType,
                p.ConnectionString, p.PaperWidthMm, p.Codepage, p.IsDefault, p.IsActive))
            .ToListAsync(ct);

    /// <summary>
    /// Profiles with IsDefault true sort before false ones; FirstAsync throws
    /// InvalidOperationException when there is no profile at all.
    /// </summary>
    public Task<PrinterProfile> GetDefaultAsync(CancellationToken ct = default) =>
        _db.PrinterProfiles.AsNoTracking().OrderByDescending(p => p.IsDefault).ThenBy(p => p.Name).FirstAsync(ct);

    /// <summary>
    /// SingleAsync throws when no profile has this id, so callers get an exception rather than a
    /// failed Result.
    /// </summary>
    public Task<PrinterProfile> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.PrinterProfiles.AsNoTracking().SingleAsync(p => p.Id == id, ct);

    public async Task<Result<Guid>> CreateAsync(CreatePrinterProfileRequest req, CancellationToken ct = default)
    {
        // Both checks run before any default is cleared, so a refused request changes nothing.
        if (string.IsNullOrWhiteSpace(req.Name)) return Result<Guid>.Fail("اسم الطابعة مطلوب.");
        if (string.IsNullOrWhiteSpace(req.ConnectionString)) return Result<Guid>.Fail("بيانات الاتصال مطلوبة.");

        // Clearing only edits tracked rows; the save below commits the cleared flags and the new
        // profile together.
        if (req.MakeDefault) await ClearDefaultAsync(ct);
        var profile = new PrinterProfile
        {
            Name = req.Name.Trim(),
            ConnectionType = req.ConnectionType,
            ConnectionString = req.ConnectionString.Trim(),
            PaperWidthMm = req.PaperWidthMm,
            Codepage = req.Codepage,
            IsDefault = req.MakeDefault
        };
        _db.PrinterProfiles.Add(profile);
        await _db.SaveChangesAsync(ct);
        return Result<Guid>.Ok(profile.Id);
    }

    public async Task<Result> SetDefaultAsync(Guid id, CancellationToken ct = default)
    {
        var profile = await _db.PrinterProfiles.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (profile is null) return Result.Fail("الطابعة غير موجودة.");
        // Clearing must come before setting the flag: the context hands back this same tracked
        // instance among the defaults, so clearing afterwards would unset the chosen profile too.
        await ClearDefaultAsync(ct);
        profile.IsDefault = true;
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var profile = await _db.PrinterProfiles.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (profile is null) return Result.Fail("الطابعة غير موجودة.");
        // PrinterProfile is not soft-deletable, so the row goes; if it was the default,
        // GetDefaultAsync falls back to the first by name.
        _db.PrinterProfiles.Remove(profile);
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    public Task<List<string>> ListWindowsPrintersAsync(CancellationToken ct = default) =>
        Task.FromResult(WindowsSpoolerTransport.ListPrinters());

    public IThermalPrinter Build(PrinterProfile profile)
    {
        // Windows, Usb and any other value go to the spooler transport, which reads
        // ConnectionString as a queue name.
        IPrinterTransport transport = profile.ConnectionType switch
        {
            PrinterConnectionType.Network => new NetworkTransport(profile.ConnectionString),
            PrinterConnectionType.Serial => new SerialTransport(profile.ConnectionString),
            _ => new WindowsSpoolerTransport(profile.ConnectionString), // Windows and Usb: a spooler queue
        };
        // The caller owns the returned printer and must dispose it, as TestPrintAsync does with
        // await using.
        return new EscPosPrinter(transport, _arabic, profile.Codepage);
    }

    /// <summary>Prints a short page with Arabic text, so the cashier can check the codepage.</summary>
    public async Task<Result> TestPrintAsync(Guid profileId, CancellationToken ct = default)
    {
        var profile = await _db.PrinterProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == profileId, ct);
        if (profile is null) return Result.Fail("الطابعة غير موجودة.");
        try
        {
            // await using disposes the printer before either result is returned, also when an
            // exception is caught.
            await using var printer = Build(profile);
            await _renderer.RenderAsync(printer,
            [
                new ReceiptLine("صفحة اختبار", new TextStyle(PrinterAlignment.Center, Bold: true, DoubleHeight: true)),
                new ReceiptLine(profile.Name, new TextStyle(PrinterAlignment.Center)),
                new ReceiptLine("مرحباً — النص العربي يظهر بشكل صحيح"),
                new ReceiptLine($"{profile.PaperWidthMm} mm · {profile.Codepage} · 0123456789"),
            ], ct);
            return Result.Ok();
        }
        catch (Exception ex) when (ex is PrinterException or SocketException or IOException)
        {
            // Only printer, socket and I/O errors become a failed Result carrying the message; any
            // other exception propagates.
            return Result.Fail(ex.Message);
        }
    }

    private async Task ClearDefaultAsync(CancellationToken ct)
    {
        // Does not save; the caller's SaveChangesAsync persists the cleared flags.
        foreach (var p in await _db.PrinterProfiles.Where(p => p.IsDefault).ToListAsync(ct))
            p.IsDefault = false;
    }
}
