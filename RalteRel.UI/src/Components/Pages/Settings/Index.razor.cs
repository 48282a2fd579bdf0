/*
 * Redirects /settings to the shop settings page, replacing the history entry so back skips it.
 */
using Microsoft.AspNetCore.Components;

namespace RalteRel.UI.Components.Pages.Settings;

[Route("/settings")]
public class Index : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    protected override void OnInitialized()
    {
        Nav.NavigateTo("/settings/shop", replace: true);
    }
}
