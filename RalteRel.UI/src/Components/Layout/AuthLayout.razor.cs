/*
 * Wraps each routed page's Body in a single div with the mx-auth-bg class, built directly in the
 * render tree instead of markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RalteRel.UI.Components.Layout;

public class AuthLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-auth-bg");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
