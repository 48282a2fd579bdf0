/*
 * Renders a fixed access-denied page at the /unauthorized route by building the render tree by
 * hand instead of with Razor markup: a page title component first, then one static block of HTML.
 * It uses no parameters, injected services or state, so every render produces the same output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RalteRel.UI.Components.Pages;

/// <summary>
/// Friendly Arabic error page with a link back to the dashboard.
/// </summary>
[Route("/unauthorized")]
public class Unauthorized : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser document title, and its text has to be passed through the
        // ChildContent parameter as a RenderFragment.
        builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddMarkupContent(2, "ممنوع الوصول — مدير إكس");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        // The markup goes out as one raw block, so styling through the CSS variables and the
        // /dashboard link target can only be changed inside this string.
        builder.AddMarkupContent(4, "<div style=\"display:flex; flex-direction:column; align-items:center; justify-content:center;\n            min-height: 60vh; gap: 20px; max-width: 520px; margin: 0 auto; text-align:center;\"><div style=\"background: var(--mx-paper); color: var(--mx-navy-950);\n                border-radius: var(--mx-radius-lg); padding: 40px;\n                box-shadow: var(--mx-shadow-md); display:flex; flex-direction:column;\n                align-items:center; gap: 16px;\"><svg viewBox=\"0 0 32 32\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" style=\"width:72px; height:72px; color: var(--mx-danger);\"><line x1=\"6\" y1=\"6\" x2=\"26\" y2=\"26\"></line>\n            <line x1=\"26\" y1=\"6\" x2=\"6\" y2=\"26\"></line></svg>\n        <h1 style=\"font-family: var(--mx-font-display); font-weight: var(--mx-fw-extra);\n                   font-size: var(--mx-text-2xl); margin:0;\">\n            ممنوع الوصول\n        </h1>\n        <p style=\"margin:0; color: var(--mx-steel-700);\">\n            ليس لديك صلاحية للوصول إلى هذه الصفحة. تواصل مع مدير النظام.\n        </p>\n        <a href=\"/dashboard\" class=\"mx-button-primary\" style=\"text-decoration:none; padding: 10px 24px; margin-top: 8px;\">\n            العودة للرئيسية\n        </a></div></div>");
    }
}
