/*
 * How a printer is reached; PrinterService.Build sends Windows and Usb through the spooler.
 */
namespace RalteRel.Core.Entities.Printing;

public enum PrinterConnectionType
{
    Windows,
    Network,
    Usb,
    Serial
}
