/*
 * Holds the aging page's supplier-mode flag and its loaded report.
 */
namespace RalteRel.UI.Components.Pages.Reports;

public partial class Aging : Microsoft.AspNetCore.Components.ComponentBase
{
    private bool _isSupplier;
    private RalteRel.Reports.Parties.AgingReport _report = default!;
}
