/*
 * Declares the printer-profile contract: saved profiles are listed, fetched, created, set as
 * default and deleted, and installed Windows printers are listed by name. A profile is then turned
 * into an IThermalPrinter, or tested by id.
 */
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Printing;
using RalteRel.Printing.EscPos;

namespace RalteRel.Business.Printing;

public interface IPrinterService
{
    /// <summary>
    /// Returns PrinterProfileListItem rows, not full profiles.
    /// </summary>
    Task<List<PrinterProfileListItem>> GetAllAsync(CancellationToken ct = default);
    Task<PrinterProfile> GetDefaultAsync(CancellationToken ct = default);
    Task<PrinterProfile> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Result<Guid>> CreateAsync(CreatePrinterProfileRequest req, CancellationToken ct = default);
    Task<Result> SetDefaultAsync(Guid id, CancellationToken ct = default);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct = default);

    Task<List<string>> ListWindowsPrintersAsync(CancellationToken ct = default);

    /// <summary>
    /// Build is the only synchronous member, and it takes a profile object that GetDefaultAsync or
    /// GetByIdAsync can supply.
    /// </summary>
    IThermalPrinter Build(PrinterProfile profile);
    Task<Result> TestPrintAsync(Guid profileId, CancellationToken ct = default);
}
