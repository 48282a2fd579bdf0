/*
 * Declares two immutable printer-profile records: a flat list row carrying connection, paper
 * width, codepage and default/active flags, and a create request.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities;
using RalteRel.Core.Entities.Printing;
using RalteRel.Data;
using RalteRel.Printing.Exceptions;
using RalteRel.Printing.Renderers;
using RalteRel.Printing.Transports;

namespace RalteRel.Business.Printing;

public sealed record PrinterProfileListItem(
    Guid Id, string Name, string? Vendor, string? Model,
    PrinterConnectionType ConnectionType, string ConnectionString,
    int PaperWidthMm, string Codepage, bool IsDefault, bool IsActive);

/// <summary>
/// Has no Id, Vendor, Model or IsActive field, so a caller cannot supply those when creating a
/// profile.
/// </summary>
public sealed record CreatePrinterProfileRequest(
    string Name, PrinterConnectionType ConnectionType, string ConnectionString,
    int PaperWidthMm, string Codepage, bool MakeDefault);
