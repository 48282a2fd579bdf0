namespace RalteRel.Core.Entities.Printing;

/// <summary>A receipt printer and how to reach it (queue name, host:port or port name).</summary>
public class PrinterProfile : BaseEntity
{
    public string Name { get; set; } = "";
    public string? Vendor { get; set; }
    public string? Model { get; set; }
    public PrinterConnectionType ConnectionType { get; set; }
    public string ConnectionString { get; set; } = "";
    public int PaperWidthMm { get; set; } = 80;
    public string Codepage { get; set; } = "windows-1256";
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
