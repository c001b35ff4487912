/*
 * Builds the rota generator page on a RenderTreeBuilder from component state alone: staffList,
 * generatedRows for the week on screen, coverage data, saved history, publish state, and flags
 * such as isLoading, isEditMode and the modal switches. Each button and input is wired through
 * EventCallback.Factory.Create with this component as receiver. Once a handler returns, or its
 * task completes, the page renders again and re-reads that state. The page runs from print rules,
 * title and navigation lock, through the header, toolbar, summary cards, alerts and modals, to the
 * rota table, edit grid, heatmap and saved history. StoredWeeklyRota and GeneratedRotaRow shape a
 * saved week and one shift row.
 */
using Blazored.LocalStorage;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElnoLor.Components.Shared;
using ElnoLor.Services;
using ElnoLor.Scheduling;
using StaffInput.Models;
using System.Net.Http.Json;

namespace ElnoLor.Components.Pages
{
    [Route("/rotaGenerator")]
    public partial class RotaGenerator : LocalizedComponentBase
    {
        /// <summary>
        /// Scoped style rules match elements by this attribute name, so every element here carries
        /// it. The same literal is also typed by hand inside PrintStyles and inside the raw markup
        /// strings in BuildRenderTree, and all of them must stay equal.
        /// </summary>
        private const string Scope = "b-2gp91mctby";

        /// <summary>
        /// These print rules hide every element, then make #rotaPrintArea and its children visible
        /// again and pin that area to the top left of an A4 landscape page. The id must match the
        /// one on the table wrapper. Anything marked no-print is dropped, and page-break-inside:
        /// avoid keeps a row from splitting across pages.
        /// </summary>
        private const string PrintStyles = "<style b-2gp91mctby>@media print {\n        @page {\n            size: A4 landscape;\n            margin: 0.35cm;\n        }\n\n        html,\n        body {\n            margin: 0 !important;\n            padding: 0 !important;\n            font-size: 10px;\n        }\n\n        .no-print {\n            display: none !important;\n        }\n\n        body * {\n            visibility: hidden;\n        }\n\n        #rotaPrintArea,\n        #rotaPrintArea * {\n            visibility: visible;\n        }\n\n        #rotaPrintArea {\n            position: absolute;\n            left: 0;\n            top: 0;\n            width: 100%;\n        }\n\n        #rotaPrintArea .table {\n            width: 100% !important;\n            table-layout: fixed;\n            font-size: 9px;\n            margin-bottom: 0;\n        }\n\n        #rotaPrintArea th,\n        #rotaPrintArea td {\n            padding: 0.15rem !important;\n            vertical-align: top;\n            line-height: 1.15;\n            word-break: break-word;\n        }\n\n        #rotaPrintArea .fw-semibold {\n            font-weight: 600 !important;\n        }\n\n        #rotaPrintArea .mb-1 {\n            margin-bottom: 0.1rem !important;\n        }\n\n        #rotaPrintArea .rota-print-header {\n            display: block;\n            margin-bottom: 4px;\n        }\n\n        #rotaPrintArea table,\n        #rotaPrintArea tr,\n        #rotaPrintArea td,\n        #rotaPrintArea th {\n            page-break-inside: avoid !important;\n        }\n    }\n</style>\n\n";

