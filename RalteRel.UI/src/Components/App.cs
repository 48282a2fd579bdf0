/*
 * Root Blazor component, built by hand with a RenderTreeBuilder. A Router scans this assembly for
 * routable pages and renders a matched page through RouteView inside MainLayout, moving focus to
 * its heading. For unknown paths it shows a not-found card inside the same layout.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace RalteRel.UI.Components;

public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 13 are fixed per source position so the renderer can diff frames
        // between renders; they must stay constant literals.
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(App).Assembly);
        builder.AddComponentParameter(2, nameof(Router.Found), (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(3);
            found.AddComponentParameter(4, nameof(RouteView.RouteData), routeData);
            found.AddComponentParameter(5, nameof(RouteView.DefaultLayout), typeof(RalteRel.UI.Components.Layout.MainLayout));
            found.CloseComponent();
            found.OpenComponent<FocusOnNavigate>(6);
            found.AddComponentParameter(7, nameof(FocusOnNavigate.RouteData), routeData);
            // After each navigation, focus moves to the first element matching the h1 selector.
            found.AddComponentParameter(8, nameof(FocusOnNavigate.Selector), "h1");
            found.CloseComponent();
        }));
        builder.AddComponentParameter(9, nameof(Router.NotFound), (RenderFragment)(notFound =>
        {
            notFound.OpenComponent<LayoutView>(10);
            notFound.AddComponentParameter(11, nameof(LayoutView.Layout), typeof(RalteRel.UI.Components.Layout.MainLayout));
            notFound.AddComponentParameter(12, nameof(LayoutView.ChildContent), (RenderFragment)(content =>
            {
                // Static markup for unmatched routes, rendered inside MainLayout through
                // LayoutView.
                content.AddMarkupContent(13,
                    "<div class=\"mx-card\" style=\"max-width:520px; margin: 80px auto; text-align:center;\">" +
                    "<h1 class=\"mx-card-title\">الصفحة غير موجودة</h1>\n" +
                    "                <p>المسار الذي طلبته غير معرَّف في هذا الإصدار.</p></div>");
            }));
            notFound.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
