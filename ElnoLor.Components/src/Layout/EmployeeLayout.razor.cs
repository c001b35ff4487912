/*
 * Renders a compact shell for employee pages: a header with two localized navigation links and a
 * sign-out button, then the routed page body. Labels come from the localizer, and the
 * language-change subscription taken in OnInitialized and removed in Dispose makes a language
 * switch re-render the header. Each link's active class is worked out from the current address at
 * render time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElnoLor.Services;

namespace ElnoLor.Components.Layout;

public class EmployeeLayout : LayoutComponentBase, IDisposable
{
    [Inject] private ILocalizationService Localizer { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IAuthService Auth { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "employee-shell");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "employee-header");
        builder.AddMarkupContent(4, "<span class=\"employee-header__logo\">ElnoLor</span>\n        ");
        builder.OpenElement(5, "nav");
        builder.AddAttribute(6, "class", "employee-header__nav");
        AddNavLink(builder, 7, "employee/shifts", "MyShiftsTitle");
        builder.AddMarkupContent(8, "\n            ");
        AddNavLink(builder, 9, "employee/pto", "TimeOff");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n        ");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        builder.AddContent(14, Localizer.T("SettingsSignOut"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n\n    ");
        builder.OpenElement(16, "main");
        builder.AddAttribute(17, "class", "employee-main");
        builder.AddContent(18, Body);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps each link in a region so its inner sequence numbers can restart at 0 whatever sequence
    /// the caller passes; the href is the path with a leading slash.
    /// </summary>
    private void AddNavLink(RenderTreeBuilder builder, int sequence, string path, string labelKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", "/" + path);
        builder.AddAttribute(2, "class", NavClass(path));
        builder.AddContent(3, Localizer.T(labelKey));
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        Localizer.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged()
    {
        // The event may be raised off the renderer's synchronization context, so the re-render
        // goes through InvokeAsync; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    private string NavClass(string path)
    {
        // Case-insensitive prefix match on the base-relative path: with the address at
        // employee/shifts/12 the shifts link is marked active and the time-off link is not.
        var current = Navigation.ToBaseRelativePath(Navigation.Uri);
        return current.StartsWith(path, StringComparison.OrdinalIgnoreCase)
            ? "employee-nav-link employee-nav-link--active"
            : "employee-nav-link";
    }

    private async Task SignOutAsync()
    {
        // Logout is awaited before the client-side move to the login page.
        await Auth.LogoutAsync();
        Navigation.NavigateTo("/login", forceLoad: false);
    }

    public void Dispose()
    {
        Localizer.LanguageChanged -= OnLanguageChanged;
    }
}
