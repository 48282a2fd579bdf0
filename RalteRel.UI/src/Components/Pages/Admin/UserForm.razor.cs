/*
 * Backs an admin form that creates a user when Id is null or edits that user when Id is set.
 * Initialization loads all roles, then, for edits, fills the fields from the user service; a
 * missing user or any exception sets a load error instead. Submit sends an update or create
 * request, shows the errors the service returns, or goes back to the user list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Users;
using RalteRel.Core.Entities.Identity;
using RalteRel.Data;

namespace RalteRel.UI.Components.Pages.Admin;

/// <summary>Create (Id null) and edit (Id set) form; code-behind.</summary>
public partial class UserForm
{
    [Parameter]
    public Guid? Id { get; set; }

    [Inject]
    private ILogger<UserForm> Logger { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private RalteRelDbContext Db { get; set; } = null!;

    [Inject]
    private IUserManagementService Users { get; set; } = null!;

    private string _fullName = string.Empty;
    private string _username = string.Empty;
    /// <summary>
    /// Read only on create; updates never send a password.
    /// </summary>
    private string _password = string.Empty;
    /// <summary>
    /// Stays Guid.Empty until loaded from an existing user or set by the form.
    /// </summary>
    private Guid _roleId;
    private bool _saving;
    private bool _loading = true;
    private readonly List<string> _errors = [];
    private List<Role> _roles = [];

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Roles are only read here, so change tracking is skipped.
            _roles = await Db.Roles
                .AsNoTracking()
                .OrderBy(r => r.NameAr)
                .ToListAsync();

            if (Id is { } id)
            {
                var user = await Users.GetByIdAsync(id);
                // The early return still runs the finally block, so loading ends with the load
                // error set.
                if (user is null)
                {
                    _loadError = "المستخدم غير موجود.";
                    return;
                }

                _fullName = user.FullName;
                _username = user.Username;
                _roleId = user.RoleId;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Loading user form failed.");
            _loadError = "تعذّر تحميل البيانات.";
        }
        finally
        {
            _loading = false;
        }
    }

    private string? _loadError;

    private async Task HandleSubmit()
    {
        // Clears the previous attempt's messages so only this submit's errors show.
        _errors.Clear();
        _saving = true;

        try
        {
            var result = Id is { } id
                ? await Users.UpdateAsync(new UpdateUserRequest(id, _fullName, _username, _roleId))
                : await Users.CreateAsync(new CreateUserRequest(_fullName, _username, _roleId, _password));

            if (!result.Success)
            {
                // Service-reported failures keep the user on the form with its input intact.
                _errors.AddRange(result.Errors);
                return;
            }

            Nav.NavigateTo("/admin/users");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Save user failed.");
            _errors.Add("حدث خطأ أثناء الحفظ.");
        }
        finally
        {
            // Runs after success, failure or exception, so the saving state never sticks.
            _saving = false;
        }
    }

    private void Cancel() => Nav.NavigateTo("/admin/users");
}
