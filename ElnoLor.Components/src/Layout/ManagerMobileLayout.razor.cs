/*
 * Renders the phone layout for manager pages: a header with rota and time-off-request links, a
 * notification bell and a sign-out button, followed by the routed body, reusing the employee
 * shell's CSS classes. Labels are localized and refreshed through the language-change subscription
 * held between OnInitialized and Dispose. After the first render on any platform other than iOS or
 * Android, the layout sends the user to the root address.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElnoLor.Components.Shared;
using ElnoLor.Services;
using Microsoft.Maui.Devices;

namespace ElnoLor.Components.Layout;

public class ManagerMobileLayout : LayoutComponentBase, IDisposable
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
        AddNavLink(builder, 7, "manager/rota", "MobileNavRota");
        builder.AddMarkupContent(8, "\n            ");
        AddNavLink(builder, 9, "manager/pto", "MobileNavPtoRequests");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n        ");
        // The bell gets two fixed parameters here; the route value matches the time-off link
        // above.
        builder.OpenComponent<NotificationBell>(11);
        builder.AddComponentParameter(12, "Light", true);
        builder.AddComponentParameter(13, "PtoRequestedRoute", "/manager/pto");
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn btn-sm btn-outline-secondary ms-2");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        builder.AddContent(18, Localizer.T("SettingsSignOut"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(19, "\n\n    ");
        builder.OpenElement(20, "main");
        builder.AddAttribute(21, "class", "employee-main");
        builder.AddContent(22, Body);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The region lets inner sequence numbers start at 0 on each call; the link's href is the path
    /// with a leading slash.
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

    protected override void OnAfterRender(bool firstRender)
    {
        // Phones reach these pages through MainLayout. Elsewhere only a typed address opens them,
        // so "/" routes the user instead (and shows the paywall once the trial is over).
        if (firstRender && DeviceInfo.Platform != DevicePlatform.iOS && DeviceInfo.Platform != DevicePlatform.Android)
            Navigation.NavigateTo("/", forceLoad: false);
    }

    private void OnLanguageChanged()
    {
        // Marshals the re-render onto the renderer's context, because the language event may fire
        // from elsewhere; the task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    private string NavClass(string path)
    {
        // Case-insensitive prefix match on the base-relative path, so manager/rota/3 still marks
        // the rota link active while the manager/pto link stays inactive.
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
        // Removes the handler added in OnInitialized so the localizer no longer holds a reference
        // to this layout once it is disposed.
        Localizer.LanguageChanged -= OnLanguageChanged;
    }
}
