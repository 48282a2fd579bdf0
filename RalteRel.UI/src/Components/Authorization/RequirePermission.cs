/*
 * Shows the child content only when the injected current-user service grants the Code permission,
 * and otherwise shows a centred denial card. The check runs inside BuildRenderTree, so it is
 * re-evaluated on every render.
 */
namespace RalteRel.UI.Components.Authorization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Wraps its content and renders it only if the current user has the required permission code.
/// Use at the top of a page:
/// <code>
/// &lt;RequirePermission Code="SALES_CENTER"&gt;
///     &lt;SalesCenterPage /&gt;
/// &lt;/RequirePermission&gt;
/// </code>
/// </summary>
public class RequirePermission : ComponentBase
{
    /// <summary>
    /// Passed unchanged to HasPermission; if the parent leaves it unset, the empty string is
    /// checked.
    /// </summary>
    [Parameter, EditorRequired] public string Code { get; set; } = string.Empty;
    [Parameter] public string? FallbackMessage { get; set; }
    [Parameter] public string Title { get; set; } = "ممنوع الوصول";
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private RalteRel.Business.Authentication.CurrentUserService Session { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Session.HasPermission(Code))
        {
            // Sequence 0 emits the children as they are, and the return skips all denial markup.
            builder.AddContent(0, ChildContent);
            return;
        }

        // Sequence numbers are fixed literals so Blazor can match elements across renders; keep
        // them constant when editing.
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "mx-card");
        builder.AddAttribute(3, "style", "max-width:520px; margin: 60px auto; text-align:center;");
        builder.OpenElement(4, "h2");
        builder.AddAttribute(5, "class", "mx-card-title");
        builder.AddContent(6, Title);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "style", "color: var(--mx-steel-300); margin: 0;");
        // Only a null FallbackMessage uses the built-in text; an empty string renders an empty
        // paragraph.
        builder.AddContent(10, FallbackMessage ?? "ليس لديك صلاحية للوصول إلى هذه الصفحة. تواصل مع مدير النظام.");
        builder.CloseElement();
        builder.CloseElement();
    }
}
