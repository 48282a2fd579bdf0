/*
 * Creates a supplier on "/suppliers/new" or edits one on "/suppliers/{id}/edit", behind the
 * "Suppliers.Edit" permission. When an Id is routed in, `OnInitializedAsync` copies that supplier
 * into six string fields. These fields are bound to the inputs drawn by `RenderField`. Submitting
 * runs `SaveAsync`, which builds a create or update request from the fields. Service errors, or a
 * generic message after any exception, are collected in `_errors` and shown above the buttons. On
 * success the page navigates to the supplier's detail page. `_saving` disables inputs and buttons
 * while a save is in progress.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Parties;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Suppliers;

/// <summary>
/// Dual-mode supplier form: creates when
/// <see cref="Id"/> is null, edits otherwise.
/// </summary>
[Route("/suppliers/new")]
[Route("/suppliers/{Id:guid}/edit")]
public class SupplierForm : ComponentBase
{
    /// <summary>
    /// Filled only by the edit route; the "/suppliers/new" route leaves it null, which is what
    /// makes `IsNew` true.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    [Inject] private NavigationManager         Nav       { get; set; } = default!;
    [Inject] private ISupplierService          Suppliers { get; set; } = default!;
    [Inject] private ILogger<SupplierForm>     Logger    { get; set; } = default!;

    private bool  _loading = true;
    private bool  _saving  = false;
    /// <summary>
    /// Cleared at the start of each save, so only the latest attempt's messages are shown.
    /// </summary>
    private readonly List<string> _errors = new();

    /// <summary>
    /// Each field is a non-null string so the inputs always bind to a value; blanks become null
    /// only when a request is built.
    /// </summary>
    private string _code    = string.Empty;
    private string _name    = string.Empty;
    private string _phone   = string.Empty;
    private string _address = string.Empty;
    private string _bank    = string.Empty;
    private string _notes   = string.Empty;

    private bool IsNew => Id is null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, IsNew ? "مورد جديد" : "تعديل مورد");
            title.AddMarkupContent(3, " — مدير إكس");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Suppliers.Edit");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mx-page-header");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "mx-page-title");
        builder.AddContent(11, IsNew ? "مورد جديد" : "تعديل مورد");
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "mx-button-secondary");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddMarkupContent(16, "رجوع");
        builder.CloseElement();
        builder.CloseElement();

        if (_loading)
        {
            builder.AddMarkupContent(17, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        builder.OpenElement(18, "form");
        // Preventing the default stops the browser from doing a native form post, so only
        // `SaveAsync` handles the submit.
        builder.AddAttribute(19, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
        builder.AddEventPreventDefaultAttribute(20, "onsubmit", true);
        builder.AddAttribute(21, "class", "mx-card");
        builder.AddAttribute(22, "style", "display:flex; flex-direction:column;");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "mx-form-grid");
        // Arguments are label, input type, maxlength, left-to-right direction, whether the field
        // spans the full grid row, current value and setter; only the phone field gets a
        // placeholder.
        RenderField(builder, 25, "الكود (اختياري)",              "text", 40,   ltr: true,  fullRow: false, _code,    v => _code = v);
        RenderField(builder, 26, "الاسم",                         "text", 200,  ltr: false, fullRow: false, _name,    v => _name = v);
        RenderField(builder, 27, "الهاتف",                        "tel",  20,   ltr: true,  fullRow: false, _phone,   v => _phone = v, "+201012345678");
        RenderField(builder, 28, "بيانات البنك (IBAN/Account)",  "text", 500,  ltr: true,  fullRow: false, _bank,    v => _bank = v);
        RenderField(builder, 29, "العنوان",                       "text", 500,  ltr: false, fullRow: true,  _address, v => _address = v);
        RenderField(builder, 30, "ملاحظات",                       "text", 1000, ltr: false, fullRow: true,  _notes,   v => _notes = v);
        builder.CloseElement();

        if (_errors.Count > 0)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "mx-error-card");
            builder.AddAttribute(33, "style", "margin-top: 16px;");
            foreach (var error in _errors)
            {
                builder.OpenElement(34, "div");
                builder.AddContent(35, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "mx-form-actions");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "class", "mx-button-secondary");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        // A false bool attribute is omitted from the element, so the buttons are disabled only
        // while `_saving` is true.
        builder.AddAttribute(42, "disabled", _saving);
        builder.AddMarkupContent(43, "إلغاء");
        builder.CloseElement();
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "submit");
        builder.AddAttribute(46, "class", "mx-button-primary");
        builder.AddAttribute(47, "disabled", _saving);
        builder.AddContent(48, _saving ? "جاري الحفظ…" : "حفظ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each call opens its own region, so the inner sequences 0–12 repeat safely across the six
    /// fields.
    /// </summary>
    private void RenderField(RenderTreeBuilder builder, int region, string label, string type, int maxLength,
        bool ltr, bool fullRow, string value, Action<string> setter, string? placeholder = null)
    {
        builder.OpenRegion(region);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-form-field");
        if (fullRow)
        {
            // Spans from the first to the last grid column, giving the field a row of its own.
            builder.AddAttribute(2, "style", "grid-column: 1 / -1;");
        }
        builder.OpenElement(3, "label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", type);
        builder.AddAttribute(7, "maxlength", maxLength.ToString(CultureInfo.InvariantCulture));
        if (ltr)
        {
            builder.AddAttribute(8, "dir", "ltr");
        }
        builder.AddAttribute(9, "disabled", _saving);
        if (placeholder is not null)
        {
            builder.AddAttribute(10, "placeholder", placeholder);
        }
        builder.AddAttribute(11, "value", BindConverter.FormatValue(value));
        // The binder calls the field's setter on every keystroke, so the backing string always
        // matches the input without a separate sync step.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Unwraps the nullable Id. If the supplier is not found, the fields stay empty and the
        // form still works in edit mode with that Id.
        if (Id is { } id)
        {
            var existing = await Suppliers.GetByIdAsync(id);
            if (existing is not null)
            {
                _code    = existing.Code;
                _name    = existing.NameAr;
                // Null optional values become empty strings so the bound inputs never receive
                // null.
                _phone   = existing.Phone     ?? string.Empty;
                _address = existing.Address   ?? string.Empty;
                _bank    = existing.BankInfo  ?? string.Empty;
                _notes   = existing.Notes     ?? string.Empty;
            }
        }
        // Set in every case, including create mode and a missing supplier, so the form replaces
        // the loading text.
        _loading = false;
    }

    private async Task SaveAsync()
    {
        _errors.Clear();
        _saving = true;
        try
        {
            if (IsNew)
            {
                // On create, a blank code is sent as null, while the name is sent as typed without
                // trimming.
                var req = new CreateSupplierRequest(
                    Code:    NullIfBlank(_code),
                    NameAr:  _name,
                    Phone:   NullIfBlank(_phone),
                    Address: NullIfBlank(_address),
                    BankInfo: NullIfBlank(_bank),
                    Notes:    NullIfBlank(_notes));
                var created = await Suppliers.CreateAsync(req);
                if (!created.Success)
                {
                    _errors.AddRange(created.Errors);
                    return;
                }
                // `created.Value` is used as the new supplier's id in the detail URL.
                Nav.NavigateTo($"/suppliers/{created.Value}");
                return;
            }

            // On update, the code is sent as typed, not passed through `NullIfBlank`. `Id!.Value`
            // is reached only when `IsNew` is false, so `Id` has a value here.
            var upd = new UpdateSupplierRequest(
                Id:      Id!.Value,
                Code:    _code,
                NameAr:  _name,
                Phone:   NullIfBlank(_phone),
                Address: NullIfBlank(_address),
                BankInfo: NullIfBlank(_bank),
                Notes:    NullIfBlank(_notes));
            var result = await Suppliers.UpdateAsync(upd);
            if (!result.Success)
            {
                _errors.AddRange(result.Errors);
                return;
            }
            Nav.NavigateTo($"/suppliers/{Id.Value}");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Save supplier failed.");
            _errors.Add("حدث خطأ أثناء الحفظ.");
        }
        finally
        {
            // Runs after the early returns and after exceptions too, so the buttons and inputs are
            // always re-enabled.
            _saving = false;
        }
    }

    /// <summary>
    /// Example: "  abc " becomes "abc", while "" or "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private void Cancel() => Nav.NavigateTo("/suppliers");
}
