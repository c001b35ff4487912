using Microsoft.AspNetCore.Components;

namespace ElnoLor.Components.Layout;

public class AuthLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Wraps the layout body in a single auth-page div, with nothing else rendered.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "auth-page");
        // inner RenderFragment
        __builder.AddContent(2, 
Body
);
        __builder.CloseElement();
    }
}
