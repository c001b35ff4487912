/*
 * Hosts the main pages behind a top bar. After the first render it checks sign-in and role, sends
 * employees and phone users to the employee or manager routes, and only then loads the
 * subscription snapshot, subscribes to service events and starts a token-refresh timer. Rendering
 * is driven by private fields plus the localizer: trial or active badges, a notification bell, a
 * language switcher, an optional migration notice, the routed body, and a paywall overlay once the
 * subscription has expired. Purchase, language and service-event handlers update those fields, and
 * Dispose stops the timer and removes the subscriptions.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using ElnoLor.Components.Shared;
using ElnoLor.Services;

namespace ElnoLor.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Only the presence of this storage key is checked; the stored value is never read back.
    /// </summary>
    private const string MigrationNoticeKey = "elnolor_migration_v2_seen";

    [Inject] private ILocalStorageService LocalStorage { get; set; } = default!;
    [Inject] private AppLifecycleService Lifecycle { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;
    [Inject] private IAuthService Auth { get; set; } = default!;
    [Inject] private IEntitlementService Entitlements { get; set; } = default!;

    /// <summary>
    /// Null until the first-render checks pass and the snapshot loads, so every status test uses ?.
    /// and nothing entitlement-related renders before then.
    /// </summary>
    private EntitlementSnapshot? entitlementSnapshot;
    /// <summary>
    /// True while a purchase or test activation is awaiting the service; it disables the tier
    /// picker and the test-unlock button so they can't be pressed again meanwhile.
    /// </summary>
    private bool isProcessingPurchase;
    private string? entitlementMessage;
    private bool isLanguageMenuOpen;
    private bool showMigrationNotice;

    // Background refresh timer — keeps access tokens alive when the app remains
    // open for long shifts. Fires every 30 minutes.
    private System.Threading.Timer? _refreshTimer;

    /// <summary>
    /// Captured from the rendered bell so CloseMenus can close its menu; stays null until the bell
    /// has rendered.
    /// </summary>
    private NotificationBell? _notificationBell;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "topbar");
        builder.OpenComponent<NavMenu>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n        ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "topbar-utils");
        // Clicks inside the utility strip stop here and do not bubble up to the page element.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        if (entitlementSnapshot?.Status == EntitlementStatus.Trial)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "trial-pill");
            // The remaining trial days go in as a format argument; for example a snapshot with 3
            // days remaining renders the TrialDaysLeft text with 3 filled in.
            builder.AddContent(11, Localizer.T("TrialDaysLeft", new object[] { entitlementSnapshot!.TrialDaysRemaining }));
            builder.CloseElement();
        }
        if (entitlementSnapshot?.Status == EntitlementStatus.Active)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "trial-pill trial-pill--active");
            builder.AddContent(14, Localizer.T("SubscriptionActive"));
            builder.CloseElement();
        }
        builder.OpenComponent<NotificationBell>(15);
        builder.AddComponentReferenceCapture(16, value => _notificationBell = (NotificationBell)value);
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n\n            ");
        RenderLanguageSwitcher(builder, 18);
        builder.AddMarkupContent(19, "\n\n            ");
        builder.OpenElement(20, "a");
        builder.AddAttribute(21, "class", "topbar-link");
        builder.AddAttribute(22, "href", "https://www.shiftplanner.example/about");
        builder.AddAttribute(23, "target", "_blank");
        builder.AddAttribute(24, "rel", "noopener noreferrer");
        builder.AddContent(25, Localizer.T("About"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n\n    ");
        builder.OpenElement(27, "main");
        // The close handler sits on main, so clicks in the header bar never reach it.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenus));
        if (showMigrationNotice)
        {
            RenderMigrationNotice(builder, 29);
        }
        builder.OpenElement(30, "article");
        builder.AddAttribute(31, "class", "content px-4");
        builder.AddContent(32, Body);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The paywall is emitted after the page element closes, as a sibling overlay; the page
        // underneath is still rendered.
        if (entitlementSnapshot?.Status == EntitlementStatus.Expired)
        {
            RenderPaywall(builder, 33);
        }
    }

    /// <summary>
    /// Wrapped in a region so the switcher's own sequence numbers start at 0 regardless of the
    /// caller's number. The toggle shows the current language's flag and name; the option list is
    /// rendered only while isLanguageMenuOpen is true, and an option is marked checked when its
    /// code matches the current language case-insensitively.
    /// </summary>
    private void RenderLanguageSwitcher(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "language-switcher");
        builder.AddEventStopPropagationAttribute(2, "onclick", true);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "language-toggle");
        builder.AddAttribute(6, "aria-haspopup", "true");
        builder.AddAttribute(7, "aria-expanded", isLanguageMenuOpen);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLanguageMenu));
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "lang-flag " + GetFlagClass(Localizer.CurrentLanguage));
        builder.AddAttribute(11, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n                    ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "language-toggle-label");
        builder.AddContent(15, GetLanguageName(Localizer.CurrentLanguage));
        builder.CloseElement();
        builder.CloseElement();

        if (isLanguageMenuOpen)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "language-menu");
            builder.AddAttribute(18, "role", "menu");
            builder.AddAttribute(19, "aria-label", "Language");
            // Each pass reuses the same sequence numbers; the lambda captures the foreach
            // variable, which C# makes fresh on every pass, so each button sets its own code.
            foreach (var language in Localizer.AvailableLanguages)
            {
                var isActive = string.Equals(language.Code, Localizer.CurrentLanguage, StringComparison.OrdinalIgnoreCase);
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "type", "button");
                builder.AddAttribute(22, "role", "menuitemradio");
                builder.AddAttribute(23, "aria-checked", isActive);
                builder.AddAttribute(24, "class", "language-option " + (isActive ? "language-option--active" : string.Empty));
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLanguageAsync(language.Code)));
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "lang-flag " + GetFlagClass(language.Code));
                builder.AddAttribute(28, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n                                ");
                builder.OpenElement(30, "span");
                builder.AddContent(31, language.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows a localized title and body with a close button; dismissing hides the notice at once
    /// and stores the notice key.
    /// </summary>
    private void RenderMigrationNotice(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "migration-notice");
        builder.AddAttribute(2, "role", "status");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "migration-notice__body");
        builder.OpenElement(5, "strong");
        builder.AddContent(6, Localizer.T("MigrationNoticeTitle"));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n                    ");
        builder.AddContent(8, Localizer.T("MigrationNoticeBody"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n                ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "migration-notice__close");
        builder.AddAttribute(12, "aria-label", Localizer.T("Dismiss"));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissMigrationNoticeAsync));
        builder.AddContent(14, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Paywall dialog listing plan benefits and a tier picker whose selection runs
    /// PurchaseSubscription. The test-unlock button appears only when the snapshot allows local
    /// test activation, and the last entitlement message is shown when it has non-whitespace text.
    /// </summary>
    private void RenderPaywall(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "paywall-backdrop");
        builder.AddAttribute(2, "role", "presentation");

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "paywall-card");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "paywall-title");

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "paywall-kicker");
        builder.AddContent(10, Localizer.T("TrialEnded"));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n            ");
        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, "id", "paywall-title");
        builder.AddContent(14, Localizer.T("StartYourElnoLorSubscription"));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n            ");
        builder.OpenElement(16, "p");
        builder.AddContent(17, Localizer.T("Your7DayTrialHasEnded"));
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n            ");
        builder.OpenElement(19, "p");
        builder.AddAttribute(20, "class", "paywall-included-heading");
        builder.AddContent(21, Localizer.T("IncludedInEveryPlan"));
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n            ");

        builder.OpenElement(23, "ul");
        builder.AddAttribute(24, "class", "paywall-list");
        builder.OpenElement(25, "li");
        builder.AddContent(26, Localizer.T("UnlimitedRotaGenerationAndEdits"));
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n                ");
        builder.OpenElement(28, "li");
        builder.AddContent(29, Localizer.T("DashboardAndExportTools"));
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n                ");
        builder.OpenElement(31, "li");
        builder.AddContent(32, Localizer.T("StaffManagementAndWeeklyPreferences"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n            ");

        builder.OpenComponent<SubscriptionTierPicker>(34);
        builder.AddComponentParameter(35, "Disabled", isProcessingPurchase);
        builder.AddComponentParameter(36, "OnTierSelected", EventCallback.Factory.Create<SubscriptionTier>(this, PurchaseSubscription));
        builder.CloseComponent();

        if (entitlementSnapshot?.AllowLocalTestActivation == true)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "paywall-actions");
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "btn btn-outline-secondary");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateLocalTestSubscription));
            // Blazor omits a false boolean attribute, so the button is enabled unless a request is
            // in flight.
            builder.AddAttribute(42, "disabled", isProcessingPurchase);
            builder.AddContent(43, Localizer.T("LocalTestUnlock"));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(entitlementMessage))
        {
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "paywall-note");
            builder.AddContent(46, entitlementMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // All setup runs once, after the first render, and later renders skip it.
        if (!firstRender)
            return;

        var isAuthenticated = await Auth.IsAuthenticatedAsync();
        // Unauthenticated users go to login and nothing else is set up, so no events are
        // subscribed and no timer starts.
        if (!isAuthenticated)
        {
            Navigation.NavigateTo("/login", forceLoad: false);
            return;
        }

        var role = await Auth.GetRoleAsync();
        // Employees are kept in the employee area: a base-relative path not starting with
        // "employee" (case-sensitive) is replaced by the shifts page, so "manager/rota" becomes
        // "/employee/shifts" while "employee/pto" is left alone.
        if (role == "employee")
        {
            var current = Navigation.ToBaseRelativePath(Navigation.Uri);
            if (!current.StartsWith("employee"))
                Navigation.NavigateTo("/employee/shifts", forceLoad: false);
            return;
        }

        // Managers on iOS or Android are moved to the manager area unless the path already starts
        // with "manager/"; the empty root path becomes "/manager/rota".
        if (DeviceInfo.Platform == DevicePlatform.iOS || DeviceInfo.Platform == DevicePlatform.Android)
        {
            var current = Navigation.ToBaseRelativePath(Navigation.Uri);
            if (!current.StartsWith("manager/"))
                Navigation.NavigateTo("/manager/rota", forceLoad: false);
            return;
        }

        // Subscriptions and the timer are set up only for the remaining desktop manager case.
        Entitlements.StateChanged += HandleEntitlementChanged;
        Auth.AuthStateChanged += HandleAuthStateChanged;
        Localizer.LanguageChanged += HandleLanguageChanged;
        Lifecycle.AppResumed += HandleAppResumed;
        // The snapshot's last message seeds the paywall note; StateHasChanged is needed because
        // OnAfterRenderAsync does not trigger a render by itself.
        entitlementSnapshot = await Entitlements.GetSnapshotAsync();
        entitlementMessage = entitlementSnapshot.LastMessage;
        showMigrationNotice = await ShouldShowMigrationNoticeAsync();
        StateHasChanged();

        // The callback runs on a thread-pool thread, so the refresh is marshalled through
        // InvokeAsync onto the renderer's context; the first tick comes 30 minutes after setup.
        _refreshTimer = new System.Threading.Timer(
            async _ => await InvokeAsync(SilentRefreshAsync),
            null,
            TimeSpan.FromMinutes(30),
            TimeSpan.FromMinutes(30));
    }

    // Close the language and notification popouts on any click inside the page.
    // Stops propagation from actual flyouts (so toggling inside them doesn't close
    // and immediately reopen them), so this only catches genuine outside clicks.
    private void CloseMenus()
    {
        isLanguageMenuOpen = false;
        _notificationBell?.CloseMenu();
    }

    // Show the migration notice only to users upgrading from v1: the v1 app
    // writes its "stafflist" key into localStorage, which a fresh install has
    // never had. Once dismissed, the notice key is stored so it stays hidden.
    private async Task<bool> ShouldShowMigrationNoticeAsync()
    {
        // The dismissal key is checked first; only when it is absent does the legacy key decide
        // the result.
        if (await LocalStorage.ContainKeyAsync(MigrationNoticeKey))
            return false;

        return await LocalStorage.ContainKeyAsync("stafflist");
    }

    private async Task DismissMigrationNoticeAsync()
    {
        // Cleared before the storage write so the notice can vanish while storage is still being
        // updated; the stored true serves only as a presence marker.
        showMigrationNotice = false;
        await LocalStorage.SetItemAsync(MigrationNoticeKey, true);
    }

    private void HandleAppResumed()
    {
        // Resuming the app triggers the same refresh as the timer, marshalled onto the renderer's
        // context.
        _ = InvokeAsync(SilentRefreshAsync);
    }

    private async Task SilentRefreshAsync()
    {
        await Auth.TryRefreshTokenAsync();
    }

    private void HandleAuthStateChanged()
    {
        // The handler ignores what changed and navigates to login on every auth state change.
        Navigation.NavigateTo("/login", forceLoad: false);
    }

    private async void HandleEntitlementChanged()
    {
        // Reloads the snapshot from the service instead of using event data, then re-renders
        // through InvokeAsync because the event may fire off the renderer's context.
        entitlementSnapshot = await Entitlements.GetSnapshotAsync();
        entitlementMessage = entitlementSnapshot.LastMessage;
        await InvokeAsync(StateHasChanged);
    }

    private async Task PurchaseSubscription(SubscriptionTier tier)
    {
        // Set before the await; the event callback re-renders when the handler yields, so the
        // picker shows as disabled during the purchase.
        isProcessingPurchase = true;
        try
        {
            var result = await Entitlements.PurchaseSubscriptionAsync(tier);
            // The paywall disappears once the returned snapshot's status is no longer Expired.
            entitlementSnapshot = result.Snapshot;
            entitlementMessage = result.Message;
        }
        finally
        {
            // Reset in finally so a failed purchase still re-enables the controls; the exception
            // itself still propagates.
            isProcessingPurchase = false;
        }
    }

    private async Task ActivateLocalTestSubscription()
    {
        isProcessingPurchase = true;
        try
        {
            // Same flow as PurchaseSubscription; only the service call differs.
            var result = await Entitlements.ActivateLocalTestSubscriptionAsync();
            entitlementSnapshot = result.Snapshot;
            entitlementMessage = result.Message;
        }
        finally
        {
            isProcessingPurchase = false;
        }
    }

    private void ToggleLanguageMenu()
    {
        isLanguageMenuOpen = !isLanguageMenuOpen;
    }

    private async Task SetLanguageAsync(string languageCode)
    {
        // The menu closes only after the new language has been applied.
        await Localizer.SetLanguageAsync(languageCode);
        isLanguageMenuOpen = false;
    }

    private void HandleLanguageChanged()
    {
        // The language event may come from outside the renderer, so the re-render goes through
        // InvokeAsync and the task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    private string GetLanguageName(string languageCode)
    {
        // Case-insensitive lookup of the display name; a null Name falls back to "English".
        return Localizer.AvailableLanguages
            .FirstOrDefault(language => string.Equals(language.Code, languageCode, StringComparison.OrdinalIgnoreCase))
            .Name ?? "English";
    }

    /// <summary>
    /// Lowercases first, so "FR" maps to lang-flag--fr; any code outside the four listed gets the
    /// English flag class.
    /// </summary>
    private static string GetFlagClass(string languageCode) => languageCode.ToLowerInvariant() switch
    {
        "en" => "lang-flag--en",
        "fr" => "lang-flag--fr",
        "de" => "lang-flag--de",
        "es" => "lang-flag--es",
        _ => "lang-flag--en"
    };

    public void Dispose()
    {
        // The timer is disposed first to stop further refresh ticks.
        _refreshTimer?.Dispose();
        Lifecycle.AppResumed -= HandleAppResumed;
        Entitlements.StateChanged -= HandleEntitlementChanged;
        Auth.AuthStateChanged -= HandleAuthStateChanged;
        Localizer.LanguageChanged -= HandleLanguageChanged;
    }
}