        /// <summary>
        /// Every sequence number is a fixed literal tied to its call site. The same number repeats
        /// on each pass through a loop. The renderer matches old and new frames by these numbers,
        /// so any new frame needs its own unused literal, never a computed or shifted one.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The print rules are emitted as raw markup at the top of the page on every render.
            // They sit inside a print media query, so they change nothing on screen and only take
            // effect when the browser prints.
            builder.AddMarkupContent(0, PrintStyles);
            // PageTitle takes its text as ChildContent, so a fresh fragment is passed on each
            // render and the tab title follows the language Localizer returns at that moment.
            builder.OpenComponent<PageTitle>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                // The lookup runs inside the fragment, which means it happens when PageTitle
                // renders the fragment, not when this method builds it.
                titleBuilder.AddContent(3, Localizer.T("RotaGenerator"));
            }));
            builder.CloseComponent();
            // These whitespace-only markup frames keep the spacing that plain text between tags
            // would give. Between inline elements such as the toolbar buttons, removing them can
            // close the visible gaps.
            builder.AddMarkupContent(4, "\n");
            // Only in-app navigation goes through ConfirmInternalNavigation.
            // ConfirmExternalNavigation is false, so this lock raises no browser prompt when
            // leaving to an external address.
            builder.OpenComponent<NavigationLock>(5);
            builder.AddComponentParameter(6, "ConfirmExternalNavigation", false);
            // The LocationChangingContext handed to ConfirmInternalNavigation is the object
            // through which a handler can cancel an in-app move before it completes.
            builder.AddComponentParameter(7, "OnBeforeInternalNavigation", EventCallback.Factory.Create<LocationChangingContext>(this, ConfirmInternalNavigation));
            builder.CloseComponent();
            builder.AddMarkupContent(8, "\n\n");

            // Root element of the page. Everything below nests inside it until the final
            // CloseElement. Each OpenElement needs exactly one matching CloseElement, or every
            // later element lands at the wrong depth.
            builder.OpenElement(9, "section");
            builder.AddAttribute(10, "class", "rota-page");
            // Passing only a name adds the attribute with the value true, which renders as a bare
            // attribute name. That bare form is what the scoped style selectors look for.
            builder.AddAttribute(11, Scope);

            // The header card holds two parts inside rota-header-body: the descriptive copy with
            // the week picker, and the toolbar of actions that follows it.
            builder.OpenElement(12, "header");
            builder.AddAttribute(13, "class", "rota-header card");
            builder.AddAttribute(14, Scope);
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "rota-header-body");
            builder.AddAttribute(17, Scope);
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "rota-header-copy");
            builder.AddAttribute(20, Scope);
            // The page heading reuses the same RotaGenerator text key as the browser tab title
            // above, so both change together when that translation changes.
            builder.OpenElement(21, "h1");
            builder.AddAttribute(22, Scope);
            builder.AddContent(23, Localizer.T("RotaGenerator"));
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n                ");
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, Scope);
            builder.AddContent(27, Localizer.T("GenerateAWeeklyRotaUsingTheSavedStaffListDayRequirementsOpeningTimesAndJobRoleRules"));
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n                ");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "rota-subnote");
            builder.AddAttribute(31, Scope);
            builder.AddContent(32, Localizer.T("BuildReviewEditAndExportFromOneWorkflowWithoutChangingAnyOfYourSavedLogic"));
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n                ");
            builder.OpenElement(34, "div");
            // The week picker carries no-print, so the printed page never shows the input. The
            // printed week label comes from rota-print-header inside the print area instead.
            builder.AddAttribute(35, "class", "rota-week-picker no-print");
            builder.AddAttribute(36, Scope);
            builder.OpenElement(37, "label");
            builder.AddAttribute(38, "class", "rota-week-label");
            // The label's for value must equal the input id below, rotaWeekStart, for a click on
            // the label to focus the picker.
            builder.AddAttribute(39, "for", "rotaWeekStart");
            builder.AddAttribute(40, Scope);
            builder.AddContent(41, Localizer.T("WeekStarting"));
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n                    ");
            // The input is one-way. Its value is written from WeekStartInputValue on each render,
            // and changes come back only through the onchange handler, with no binding in between.
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "id", "rotaWeekStart");
            builder.AddAttribute(45, "type", "date");
            builder.AddAttribute(46, "class", "form-control rota-week-input");
            // A date input only takes yyyy-MM-dd values; any other format leaves the picker empty.
            builder.AddAttribute(47, "value", WeekStartInputValue);
            // A date input raises change when a full date is committed. The ChangeEventArgs value
            // is then a yyyy-MM-dd string, or an empty string when the user clears the field.
            builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnWeekDateChanged));
            builder.AddAttribute(49, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                    ");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "rota-week-range");
            builder.AddAttribute(53, Scope);
            // GetWeekRangeLabel is called here and twice more inside the rota section, so the same
            // label is computed up to three times in one render.
            builder.AddContent(54, GetWeekRangeLabel());
            builder.CloseElement();
            // These two closes end the week-picker div and then rota-header-copy. That places the
            // toolbar that follows beside the copy rather than inside it.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n            ");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "rota-toolbar no-print");
            builder.AddAttribute(58, Scope);
            // The primary action. AutoGenerateRota runs as the click handler, and because the
            // callback targets this component, the page re-renders when it finishes and shows the
            // new rows, counts and warnings.
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn btn-primary btn-lg rota-toolbar-primary");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AutoGenerateRota));
            // Disabled while loading, so a second generate can't start while one is still running.
            builder.AddAttribute(62, "disabled", isLoading);
            builder.AddAttribute(63, Scope);
            builder.AddContent(64, Localizer.T("GenerateRota"));
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n                ");
            // Secondary actions are grouped in their own div so they can be laid out apart from
            // the large generate button.
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "rota-toolbar-secondary");
            builder.AddAttribute(68, Scope);
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "class", "btn btn-outline-secondary");
            // Refresh runs LoadSavedData. Its disabled state follows isLoading exactly as the
            // generate button's does.
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadSavedData));
            // Disabled for the same reason, so a refresh can't overlap a load already in progress.
            builder.AddAttribute(72, "disabled", isLoading);
            builder.AddAttribute(73, Scope);
            builder.AddContent(74, Localizer.T("RefreshData"));
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n                    ");
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "class", "btn btn-outline-secondary");
            // Save runs SaveGeneratedRota. The unsaved warning further down is driven solely by
            // hasUnsavedRotaChanges, so it disappears only in a render where that flag is false.
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveGeneratedRota));
            // Saving needs at least one row and is blocked while loading. Export only needs rows.
            builder.AddAttribute(79, "disabled", !generatedRows.Any() || isLoading);
            builder.AddAttribute(80, Scope);
            builder.AddContent(81, Localizer.T("SaveRota"));
            builder.CloseElement();
            builder.AddMarkupContent(82, "\n                    ");
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "class", "btn btn-outline-secondary");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportToPdf));
            // A false value leaves the disabled attribute out of the element altogether, and true
            // renders it bare. Each button's state therefore comes from its boolean expression
            // alone.
            builder.AddAttribute(86, "disabled", !generatedRows.Any());
            builder.AddAttribute(87, Scope);
            builder.AddContent(88, Localizer.T("ExportToPdf"));
            builder.CloseElement();
            // These four closes end, in order, rota-toolbar-secondary, rota-toolbar,
            // rota-header-body and the header element itself.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n\n    ");

            // Three summary cards follow, each with a kicker, a heading and one number. All three
            // numbers are recomputed from current state on every render, and none is cached.
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "rota-stats no-print");
            builder.AddAttribute(92, Scope);
            builder.OpenElement(93, "article");
            builder.AddAttribute(94, "class", "rota-stat-card");
            builder.AddAttribute(95, Scope);
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "rota-stat-kicker");
            builder.AddAttribute(98, Scope);
            builder.AddContent(99, Localizer.T("Team"));
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n            ");
            builder.OpenElement(101, "h2");
            builder.AddAttribute(102, Scope);
            builder.AddContent(103, Localizer.T("ActiveStaff"));
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n            ");
            builder.OpenElement(105, "p");
            builder.AddAttribute(106, "class", "rota-stat-value");
            builder.AddAttribute(107, Scope);
            // Inactive staff are left out of this count.
            builder.AddContent(108, staffList.Count(s => s.IsActive));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n        ");
            // The second card shows demand, so it can be read against the active staff count
            // before it and the assignment count after it.
            builder.OpenElement(110, "article");
            builder.AddAttribute(111, "class", "rota-stat-card");
            builder.AddAttribute(112, Scope);
            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "rota-stat-kicker");
            builder.AddAttribute(115, Scope);
            builder.AddContent(116, Localizer.T("Demand"));
            builder.CloseElement();
            builder.AddMarkupContent(117, "\n            ");
            builder.OpenElement(118, "h2");
            builder.AddAttribute(119, Scope);
            builder.AddContent(120, Localizer.T("RequiredWeeklySlots"));
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n            ");
            builder.OpenElement(122, "p");
            builder.AddAttribute(123, "class", "rota-stat-value");
            builder.AddAttribute(124, Scope);
            // The demand figure comes from GetTotalRequiredSlots and sits beside the assignment
            // count. For example, 40 required against 36 assigned shows as those two numbers side
            // by side.
            builder.AddContent(125, GetTotalRequiredSlots());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n        ");
            // The third card counts output from generatedRows. It is the only card whose number
            // changes when rows are edited, added or removed.
            builder.OpenElement(127, "article");
            builder.AddAttribute(128, "class", "rota-stat-card");
            builder.AddAttribute(129, Scope);
            builder.OpenElement(130, "span");
            builder.AddAttribute(131, "class", "rota-stat-kicker");
            builder.AddAttribute(132, Scope);
            builder.AddContent(133, Localizer.T("Output"));
            builder.CloseElement();
            builder.AddMarkupContent(134, "\n            ");
            builder.OpenElement(135, "h2");
            builder.AddAttribute(136, Scope);
            builder.AddContent(137, Localizer.T("GeneratedAssignments"));
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n            ");
            builder.OpenElement(139, "p");
            builder.AddAttribute(140, "class", "rota-stat-value");
            builder.AddAttribute(141, Scope);
            // "Unfilled" and "No staff required" are placeholder StaffName values, not people, so
            // they are left out of the assignment count. The same literals decide the red name
            // styling, the warning cell shade, which edit rows are read-only and the shift count
            // in the saved history. Change them everywhere together.
            builder.AddContent(142, generatedRows.Count(r => r.StaffName != "Unfilled" && r.StaffName != "No staff required"));
            builder.CloseElement();
            builder.CloseElement();
            // Closes the rota-stats container. The alerts below render as siblings in a fixed
            // order: status, unsaved changes, coverage notes, then unassigned staff. Any
            // combination of them can appear at once.
            builder.CloseElement();

            // A blank or whitespace-only message hides the alert entirely.
            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                // The status alert uses role alert, so assistive technology announces new text
                // when it appears. Unlike the warnings below, it has no no-print class.
                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "alert alert-info rota-status");
                builder.AddAttribute(145, "role", "alert");
                builder.AddAttribute(146, Scope);
                // AddContent with a string writes text, not markup, so any angle brackets in
                // statusMessage appear literally instead of becoming elements.
                builder.AddContent(147, statusMessage);
                builder.CloseElement();
            }

            // Appears whenever generated or edited rows have not been saved yet.
            if (hasUnsavedRotaChanges)
            {
                builder.OpenElement(148, "div");
                // This warning and the two after it carry no-print, so they never reach paper,
                // even though they share styling with the status alert.
                builder.AddAttribute(149, "class", "alert alert-warning no-print rota-warning");
                builder.AddAttribute(150, "role", "alert");
                builder.AddAttribute(151, Scope);
                builder.OpenElement(152, "strong");
                builder.AddAttribute(153, Scope);
                builder.AddContent(154, Localizer.T("UnsavedRota"));
                // The colon is its own text frame after the translated word, so a translation of
                // UnsavedRota that ends in its own colon would show two.
                builder.AddContent(155, ":");
                builder.CloseElement();
                builder.AddContent(156, " ");
                builder.AddContent(157, Localizer.T("YouHaveGeneratedOrEditedRotaChangesThatAreNotSavedYetClickSaveRotaBeforeLeavingThisPageOrClosingTheApp"));
                builder.CloseElement();
            }

            // Each note becomes one list item. The item frames reuse the same sequence numbers on
            // every pass, and with no key the renderer matches old and new items by position.
            if (coverageWarnings.Any())
            {
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "alert alert-warning no-print rota-warning");
                builder.AddAttribute(160, "role", "alert");
                builder.AddAttribute(161, Scope);
                builder.OpenElement(162, "strong");
                builder.AddAttribute(163, Scope);
                builder.AddContent(164, Localizer.T("CoverageNotes"));
                builder.AddContent(165, ":");
                builder.CloseElement();
                builder.AddMarkupContent(166, "\n            ");
                builder.OpenElement(167, "ul");
                builder.AddAttribute(168, "class", "mb-0 mt-2");
                builder.AddAttribute(169, Scope);
                foreach (var warning in coverageWarnings)
                {
                    // Each warning string is written as plain text inside its item, so markup in a
                    // warning appears as literal characters.
                    builder.OpenElement(170, "li");
                    builder.AddAttribute(171, Scope);
                    builder.AddContent(172, warning);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Only the count shows in the alert itself. The names wait for the modal that the View
            // list button opens.
            if (unassignedStaffNames.Any())
            {
                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "alert alert-warning no-print rota-warning");
                builder.AddAttribute(175, "role", "alert");
                builder.AddAttribute(176, Scope);
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "rota-warning-row");
                builder.AddAttribute(179, Scope);
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, Scope);
                builder.OpenElement(182, "strong");
                builder.AddAttribute(183, Scope);
                // The same AvailableButUnassigned key is reused as the modal title below, so the
                // alert and the list it opens read alike.
                builder.AddContent(184, Localizer.T("AvailableButUnassigned"));
                builder.AddContent(185, ":");
                builder.CloseElement();
                builder.AddMarkupContent(186, "\n                    ");
                builder.OpenElement(187, "span");
                builder.AddAttribute(188, Scope);
                // The count is passed to the text key so the translation can place it.
                builder.AddContent(189, Localizer.T("UnassignedStaffCount", unassignedStaffNames.Count));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(190, "\n                ");
                builder.OpenElement(191, "button");
                builder.AddAttribute(192, "class", "btn btn-sm btn-outline-danger");
                // OpenUnassignedStaffModal is the only control here that leads to the list. The
                // modal renders below only while showUnassignedStaffModal is true.
                builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUnassignedStaffModal));
                builder.AddAttribute(194, Scope);
                builder.AddContent(195, Localizer.T("ViewList"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The backdrop and the dialog area both close the list. Inside, names come straight
            // from unassignedStaffNames as they stand at render time.
            if (showUnassignedStaffModal)
            {
                // The backdrop is an empty sibling placed before the dialog. Both carry no-print,
                // so an open modal never appears on a printed page.
                builder.OpenElement(196, "div");
                builder.AddAttribute(197, "class", "rota-modal-backdrop no-print");
                builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUnassignedStaffModal));
                builder.AddAttribute(199, Scope);
                builder.CloseElement();
                builder.AddMarkupContent(200, "\n        ");
                builder.OpenElement(201, "div");
                builder.AddAttribute(202, "class", "rota-modal-dialog no-print");
                builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUnassignedStaffModal));
                builder.AddAttribute(204, Scope);
                builder.OpenElement(205, "div");
                builder.AddAttribute(206, "class", "rota-modal-content");
                // Clicks inside the content stop here. Only clicks on the surrounding dialog or
                // the backdrop reach the close handler.
                builder.AddEventStopPropagationAttribute(207, "onclick", true);
                builder.AddAttribute(208, Scope);
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "modal-header");
                builder.AddAttribute(211, Scope);
                builder.OpenElement(212, "h5");
                builder.AddAttribute(213, "class", "modal-title");
                builder.AddAttribute(214, Scope);
                builder.AddContent(215, Localizer.T("AvailableButUnassigned"));
                builder.CloseElement();
                builder.AddMarkupContent(216, "\n                    ");
                // The header close button has no text content. Its btn-close class is all that
                // draws it.
                builder.OpenElement(217, "button");
                builder.AddAttribute(218, "type", "button");
                builder.AddAttribute(219, "class", "btn-close");
                builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUnassignedStaffModal));
                builder.AddAttribute(221, Scope);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(222, "\n                ");
                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "modal-body");
                builder.AddAttribute(225, Scope);
                builder.OpenElement(226, "p");
                builder.AddAttribute(227, "class", "mb-3");
                builder.AddAttribute(228, Scope);
                builder.AddContent(229, Localizer.T("TheseStaffMembersWereActiveAndAvailableThisWeekButWereNotAssignedAnyShiftInTheGeneratedRota"));
                builder.CloseElement();
                builder.AddMarkupContent(230, "\n                    ");
                builder.OpenElement(231, "ul");
                builder.AddAttribute(232, "class", "rota-unassigned-list mb-0");
                builder.AddAttribute(233, Scope);
                // Names appear in the order they are stored in unassignedStaffNames, one item
                // each, written as text.
                foreach (var unassignedName in unassignedStaffNames)
                {
                    builder.OpenElement(234, "li");
                    builder.AddAttribute(235, Scope);
                    builder.AddContent(236, unassignedName);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(237, "\n                ");
                builder.OpenElement(238, "div");
                builder.AddAttribute(239, "class", "modal-footer");
                builder.AddAttribute(240, Scope);
                // The footer Close and the header icon call the same CloseUnassignedStaffModal as
                // the outer areas, so closing behaves the same whichever control is used.
                builder.OpenElement(241, "button");
                builder.AddAttribute(242, "type", "button");
                builder.AddAttribute(243, "class", "btn btn-secondary");
                builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseUnassignedStaffModal));
                builder.AddAttribute(245, Scope);
                builder.AddContent(246, Localizer.T("Close"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // This modal renders while showUnsavedNavigationModal is true. Its layout copies the
            // unassigned-staff modal, with StayOnRotaPage in place of the close handler.
            if (showUnsavedNavigationModal)
            {
                // The backdrop, the dialog area, the close icon and Keep Editing all call
                // StayOnRotaPage. Only the explicit LeaveRotaWithoutSaving button leaves the page.
                builder.OpenElement(247, "div");
                builder.AddAttribute(248, "class", "rota-modal-backdrop no-print");
                builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StayOnRotaPage));
                builder.AddAttribute(250, Scope);
                builder.CloseElement();
                builder.AddMarkupContent(251, "\n        ");
                builder.OpenElement(252, "div");
                builder.AddAttribute(253, "class", "rota-modal-dialog no-print");
                builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StayOnRotaPage));
                builder.AddAttribute(255, Scope);
                builder.OpenElement(256, "div");
                builder.AddAttribute(257, "class", "rota-modal-content");
                // As in the other modal, this stops clicks inside the content from bubbling to the
                // dialog. Without it, a click on Leave without saving would also reach the dialog
                // and call StayOnRotaPage after the leave handler.
                builder.AddEventStopPropagationAttribute(258, "onclick", true);
                builder.AddAttribute(259, Scope);
                builder.OpenElement(260, "div");
                builder.AddAttribute(261, "class", "modal-header");
                builder.AddAttribute(262, Scope);
                builder.OpenElement(263, "h5");
                builder.AddAttribute(264, "class", "modal-title");
                builder.AddAttribute(265, Scope);
                // The UnsavedRota key is reused here as the title, matching the heading of the
                // unsaved warning alert above.
                builder.AddContent(266, Localizer.T("UnsavedRota"));
                builder.CloseElement();
                builder.AddMarkupContent(267, "\n                    ");
                builder.OpenElement(268, "button");
                builder.AddAttribute(269, "type", "button");
                builder.AddAttribute(270, "class", "btn-close");
                builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StayOnRotaPage));
                builder.AddAttribute(272, Scope);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(273, "\n                ");
                builder.OpenElement(274, "div");
                builder.AddAttribute(275, "class", "modal-body");
                builder.AddAttribute(276, Scope);
                builder.OpenElement(277, "p");
                builder.AddAttribute(278, "class", "mb-0");
                builder.AddAttribute(279, Scope);
                // The body holds a single paragraph, so mb-0 removes the bottom margin that would
                // otherwise sit above the footer.
                builder.AddContent(280, Localizer.T("LeavePageLoseUnsavedChanges"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(281, "\n                ");
                builder.OpenElement(282, "div");
                builder.AddAttribute(283, "class", "modal-footer");
                builder.AddAttribute(284, Scope);
                builder.OpenElement(285, "button");
                builder.AddAttribute(286, "type", "button");
                // Keep Editing is styled secondary and Leave without saving primary. Both are
                // plain buttons with type button, so neither submits anything.
                builder.AddAttribute(287, "class", "btn btn-secondary");
                builder.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StayOnRotaPage));
                builder.AddAttribute(289, Scope);
                builder.AddContent(290, Localizer.T("KeepEditing"));
                builder.CloseElement();
                builder.AddMarkupContent(291, "\n                    ");
                builder.OpenElement(292, "button");
                builder.AddAttribute(293, "type", "button");
                builder.AddAttribute(294, "class", "btn btn-primary");
                builder.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveRotaWithoutSaving));
                builder.AddAttribute(296, Scope);
                builder.AddContent(297, Localizer.T("LeaveWithoutSaving"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The modal is always in the tree, and IsOpen alone decides whether it shows. One
            // instance, filled from the confirmModal fields, serves every confirmation on the
            // page.
            builder.OpenComponent<ConfirmModal>(298);
            // IsOpen and the four text and style parameters are passed anew on each render.
            // Whatever set the confirmModal fields before a render decides which confirmation
            // appears.
            builder.AddComponentParameter(299, "IsOpen", showConfirmModal);
            builder.AddComponentParameter(300, "Title", confirmModalTitle);
            builder.AddComponentParameter(301, "Message", confirmModalMessage);
            builder.AddComponentParameter(302, "ConfirmText", confirmModalConfirmText);
            builder.AddComponentParameter(303, "IsDangerous", confirmModalDangerous);
            // Both callbacks target this component. After the cancel handler runs, or after
            // ConfirmModalConfirmedAsync completes, the page renders again with the new state.
            builder.AddComponentParameter(304, "OnConfirm", EventCallback.Factory.Create(this, ConfirmModalConfirmedAsync));
            builder.AddComponentParameter(305, "OnCancel", EventCallback.Factory.Create(this, ConfirmModalCancelled));
            builder.CloseComponent();

            // With no rows, the empty-state message waits until loading has finished. During a
            // load that has no rows yet, this area stays blank.
            if (generatedRows.Any())
            {
                // Everything from here to the empty-state branch depends on at least one generated
                // row. The rota card, its edit grid and the heatmap vanish together when
                // generatedRows is empty.
                builder.OpenElement(306, "section");
                builder.AddAttribute(307, "class", "rota-shell card");
                builder.AddAttribute(308, Scope);
                builder.OpenElement(309, "div");
                builder.AddAttribute(310, "class", "card-body rota-shell-body");
                builder.AddAttribute(311, Scope);
                builder.OpenElement(312, "div");
                builder.AddAttribute(313, "class", "rota-section-header");
                builder.AddAttribute(314, Scope);
                builder.OpenElement(315, "div");
                builder.AddAttribute(316, Scope);
                builder.OpenElement(317, "h2");
                builder.AddAttribute(318, Scope);
                builder.AddContent(319, Localizer.T("GeneratedWeeklyRota"));
                builder.CloseElement();
                builder.AddMarkupContent(320, "\n                        ");
                builder.OpenElement(321, "p");
                builder.AddAttribute(322, "class", "mb-0");
                builder.AddAttribute(323, Scope);
                // The WeekOf key takes the range label as an argument. The same key and argument
                // appear again in the print header, so the screen and paper labels read alike.
                builder.AddContent(324, Localizer.T("WeekOf", GetWeekRangeLabel()));
                builder.AddContent(325, " — ");
                builder.AddContent(326, Localizer.T("ReviewTheScheduleThenRefineOrExportWhenReady"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(327, "\n                    ");
                builder.OpenElement(328, "div");
                builder.AddAttribute(329, "class", "rota-section-header-actions");
                builder.AddAttribute(330, Scope);
                builder.OpenElement(331, "span");
                builder.AddAttribute(332, "class", "rota-chip");
                builder.AddAttribute(333, Scope);
                // RowsCount counts every row, placeholders included, unlike the Generated
                // assignments card. With 10 rows of which 2 are Unfilled, the chip shows 10 while
                // the card shows 8.
                builder.AddContent(334, Localizer.T("RowsCount", generatedRows.Count));
                builder.CloseElement();
                builder.AddMarkupContent(335, "\n                        ");
                builder.OpenElement(336, "button");
                builder.AddAttribute(337, "class", "btn btn-outline-primary btn-sm no-print");
                // One button switches edit mode on and off through ToggleEditMode, and its label
                // swaps with isEditMode. It carries no-print, so it never appears in print even
                // though it sits in the section header.
                builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEditMode));
                builder.AddAttribute(339, Scope);
                builder.AddContent(340, isEditMode ? Localizer.T("DoneEditing") : Localizer.T("EditRota"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(341, "\n\n                ");

                // The print area holds only the week label and the weekly table. The buttons and
                // the edit grid come after it closes, so the print rules hide them too.
                builder.OpenElement(342, "div");
                // The print rules keep only this id visible, so renaming it leaves nothing on the
                // printed page.
                builder.AddAttribute(343, "id", "rotaPrintArea");
                builder.AddAttribute(344, "class", "table-responsive rota-table-wrap");
                builder.AddAttribute(345, Scope);
                builder.OpenElement(346, "div");
                // On paper, the print rules force this header to display as a block with a small
                // gap below, so the printed table carries its week label.
                builder.AddAttribute(347, "class", "rota-print-header");
                builder.AddAttribute(348, Scope);
                builder.AddContent(349, Localizer.T("WeekOf", GetWeekRangeLabel()));
                builder.CloseElement();
                builder.AddMarkupContent(350, "\n                    ");
                // The weekly table has one name column followed by one column per WeekDays entry,
                // so it stays in step with the day list.
                builder.OpenElement(351, "table");
                builder.AddAttribute(352, "class", "table table-striped table-bordered align-middle rota-table");
                builder.AddAttribute(353, Scope);
                builder.OpenElement(354, "thead");
                builder.AddAttribute(355, Scope);
                builder.OpenElement(356, "tr");
                builder.AddAttribute(357, Scope);
                builder.OpenElement(358, "th");
                builder.AddAttribute(359, Scope);
                builder.AddContent(360, Localizer.T("StaffName"));
                builder.CloseElement();
                // Each WeekDays string is also passed to Localizer.T as a text key. The header
                // shows the translated day, while the lookups and selects below still use the
                // untranslated string.
                foreach (var weekDay in WeekDays)
                {
                    builder.OpenElement(361, "th");
                    builder.AddAttribute(362, Scope);
                    builder.AddContent(363, Localizer.T(weekDay));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(364, "\n                        ");
                builder.OpenElement(365, "tbody");
                builder.AddAttribute(366, Scope);
                // Each displayed name queries its rows once per weekday, so one render does names
                // × days lookups.
                foreach (var staffName in GetDisplayedStaffNames())
                {
                    // One table row per name from GetDisplayedStaffNames, in the order it returns
                    // them, each with a name cell and one cell per weekday.
                    builder.OpenElement(367, "tr");
                    builder.AddAttribute(368, Scope);
                    builder.OpenElement(369, "td");
                    // The Unfilled row's name is shown in red. Below, only its cells that hold
                    // rows get the warning shade.
                    builder.AddAttribute(370, "class", "fw-semibold " + (staffName == "Unfilled" ? "text-danger" : string.Empty));
                    builder.AddAttribute(371, Scope);
                    // staffName is also the first argument to GetRowsForStaffAndDay below, so the
                    // text shown is exactly the text used for the lookup.
                    builder.AddContent(372, staffName);
                    builder.CloseElement();
                    foreach (var day in WeekDays)
                    {
                        // The list is built once because it is tested with Any twice and then
                        // iterated.
                        var cellRows = GetRowsForStaffAndDay(staffName, day).ToList();
                        builder.OpenElement(373, "td");
                        builder.AddAttribute(374, "class", staffName == "Unfilled" && cellRows.Any() ? "table-warning" : string.Empty);
                        builder.AddAttribute(375, Scope);
                        // A filled cell lists each entry in its own div, in the order
                        // GetRowsForStaffAndDay returns them. A cell with no entries gets a muted
                        // dash.
                        if (cellRows.Any())
                        {
                            foreach (var entry in cellRows)
                            {
                                // A null Role counts as not a holiday. A role starting with
                                // "Holiday", in any letter case, shows a badge instead of times,
                                // and the full role text goes in the tooltip.
                                if (entry.Role?.StartsWith("Holiday", StringComparison.OrdinalIgnoreCase) ?? false)
                                {
                                    builder.OpenElement(376, "div");
                                    builder.AddAttribute(377, "class", "mb-1");
                                    builder.AddAttribute(378, Scope);
                                    builder.OpenElement(379, "span");
                                    builder.AddAttribute(380, "class", "badge bg-warning text-dark");
                                    builder.AddAttribute(381, "title", entry.Role);
                                    builder.AddAttribute(382, Scope);
                                    // The badge text itself is translated, while the untranslated
                                    // role stays available in the title.
                                    builder.AddContent(383, Localizer.T("Holiday"));
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                                else
                                {
                                    builder.OpenElement(384, "div");
                                    builder.AddAttribute(385, "class", "mb-1");
                                    builder.AddAttribute(386, Scope);
                                    // Non-holiday entries show the text FormatTimeRange produces
                                    // for the row.
                                    builder.AddContent(387, FormatTimeRange(entry));
                                    builder.CloseElement();
                                }
                            }
                        }
                        else
                        {
                            // Raw markup does not pass through AddAttribute, so the scope
                            // attribute is written into the string by hand and must equal Scope.
                            builder.AddMarkupContent(388, "<span class=\"text-muted\" b-2gp91mctby>—</span>");
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // These close tbody, the table and rotaPrintArea, so everything that follows lies
                // outside the printed region.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(389, "\n\n                ");

                // The Add manual row control sits below the table in every mode, not only while
                // editing, and is blocked while isLoading is true.
                builder.OpenElement(390, "div");
                builder.AddAttribute(391, "class", "rota-below-table no-print");
                builder.AddAttribute(392, Scope);
                builder.OpenElement(393, "button");
                builder.AddAttribute(394, "class", "btn btn-outline-dark btn-sm");
                // AddManualRow is wired with this component as receiver, so the new row shows up
                // in the next render of both the weekly table and the edit grid.
                builder.AddAttribute(395, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddManualRow));
                builder.AddAttribute(396, "disabled", isLoading);
                builder.AddAttribute(397, Scope);
                builder.AddContent(398, Localizer.T("AddManualRow"));
                builder.CloseElement();
                builder.CloseElement();

                // In edit mode, a second table lists every row of generatedRows once, in list
                // order, rather than grouping by name and day as the weekly table does.
                if (isEditMode)
                {
                    builder.OpenElement(399, "div");
                    builder.AddAttribute(400, "class", "mt-4 no-print rota-edit-block");
                    builder.AddAttribute(401, Scope);
                    builder.OpenElement(402, "div");
                    builder.AddAttribute(403, "class", "rota-section-header rota-section-header--sub");
                    builder.AddAttribute(404, Scope);
                    builder.OpenElement(405, "div");
                    builder.AddAttribute(406, Scope);
                    builder.OpenElement(407, "h3");
                    builder.AddAttribute(408, "class", "h5 mb-1");
                    builder.AddAttribute(409, Scope);
                    builder.AddContent(410, Localizer.T("EditAssignments"));
                    builder.CloseElement();
                    builder.AddMarkupContent(411, "\n                                ");
                    builder.OpenElement(412, "p");
                    builder.AddAttribute(413, "class", "mb-0");
                    builder.AddAttribute(414, Scope);
                    builder.AddContent(415, Localizer.T("RefineIndividualRowsWithoutRegeneratingTheFullRota"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(416, "\n                        ");
                    builder.OpenElement(417, "div");
                    builder.AddAttribute(418, "class", "table-responsive rota-table-wrap");
                    builder.AddAttribute(419, Scope);
                    builder.OpenElement(420, "table");
                    builder.AddAttribute(421, "class", "table table-striped table-bordered align-middle rota-edit-table");
                    builder.AddAttribute(422, Scope);
                    builder.OpenElement(423, "thead");
                    builder.AddAttribute(424, Scope);
                    builder.OpenElement(425, "tr");
                    builder.AddAttribute(426, Scope);
                    // Five headers, matched one for one by the five cells that each row below
                    // renders, whether editable or not.
                    builder.OpenElement(427, "th");
                    builder.AddAttribute(428, Scope);
                    builder.AddContent(429, Localizer.T("Day"));
                    builder.CloseElement();
                    builder.AddMarkupContent(430, "\n                                        ");
                    builder.OpenElement(431, "th");
                    builder.AddAttribute(432, Scope);
                    builder.AddContent(433, Localizer.T("Name"));
                    builder.CloseElement();
                    builder.AddMarkupContent(434, "\n                                        ");
                    builder.OpenElement(435, "th");
                    builder.AddAttribute(436, Scope);
                    builder.AddContent(437, Localizer.T("Start"));
                    builder.CloseElement();
                    builder.AddMarkupContent(438, "\n                                        ");
                    builder.OpenElement(439, "th");
                    builder.AddAttribute(440, Scope);
                    builder.AddContent(441, Localizer.T("End"));
                    builder.CloseElement();
                    builder.AddMarkupContent(442, "\n                                        ");
                    builder.OpenElement(443, "th");
                    builder.AddAttribute(444, Scope);
                    builder.AddContent(445, Localizer.T("Actions"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(446, "\n                                ");
                    builder.OpenElement(447, "tbody");
                    builder.AddAttribute(448, Scope);
                    // Each handler below receives the row object itself rather than an index, so
                    // the handler is given that exact instance wherever it sits in the list.
                    foreach (var row in generatedRows)
                    {
                        // Rows saying no staff are required show as plain text with no Remove
                        // button. "Unfilled" rows stay editable so a person can be picked for
                        // them.
                        var isEditable = row.StaffName != "No staff required";

                        builder.OpenElement(449, "tr");
                        builder.AddAttribute(450, Scope);

                        builder.OpenElement(451, "td");
                        builder.AddAttribute(452, Scope);
                        if (isEditable)
                        {
                            builder.OpenElement(453, "select");
                            builder.AddAttribute(454, "class", "form-select");
                            // Option values and labels are the untranslated WeekDays strings,
                            // while the table headers are translated. row.Day must equal one of
                            // these strings for the select to show the row's day.
                            builder.AddAttribute(455, "value", row.Day);
                            // The lambda captures the foreach variable. C# creates that variable
                            // fresh for each iteration, so every select edits its own row and not
                            // the last one.
                            builder.AddAttribute(456, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnRowDayChanged(e, row)));
                            builder.AddAttribute(457, Scope);
                            // Option values equal their labels, so the select sends back the plain
                            // weekday string from WeekDays.
                            foreach (var dayOption in WeekDays)
                            {
                                builder.OpenElement(458, "option");
                                builder.AddAttribute(459, "value", dayOption);
                                builder.AddAttribute(460, Scope);
                                builder.AddContent(461, dayOption);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        else
                        {
                            // Read-only rows show the stored day as it stands, untranslated.
                            builder.AddContent(462, row.Day);
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(463, "\n                                            ");

                        builder.OpenElement(464, "td");
                        // Unfilled rows get the same red, bold name styling as in the weekly
                        // table, so they stand out in both views.
                        builder.AddAttribute(465, "class", row.StaffName == "Unfilled" ? "text-danger fw-semibold" : string.Empty);
                        builder.AddAttribute(466, Scope);
                        if (isEditable)
                        {
                            builder.OpenElement(467, "select");
                            builder.AddAttribute(468, "class", "form-select");
                            // The select's value is the row's EmployeeID, so the option whose
                            // value equals it is shown as picked.
                            builder.AddAttribute(469, "value", row.EmployeeID);
                            // UpdateAssignedStaff receives the chosen option's value: an
                            // EmployeeID, or an empty string when Unfilled is picked.
                            builder.AddAttribute(470, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateAssignedStaff(e, row)));
                            builder.AddAttribute(471, Scope);
                            builder.OpenElement(472, "option");
                            // Adding a name with no value makes a true-valued attribute, which
                            // carries no content. So this option holds an empty value, and an
                            // empty EmployeeID selects it. Empty is also the GeneratedRotaRow
                            // default.
                            builder.AddAttribute(473, "value");
                            builder.AddAttribute(474, Scope);
                            // This label is the same literal as the placeholder StaffName used
                            // throughout the page.
                            builder.AddContent(475, "Unfilled");
                            builder.CloseElement();
                            // The staff choices depend on the row's day, so moving a row to
                            // another day can change which people are offered.
                            foreach (var staff in GetSelectableStaffForDay(row.Day))
                            {
                                // Each option's value is the staff member's EmployeeID, which is
                                // what UpdateAssignedStaff receives when that option is chosen.
                                builder.OpenElement(476, "option");
                                builder.AddAttribute(477, "value", staff.EmployeeID);
                                builder.AddAttribute(478, Scope);
                                // GetStaffOptionLabel is given the row's day as well as the staff
                                // member, so the label for the same person can differ from one day
                                // to another.
                                builder.AddContent(479, GetStaffOptionLabel(staff, row.Day));
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        else
                        {
                            // For read-only rows this shows the stored StaffName, which here is
                            // always No staff required, since only those rows are not editable.
                            builder.AddContent(480, row.StaffName);
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(481, "\n                                            ");

                        builder.OpenElement(482, "td");
                        builder.AddAttribute(483, Scope);
                        if (isEditable)
                        {
                            builder.OpenElement(484, "input");
                            builder.AddAttribute(485, "type", "time");
                            builder.AddAttribute(486, "class", "form-control");
                            // A time input only takes HH:mm or HH:mm:ss values. A StartTime in any
                            // other form shows as a blank input.
                            builder.AddAttribute(487, "value", row.StartTime);
                            // A time input sends its value as HH:mm text, or an empty string when
                            // cleared. OnRowStartTimeChanged receives that together with the row.
                            builder.AddAttribute(488, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnRowStartTimeChanged(e, row)));
                            builder.AddAttribute(489, Scope);
                            builder.CloseElement();
                        }
                        else
                        {
                            // Read-only rows show the stored start text unchanged.
                            builder.AddContent(490, row.StartTime);
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(491, "\n                                            ");

                        builder.OpenElement(492, "td");
                        builder.AddAttribute(493, Scope);
                        if (isEditable)
                        {
                            builder.OpenElement(494, "input");
                            builder.AddAttribute(495, "type", "time");
                            builder.AddAttribute(496, "class", "form-control");
                            // The same time format rule applies to EndTime.
                            builder.AddAttribute(497, "value", row.EndTime);
                            // Start and end have separate handlers, each given its own input's
                            // value and the row.
                            builder.AddAttribute(498, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnRowEndTimeChanged(e, row)));
                            builder.AddAttribute(499, Scope);
                            builder.CloseElement();
                        }
                        else
                        {
                            // Read-only rows show the stored end text unchanged.
                            builder.AddContent(500, row.EndTime);
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(501, "\n                                            ");

                        builder.OpenElement(502, "td");
                        builder.AddAttribute(503, Scope);
                        if (isEditable)
                        {
                            builder.OpenElement(504, "button");
                            builder.AddAttribute(505, "class", "btn btn-sm btn-outline-danger");
                            // The lambda takes no event arguments and captures this row, so the
                            // click passes the row the button sits on to RemoveRow.
                            builder.AddAttribute(506, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(row)));
                            builder.AddAttribute(507, Scope);
                            builder.AddContent(508, "Remove");
                            builder.CloseElement();
                        }
                        // Read-only rows still get an empty actions cell, so every row keeps five
                        // cells and the columns stay aligned.
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                    // These close, in order, tbody, the table, the scroll wrapper and
                    // rota-edit-block.
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // These close rota-shell-body and the rota-shell section, so the heatmap below is
                // a separate card after the rota card, not inside it.
                builder.CloseElement();
                builder.CloseElement();

                // The heatmap sits inside the generated-rota branch, so it needs both rows and at
                // least one coverage slot.
                if (coverageGrid.Any())
                {
                    // The heatmap section carries no-print, so it never reaches the printed page.
                    builder.OpenElement(509, "section");
                    builder.AddAttribute(510, "class", "coverage-heatmap-section card no-print");
                    builder.AddAttribute(511, Scope);
                    builder.OpenElement(512, "div");
                    builder.AddAttribute(513, "class", "card-body");
                    builder.AddAttribute(514, Scope);
                    builder.OpenElement(515, "div");
                    builder.AddAttribute(516, "class", "coverage-heatmap-header");
                    builder.AddAttribute(517, Scope);
                    builder.OpenElement(518, "div");
                    builder.AddAttribute(519, Scope);
                    builder.OpenElement(520, "h3");
                    builder.AddAttribute(521, "class", "h5 mb-1");
                    builder.AddAttribute(522, Scope);
                    builder.AddContent(523, Localizer.T("CoverageHeatmap"));
                    builder.CloseElement();
                    builder.AddMarkupContent(524, "\n                        ");
                    builder.OpenElement(525, "p");
                    builder.AddAttribute(526, "class", "mb-0 text-muted");
                    builder.AddAttribute(527, Scope);
                    builder.AddContent(528, Localizer.T("CoverageHeatmapDescription"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(529, "\n                ");
                    builder.OpenElement(530, "div");
                    builder.AddAttribute(531, "class", "heatmap-scroll");
                    builder.AddAttribute(532, Scope);
                    builder.OpenElement(533, "table");
                    builder.AddAttribute(534, "class", "heatmap-table");
                    builder.AddAttribute(535, Scope);
                    builder.OpenElement(536, "thead");
                    builder.AddAttribute(537, Scope);
                    builder.OpenElement(538, "tr");
                    // The header row holds the per-day targets, with the first column labelled
                    // Target above the time labels.
                    builder.AddAttribute(539, "class", "heatmap-target-row");
                    builder.AddAttribute(540, Scope);
                    builder.OpenElement(541, "th");
                    builder.AddAttribute(542, "class", "heatmap-time-col");
                    builder.AddAttribute(543, Scope);
                    builder.AddContent(544, Localizer.T("Target"));
                    builder.CloseElement();
                    foreach (var headerDay in WeekDays)
                    {
                        builder.OpenElement(545, "th");
                        builder.AddAttribute(546, "class", "heatmap-day-col");
                        builder.AddAttribute(547, Scope);
                        // Each column header stacks the day abbreviation from GetWeekdayAbbrev
                        // over that day's required count. A raw line break, with the scope
                        // attribute written out in full, separates the two.
                        builder.AddContent(548, GetWeekdayAbbrev(headerDay));
                        builder.AddMarkupContent(549, "<br b-2gp91mctby>");
                        builder.OpenElement(550, "span");
                        builder.AddAttribute(551, "class", "heatmap-target-num");
                        builder.AddAttribute(552, Scope);
                        // Each day's target is computed here for the header and again for every
                        // cell in that column.
                        builder.AddContent(553, GetRequiredStaffForDay(headerDay));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(554, "\n                        ");
                    builder.OpenElement(555, "tbody");
                    builder.AddAttribute(556, Scope);
                    // One row per coverageGrid slot, in grid order, with the slot's TimeLabel
                    // first and then one cell per weekday.
                    foreach (var slot in coverageGrid)
                    {
                        builder.OpenElement(557, "tr");
                        builder.AddAttribute(558, Scope);
                        builder.OpenElement(559, "td");
                        builder.AddAttribute(560, "class", "heatmap-time-col");
                        builder.AddAttribute(561, Scope);
                        builder.AddContent(562, slot.TimeLabel);
                        builder.CloseElement();
                        foreach (var slotDay in WeekDays)
                        {
                            // A day missing from the dictionary counts as zero staff.
                            var staffCount = slot.StaffCountByDay.GetValueOrDefault(slotDay, 0);
                            // The target is set per day, so every time slot in a day's column is
                            // measured against the same number shown in that column's header.
                            var requiredCount = GetRequiredStaffForDay(slotDay);
                            builder.OpenElement(563, "td");
                            builder.AddAttribute(564, "class", "heatmap-cell");
                            // The colour depends on both the count and the target, which lines up
                            // with the four legend entries below the table.
                            builder.AddAttribute(565, "style", GetHeatmapCellStyle(staffCount, requiredCount));
                            builder.AddAttribute(566, Scope);
                            // When someone is on, the cell shows the head count. When nobody is
                            // on, it shows "0" if the day has a target and "—" if not. Example: 2
                            // on against a target of 3 shows "2"; 0 against 3 shows "0"; 0 against
                            // 0 shows "—".
                            builder.AddContent(567, staffCount > 0 ? staffCount.ToString() : requiredCount > 0 ? "0" : "—");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(568, "\n                ");
                    builder.OpenElement(569, "div");
                    builder.AddAttribute(570, "class", "heatmap-legend");
                    builder.AddAttribute(571, Scope);
                    // The legend colours come from these classes, while each cell's colour is an
                    // inline style from GetHeatmapCellStyle, so a change to one side needs the
                    // matching change on the other.
                    builder.OpenElement(572, "span");
                    builder.AddAttribute(573, "class", "heatmap-legend-item heatmap-legend--met");
                    builder.AddAttribute(574, Scope);
                    builder.AddContent(575, Localizer.T("HeatmapLegendMet"));
                    builder.CloseElement();
                    builder.AddMarkupContent(576, "\n                    ");
                    builder.OpenElement(577, "span");
                    builder.AddAttribute(578, "class", "heatmap-legend-item heatmap-legend--partial");
                    builder.AddAttribute(579, Scope);
                    builder.AddContent(580, Localizer.T("HeatmapLegendPartial"));
                    builder.CloseElement();
                    builder.AddMarkupContent(581, "\n                    ");
                    builder.OpenElement(582, "span");
                    builder.AddAttribute(583, "class", "heatmap-legend-item heatmap-legend--zero");
                    builder.AddAttribute(584, Scope);
                    builder.AddContent(585, Localizer.T("HeatmapLegendZero"));
                    builder.CloseElement();
                    builder.AddMarkupContent(586, "\n                    ");
                    builder.OpenElement(587, "span");
                    builder.AddAttribute(588, "class", "heatmap-legend-item heatmap-legend--none");
                    builder.AddAttribute(589, Scope);
                    builder.AddContent(590, Localizer.T("HeatmapLegendNone"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else if (!isLoading)
            {
                builder.OpenElement(591, "div");
                builder.AddAttribute(592, "class", "rota-empty-state");
                builder.AddAttribute(593, Scope);
                builder.OpenElement(594, "h2");
                builder.AddAttribute(595, Scope);
                builder.AddContent(596, Localizer.T("NoRotaGeneratedYet"));
                builder.CloseElement();
                builder.AddMarkupContent(597, "\n            ");
                builder.OpenElement(598, "p");
                builder.AddAttribute(599, Scope);
                builder.AddContent(600, Localizer.T("ClickGenerateRotaToBuildWeeklyTable"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // The saved history shows whether or not a rota is on screen.
            if (savedRotaHistory.Any())
            {
                // The history section lies outside rotaPrintArea and is marked no-print, so it
                // never prints.
                builder.OpenElement(601, "section");
                builder.AddAttribute(602, "class", "rota-history-section no-print");
                builder.AddAttribute(603, Scope);
                builder.OpenElement(604, "div");
                builder.AddAttribute(605, "class", "rota-history-header");
                // The whole header row toggles the table on click, not only the Show or Hide
                // button inside it.
                builder.AddAttribute(606, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHistory));
                builder.AddAttribute(607, Scope);
                builder.OpenElement(608, "div");
                builder.AddAttribute(609, "class", "rota-history-title-row");
                builder.AddAttribute(610, Scope);
                builder.OpenElement(611, "h3");
                builder.AddAttribute(612, "class", "h5 mb-0");
                builder.AddAttribute(613, Scope);
                builder.AddContent(614, Localizer.T("SavedRotas"));
                builder.CloseElement();
                builder.AddMarkupContent(615, "\n                    ");
                builder.OpenElement(616, "span");
                builder.AddAttribute(617, "class", "rota-history-count");
                builder.AddAttribute(618, Scope);
                // Picks the singular or plural text key by the count, then passes the count into
                // the message.
                builder.AddContent(619, Localizer.T(savedRotaHistory.Count == 1 ? "SavedRotasCountSingular" : "SavedRotasCountPlural", savedRotaHistory.Count));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(620, "\n                ");
                builder.OpenElement(621, "button");
                builder.AddAttribute(622, "type", "button");
                builder.AddAttribute(623, "class", "btn btn-sm btn-outline-secondary");
                builder.AddEventStopPropagationAttribute(624, "onclick", true);
                // This button sits inside the header, which also toggles on click. Stopping
                // propagation keeps one click from toggling twice and leaving the section as it
                // was.
                builder.AddAttribute(625, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHistory));
                builder.AddAttribute(626, Scope);
                // The button label follows showHistory, so it reads Hide while the table is open
                // and Show while it is closed.
                builder.AddContent(627, showHistory ? Localizer.T("Hide") : Localizer.T("Show"));
                builder.CloseElement();
                builder.CloseElement();

                // The history table renders only while showHistory is true. When it is closed,
                // only the title, the count and the button stay visible.
                if (showHistory)
                {
                    builder.OpenElement(628, "div");
                    builder.AddAttribute(629, "class", "rota-history-body");
                    builder.AddAttribute(630, Scope);
                    builder.OpenElement(631, "table");
                    builder.AddAttribute(632, "class", "table rota-history-table mb-0");
                    builder.AddAttribute(633, Scope);
                    builder.OpenElement(634, "thead");
                    builder.AddAttribute(635, Scope);
                    builder.OpenElement(636, "tr");
                    builder.AddAttribute(637, Scope);
                    builder.OpenElement(638, "th");
                    builder.AddAttribute(639, Scope);
                    builder.AddContent(640, Localizer.T("WeekColumn"));
                    builder.CloseElement();
                    builder.AddMarkupContent(641, "\n                                ");
                    builder.OpenElement(642, "th");
                    builder.AddAttribute(643, Scope);
                    builder.AddContent(644, Localizer.T("ShiftsColumn"));
                    builder.CloseElement();
                    builder.AddMarkupContent(645, "\n                                ");
                    builder.OpenElement(646, "th");
                    builder.AddAttribute(647, Scope);
                    builder.AddContent(648, Localizer.T("SavedColumn"));
                    builder.CloseElement();
                    // The fourth header cell, above the action buttons, has no text and is written
                    // as raw markup with the scope attribute typed in.
                    builder.AddMarkupContent(649, "\n                                <th b-2gp91mctby></th>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(650, "\n                        ");
                    builder.OpenElement(651, "tbody");
                    builder.AddAttribute(652, Scope);
                    // Rows follow the order of savedRotaHistory, and nothing here sorts them.
                    foreach (var savedRota in savedRotaHistory)
                    {
                        // weekKey feeds the label and is the argument for the load, publish and
                        // delete calls on this row.
                        var weekKey = savedRota.WeekStartIso;
                        // Saved weeks are matched to the picker by their yyyy-MM-dd text.
                        // WeekStartIso must use exactly this format, or the current week's row is
                        // never recognised.
                        var isCurrentWeek = weekKey == rotaWeekStartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        // publishedAt is only read when TryGetValue found the week, so its default
                        // value for unpublished weeks never matters.
                        var isPublished = publishedWeeks.TryGetValue(weekKey, out var publishedAt);
                        // A save later than the publish time marks the week as changed; equal
                        // timestamps count as unchanged. All three publish buttons below call the
                        // same PublishRotaAsync and are disabled while isPublishing.
                        var hasChangesSincePublish = isPublished && savedRota.UpdatedUtc > publishedAt;

                        builder.OpenElement(653, "tr");
                        // The week that matches the picker gets the current-row class, so the week
                        // on screen stands out in the list.
                        builder.AddAttribute(654, "class", isCurrentWeek ? "rota-history-row--current" : string.Empty);
                        builder.AddAttribute(655, Scope);
                        builder.OpenElement(656, "td");
                        builder.AddAttribute(657, Scope);
                        // GetWeekLabel builds the text shown in the Week column from the row's
                        // key.
                        builder.AddContent(658, GetWeekLabel(weekKey));
                        builder.CloseElement();
                        builder.AddMarkupContent(659, "\n                                    ");
                        builder.OpenElement(660, "td");
                        builder.AddAttribute(661, Scope);
                        // Counts only real assignments, using the same placeholder filter as the
                        // live total above.
                        builder.AddContent(662, savedRota.Rows.Count(r => r.StaffName != "Unfilled" && r.StaffName != "No staff required"));
                        builder.CloseElement();
                        builder.AddMarkupContent(663, "\n                                    ");
                        builder.OpenElement(664, "td");
                        builder.AddAttribute(665, "class", "text-muted");
                        builder.AddAttribute(666, Scope);
                        // GetRelativeDate turns the last save time into the text shown in the
                        // Saved column.
                        builder.AddContent(667, GetRelativeDate(savedRota.UpdatedUtc));
                        builder.CloseElement();
                        builder.AddMarkupContent(668, "\n                                    ");
                        builder.OpenElement(669, "td");
                        builder.AddAttribute(670, Scope);
                        builder.OpenElement(671, "div");
                        builder.AddAttribute(672, "class", "rota-history-actions");
                        builder.AddAttribute(673, Scope);
                        // The week on screen gets a badge instead of a load button. Delete is
                        // still offered for every week, including the loaded one.
                        if (!isCurrentWeek)
                        {
                            // This button hands the row's weekKey to LoadHistoryRota.
                            builder.OpenElement(674, "button");
                            builder.AddAttribute(675, "class", "btn btn-sm btn-outline-secondary");
                            // weekKey is declared inside the loop body, so each button's lambda
                            // keeps the week of its own row.
                            builder.AddAttribute(676, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadHistoryRota(weekKey)));
                            builder.AddAttribute(677, Scope);
                            builder.AddContent(678, Localizer.T("RotaLoadWeekConfirmButton"));
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(679, "span");
                            builder.AddAttribute(680, "class", "badge rota-history-badge--current");
                            builder.AddAttribute(681, Scope);
                            builder.AddContent(682, Localizer.T("RotaLoaded"));
                            builder.CloseElement();
                        }
                        // The publish state picks one of three buttons. A week that is not
                        // published gives Publish to team. A published week with no later save
                        // gives Republish. A week published and then saved later gives Republish
                        // changes. Example: published at time T and saved at T plus five minutes
                        // gives Republish changes, while a save exactly at T gives Republish.
                        if (isPublished)
                        {
                            // The green published badge shows beside whichever republish button
                            // applies, so a published week always shows both.
                            builder.OpenElement(683, "span");
                            builder.AddAttribute(684, "class", "badge bg-success");
                            builder.AddAttribute(685, Scope);
                            builder.AddContent(686, Localizer.T("RotaPublished"));
                            builder.CloseElement();
                            if (hasChangesSincePublish)
                            {
                                // The warning outline and its help title set this button apart
                                // from a plain Republish, for weeks saved after they were
                                // published.
                                builder.OpenElement(687, "button");
                                builder.AddAttribute(688, "class", "btn btn-sm btn-outline-warning");
                                builder.AddAttribute(689, "title", Localizer.T("RepublishChangesHelp"));
                                // The callback awaits the task PublishRotaAsync returns and
                                // renders once it completes, so badges and buttons on every row
                                // are rebuilt from the publish state at that point.
                                builder.AddAttribute(690, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PublishRotaAsync(weekKey)));
                                builder.AddAttribute(691, "disabled", isPublishing);
                                builder.AddAttribute(692, Scope);
                                builder.AddContent(693, Localizer.T("RepublishChanges"));
                                builder.CloseElement();
                            }
                            else
                            {
                                builder.OpenElement(694, "button");
                                builder.AddAttribute(695, "class", "btn btn-sm btn-outline-secondary");
                                builder.AddAttribute(696, "title", Localizer.T("RepublishHelp"));
                                builder.AddAttribute(697, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PublishRotaAsync(weekKey)));
                                builder.AddAttribute(698, "disabled", isPublishing);
                                builder.AddAttribute(699, Scope);
                                builder.AddContent(700, Localizer.T("Republish"));
                                builder.CloseElement();
                            }
                        }
                        else
                        {
                            // Unpublished weeks get only this primary-outlined button and no
                            // badge.
                            builder.OpenElement(701, "button");
                            builder.AddAttribute(702, "class", "btn btn-sm btn-outline-primary");
                            builder.AddAttribute(703, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PublishRotaAsync(weekKey)));
                            builder.AddAttribute(704, "disabled", isPublishing);
                            builder.AddAttribute(705, Scope);
                            builder.AddContent(706, Localizer.T("PublishToTeam"));
                            builder.CloseElement();
                        }
                        builder.OpenElement(707, "button");
                        builder.AddAttribute(708, "class", "btn btn-sm btn-outline-danger");
                        // Delete has no disabled condition and passes this row's weekKey to
                        // DeleteSavedRota.
                        builder.AddAttribute(709, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSavedRota(weekKey)));
                        builder.AddAttribute(710, Scope);
                        builder.AddContent(711, Localizer.T("Delete"));
                        builder.CloseElement();
                        // These close the actions div, its cell and the table row.
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // These close tbody, the table and rota-history-body.
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Closes the history section. The final close below ends the root section opened
                // at the top of the method.
                builder.CloseElement();
            }

            // Closes the rota-page section, the last open element, so no element remains open when
            // the method returns.
            builder.CloseElement();
        }

        /// <summary>
        /// One saved week. WeekStartIso is its key, Rows holds the rota, and UpdatedUtc is the last
        /// save time, which is compared with the publish time.
        /// </summary>
        public class StoredWeeklyRota
        {
            /// <summary>
            /// null! only silences nullability warnings; whoever builds an instance must set this
            /// value.
            /// </summary>
            public string WeekStartIso { get; set; } = null!;

            /// <summary>
            /// Rows starts as an empty list, so a freshly made instance can be counted and looped
            /// over, as the history column does, without a null check.
            /// </summary>
            public List<GeneratedRotaRow> Rows { get; set; } = new();

            /// <summary>
            /// If never set, this holds the DateTimeOffset minimum. That is not later than any
            /// publish time, so such a week would show as published without changes.
            /// </summary>
            public DateTimeOffset UpdatedUtc { get; set; }
        }

        /// <summary>
        /// One shift entry. StaffName may be a placeholder rather than a person, and an empty
        /// EmployeeID means no one is picked.
        /// </summary>
        public class GeneratedRotaRow
        {
            /// <summary>
            /// Placeholder checks compare with ==, which is exact and case-sensitive, so unfilled
            /// written in lower case would count as a real person everywhere.
            /// </summary>
            public string StaffName { get; set; } = null!;
            /// <summary>
            /// The empty default equals the value of the Unfilled option in the staff select, so a
            /// new row shows Unfilled there until someone is picked.
            /// </summary>
            public string EmployeeID { get; set; } = string.Empty;

            /// <summary>
            /// Must be one of the WeekDays strings, or the row lands in no table column and the day
            /// select shows no match.
            /// </summary>
            public string Day { get; set; } = null!;

            /// <summary>
            /// Goes straight into a time input, so it needs HH:mm form to display.
            /// </summary>
            public string StartTime { get; set; } = null!;

            /// <summary>
            /// Also fed straight into a time input, so it follows the same HH:mm rule as StartTime.
            /// </summary>
            public string EndTime { get; set; } = null!;

            /// <summary>
            /// Null means no role. A value starting with "Holiday" makes the row display as a
            /// holiday badge instead of times.
            /// </summary>
            public string? Role { get; set; }

            /// <summary>
            /// May be null, so any reader must check it before looping.
            /// </summary>
            public List<string>? MatchedRules { get; set; }

            /// <summary>
            /// May be null as well, and needs the same check as MatchedRules before it is read.
            /// </summary>
            public List<string>? ConsideredRules { get; set; }
        }
    }
}
