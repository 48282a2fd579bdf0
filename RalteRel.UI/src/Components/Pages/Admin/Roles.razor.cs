using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

using RalteRel.Data;

namespace RalteRel.UI.Components.Pages.Admin;

/// <summary>
/// /admin/roles — list roles and link to a per-role detail page where you toggle permissions.
/// System roles are listed first and marked with a badge.
/// </summary>
public partial class Roles
{
    [Inject] private RalteRelDbContext Db { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private bool _loading = true;
    private List<RoleRow> _rows = [];

    protected override async Task OnInitializedAsync()
    {
        // OrderByDescending on IsSystem puts system roles (true) before custom ones, then Arabic
        // name orders within each group. The Count is translated into the SQL query, so
        // permissions are never loaded. An empty table yields an empty list.
        _rows = await Db.Roles
            .AsNoTracking()
            .OrderByDescending(r => r.IsSystem)
            .ThenBy(r => r.NameAr)
            .Select(r => new RoleRow(r.Id, r.NameAr, r.NameEn, r.Description, r.IsSystem, r.RolePermissions.Count))
            .ToListAsync();
        // Set only after the query completes; if it throws, the loading message stays.
        _loading = false;
    }

    private void OpenRole(Guid id) => Nav.NavigateTo($"/admin/roles/{id}");

    private sealed record RoleRow(Guid Id, string NameAr, string NameEn, string? Description, bool IsSystem, int PermissionCount);
}
