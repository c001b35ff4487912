/*
 * Wraps the page that uses this layout in a single div with the auth-page class and renders that
 * page's Body inside it.
 */
using Microsoft.AspNetCore.Components;

namespace ElnoLor.Components.Layout;

public class AuthLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-page");
        // inner RenderFragment
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
