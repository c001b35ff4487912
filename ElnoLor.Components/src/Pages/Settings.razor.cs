/*
 * Renders the settings page as a hand-built Blazor render tree with account details, subscription
 * state, employee accounts, a tour restart, sign-out and business deletion. OnAfterRenderAsync
 * fills the private fields from the auth and entitlement services after the first render, so that
 * render only ever shows a loading line. Owners and managers then get the employee list in a
 * second pass. Button handlers change shared fields such as isBusy, actionMessage, pendingRevoke
 * and showDeleteBusinessModal, and BuildRenderTree reads those same fields to choose which
 * sections, labels and dialogs to draw. Two confirmation dialogs stand in front of destructive
 * actions: revoking an employee's access and deleting the business.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using ElnoLor.Components.Shared;
using ElnoLor.Services;

namespace ElnoLor.Components.Pages;

/// <summary>
/// Registers the page at /settings. Localizer, used for every visible string, is not declared here
/// and comes through the base class.
/// </summary>
[Route("/settings")]
public class Settings : LocalizedComponentBase
{
    /// <summary>
    /// Added as a value-less attribute on each element so this page's scoped CSS rules match. The
    /// same literal is also written inside the two backdrop markup strings, so all three must
    /// change together.
    /// </summary>
    private const string CssScope = "b-fb7oeykt4p";

    /// <summary>
    /// One busy flag shared by every server-calling handler. While it is true, the subscription,
    /// sign-out and dialog buttons render disabled and some show an in-progress label. Only one
    /// flag exists, so whichever operation finishes first clears it for all of them.
    /// </summary>
    private bool isBusy = false;
    /// <summary>
    /// True for the 1500 ms after a successful copy; it swaps the clipboard icon for a check mark
    /// and adds the copied modifier class.
    /// </summary>
    private bool justCopied = false;
    private string? email = null;
    private string? businessId = null;
    private string? businessName = null;
    /// <summary>
    /// Stays null until loaded. A null snapshot, or any status other than Active or Trial, falls
    /// through to the trial-ended branch of the subscription card.
    /// </summary>
    private EntitlementSnapshot? snapshot = null;
    /// <summary>
    /// Note shown at the bottom of the subscription card and hidden when null or whitespace. It is
    /// written by subscribe, local-test deactivation, the portal call and a failed business
    /// deletion.
    /// </summary>
    private string? actionMessage = null;
    /// <summary>
    /// Derived from the role in OnAfterRenderAsync; it decides whether the danger-zone card is
    /// drawn.
    /// </summary>
    private bool isOwner = false;
    /// <summary>
    /// True for both owners and managers; it decides whether the employee card is drawn and whether
    /// employees are fetched at all.
    /// </summary>
    private bool canManageEmployees = false;
    /// <summary>
    /// Starts true so the first render shows only the header and a loading line, before any service
    /// call has run.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Starts as an empty list rather than null, so the Count check in the render is safe before
    /// the fetch completes.
    /// </summary>
    private List<EmployeeAccountInfo> employeeAccounts = new();
    private bool isLoadingEmployees = false;
    private string? employeeActionMessage = null;
    /// <summary>
    /// A non-null value opens the revoke dialog for that employee. The row button sets it, and both
    /// Cancel and ConfirmRevokeAsync set it back to null.
    /// </summary>
    private EmployeeAccountInfo? pendingRevoke = null;
    private bool showDeleteBusinessModal = false;
    /// <summary>
    /// Text the user types in the delete dialog. It must equal businessName exactly before deletion
    /// is allowed.
    /// </summary>
    private string deleteConfirmText = "";

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IOnboardingService Onboarding { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IHttpClientFactory HttpFactory { get; set; } = default!;

    [Inject]
    private IEntitlementService Entitlements { get; set; } = default!;

    [Inject]
    private IAuthService Auth { get; set; } = default!;

    /// <summary>
    /// Builds the tree by hand with fixed sequence numbers, which Blazor uses to match frames
    /// between renders. A number must stay tied to its position in this method, even when the same
    /// position runs in a loop. Every element also gets the scope attribute.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This root div closes at the end of the main content. The two dialogs are rendered after
        // it as siblings, not inside the page container.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-page");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "settings-header card");
        builder.AddAttribute(5, CssScope);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "settings-header-body");
        builder.AddAttribute(8, CssScope);
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, CssScope);
        builder.AddContent(11, Localizer.T("SettingsTitle"));
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, CssScope);
        builder.AddContent(15, Localizer.T("SettingsSubtitle"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The whole card area is replaced by one loading paragraph until OnAfterRenderAsync has
        // filled the fields.
        if (isLoading)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "settings-loading");
            builder.AddAttribute(18, CssScope);
            builder.AddContent(19, Localizer.T("Loading"));
            builder.CloseElement();
        }
        else
        {
            // Account
            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "settings-card");
            builder.AddAttribute(22, CssScope);
            builder.OpenElement(23, "h2");
            builder.AddAttribute(24, "class", "settings-card__title");
            builder.AddAttribute(25, CssScope);
            builder.AddContent(26, Localizer.T("SettingsAccountSectionTitle"));
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "settings-field-row");
            builder.AddAttribute(30, CssScope);
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "settings-field-label");
            builder.AddAttribute(33, CssScope);
            builder.AddContent(34, Localizer.T("Email"));
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "settings-field-value");
            builder.AddAttribute(38, CssScope);
            // Before loading, or if the profile has no email, this writes no visible text.
            builder.AddContent(39, email);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "settings-field-row");
            builder.AddAttribute(43, CssScope);
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "settings-field-label");
            builder.AddAttribute(46, CssScope);
            builder.AddContent(47, Localizer.T("SettingsBusinessId"));
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "settings-copy-field");
            builder.AddAttribute(51, CssScope);
            // A read-only input shows the business ID so it can still be selected by hand, next to
            // the copy button.
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "class", "settings-copy-field__input");
            builder.AddAttribute(54, "value", businessId);
            builder.AddAttribute(55, "readonly");
            builder.AddAttribute(56, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            // When not copied, the class string ends in a trailing space, which has no effect on
            // class matching.
            builder.AddAttribute(60, "class", "settings-copy-field__btn " + (justCopied ? "settings-copy-field__btn--copied" : ""));
            builder.AddAttribute(61, "title", Localizer.T("SettingsCopyBusinessId"));
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create(this, CopyBusinessIdAsync));
            builder.AddAttribute(63, CssScope);
            builder.OpenElement(64, "i");
            builder.AddAttribute(65, "class", "bi " + (justCopied ? "bi-check2" : "bi-clipboard"));
            builder.AddAttribute(66, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n");
            builder.OpenElement(68, "p");
            builder.AddAttribute(69, "class", "settings-help-text");
            builder.AddAttribute(70, CssScope);
            builder.AddContent(71, Localizer.T("SettingsBusinessIdHelp"));
            builder.CloseElement();
            builder.CloseElement();

            // Subscription
            builder.OpenElement(72, "section");
            builder.AddAttribute(73, "class", "settings-card");
            builder.AddAttribute(74, CssScope);
            builder.OpenElement(75, "h2");
            builder.AddAttribute(76, "class", "settings-card__title");
            builder.AddAttribute(77, CssScope);
            builder.AddContent(78, Localizer.T("SettingsSubscriptionSectionTitle"));
            builder.CloseElement();

            // Three-way choice on the snapshot status. Active offers management or local-test
            // deactivation, Trial shows the days left plus the tier picker, and anything else
            // shows trial ended plus the tier picker.
            if (snapshot?.Status == EntitlementStatus.Active)
            {
                builder.OpenElement(79, "span");
                builder.AddAttribute(80, "class", "settings-status-pill settings-status-pill--active");
                builder.AddAttribute(81, CssScope);
                builder.AddContent(82, Localizer.T("SettingsActive"));
                builder.CloseElement();

                // A local test override replaces the manage button with a deactivate button, so
                // the portal call is not offered for a subscription that only exists locally.
                if (snapshot?.IsLocalTestOverride ?? false)
                {
                    builder.OpenElement(83, "p");
                    builder.AddAttribute(84, "class", "settings-help-text");
                    builder.AddAttribute(85, CssScope);
                    builder.AddContent(86, Localizer.T("SettingsLocalTestOverrideActive"));
                    builder.CloseElement();
                    builder.AddMarkupContent(87, "\n");
                    builder.OpenElement(88, "button");
                    builder.AddAttribute(89, "class", "btn btn-outline-secondary settings-card__action");
                    builder.AddAttribute(90, "disabled", isBusy);
                    builder.AddAttribute(91, "onclick", EventCallback.Factory.Create(this, DeactivateLocalTestAsync));
                    builder.AddAttribute(92, CssScope);
                    // While busy, this button shows the opening label instead of the deactivate
                    // label.
                    builder.AddContent(93, isBusy ? Localizer.T("SettingsOpening") : Localizer.T("SettingsDeactivateLocalTestUnlock"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(94, "button");
                    builder.AddAttribute(95, "class", "btn btn-outline-secondary settings-card__action");
                    builder.AddAttribute(96, "disabled", isBusy);
                    builder.AddAttribute(97, "onclick", EventCallback.Factory.Create(this, ManageSubscriptionAsync));
                    builder.AddAttribute(98, CssScope);
                    builder.AddContent(99, isBusy ? Localizer.T("SettingsOpening") : Localizer.T("SettingsManageSubscription"));
                    builder.CloseElement();
                }
            }
            else if (snapshot?.Status == EntitlementStatus.Trial)
            {
                builder.OpenElement(100, "span");
                builder.AddAttribute(101, "class", "settings-status-pill settings-status-pill--trial");
                builder.AddAttribute(102, CssScope);
                // The snapshot is non-null in this branch because the null-conditional comparison
                // with Trial only succeeds on a real object. TrialDaysRemaining is passed as an
                // argument for the localized format.
                builder.AddContent(103, Localizer.T("SettingsTrialRemaining", snapshot.TrialDaysRemaining));
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n");
                // The tier picker reports the chosen tier through OnTierSelected to SubscribeAsync
                // and is disabled while any operation is busy.
                builder.OpenComponent<SubscriptionTierPicker>(105);
                builder.AddComponentParameter(106, "Disabled", isBusy);
                builder.AddComponentParameter(107, "OnTierSelected", EventCallback.Factory.Create<SubscriptionTier>(this, SubscribeAsync));
                builder.CloseComponent();
            }
            else
            {
                // Reached for a null snapshot as well as for any other status, so a failed or
                // empty entitlement load also reads as trial ended.
                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", "settings-status-pill settings-status-pill--expired");
                builder.AddAttribute(110, CssScope);
                builder.AddContent(111, Localizer.T("SettingsTrialEnded"));
                builder.CloseElement();
                builder.AddMarkupContent(112, "\n");
                builder.OpenComponent<SubscriptionTierPicker>(113);
                builder.AddComponentParameter(114, "Disabled", isBusy);
                builder.AddComponentParameter(115, "OnTierSelected", EventCallback.Factory.Create<SubscriptionTier>(this, SubscribeAsync));
                builder.CloseComponent();
            }

            // This note is emitted inside the subscription section, just before that section
            // closes.
            if (!string.IsNullOrWhiteSpace(actionMessage))
            {
                builder.OpenElement(116, "p");
                builder.AddAttribute(117, "class", "settings-action-note");
                builder.AddAttribute(118, CssScope);
                builder.AddContent(119, actionMessage);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Employee accounts
            if (canManageEmployees)
            {
                builder.OpenElement(120, "section");
                builder.AddAttribute(121, "class", "settings-card");
                builder.AddAttribute(122, CssScope);
                builder.OpenElement(123, "h2");
                builder.AddAttribute(124, "class", "settings-card__title");
                builder.AddAttribute(125, CssScope);
                builder.AddContent(126, Localizer.T("SettingsEmployeeAccountsTitle"));
                builder.CloseElement();
                builder.AddMarkupContent(127, "\n");
                builder.OpenElement(128, "p");
                builder.AddAttribute(129, "class", "settings-help-text");
                builder.AddAttribute(130, CssScope);
                builder.AddContent(131, Localizer.T("SettingsEmployeeAccountsHelp"));
                builder.CloseElement();

                // The loading text takes priority over the empty-list text, so an empty list
                // before the fetch completes never shows as "no employees".
                if (isLoadingEmployees)
                {
                    builder.OpenElement(132, "p");
                    builder.AddAttribute(133, "class", "settings-loading");
                    builder.AddAttribute(134, CssScope);
                    builder.AddContent(135, Localizer.T("Loading"));
                    builder.CloseElement();
                }
                else if (employeeAccounts.Count == 0)
                {
                    builder.OpenElement(136, "p");
                    builder.AddAttribute(137, "class", "settings-help-text");
                    builder.AddAttribute(138, CssScope);
                    builder.AddContent(139, Localizer.T("SettingsNoEmployeeAccounts"));
                    builder.CloseElement();
                }
                else
                {
                    // Every row reuses sequence numbers 140 to 164. No key is set, so rows are
                    // matched by position when the list changes.
                    foreach (var emp in employeeAccounts)
                    {
                        builder.OpenElement(140, "div");
                        builder.AddAttribute(141, "class", "settings-employee-row");
                        builder.AddAttribute(142, CssScope);
                        builder.OpenElement(143, "div");
                        builder.AddAttribute(144, "class", "settings-employee-row__info");
                        builder.AddAttribute(145, CssScope);
                        builder.OpenElement(146, "span");
                        builder.AddAttribute(147, "class", "settings-employee-row__name");
                        builder.AddAttribute(148, CssScope);
                        builder.AddContent(149, emp.DisplayName);
                        builder.CloseElement();
                        builder.AddMarkupContent(150, "\n");
                        builder.OpenElement(151, "span");
                        builder.AddAttribute(152, "class", "settings-employee-row__meta");
                        builder.AddAttribute(153, CssScope);
                        builder.AddContent(154, emp.Email);
                        // Separator markup between the email and the localized employee ID label.
                        builder.AddMarkupContent(155, " · ");
                        builder.AddContent(156, Localizer.T("SettingsEmployeeIdLabel"));
                        builder.AddContent(157, " ");
                        builder.AddContent(158, emp.EmployeeLocalId);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(159, "\n");
                        builder.OpenElement(160, "button");
                        builder.AddAttribute(161, "class", "btn btn-outline-danger btn-sm");
                        // The foreach variable is a fresh variable on each pass, so each row's
                        // lambda captures its own employee. Clicking only stores that employee,
                        // which opens the confirmation dialog on the next render.
                        builder.AddAttribute(162, "onclick", EventCallback.Factory.Create(this, () => { pendingRevoke = emp; }));
                        builder.AddAttribute(163, CssScope);
                        builder.AddContent(164, Localizer.T("SettingsRevokeAccess"));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                // Shows the outcome of the last revoke attempt: the localized success text or the
                // service's failure message.
                if (!string.IsNullOrWhiteSpace(employeeActionMessage))
                {
                    builder.OpenElement(165, "p");
                    builder.AddAttribute(166, "class", "settings-action-note");
                    builder.AddAttribute(167, CssScope);
                    builder.AddContent(168, employeeActionMessage);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Getting started
            builder.OpenElement(169, "section");
            builder.AddAttribute(170, "class", "settings-card");
            builder.AddAttribute(171, CssScope);
            builder.OpenElement(172, "h2");
            builder.AddAttribute(173, "class", "settings-card__title");
            builder.AddAttribute(174, CssScope);
            builder.AddContent(175, Localizer.T("GettingStarted"));
            builder.CloseElement();
            builder.AddMarkupContent(176, "\n");
            builder.OpenElement(177, "p");
            builder.AddAttribute(178, "class", "settings-help-text");
            builder.AddAttribute(179, CssScope);
            builder.AddContent(180, Localizer.T("SettingsRestartTourHelp"));
            builder.CloseElement();
            builder.AddMarkupContent(181, "\n");
            builder.OpenElement(182, "button");
            builder.AddAttribute(183, "class", "btn btn-outline-secondary settings-card__action");
            builder.AddAttribute(184, "onclick", EventCallback.Factory.Create(this, RestartTourAsync));
            builder.AddAttribute(185, CssScope);
            builder.AddContent(186, Localizer.T("SettingsRestartTour"));
            builder.CloseElement();
            builder.CloseElement();

            // Session
            builder.OpenElement(187, "section");
            builder.AddAttribute(188, "class", "settings-card");
            builder.AddAttribute(189, CssScope);
            builder.OpenElement(190, "h2");
            builder.AddAttribute(191, "class", "settings-card__title");
            builder.AddAttribute(192, CssScope);
            builder.AddContent(193, Localizer.T("SettingsSessionSectionTitle"));
            builder.CloseElement();
            builder.AddMarkupContent(194, "\n");
            builder.OpenElement(195, "button");
            builder.AddAttribute(196, "class", "btn btn-outline-danger settings-card__action");
            // Disabled while busy. SignOutAsync sets the flag and never clears it, so the button
            // stays disabled after logout is called.
            builder.AddAttribute(197, "disabled", isBusy);
            builder.AddAttribute(198, "onclick", EventCallback.Factory.Create(this, SignOutAsync));
            builder.AddAttribute(199, CssScope);
            builder.AddContent(200, Localizer.T("SettingsSignOut"));
            builder.CloseElement();
            builder.CloseElement();

            // Danger zone
            if (isOwner)
            {
                // Shown only when the role is exactly owner; managers can see employees but not
                // this card.
                builder.OpenElement(201, "section");
                builder.AddAttribute(202, "class", "settings-card settings-card--danger");
                builder.AddAttribute(203, CssScope);
                builder.OpenElement(204, "h2");
                builder.AddAttribute(205, "class", "settings-card__title");
                builder.AddAttribute(206, CssScope);
                builder.AddContent(207, Localizer.T("SettingsDangerZoneTitle"));
                builder.CloseElement();
                builder.AddMarkupContent(208, "\n");
                builder.OpenElement(209, "p");
                builder.AddAttribute(210, "class", "settings-help-text");
                builder.AddAttribute(211, CssScope);
                builder.AddContent(212, Localizer.T("SettingsDangerZoneHelp"));
                builder.CloseElement();
                builder.AddMarkupContent(213, "\n");
                builder.OpenElement(214, "button");
                builder.AddAttribute(215, "class", "btn btn-outline-danger settings-card__action");
                // Only opens the dialog; nothing is deleted until ConfirmDeleteBusinessAsync
                // passes its name check.
                builder.AddAttribute(216, "onclick", EventCallback.Factory.Create(this, () => { showDeleteBusinessModal = true; }));
                builder.AddAttribute(217, CssScope);
                builder.AddContent(218, Localizer.T("SettingsDeleteBusinessButton"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Drawn whenever an employee is pending, after and outside the page container. The
        // backdrop is raw markup, so the scope attribute has to be written into the string by
        // hand.
        if (pendingRevoke != null)
        {
            builder.AddMarkupContent(219, "<div class=\"settings-modal-backdrop\" b-fb7oeykt4p></div>\n");
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "class", "settings-modal-dialog");
            builder.AddAttribute(222, CssScope);
            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "modal-content");
            builder.AddAttribute(225, CssScope);

            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "modal-header");
            builder.AddAttribute(228, CssScope);
            builder.OpenElement(229, "h5");
            builder.AddAttribute(230, "class", "modal-title");
            builder.AddAttribute(231, CssScope);
            builder.AddContent(232, Localizer.T("SettingsRevokeModalTitle"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(233, "\n");

            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "modal-body");
            builder.AddAttribute(236, CssScope);
            builder.OpenElement(237, "p");
            builder.AddAttribute(238, CssScope);
            builder.OpenElement(239, "strong");
            builder.AddAttribute(240, CssScope);
            // Shows the pending employee's name and email so the user can check which account is
            // affected before confirming.
            builder.AddContent(241, pendingRevoke.DisplayName);
            builder.CloseElement();
            builder.AddContent(242, " (");
            builder.AddContent(243, pendingRevoke.Email);
            builder.AddContent(244, ") ");
            builder.AddContent(245, Localizer.T("SettingsRevokeModalBodySuffix"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(246, "\n");

            builder.OpenElement(247, "div");
            builder.AddAttribute(248, "class", "modal-footer");
            builder.AddAttribute(249, CssScope);
            builder.OpenElement(250, "button");
            builder.AddAttribute(251, "class", "btn btn-outline-secondary");
            builder.AddAttribute(252, "disabled", isBusy);
            // Cancel only clears the pending employee; the list and message are left unchanged.
            builder.AddAttribute(253, "onclick", EventCallback.Factory.Create(this, () => { pendingRevoke = null; }));
            builder.AddAttribute(254, CssScope);
            builder.AddContent(255, Localizer.T("Cancel"));
            builder.CloseElement();
            builder.AddMarkupContent(256, "\n");
            builder.OpenElement(257, "button");
            builder.AddAttribute(258, "class", "btn btn-danger");
            builder.AddAttribute(259, "disabled", isBusy);
            builder.AddAttribute(260, "onclick", EventCallback.Factory.Create(this, ConfirmRevokeAsync));
            builder.AddAttribute(261, CssScope);
            // The confirm button shows the revoking label while the call runs; both footer buttons
            // are disabled during it.
            builder.AddContent(262, isBusy ? Localizer.T("SettingsRevoking") : Localizer.T("SettingsRevokeAccess"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Independent of the revoke dialog, so both could be drawn together if both flags were
        // set.
        if (showDeleteBusinessModal)
        {
            builder.AddMarkupContent(263, "<div class=\"settings-modal-backdrop\" b-fb7oeykt4p></div>\n");
            builder.OpenElement(264, "div");
            builder.AddAttribute(265, "class", "settings-modal-dialog");
            builder.AddAttribute(266, CssScope);
            builder.OpenElement(267, "div");
            builder.AddAttribute(268, "class", "modal-content");
            builder.AddAttribute(269, CssScope);

            builder.OpenElement(270, "div");
            builder.AddAttribute(271, "class", "modal-header");
            builder.AddAttribute(272, CssScope);
            builder.OpenElement(273, "h5");
            builder.AddAttribute(274, "class", "modal-title text-danger");
            builder.AddAttribute(275, CssScope);
            builder.AddContent(276, Localizer.T("SettingsDeleteBusinessModalTitle"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(277, "\n");

            builder.OpenElement(278, "div");
            builder.AddAttribute(279, "class", "modal-body");
            builder.AddAttribute(280, CssScope);
            builder.OpenElement(281, "p");
            builder.AddAttribute(282, CssScope);
            builder.AddContent(283, Localizer.T("SettingsDeleteBusinessModalBodyPrefix"));
            builder.AddContent(284, " ");
            builder.OpenElement(285, "strong");
            builder.AddAttribute(286, CssScope);
            // The business name appears twice, in the warning body and in the confirm prompt, so
            // the user can see the exact text to type.
            builder.AddContent(287, businessName);
            builder.CloseElement();
            builder.AddContent(288, " ");
            builder.AddContent(289, Localizer.T("SettingsDeleteBusinessModalBodySuffix"));
            builder.CloseElement();
            builder.AddMarkupContent(290, "\n");
            builder.OpenElement(291, "label");
            builder.AddAttribute(292, "class", "form-label");
            builder.AddAttribute(293, CssScope);
            builder.AddContent(294, Localizer.T("SettingsTypeToConfirmPrefix"));
            builder.AddContent(295, " ");
            builder.OpenElement(296, "strong");
            builder.AddAttribute(297, CssScope);
            builder.AddContent(298, businessName);
            builder.CloseElement();
            builder.AddContent(299, " ");
            builder.AddContent(300, Localizer.T("SettingsTypeToConfirmSuffix"));
            builder.CloseElement();
            builder.AddMarkupContent(301, "\n");
            builder.OpenElement(302, "input");
            builder.AddAttribute(303, "class", "form-control");
            // Standard two-way binding written out by hand: the value is formatted from
            // deleteConfirmText, and each input event writes the new text back through the binder.
            builder.AddAttribute(304, "value", BindConverter.FormatValue(deleteConfirmText));
            builder.AddAttribute(305, "oninput", EventCallback.Factory.CreateBinder(this, value => deleteConfirmText = value, deleteConfirmText));
            // Marks the oninput binder as updating the value attribute, so the renderer keeps the
            // DOM value and the field in step while typing.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(306, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(307, "\n");

            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "modal-footer");
            builder.AddAttribute(310, CssScope);
            builder.OpenElement(311, "button");
            builder.AddAttribute(312, "class", "btn btn-outline-secondary");
            builder.AddAttribute(313, "disabled", isBusy);
            builder.AddAttribute(314, "onclick", EventCallback.Factory.Create(this, CancelDeleteBusiness));
            builder.AddAttribute(315, CssScope);
            builder.AddContent(316, Localizer.T("Cancel"));
            builder.CloseElement();
            builder.AddMarkupContent(317, "\n");
            builder.OpenElement(318, "button");
            builder.AddAttribute(319, "class", "btn btn-danger");
            // Enabled only when not busy and the typed text equals businessName with an ordinal,
            // case-sensitive comparison. Different letter case or an extra trailing space keeps it
            // disabled. If businessName is null, the empty default text never equals it.
            builder.AddAttribute(320, "disabled", isBusy || deleteConfirmText != businessName);
            builder.AddAttribute(321, "onclick", EventCallback.Factory.Create(this, ConfirmDeleteBusinessAsync));
            builder.AddAttribute(322, CssScope);
            builder.AddContent(323, isBusy ? Localizer.T("SettingsDeleting") : Localizer.T("SettingsDeletePermanently"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Loading happens after the first render, so the first paint always shows the loading state.
    /// The method does not re-render on its own, so the explicit StateHasChanged calls push each
    /// stage to the screen.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders must not reload, or every re-render would call the services again.
        if (!firstRender)
            return;

        var profile = await Auth.GetProfileAsync();
        email = profile.Email;
        businessName = profile.BusinessName;
        businessId = await Auth.GetBusinessIdAsync();
        snapshot = await Entitlements.GetSnapshotAsync();
        var role = await Auth.GetRoleAsync();
        // Role matching is exact. Owner sets both flags, manager sets only canManageEmployees, and
        // any other value, including null or a different case, sets neither.
        isOwner = role == "owner";
        canManageEmployees = role == "owner" || role == "manager";
        isLoading = false;
        // Shows the main cards before the employee fetch starts, so a slow employee list does not
        // hold up the rest of the page.
        StateHasChanged();

        // Load employees after showing the page (manager/owner only)
        if (canManageEmployees)
        {
            // The loading flag is drawn by the next render. Any render that happens during this
            // await shows the employee card's loading line instead of the empty-list text.
            isLoadingEmployees = true;
            employeeAccounts = await Auth.GetEmployeeAccountsAsync();
            isLoadingEmployees = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Reads the pending employee, asks the auth service to revoke them, then removes the row on
    /// success or shows the service's message on failure.
    /// </summary>
    private async Task ConfirmRevokeAsync()
    {
        // Guards against a click arriving when no employee is pending.
        if (pendingRevoke == null)
            return;

        isBusy = true;
        employeeActionMessage = null;
        try
        {
            var result = await Auth.RevokeEmployeeAccountAsync(pendingRevoke.UserId);
            if (result.Success)
            {
                employeeActionMessage = Localizer.T("SettingsAccessRevokedMessage", pendingRevoke.DisplayName);
                // Updates the local list so the row disappears without another fetch.
                employeeAccounts.Remove(pendingRevoke);
            }
            else
            {
                employeeActionMessage = result.Message;
            }
        }
        finally
        {
            // Cleared in finally so the dialog closes whether the revoke succeeded, failed or
            // threw. The message text was already built from the employee before this point.
            pendingRevoke = null;
            isBusy = false;
        }
    }

    /// <summary>
    /// Closes the delete dialog and resets the typed text, so reopening the dialog starts with the
    /// confirm button disabled again.
    /// </summary>
    private void CancelDeleteBusiness()
    {
        showDeleteBusinessModal = false;
        deleteConfirmText = "";
    }

    /// <summary>
    /// Repeats the name check from the disabled attribute before calling the auth service to delete
    /// the business.
    /// </summary>
    private async Task ConfirmDeleteBusinessAsync()
    {
        if (deleteConfirmText != businessName)
            return;

        isBusy = true;
        try
        {
            var result = await Auth.DeleteBusinessAsync();
            // On failure the dialog closes and the service's message appears in the subscription
            // card's note area. The typed text is kept.
            if (!result.Success)
            {
                actionMessage = result.Message;
                isBusy = false;
                showDeleteBusinessModal = false;
                return;
            }
        }
        finally
        {
            // Runs on every path, including the early return and any exception from the service.
            isBusy = false;
        }
    }

    /// <summary>
    /// Copies the business ID through a browser function named copyToClipboard that returns a bool.
    /// A false result or an empty ID leaves the button unchanged.
    /// </summary>
    private async Task CopyBusinessIdAsync()
    {
        if (string.IsNullOrEmpty(businessId))
            return;

        var success = await JS.InvokeAsync<bool>("copyToClipboard", businessId);
        if (!success)
            return;

        justCopied = true;
        StateHasChanged();

        // Holds the copied state for 1500 ms, then renders the clipboard icon again.
        await Task.Delay(1500);
        justCopied = false;
        StateHasChanged();
    }

    /// <summary>
    /// Shows the opening text while the purchase call runs, then replaces it with the result
    /// message. The snapshot is not reloaded here, so the status pill keeps its earlier state.
    /// </summary>
    private async Task SubscribeAsync(SubscriptionTier tier)
    {
        isBusy = true;
        actionMessage = Localizer.T("SettingsOpening");
        try
        {
            var result = await Entitlements.PurchaseSubscriptionAsync(tier);
            actionMessage = result.Message;
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Replaces the snapshot with the one the service returns, so the subscription card redraws
    /// under whatever status the service now reports.
    /// </summary>
    private async Task DeactivateLocalTestAsync()
    {
        isBusy = true;
        actionMessage = null;
        try
        {
            var result = await Entitlements.DeactivateLocalTestSubscriptionAsync();
            snapshot = result.Snapshot;
            actionMessage = result.Message;
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Fetches a subscription portal URL from the API and opens it outside the app.
    /// </summary>
    private async Task ManageSubscriptionAsync()
    {
        isBusy = true;
        actionMessage = null;
        try
        {
            // The token is set as a bearer header on this request only. The relative path is
            // resolved against the named client's base address.
            var token = await Auth.GetAccessTokenAsync();
            var client = HttpFactory.CreateClient("ElnoLorApi");
            var request = new HttpRequestMessage(HttpMethod.Get, "stripe/portal");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var response = await client.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                // Reads the body with the web JSON defaults, which match property names
                // case-insensitively, so the lowercase record property binds to the response's url
                // field.
                var body = await response.Content.ReadFromJsonAsync<PortalResponse>();
                if (body?.url != null)
                    await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(body.url);
                else
                    actionMessage = Localizer.T("SettingsNoPortalUrl");
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                actionMessage = Localizer.T("SettingsNoActiveSubscription");
            }
            else
            {
                actionMessage = Localizer.T("SettingsPortalError");
            }
        }
        catch (Exception ex)
        {
            // Network failures, bad JSON and launcher errors all end here, with the exception text
            // passed into the localized message.
            actionMessage = Localizer.T("SettingsServerUnreachable", ex.Message);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Sets isBusy before logging out and never clears it, so the busy-gated buttons stay disabled
    /// after the call returns.
    /// </summary>
    private async Task SignOutAsync()
    {
        isBusy = true;
        await Auth.LogoutAsync();
    }

    /// <summary>
    /// Resets the onboarding tour first, then goes to the root route without a full reload and
    /// without replacing the history entry.
    /// </summary>
    private async Task RestartTourAsync()
    {
        await Onboarding.RestartTourAsync();
        Navigation.NavigateTo("/", false, false);
    }

    /// <summary>
    /// The lowercase parameter name matches the JSON field read from the portal response.
    /// </summary>
    private sealed record PortalResponse(string? url);
}
