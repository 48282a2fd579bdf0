/*
 * Renders the admin user list page and drives its actions through the user-management service. The
 * first load starts from OnInitializedAsync, and every search keystroke starts another load.
 * LoadAsync stamps each load with a version number, so only the newest one writes the rows, the
 * error list and the loading flag. Row buttons either navigate to the new or edit pages, toggle a
 * user straight away, or open one of two modal dialogs. Each dialog is driven by its own
 * selected-user field: rendering shows it while that field is non-null, and confirming calls the
 * service. A confirm that succeeds closes the dialog and reloads the list; one that fails keeps
 * the dialog open and shows the service's errors.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Users;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Admin;

/// <summary>
/// User-management list. Loads / filters the rows via
/// <see cref="IUserManagementService"/>, navigates to the New/Edit form,
/// toggles an account's enabled state, hosts the admin reset-password dialog,
/// and hosts the delete confirmation dialog.
/// </summary>
[Route("/admin/users")]
public class Users : ComponentBase
{
    /// <summary>
    /// Filled by dependency injection before OnInitializedAsync runs, so the null-forgiving
    /// initializers are never what the code actually reads.
    /// </summary>
    [Inject] private ILogger<Users> Logger { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IUserManagementService UsersSvc { get; set; } = null!;

    /// <summary>Free-text filter passed to the service when loading the rows.</summary>
    private string _search = string.Empty;
    /// <summary>
    /// Replaced as a whole list by the newest successful load, never edited in place; an older load
    /// that finishes late leaves it untouched.
    /// </summary>
    private List<UserListItem> _rows = new();
    /// <summary>
    /// Starts true so the first render, which happens before the initial load's await completes,
    /// shows the loading placeholder instead of the "no users yet" message.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Page-level errors. LoadAsync clears this list at its start, so anything that should stay
    /// visible after a reload has to be added after the reload finishes.
    /// </summary>
    private readonly List<string> _errors = new();

    /// <summary>The user whose reset-password dialog is open, or <c>null</c> when closed.</summary>
    private UserListItem? _resetUser;
    /// <summary>
    /// Text typed into the reset dialog. It is kept only in memory and is cleared whenever the
    /// dialog opens or closes.
    /// </summary>
    private string _resetPassword = string.Empty;
    /// <summary>
    /// Errors from a failed reset. The list is replaced rather than cleared, so each open or
    /// attempt starts from an empty one.
    /// </summary>
    private List<string> _resetErrors = new();
    /// <summary>
    /// True while a reset request is in flight; it disables the save button and switches its label.
    /// </summary>
    private bool _resetSaving;

    /// <summary>The user pending a delete confirmation, or <c>null</c> when closed.</summary>
    private UserListItem? _deleteUser;
    /// <summary>
    /// Same role for the delete dialog as the reset error list has for the reset dialog.
    /// </summary>
    private List<string> _deleteErrors = new();
    private bool _deleteSaving;

    /// <summary>
    /// Emits the page title, then hands the whole page body to RequirePermission as its
    /// ChildContent with the permission code "Users.Manage". Whether the body appears is decided by
    /// that component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "المستخدمون — مدير إكس")));
        builder.CloseComponent();

        builder.OpenComponent<RequirePermission>(3);
        builder.AddComponentParameter(4, "Code", "Users.Manage");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the header with search and add buttons, then an optional error card, then one of
    /// three body states, then whichever dialogs are open. Sequence numbers are fixed per source
    /// position, which lets the renderer diff frames; they must not be computed at run time.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-page-header");
        builder.AddMarkupContent(2, "<h1 class=\"mx-page-title\">المستخدمون</h1>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mx-page-tools");

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "search");
        builder.AddAttribute(7, "class", "mx-search");
        builder.AddAttribute(8, "placeholder", "بحث بالاسم أو اسم المستخدم");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_search));
        // Hand-written equivalent of an @bind on the input event. The binder converts the raw
        // value to a string and passes it to the async handler, and the current value is supplied
        // as the existing value.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(
            this,
            new Func<string, Task>(async value =>
            {
                // Each keystroke reloads from the service. Overlapping loads are not cancelled, but
                // only the latest one writes _rows.
                _search = value;
                await LoadAsync();
            }),
            _search));
        // Marks "value" as an attribute the browser changes itself, so the renderer keeps its copy
        // in step with what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "mx-button-primary");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToNew));
        builder.AddContent(15, "+ مستخدم جديد");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (_errors.Count > 0)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "mx-error-card");
            builder.AddAttribute(18, "role", "alert");
            builder.AddAttribute(19, "style", "margin-bottom: 16px;");
            foreach (var error in _errors)
            {
                builder.OpenElement(20, "div");
                builder.AddContent(21, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Exactly one body state shows. While loading, the placeholder appears. With no rows, the
        // message depends on the search: an empty search gives the "none added yet" text, while a
        // search of "ali" with zero results shows a message quoting "ali". Otherwise the table is
        // drawn.
        if (_loading)
        {
            builder.AddMarkupContent(22, "<div class=\"mx-empty\">جاري التحميل…</div>");
        }
        else if (_rows.Count == 0)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "mx-card mx-empty");
            builder.AddContent(25, string.IsNullOrEmpty(_search)
                ? "لم يتم إضافة مستخدمين بعد."
                : "لا يوجد مستخدمون يطابقون \"" + _search + "\".");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "mx-card");
            builder.AddAttribute(28, "style", "padding:0; overflow:auto;");
            builder.OpenElement(29, "table");
            builder.AddAttribute(30, "class", "mx-table");
            builder.AddMarkupContent(31,
                "<thead><tr><th>الاسم</th>" +
                "<th>اسم المستخدم</th>" +
                "<th>الدور</th>" +
                "<th>آخر دخول</th>" +
                "<th>الحالة</th>" +
                "<th style=\"text-align:end;\">إجراءات</th></tr></thead>");
            builder.OpenElement(32, "tbody");
            foreach (var u in _rows)
            {
                // Each row is wrapped in a region so RenderRow can number its frames from 0
                // without clashing with the sequence numbers used here. Rows carry no @key, so
                // diffing matches them by position.
                builder.OpenRegion(33);
                RenderRow(builder, u);
                builder.CloseRegion();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The two dialogs are checked separately, so the code does not stop both from being open
        // at once; each opener only sets its own field.
        if (_resetUser is not null)
        {
            builder.OpenRegion(34);
            RenderResetDialog(builder, _resetUser);
            builder.CloseRegion();
        }

        if (_deleteUser is not null)
        {
            builder.OpenRegion(35);
            RenderDeleteDialog(builder, _deleteUser);
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// Draws one table row. Every button's handler captures this row's item, so a click acts on the
    /// user shown in that row even after other rows change.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, UserListItem u)
    {
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.AddContent(2, u.FullName);
        // A marker tag next to the name flags the signed-in user's own row.
        if (u.IsCurrentUser)
        {
            builder.AddMarkupContent(3, "<span style=\"margin-inline-start:8px; color: var(--mx-gold-400); font-size: 12px;\">(أنا)</span>");
        }
        builder.CloseElement();

        builder.OpenElement(4, "td");
        builder.AddAttribute(5, "style", "font-family: var(--mx-font-mono);");
        builder.AddContent(6, u.Username);
        builder.CloseElement();

        builder.OpenElement(7, "td");
        // A user without a role name gets a dash rather than an empty cell.
        builder.AddContent(8, u.RoleNameAr ?? "—");
        builder.CloseElement();

        builder.OpenElement(9, "td");
        builder.AddContent(10, FormatLastLogin(u.LastLoginAt));
        builder.CloseElement();

        builder.OpenElement(11, "td");
        if (u.IsActive)
        {
            builder.AddMarkupContent(12, "<span class=\"mx-badge mx-badge-success\">نشط</span>");
        }
        else
        {
            builder.AddMarkupContent(13, "<span class=\"mx-badge mx-badge-danger\">موقوف</span>");
        }
        builder.CloseElement();

        builder.OpenElement(14, "td");
        builder.AddAttribute(15, "style", "text-align:end;");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "mx-action-row");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "mx-icon-button");
        builder.AddAttribute(21, "title", "تعديل");
        // Edit only navigates, passing the id in the route; no state on this page changes.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToEdit(u.Id)));
        builder.AddMarkupContent(23,
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
            "<path d=\"M12 20h9\"></path>" +
            "<path d=\"M16.5 3.5a2.121 2.121 0 113 3L7 19l-4 1 1-4 12.5-12.5z\"></path></svg>");
        builder.CloseElement();

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "mx-icon-button");
        builder.AddAttribute(27, "title", "إعادة تعيين كلمة المرور");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenResetDialog(u)));
        builder.AddMarkupContent(29,
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
            "<circle cx=\"9\" cy=\"12\" r=\"4\"></circle>" +
            "<path d=\"M13 12h8\"></path>" +
            "<path d=\"M17 12v3\"></path>" +
            "<path d=\"M21 12v3\"></path></svg>");
        builder.CloseElement();

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "mx-icon-button");
        // The tooltip flips with the current state because the same button both disables and
        // enables an account.
        builder.AddAttribute(33, "title", u.IsActive ? "إيقاف" : "تفعيل");
        // The toggle and delete buttons are disabled on the signed-in user's own row; the edit and
        // reset buttons are not.
        builder.AddAttribute(34, "disabled", u.IsCurrentUser);
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActive(u)));
        builder.AddMarkupContent(36,
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
            "<path d=\"M18.36 6.64a9 9 0 11-12.73 0\"></path>" +
            "<line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"12\"></line></svg>");
        builder.CloseElement();

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "mx-icon-button danger");
        builder.AddAttribute(40, "title", "حذف");
        builder.AddAttribute(41, "disabled", u.IsCurrentUser);
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDeleteDialog(u)));
        builder.AddMarkupContent(43,
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
            "<polyline points=\"3 6 5 6 21 6\"></polyline>" +
            "<path d=\"M19 6l-1 14a2 2 0 01-2 2H8a2 2 0 01-2-2L5 6\"></path>" +
            "<path d=\"M10 11v6\"></path>" +
            "<path d=\"M14 11v6\"></path>" +
            "<path d=\"M9 6V4a2 2 0 012-2h2a2 2 0 012 2v2\"></path></svg>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Modal for setting a new password for the selected user. The text is bound to _resetPassword,
    /// and ConfirmReset submits it for that user's id.
    /// </summary>
    private void RenderResetDialog(RenderTreeBuilder builder, UserListItem user)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-overlay");
        // Clicking the dimmed backdrop closes the dialog.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseResetDialog));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mx-dialog");
        // Stops clicks inside the dialog box from bubbling to the backdrop, which would otherwise
        // close it on every click in the form.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.AddMarkupContent(6, "<h2 class=\"mx-dialog-title\">إعادة تعيين كلمة المرور</h2>");

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "style", "margin:0;");
        builder.AddContent(9, "المستخدم: ");
        builder.OpenElement(10, "b");
        builder.AddContent(11, user.FullName);
        builder.CloseElement();
        builder.AddContent(12, " (");
        builder.AddContent(13, user.Username);
        builder.AddContent(14, ")");
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "mx-form-field");
        builder.AddAttribute(17, "style", "color: var(--mx-navy-950);");
        builder.AddMarkupContent(18, "<label>كلمة المرور الجديدة</label>");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "type", "password");
        builder.AddAttribute(21, "class", "mx-auth-input");
        builder.AddAttribute(22, "dir", "ltr");
        builder.AddAttribute(23, "minlength", "8");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_resetPassword));
        // Unlike the search box, this binder only stores the text; nothing is sent until save is
        // pressed.
        builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(
            this,
            new Action<string>(value => _resetPassword = value),
            _resetPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(26, "<p style=\"margin:0; font-size: 12px; color: var(--mx-steel-600);\">سيُطلب من المستخدم تغيير كلمة المرور عند تسجيل الدخول التالي.</p>");

        // Only the errors returned by the last failed reset appear here; page-level errors stay in
        // the card above the table.
        if (_resetErrors.Count > 0)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "mx-auth-alert");
            foreach (var error in _resetErrors)
            {
                builder.OpenElement(29, "div");
                builder.AddContent(30, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "mx-dialog-actions");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", "mx-button-secondary");
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseResetDialog));
        builder.AddContent(37, "إلغاء");
        builder.CloseElement();
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "class", "mx-button-primary");
        // Disabled while the request runs, so a second click cannot send a duplicate reset.
        builder.AddAttribute(41, "disabled", _resetSaving);
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmReset));
        builder.AddContent(43, _resetSaving ? "جاري الحفظ…" : "حفظ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Same structure and dismissal behaviour as the reset dialog. The warning text tells the admin
    /// that deletion can be refused and that disabling the account is the alternative.
    /// </summary>
    private void RenderDeleteDialog(RenderTreeBuilder builder, UserListItem user)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteDialog));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mx-dialog");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.AddMarkupContent(6, "<h2 class=\"mx-dialog-title\">حذف المستخدم</h2>");

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "style", "margin:0;");
        builder.AddContent(9, "سيتم حذف ");
        builder.OpenElement(10, "b");
        builder.AddContent(11, user.FullName);
        builder.CloseElement();
        builder.AddContent(12, " (");
        builder.AddContent(13, user.Username);
        builder.AddContent(14, "). لا يمكن التراجع. لو كان لديه حركات بيع مسجلة، سيُرفض الحذف وعليك إيقافه بدلاً من حذفه.");
        builder.CloseElement();

        if (_deleteErrors.Count > 0)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "mx-auth-alert");
            foreach (var error in _deleteErrors)
            {
                builder.OpenElement(17, "div");
                builder.AddContent(18, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "mx-dialog-actions");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "mx-button-secondary");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteDialog));
        builder.AddContent(25, "إلغاء");
        builder.CloseElement();
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "mx-button-primary");
        builder.AddAttribute(29, "style", "background: var(--mx-danger); color: var(--mx-paper);");
        // Disabled while the request runs, so a second click cannot send a duplicate delete.
        builder.AddAttribute(30, "disabled", _deleteSaving);
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        builder.AddContent(32, _deleteSaving ? "جاري الحذف…" : "تأكيد الحذف");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs the first load with whatever search text is current, which is empty on a fresh page.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Grows by one on each load. A load finishing with a lower number than the current value is
    /// stale, and it discards its outcome.
    /// </summary>
    private int _loadVersion;
    private async Task LoadAsync()
    {
        // Worked case: the initial load takes version 1, then a keystroke starts a load with
        // version 2. When load 1 returns, 1 differs from 2, so it leaves the rows alone, and its
        // finally block leaves _loading true because load 2 is still running.
        var version = ++_loadVersion;
        _loading = true;
        _errors.Clear();
        try
        {
            IReadOnlyList<UserListItem> all = await UsersSvc.GetAllAsync(_search);
            if (version != _loadVersion) return;   // a newer load is under way
            // Copies the service's read-only list into a fresh List that the page owns.
            _rows = all.ToList();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Loading users failed.");
            // A stale load's failure is logged but not shown, so it cannot put an error on top of
            // newer results.
            if (version != _loadVersion) return;
            _errors.Add("تعذّر تحميل قائمة المستخدمين.");
        }
        finally
        {
            // Only the newest load clears the loading flag; an older one finishing first would
            // otherwise reveal the previous rows as if they were current.
            if (version == _loadVersion) _loading = false;
        }
    }

    /// <summary>
    /// Leaves the page for the create form; this list is loaded again only if the page is shown
    /// again.
    /// </summary>
    private void GoToNew() => Nav.NavigateTo("/admin/users/new");

    private void GoToEdit(Guid id) => Nav.NavigateTo($"/admin/users/{id}/edit");

    /// <summary>
    /// Calls the service, then reloads the list whether or not the toggle succeeded. The errors are
    /// added only after the reload because LoadAsync clears _errors first; swapping the order would
    /// wipe them before they render.
    /// </summary>
    private async Task ToggleActive(UserListItem u)
    {
        var result = await UsersSvc.ToggleActiveAsync(u.Id);

        await LoadAsync();

        if (!result.Success)
        {
            _errors.AddRange(result.Errors);
        }
    }

    /// <summary>
    /// Each open starts clean, so a password or errors from an earlier user or attempt never carry
    /// over.
    /// </summary>
    private void OpenResetDialog(UserListItem u)
    {
        _resetUser = u;
        _resetPassword = string.Empty;
        _resetErrors = new List<string>();
        _resetSaving = false;
    }

    /// <summary>
    /// Leaves _resetSaving as it is; OpenResetDialog resets it on the next open.
    /// </summary>
    private void CloseResetDialog()
    {
        _resetUser = null;
        _resetPassword = string.Empty;
        _resetErrors = new List<string>();
    }

    /// <summary>
    /// Returns at once if no user is selected. On failure the dialog stays open with the password
    /// kept, so the admin can correct it and retry. On success the dialog closes before the reload,
    /// so the list shows the refreshed rows without the modal.
    /// </summary>
    private async Task ConfirmReset()
    {
        if (_resetUser is null) return;
        _resetSaving = true;
        _resetErrors = new List<string>();

        var result = await UsersSvc.ResetPasswordAsync(_resetUser.Id, _resetPassword);
        if (!result.Success)
        {
            _resetSaving = false;
            _resetErrors = result.Errors.ToList();
            return;
        }

        CloseResetDialog();
        await LoadAsync();
    }

    /// <summary>
    /// Selecting a user opens the confirmation; nothing is deleted until ConfirmDelete runs.
    /// </summary>
    private void OpenDeleteDialog(UserListItem u)
    {
        _deleteUser = u;
        _deleteErrors = new List<string>();
        _deleteSaving = false;
    }

    /// <summary>
    /// Like CloseResetDialog, this leaves the saving flag for the next open to reset.
    /// </summary>
    private void CloseDeleteDialog()
    {
        _deleteUser = null;
        _deleteErrors = new List<string>();
    }

    /// <summary>
    /// Same flow as ConfirmReset. A refused delete, such as one the warning text describes, keeps
    /// the dialog open with the service's errors; a successful delete closes it and reloads, so the
    /// row disappears.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (_deleteUser is null) return;
        _deleteSaving = true;
        _deleteErrors = new List<string>();

        var result = await UsersSvc.DeleteAsync(_deleteUser.Id);
        if (!result.Success)
        {
            _deleteSaving = false;
            _deleteErrors = result.Errors.ToList();
            return;
        }

        CloseDeleteDialog();
        await LoadAsync();
    }

    /// <summary>
    /// A missing value shows as a dash. Otherwise ToLocalTime shifts the value to the time zone of
    /// the process running the component; a value whose Kind is Unspecified is treated as UTC. The
    /// invariant culture fixes the yyyy-MM-dd HH:mm shape and the digits no matter what the UI
    /// culture is.
    /// </summary>
    private static string FormatLastLogin(DateTime? at)
    {
        if (!at.HasValue) return "—";
        var local = at.Value.ToLocalTime();
        return local.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}
