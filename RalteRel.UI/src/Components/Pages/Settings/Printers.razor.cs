/*
 * Code-behind for the printer settings page. It loads the saved profiles and installed Windows
 * printer names from the printer service and keeps the state for a create form. Every create,
 * set-default or delete call goes back to the service and then reloads both lists, so the view
 * shows what the service returns. The create form and test print set `_busy` while their calls
 * run. Form errors and test-print outcomes are kept in separate fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Printing;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Printing;

namespace RalteRel.UI.Components.Pages.Settings;

/// <summary>
/// Settings — printer profiles list, create, set-default and delete, plus a
/// "test print" action. The Windows "printer name" dropdown calls
/// <see cref="IPrinterService.ListWindowsPrintersAsync"/> so the cashier
/// can pick from installed queues instead of typing the name.
/// </summary>
[Route("/settings/printers")]
public partial class Printers
{
    [Inject] private ILogger<Printers> Logger { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IPrinterService PrinterSvc { get; set; } = null!;

    /// <summary>
    /// Starts true so the page shows its loading state before the first LoadAsync finishes.
    /// </summary>
    private bool _loading = true;
    private bool _busy;
    private List<PrinterProfileListItem> _rows = new();
    private List<string> _winPrinters = new();
    /// <summary>
    /// Holds only the test-print outcome; create-form errors go to `_formError` instead.
    /// </summary>
    private string? _message;
    private string? _error;

    // ------------------------------------------------------------------
    // Form state
    // ------------------------------------------------------------------

    private bool _formOpen;
    private string _formName = string.Empty;
    private PrinterConnectionType _formConnectionType = PrinterConnectionType.Windows;
    private string _formConnection = string.Empty;
    private int _formPaper = 58;
    private string _formCodepage = "windows-1256";
    private bool _formMakeDefault;
    private string? _formError;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Awaits the two service calls one after the other and replaces both lists outright rather
    /// than merging them.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _rows = await PrinterSvc.GetAllAsync();
        _winPrinters = await PrinterSvc.ListWindowsPrintersAsync();
        _loading = false;
    }

    /// <summary>
    /// Resets every field to the same values as the field initializers, so reopening the form never
    /// keeps earlier input.
    /// </summary>
    private void OpenForm()
    {
        _formName = string.Empty;
        _formConnection = string.Empty;
        _formConnectionType = PrinterConnectionType.Windows;
        _formPaper = 58;
        _formCodepage = "windows-1256";
        // The first profile is preselected as default: with 0 rows this is true, with 3 rows it is
        // false.
        _formMakeDefault = _rows.Count == 0;
        _formError = null;
        _formOpen = true;
    }

    private void CloseForm() => _formOpen = false;

    /// <summary>
    /// On failure the errors are joined with " · ", so errors "A" and "B" show as "A · B", and the
    /// form stays open. The finally block clears `_busy` even if CreateAsync throws, and that
    /// exception still propagates.
    /// </summary>
    private async Task SaveAsync()
    {
        _formError = null;
        _busy = true;
        try
        {
            var request = new CreatePrinterProfileRequest(
                _formName,
                _formConnectionType,
                _formConnection,
                _formPaper,
                _formCodepage,
                _formMakeDefault);
            var result = await PrinterSvc.CreateAsync(request);
            if (!result.Success)
            {
                _formError = string.Join(" · ", result.Errors);
                return;
            }
            _formOpen = false;
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The service result is not inspected here; the list is reloaded either way.
    /// </summary>
    private async Task SetDefault(Guid id)
    {
        await PrinterSvc.SetDefaultAsync(id);
        await LoadAsync();
    }

    private async Task Delete(Guid id)
    {
        await PrinterSvc.DeleteAsync(id);
        await LoadAsync();
    }

    /// <summary>
    /// Submits a test page through the printer service so the cashier can
    /// confirm the Arabic text prints on the receipt before going live.
    /// </summary>
    private async Task TestPrint(Guid id)
    {
        // Clears earlier banners so only this attempt's outcome is shown.
        _message = null;
        _error = null;
        _busy = true;
        try
        {
            var result = await PrinterSvc.TestPrintAsync(id);
            if (result.Success)
            {
                _message = "تم إرسال صفحة الاختبار. تأكد من ظهور النص العربي على الإيصال.";
            }
            else
            {
                _error = string.Join(" · ", result.Errors);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Test print failed.");
            _error = "فشل: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Any other enum value falls back to its ToString name.
    /// </summary>
    private static string ConnectionLabel(PrinterConnectionType t) => t switch
    {
        PrinterConnectionType.Windows => "Windows",
        PrinterConnectionType.Network => "Network",
        PrinterConnectionType.Usb => "USB",
        PrinterConnectionType.Serial => "Serial",
        _ => t.ToString(),
    };
}
