/*
 * Renders the landing page by building the render tree in code instead of from markup. Local
 * helper functions open elements, attach the scoped-style attribute and write text looked up
 * through Localizer.T, while fixed fragments go in as raw markup. The page also hosts an
 * onboarding tour whose IsOpen parameter comes from the showTour field. That field starts false,
 * is set from the onboarding service after the first render, and is reset to false when the tour
 * reports it has closed; each change re-renders the page and passes the new value to the tour.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElnoLor.Components.Shared;
using ElnoLor.Services;

namespace ElnoLor.Components.Pages
{
    [Route("/")]
    public class Home : LocalizedComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to every element, including those written as raw markup
        /// strings below, so the page's scoped style rules match them. Any element without it falls
        /// outside those styles.
        /// </summary>
        private const string CssScope = "b-nkhzbms9ec";
        /// <summary>
        /// Base for the support link and for the footer's privacy and contact links. SiteHost is
        /// the visible text shown for them.
        /// </summary>
        private const string SiteUrl = "https://www.support-site.example";
        private const string SiteHost = "www.support-site.example";

        [Inject] private IOnboardingService Onboarding { get; set; } = default!;

        /// <summary>
        /// Passed to the tour's IsOpen parameter on each render. It stays false until
        /// OnAfterRenderAsync has asked the service.
        /// </summary>
        private bool showTour;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Shared counter for every frame sequence number: the helpers capture it, and each
            // builder call takes the next value. The calls run in the same fixed order on every
            // render, so a given element gets the same numbers each time, and the renderer matches
            // frames between renders by these numbers.
            var seq = 0;

            // Leaves the element open so callers can add attributes or children, so every call
            // needs a matching Close. Attributes are written as class, then aria-label, then the
            // scope attribute; the first two are skipped when null.
            void Open(string element, string? cssClass = null, string? ariaLabel = null)
            {
                builder.OpenElement(seq++, element);
                if (cssClass != null)
                    builder.AddAttribute(seq++, "class", cssClass);
                if (ariaLabel != null)
                    builder.AddAttribute(seq++, "aria-label", ariaLabel);
                builder.AddAttribute(seq++, CssScope);
            }

            void Close() => builder.CloseElement();

            void Markup(string html) => builder.AddMarkupContent(seq++, html);

            // Wraps one localized string in its own element. For example, Text("li",
            // "HomeQuickStartStep1") emits one li that holds the translation of that key.
            void Text(string element, string key, string? cssClass = null)
            {
                Open(element, cssClass);
                builder.AddContent(seq++, Localizer.T(key));
                Close();
            }

            void Link(string cssClass, string href, string key)
            {
                // The href is added before AddContent because an element's attributes must all
                // come before its content.
                Open("a", cssClass);
                builder.AddAttribute(seq++, "href", href);
                builder.AddContent(seq++, Localizer.T(key));
                Close();
            }

            void HeroPoint(string number, string titleKey, string descriptionKey)
            {
                Open("div", "hero-point");
                // The number goes in through raw markup, so the scope attribute is written into
                // the span text by hand.
                Markup($"<span class=\"hero-point-icon\" {CssScope}>{number}</span>\n");
                Open("div");
                Text("strong", titleKey);
                Markup("\n");
                Text("p", descriptionKey);
                Close();
                Close();
            }

            void StatCard(string value, string labelKey)
            {
                Open("div", "hero-stat-card");
                // The value is shown as given and is not localized, for example "100%". Only the
                // label is looked up.
                Markup($"<span class=\"stat-value\" {CssScope}>{value}</span>\n");
                Text("span", labelKey, "stat-label");
                Close();
            }

            void FeatureCard(string kickerKey, string titleKey, string descriptionKey)
            {
                Open("div", "feature-card");
                Text("span", kickerKey, "feature-kicker");
                Markup("\n");
                Text("h3", titleKey);
                Markup("\n");
                Text("p", descriptionKey);
                Close();
            }

            // The tour component is always emitted first, outside the page wrapper. Whether it is
            // open is passed in through IsOpen.
            builder.OpenComponent<OnboardingTour>(seq++);
            builder.AddComponentParameter(seq++, "IsOpen", showTour);
            // Created with this component as the receiver. When the tour invokes OnClosed, the
            // field is cleared and this page re-renders, which passes IsOpen as false back down.
            builder.AddComponentParameter(seq++, "OnClosed", EventCallback.Factory.Create(this, () => { showTour = false; }));
            builder.CloseComponent();
            Markup("\n\n");

            Open("div", "home-page");

            Open("section", "hero modern-hero-bg");
            Open("div", "hero-content");

            Open("div", "hero-copy");
            Open("div", "hero-brand-row");
            Markup($"<img class=\"home-logo\" src=\"/images/elnolor-logo.svg\" alt=\"ElnoLor logo\" {CssScope}>\n");
            Open("div", "hero-brand-copy");
            Text("span", "SmartRotaOperations", "hero-eyebrow");
            Markup("\n");
            Markup($"<h1 {CssScope}>ElnoLor</h1>");
            Close();
            Close();
            Markup("\n\n");
            Text("h2", "SmarterStaffSchedulingBuiltForCalmFastWeeklyPlanning");
            Markup("\n\n");
            Text("p", "RunStaffingAvailabilityRoleRequirementsAndRotaGeneration", "hero-lead");
            Markup("\n\n");
            Open("div", "hero-points", "Key benefits");
            HeroPoint("01", "ManageYourTeam", "KeepStaffDetailsRolesAndWorkingPatternsCurrentInOnePlace");
            Markup("\n");
            HeroPoint("02", "SetRealAvailability", "HomeSetRealAvailabilityDesc");
            Markup("\n");
            HeroPoint("03", "GenerateBetterRotas", "HomeGenerateBetterRotasDesc");
            Close();
            Markup("\n\n");
            Open("div", "hero-buttons");
            Link("btn btn-primary elevated", "/dashboard", "OpenDashboard");
            Markup("\n");
            Link("btn btn-secondary elevated", "/rotaGenerator", "GenerateRota");
            Close();
            Close();
            Markup("\n\n");

            Open("aside", "hero-panel", "ElnoLor summary");
            Open("div", "hero-panel-card hero-panel-card--primary");
            Text("span", "ThisWeek", "panel-label panel-label--on-dark");
            Markup("\n");
            Text("strong", "OnePlaceForStaffingPreferencesAndRotaGeneration");
            Markup("\n");
            Text("p", "MoveFromSetupToPublishedRotaWithFewerHandoffsAndLessDuplicatedAdmin");
            Close();
            Markup("\n\n");
            Open("div", "hero-panel-stats");
            StatCard("7", "DailyStaffingTargets");
            Markup("\n");
            StatCard("4", "LanguagesSupported");
            Markup("\n");
            StatCard("100%", "StaffDataStoredOnDevice");
            Close();
            Markup("\n\n");
            Open("div", "hero-panel-card hero-panel-card--secondary");
            Text("span", "QuickStart", "panel-label");
            Markup("\n");
            Open("ul", "panel-list");
            Text("li", "HomeQuickStartStep1");
            Markup("\n");
            Text("li", "HomeQuickStartStep2");
            Markup("\n");
            Text("li", "HomeQuickStartStep3");
            Close();
            Close();
            Close();

            // Closes hero-content and then the hero section. Open and Close calls must balance
            // exactly, or the following sections nest inside the wrong element.
            Close();
            Close();
            Markup("\n\n");

            Open("section", "features");
            FeatureCard("Operations", "StaffManagement", "AddOrganiseAndMaintainStaffProfilesWithRolesWorkingPatternsAndAvailabilityInOneCleanSystem");
            Markup("\n");
            FeatureCard("Planning", "HomeSmartRulesTitle", "HomeSmartRulesDesc");
            Markup("\n");
            FeatureCard("MultiShift", "HomeShiftBandsTitle", "HomeShiftBandsDesc");
            Markup("\n");
            FeatureCard("Automation", "AutoRotaGenerator", "HomeRotaGeneratorDesc");
            Markup("\n");
            FeatureCard("Insights", "HomeCoverageHeatmapTitle", "HomeCoverageHeatmapDesc");
            Markup("\n");
            FeatureCard("Analytics", "HomeAnalyticsTitle", "HomeAnalyticsDesc");
            Close();
            Markup("\n\n");

            Open("section", "trust-section", "Platform value");
            Open("div", "trust-card");
            Text("p", "CalmerWorkflowForWeeklyRotaPlanning", "trust-text");
            Markup("\n");
            Open("p", "trust-support-text");
            // Written directly instead of through Text because the paragraph holds the localized
            // label, a colon and a raw link, not a single string.
            builder.AddContent(seq++, Localizer.T("SupportAndGeneralEnquiries"));
            Markup(":\n");
            Markup($"<a class=\"trust-support-link\" href=\"{SiteUrl}\" target=\"_blank\" rel=\"noopener noreferrer\" {CssScope}>{SiteHost}</a>");
            Close();
            Close();
            Close();
            Markup("\n\n");

            // The footer is emitted as one raw markup block. Its text is not looked up through the
            // localizer, and the scope attribute is repeated by hand on each tag.
            Markup($"<footer class=\"home-footer-contact\" aria-label=\"Business contact\" {CssScope}><p {CssScope}>\n" +
                   $"            Privacy policy\n" +
                   $"            <a href=\"{SiteUrl}/privacy-policy\" target=\"_blank\" rel=\"noopener noreferrer\" {CssScope}>{SiteHost}/privacy-policy</a>\n" +
                   $"            Need to contact the team?\n" +
                   $"            <a href=\"{SiteUrl}/contact\" target=\"_blank\" rel=\"noopener noreferrer\" {CssScope}>{SiteHost}/contact</a></p></footer>");

            // Closes the home-page wrapper opened before the hero section.
            Close();
        }

        /// <summary>
        /// After the first render, asks the onboarding service whether the welcome tour
        /// should be shown and opens it if so.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Later renders skip the lookup. The service is asked once per component instance, and
            // a tour that has been closed is not reopened on re-render.
            if (!firstRender)
                return;

            showTour = await Onboarding.ShouldShowTourAsync();
            // Needed because a field change made in OnAfterRenderAsync does not trigger a render
            // by itself. This extra render passes the new showTour value to the tour.
            StateHasChanged();
        }
    }
}
