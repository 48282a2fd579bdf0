using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Authentication;
using RalteRel.Data;

namespace RalteRel.UI.Components.Pages;

/// <summary>
/// Root route. Renders nothing; redirects to the login page when no user is
/// signed in, otherwise to the first-run wizard or the dashboard depending on
/// whether first-run setup has been completed.
/// </summary>
[Route("/")]
public class Home : ComponentBase
{
    [Inject]
    private NavigationManager Nav { get; set; }

    [Inject]
    private RalteRelDbContext Db { get; set; }

    [Inject]
    private CurrentUserService Session { get; set; }

    protected override async Task OnInitializedAsync()
    {
        if (!Session.IsAuthenticated)
        {
            // Replacing the history entry keeps this redirect-only route out of back navigation,
            // so going back from login cannot loop through it.
            Nav.NavigateTo("/login", replace: true);
            return;
        }

        // Reads only the first settings row. With no row, FirstOrDefaultAsync yields false, so the
        // user goes to the first-run wizard.
        var firstRunCompleted = await Db.Settings
            .AsNoTracking()
            .Select(s => s.FirstRunCompleted)
            .FirstOrDefaultAsync();

        Nav.NavigateTo(firstRunCompleted ? "/dashboard" : "/first-run", replace: true);
    }
}
