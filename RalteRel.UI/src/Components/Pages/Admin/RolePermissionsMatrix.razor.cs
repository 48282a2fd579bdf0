/*
 * Renders an admin page that lists every permission, grouped by module, as a checkbox grid and
 * lets the user change which ones a single role holds. OnInitializedAsync loads the role, all
 * permissions and the role's current grants into _role, _modules and _selected. The render code
 * only reads those fields, and the checkboxes and bulk buttons edit only the in-memory _selected
 * set. Nothing is written until SaveAsync diffs _selected against the stored rows, removes and
 * adds the difference, and then calls PermissionSvc.InvalidateAll. Cancel and the back button
 * navigate away, so unsaved edits are dropped.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities.Identity;
using RalteRel.Data;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Admin;

/// <summary>
/// The guid constraint means a URL whose last segment is not a GUID does not match this page at
/// all.
/// </summary>
[Route("/admin/roles/{Id:guid}")]
public class RolePermissionsMatrix : ComponentBase
{
    /// <summary>
    /// Bound from the route and used in every query, and as RoleId on each row the save adds.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    [Inject] private ILogger<RolePermissionsMatrix> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPermissionService PermissionSvc { get; set; } = default!;
    /// <summary>
    /// Loading queries use AsNoTracking, so at save time the change tracker holds only the rows
    /// SaveAsync itself loads or adds.
    /// </summary>
    [Inject] private RalteRelDbContext Db { get; set; } = default!;

    /// <summary>
    /// Maps a permission code's prefix to its card heading. Prefixes not listed fall back to the
    /// prefix itself, so a code "Audit.View" gets the heading "Audit".
    /// </summary>
    private static readonly Dictionary<string, string> ModuleLabels = new()
    {
        ["Sales"] = "المبيعات",
        ["Inventory"] = "المخزون",
        ["Customers"] = "العملاء",
        ["Suppliers"] = "الموردين",
        ["Treasury"] = "الخزينة",
        ["Reports"] = "التقارير",
        ["Settings"] = "الإعدادات",
        ["Users"] = "المستخدمون",
        ["Backup"] = "النسخ الاحتياطي",
        ["License"] = "الترخيص",
    };

    /// <summary>
    /// Starts true so the render made while OnInitializedAsync is still awaiting shows the loading
    /// message, not the not-found card for the still-null _role.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    /// <summary>
    /// Set only after a successful save and cleared by every edit, so the success banner shows only
    /// while the checkboxes match what was stored.
    /// </summary>
    private bool _savedJustNow;
    private Role? _role;
    private List<ModuleGroup> _modules = new();
    /// <summary>
    /// Ids of the permissions currently checked for the role. It drives each checkbox's checked
    /// state and the save diff, and as a set it makes SelectAll on already-checked items a no-op.
    /// </summary>
    private HashSet<Guid> _selected = new();
    private readonly List<string> _errors = new();

    /// <summary>
    /// Code is the prefix before the first dot, NameAr the heading text, and Permissions the
    /// module's permissions sorted by Code.
    /// </summary>
    private sealed record ModuleGroup(string Code, string NameAr, IReadOnlyList<Permission> Permissions);

    /// <summary>
    /// Sequence numbers are hand-written constants tied to each source position so the renderer can
    /// match frames between renders. Numbers inside loops repeat on every iteration as the diffing
    /// expects, and renumbering one position requires keeping them increasing in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "صلاحيات الدور — مدير إكس");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // The whole page body is handed to RequirePermission as its ChildContent together with the
        // code "Users.Manage".
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Users.Manage");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder content)
    {
        content.OpenElement(7, "div");
        content.AddAttribute(8, "class", "mx-page-header");
        content.OpenElement(9, "div");
        content.OpenElement(10, "h1");
        content.AddAttribute(11, "class", "mx-page-title");
        content.AddContent(12, _role?.NameAr ?? "الدور");
        content.CloseElement();
        content.AddMarkupContent(13, "\n            ");
        content.OpenElement(14, "p");
        content.AddAttribute(15, "style", "color: var(--mx-steel-300); margin: 6px 0 0 0;");
        content.AddContent(16, _role?.Description ?? "اختر الصلاحيات الممنوحة لهذا الدور.");
        content.CloseElement();
        content.CloseElement();
        content.AddMarkupContent(17, "\n        ");
        content.OpenElement(18, "button");
        content.AddAttribute(19, "type", "button");
        content.AddAttribute(20, "class", "mx-button-secondary");
        content.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        content.AddMarkupContent(22, "رجوع");
        content.CloseElement();
        content.CloseElement();

        // Returns after the header is emitted, so the back button is present even while loading or
        // when the role is missing.
        if (_loading)
        {
            content.AddMarkupContent(23, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        if (_role is null)
        {
            content.AddMarkupContent(24, "<div class=\"mx-error-card\">الدور غير موجود.</div>");
            return;
        }

        content.OpenElement(25, "div");
        content.AddAttribute(26, "style", "display:flex; flex-direction:column; gap: 16px;");

        // Each iteration's module variable is captured separately by the button lambdas below, so
        // each card's buttons act only on that card's permissions.
        foreach (var module in _modules)
        {
            content.OpenElement(27, "div");
            content.AddAttribute(28, "class", "mx-card");

            content.OpenElement(29, "div");
            content.AddAttribute(30, "style", "display:flex; align-items:center; justify-content:space-between; margin-bottom: 12px;");
            content.OpenElement(31, "h3");
            content.AddAttribute(32, "style", "font-family: var(--mx-font-display); font-weight: var(--mx-fw-bold);\n                                   font-size: var(--mx-text-lg); color: var(--mx-paper); margin:0;");
            content.AddContent(33, module.NameAr);
            content.CloseElement();
            content.AddMarkupContent(34, "\n                        ");
            content.OpenElement(35, "div");
            content.AddAttribute(36, "style", "display:flex; gap: 8px;");
            content.OpenElement(37, "button");
            content.AddAttribute(38, "type", "button");
            content.AddAttribute(39, "class", "mx-button-secondary");
            content.AddAttribute(40, "style", "padding: 4px 10px; font-size: 12px;");
            content.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAll(module)));
            content.AddMarkupContent(42, "\n                                حدد الكل\n                            ");
            content.CloseElement();
            content.AddMarkupContent(43, "\n                            ");
            content.OpenElement(44, "button");
            content.AddAttribute(45, "type", "button");
            content.AddAttribute(46, "class", "mx-button-secondary");
            content.AddAttribute(47, "style", "padding: 4px 10px; font-size: 12px;");
            content.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearAll(module)));
            content.AddMarkupContent(49, "\n                                أزل الكل\n                            ");
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(50, "\n                    ");

            content.OpenElement(51, "div");
            content.AddAttribute(52, "style", "display:grid; grid-template-columns: repeat(auto-fill, minmax(260px, 1fr)); gap: 8px;");
            foreach (var p in module.Permissions)
            {
                content.OpenElement(53, "label");
                content.AddAttribute(54, "class", "mx-auth-checkbox");
                content.AddAttribute(55, "style", "color: var(--mx-paper); padding: 6px 8px; border-radius: 6px;");
                content.OpenElement(56, "input");
                content.AddAttribute(57, "type", "checkbox");
                // Recomputed from _selected on every render, which is how SelectAll and ClearAll
                // update the boxes without any per-checkbox state.
                content.AddAttribute(58, "checked", _selected.Contains(p.Id));
                // The checkbox change event carries a bool in Value, which Toggle uses to add or
                // remove the Id.
                content.AddAttribute(59, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(p.Id, (bool)e.Value!)));
                content.CloseElement();
                content.AddMarkupContent(60, "\n                                ");
                content.OpenElement(61, "span");
                content.AddAttribute(62, "style", "display:flex; flex-direction:column; gap:2px;");
                content.OpenElement(63, "span");
                content.AddContent(64, p.NameAr);
                content.CloseElement();
                content.AddMarkupContent(65, "\n                                    ");
                content.OpenElement(66, "span");
                content.AddAttribute(67, "style", "font-size: 11px; color: var(--mx-steel-400); font-family: var(--mx-font-mono);");
                content.AddContent(68, p.Code);
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();

            content.CloseElement();
        }

        if (_errors.Count > 0)
        {
            content.OpenElement(69, "div");
            content.AddAttribute(70, "class", "mx-error-card");
            foreach (var error in _errors)
            {
                content.OpenElement(71, "div");
                content.AddContent(72, error);
                content.CloseElement();
            }
            content.CloseElement();
        }

        if (_savedJustNow)
        {
            content.AddMarkupContent(73, "<div class=\"mx-card\" style=\"background: var(--mx-success-soft); color: #B8E6C8; border-color: rgba(45,122,74,0.4);\">\n                    تم حفظ الصلاحيات.\n                </div>");
        }

        content.OpenElement(74, "div");
        content.AddAttribute(75, "class", "mx-form-actions");
        content.AddAttribute(76, "style", "position: sticky; bottom: 0; background: var(--mx-navy-900); padding: 12px 0;");
        content.OpenElement(77, "button");
        content.AddAttribute(78, "type", "button");
        content.AddAttribute(79, "class", "mx-button-secondary");
        content.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        // Both buttons are disabled while _saving, so a second save or a navigation cannot start
        // while SaveAsync is awaiting.
        content.AddAttribute(81, "disabled", _saving);
        content.AddMarkupContent(82, "إلغاء");
        content.CloseElement();
        content.AddMarkupContent(83, "\n                ");
        content.OpenElement(84, "button");
        content.AddAttribute(85, "type", "button");
        content.AddAttribute(86, "class", "mx-button-primary");
        content.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        content.AddAttribute(88, "disabled", _saving);
        content.AddContent(89, _saving ? "جاري الحفظ…" : "حفظ");
        content.CloseElement();
        content.CloseElement();

        content.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // An unknown Id yields null here, and the method stops with _loading cleared so the
        // not-found card renders.
        _role = await Db.Roles.AsNoTracking().FirstOrDefaultAsync(r => r.Id == Id);
        if (_role is null)
        {
            _loading = false;
            return;
        }

        var perms = await Db.Permissions.AsNoTracking().OrderBy(p => p.Code).ToListAsync();
        // Groups by text before the first dot: "Sales.Create" and "Sales.Invoices.Void" both go to
        // "Sales", and a code with no dot such as "Backup" forms a group keyed "Backup". Groups
        // and the permissions within them are both ordered by code.
        _modules = perms
            .GroupBy(p => p.Code.Split('.', 2)[0])
            .OrderBy(g => g.Key)
            .Select(g => new ModuleGroup(
                g.Key,
                ModuleLabels.GetValueOrDefault(g.Key, g.Key),
                g.OrderBy(p => p.Code).ToList()))
            .ToList();

        // Only the PermissionId column is read, giving the role's currently stored grants.
        var rolePerms = await Db.RolePermissions.AsNoTracking()
            .Where(rp => rp.RoleId == Id)
            .Select(rp => rp.PermissionId)
            .ToListAsync();
        _selected = rolePerms.ToHashSet();

        _loading = false;
    }

    /// <summary>
    /// Any edit clears _savedJustNow, hiding the success banner until the next save.
    /// </summary>
    private void Toggle(Guid permissionId, bool isOn)
    {
        if (isOn) _selected.Add(permissionId);
        else _selected.Remove(permissionId);
        _savedJustNow = false;
    }

    private void SelectAll(ModuleGroup module)
    {
        foreach (var p in module.Permissions) _selected.Add(p.Id);
        _savedJustNow = false;
    }

    private void ClearAll(ModuleGroup module)
    {
        foreach (var p in module.Permissions) _selected.Remove(p.Id);
        _savedJustNow = false;
    }

    /// <summary>
    /// Blazor re-renders when this handler first awaits, so the disabled buttons and saving label
    /// appear during the database work, and it renders again when it finishes.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_role is null) return;
        _errors.Clear();
        _saving = true;
        try
        {
            // Loaded with tracking, unlike the initial queries, because Remove below needs tracked
            // entities.
            var existing = await Db.RolePermissions
                .Where(rp => rp.RoleId == Id)
                .ToListAsync();
            // The diff works like this: stored {A,B} and selected {B,C} remove A, add C, and leave
            // B untouched, so unchanged grants are never rewritten.
            var existingIds = existing.Select(rp => rp.PermissionId).ToHashSet();

            // Remove unselected
            foreach (var rp in existing.Where(x => !_selected.Contains(x.PermissionId)))
                Db.RolePermissions.Remove(rp);

            // Add new
            foreach (var pid in _selected.Where(p => !existingIds.Contains(p)))
                Db.RolePermissions.Add(new RolePermission { RoleId = Id, PermissionId = pid });

            // The removes and adds go to the database in one SaveChangesAsync call.
            await Db.SaveChangesAsync();
            // Runs only after the commit succeeded; a failure jumps to the catch and skips it.
            PermissionSvc.InvalidateAll();
            _savedJustNow = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Saving role permissions failed.");
            // Drops the failed adds and removes so that a retry diffs against the database afresh.
            Db.ChangeTracker.Clear();
            // The message is shown in the error card; the selection is kept so the user can retry.
            _errors.Add("تعذّر حفظ الصلاحيات.");
        }
        finally
        {
            // Runs on success and on failure, so the buttons are always re-enabled.
            _saving = false;
        }
    }

    private void Cancel()
    {
        // Leaves without saving; the selection lives only in this component, so it is discarded.
        Nav.NavigateTo("/admin/roles");
    }
}
