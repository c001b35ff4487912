/*
 * Shows staff cost figures for saved rotas kept in browser local storage, in a weekly or a yearly
 * view, with an employer tax uplift, Excel and CSV export, and a panel for reviewing pending PTO
 * requests from the API. On start it takes today as rotaDate and loads the figures and the pending
 * PTO list together. It then mirrors approved PTO into the "staffHolidays" list in local storage.
 * LoadDashboardData reads the staff list and the saved weeks, and LoadWeeklyFigures and
 * LoadYearlyFigures both price each rota row through TryComputeRowCost and store the results in
 * fields. The render method and the export methods only read those fields and apply the current
 * tax rate through GetAfterTaxAmount when they run, so a rate change needs no reload.
 */
using Blazored.LocalStorage;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElnoLor.Services;
using StaffInput.Models;
using StaffCost.Models;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using UIKit;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Linq;

namespace ElnoLor.Components.Pages;

/// <summary>
/// Routed page whose markup is built by hand in BuildRenderTree. The fields below are the only
/// state that markup reads, and only the load, review, export and modal methods further down change
/// them.
/// </summary>
[Route("/dashboard")]
public class Dashboard : LocalizedComponentBase
{
    /// <summary>
    /// This scope attribute must match the one written inside the raw markup strings, or the scoped
    /// CSS will not apply to those elements.
    /// </summary>
    private const string CssScope = "b-h6y6nnjx76";

    /// <summary>
    /// Auth supplies the bearer token for each API call, and HttpFactory creates the named
    /// "ElnoLorApi" client for each call. JS is used only for the clipboard write. localStorage
    /// holds the staff list, the saved rotas and the staff holidays that this page reads and
    /// writes.
    /// </summary>
    [Inject] private IAuthService Auth { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILocalStorageService localStorage { get; set; } = default!;

    /// <summary>
    /// Status banner text. The load, export and clipboard methods overwrite it, and the banner is
    /// hidden while it is empty or whitespace.
    /// </summary>
    private string dashboardStatusMessage = string.Empty;
    private bool isLoadingDashboard;
    /// <summary>
    /// Employer tax as a percentage, not a fraction: 20 means after-tax figures are gross times
    /// 1.2. The value is not saved anywhere, so each visit to the page starts again at 20.
    /// </summary>
    private decimal employerTaxRatePercent = 20m;
    /// <summary>
    /// Counts every row of the selected week, including unfilled and unpriced rows.
    /// countedAssignmentRows counts only the rows that TryComputeRowCost priced.
    /// </summary>
    private int savedRotaRowCount;
    private int countedAssignmentRows;
    /// <summary>
    /// Filled only by ShowExportModal, so it reflects the figures and rate at the moment the modal
    /// was opened.
    /// </summary>
    private string exportedCsvContent = string.Empty;
    /// <summary>
    /// Any day inside a stored week selects that whole week. The same date is also used in weekly
    /// export file names and as the CSV Export Date.
    /// </summary>
    private DateOnly rotaDate;
    private bool showExportModal;

    /// <summary>
    /// Staff slices take these colors by position and wrap around, so with eight colors the ninth
    /// employee reuses the first color.
    /// </summary>
    private readonly string[] PieChartColors = new[]
    {
        "#ef4444", "#f59e0b", "#10b981", "#3b82f6", "#8b5cf6", "#ec4899", "#14b8a6", "#84cc16"
    };
    /// <summary>
    /// The order fixes the day index used throughout: Monday is 0 and Sunday is 6.
    /// LoadYearlyFigures adds this index to the stored week start, so row dates match the calendar
    /// only when that start is a Monday.
    /// </summary>
    private readonly string[] WeekDays = new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    /// <summary>
    /// After any load this holds seven entries, one per day index, even when no week matched.
    /// </summary>
    private List<TotalStaffCostPerDay> dailyStaffCosts = new();
    private TotalStaffCostPerWeek weeklyStaffCost = new(0m);
    private List<StaffCostWithName> staffCostBreakdown = new();
    /// <summary>
    /// Holds the stored week's own Rows list rather than a filtered copy. The exports therefore see
    /// unfilled rows too and filter them out themselves.
    /// </summary>
    private List<DashboardRotaRow> currentWeekRows = new();
    /// <summary>
    /// Null whenever no week matched. The render shows the week note only when this is set.
    /// </summary>
    private string? selectedWeekRangeLabel;
    private bool noRotaForSelectedWeek;
    /// <summary>
    /// Key of the saved-rota list in local storage. Each entry in that list is read as a
    /// StoredWeeklyRota.
    /// </summary>
    private const string WeeklyRotaStorageKey = "generatedRotasByWeek";
    private bool isYearlyView;
    /// <summary>
    /// Defaults to the current local year and is always added to availableYears, so the year picker
    /// always has an option for it.
    /// </summary>
    private int selectedYear = DateTime.Now.Year;
    private List<int> availableYears = new();
    private List<TotalStaffCostPerMonth> monthlyStaffCosts = new();
    private TotalStaffCostPerYear yearlyStaffCost = new(0m);
    private int yearlySavedRotaWeekCount;
    private int yearlyCountedAssignmentRows;
    /// <summary>
    /// Holds only pending requests from the pto/pending endpoint. After a successful review, the
    /// request is removed from this list locally.
    /// </summary>
    private List<PtoItem> ptoRequests = new();
    private bool isLoadingPto;
    private string ptoStatusMessage = string.Empty;
    /// <summary>
    /// One flag covers all rows, so every Approve and Decline button is disabled while any single
    /// review is in flight.
    /// </summary>
    private bool isReviewingPto;

    /// <summary>
    /// Picks the total of the visible mode. It decides whether the Excel export button is enabled.
    /// </summary>
    private decimal CurrentTotalCost => isYearlyView ? yearlyStaffCost.TotalCost : weeklyStaffCost.TotalCost;

    /// <summary>
    /// Sequence numbers are fixed per call site and reused on every loop pass. The renderer's diff
    /// depends on them, so a new element needs its own unused number rather than shifting the
    /// existing ones. Every element also gets the CssScope attribute so the scoped styles reach it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title text is passed to PageTitle as its ChildContent fragment.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, Localizer.T("Dashboard"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "dashboard dashboard-page");
        builder.AddAttribute(6, CssScope);

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "dashboard-header card");
        builder.AddAttribute(9, CssScope);
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "dashboard-header-body");
        builder.AddAttribute(12, CssScope);

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "dashboard-title-block");
        builder.AddAttribute(15, CssScope);
        builder.OpenElement(16, "h1");
        builder.AddAttribute(17, CssScope);
        builder.AddContent(18, Localizer.T("CostDashboard"));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n            ");
        builder.OpenElement(20, "p");
        builder.AddAttribute(21, CssScope);
        builder.AddContent(22, Localizer.T("LiveTotalsBasedOnSavedRota"));
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n                ");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "dashboard-subnote");
        builder.AddAttribute(26, CssScope);
        builder.AddContent(27, Localizer.T("ReviewWeeklyStaffingCostTaxUpliftAndExportReadyPayrollData"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n            ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "dashboard-actions");
        builder.AddAttribute(31, CssScope);

        // Switching mode only flips isYearlyView. No reload is needed, because every load computes
        // both the weekly and the yearly figures.
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "view-mode-toggle dashboard-control btn-group");
        builder.AddAttribute(34, "role", "group");
        builder.AddAttribute(35, CssScope);
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        // The active mode's button is solid and the other is outlined. The two class expressions
        // are mirror images of each other.
        builder.AddAttribute(38, "class", "btn " + (isYearlyView ? "btn-outline-primary" : "btn-primary"));
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode(false)));
        builder.AddAttribute(40, CssScope);
        builder.AddContent(41, "Weekly");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n                    ");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "button");
        builder.AddAttribute(45, "class", "btn " + (isYearlyView ? "btn-primary" : "btn-outline-primary"));
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode(true)));
        builder.AddAttribute(47, CssScope);
        builder.AddContent(48, "Yearly");
        builder.CloseElement();
        builder.CloseElement();

        if (!isYearlyView)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "date-selector dashboard-control");
            builder.AddAttribute(51, CssScope);
            builder.OpenElement(52, "label");
            builder.AddAttribute(53, "for", "rotaDate");
            builder.AddAttribute(54, "class", "form-label mb-1");
            builder.AddAttribute(55, CssScope);
            builder.AddContent(56, Localizer.T("RotaDate"));
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n                        ");
            builder.OpenElement(58, "input");
            builder.AddAttribute(59, "id", "rotaDate");
            builder.AddAttribute(60, "class", "form-control");
            builder.AddAttribute(61, "type", "date");
            // Dates bind in yyyy-MM-dd with the invariant culture, which is the format the date
            // input expects.
            builder.AddAttribute(62, "value", BindConverter.FormatValue(rotaDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Picking a date reloads everything from storage, rather than only reselecting a week
            // from figures already in memory.
            builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this,
                new Func<DateOnly, Task>(async value =>
                {
                    rotaDate = value;
                    await LoadDashboardData();
                }),
                rotaDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Marks value as the attribute this onchange binder updates, which keeps the input and
            // rotaDate in two-way sync.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(64, CssScope);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Yearly mode replaces the date input with a year select that is bound to selectedYear
            // in the same way.
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "date-selector dashboard-control");
            builder.AddAttribute(67, CssScope);
            // Raw markup gets no CssScope call, so the scope attribute is written into the string
            // itself.
            builder.AddMarkupContent(68, "<label for=\"yearPicker\" class=\"form-label mb-1\" b-h6y6nnjx76>Year</label>\n                        ");
            builder.OpenElement(69, "select");
            builder.AddAttribute(70, "id", "yearPicker");
            builder.AddAttribute(71, "class", "form-select");
            builder.AddAttribute(72, "value", BindConverter.FormatValue(selectedYear));
            builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this,
                new Func<int, Task>(async value =>
                {
                    selectedYear = value;
                    await LoadDashboardData();
                }),
                selectedYear));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(74, CssScope);
            // Options come from the last load, newest year first. Before the first load completes,
            // the list is empty.
            foreach (var year in availableYears)
            {
                builder.OpenElement(75, "option");
                builder.AddAttribute(76, "value", year);
                builder.AddAttribute(77, CssScope);
                builder.AddContent(78, year);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "tax-rate-control dashboard-control");
        builder.AddAttribute(81, CssScope);
        builder.OpenElement(82, "label");
        builder.AddAttribute(83, "for", "employerTaxRate");
        builder.AddAttribute(84, "class", "form-label mb-1");
        builder.AddAttribute(85, CssScope);
        builder.AddContent(86, Localizer.T("EmployerTaxPercent"));
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n                ");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "id", "employerTaxRate");
        builder.AddAttribute(90, "class", "form-control");
        builder.AddAttribute(91, "type", "number");
        // min, max and step only guide the browser control. The real range is enforced in code
        // with Math.Clamp.
        builder.AddAttribute(92, "min", "0");
        builder.AddAttribute(93, "max", "100");
        builder.AddAttribute(94, "step", "0.1");
        builder.AddAttribute(95, "value", BindConverter.FormatValue(employerTaxRatePercent, CultureInfo.InvariantCulture));
        // The typed value is parsed with the invariant culture, so it needs '.' as the decimal
        // separator whatever the page language is.
        builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this,
            new Func<decimal, Task>(async value =>
            {
                employerTaxRatePercent = value;
                await OnTaxRateChanged();
            }),
            employerTaxRatePercent, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(97, CssScope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n                ");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "dashboard-button-row");
        builder.AddAttribute(101, CssScope);
        builder.OpenElement(102, "button");
        builder.AddAttribute(103, "class", "btn btn-primary");
        // Refresh rereads the staff list and the rotas from local storage, so changes saved on
        // other pages show up here.
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshDashboard));
        builder.AddAttribute(105, "disabled", isLoadingDashboard);
        builder.AddAttribute(106, CssScope);
        builder.AddContent(107, Localizer.T("Refresh"));
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                    ");
        builder.OpenElement(109, "button");
        builder.AddAttribute(110, "class", "btn btn-secondary");
        builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportToExcel));
        // Export stays disabled while the current total is zero, so an empty week or year cannot
        // be exported.
        builder.AddAttribute(112, "disabled", isLoadingDashboard || CurrentTotalCost == 0m);
        builder.AddAttribute(113, CssScope);
        builder.AddContent(114, Localizer.T("ExportExcel"));
        builder.CloseElement();
        // The CSV preview exists only in weekly mode, because GenerateCsvContent writes weekly
        // figures only.
        if (!isYearlyView)
        {
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "class", "btn btn-outline-secondary");
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowExportModal));
            // Unlike the Excel button, this checks the weekly total directly, because the button
            // only appears in weekly mode.
            builder.AddAttribute(118, "disabled", isLoadingDashboard || weeklyStaffCost.TotalCost == 0m);
            builder.AddAttribute(119, CssScope);
            builder.AddContent(120, Localizer.T("ViewExport"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The status banner shows in both modes and sits above the week note.
        if (!string.IsNullOrWhiteSpace(dashboardStatusMessage))
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "alert alert-info dashboard-status");
            builder.AddAttribute(123, "role", "alert");
            builder.AddAttribute(124, CssScope);
            builder.AddContent(125, dashboardStatusMessage);
            builder.CloseElement();
        }

        if (!isYearlyView)
        {
            // A matched week shows its date range. Otherwise, if the last weekly load found no
            // week, a warning names the picked date instead.
            if (!string.IsNullOrWhiteSpace(selectedWeekRangeLabel))
            {
                builder.OpenElement(126, "p");
                builder.AddAttribute(127, "class", "dashboard-week-range-note text-muted");
                builder.AddAttribute(128, CssScope);
                builder.AddContent(129, "Showing week: ");
                builder.OpenElement(130, "strong");
                builder.AddAttribute(131, CssScope);
                builder.AddContent(132, selectedWeekRangeLabel);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (noRotaForSelectedWeek)
            {
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "alert alert-warning dashboard-status");
                builder.AddAttribute(135, "role", "alert");
                builder.AddAttribute(136, CssScope);
                builder.AddContent(137, "No saved rota covers ");
                // The date uses the current culture's month abbreviation.
                builder.AddContent(138, rotaDate.ToString("dd MMM yyyy"));
                builder.AddContent(139, ".");
                builder.CloseElement();
            }
        }

        // The modal needs both the flag and CSV content before it opens.
        if (showExportModal && !string.IsNullOrWhiteSpace(exportedCsvContent))
        {
            // Clicking the backdrop closes the modal, as do the close icon and the footer button.
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "modal-backdrop dashboard-modal-backdrop");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseExportModal));
            builder.AddAttribute(143, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(144, "\n        ");
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "modal-dialog dashboard-modal-dialog");
            builder.AddAttribute(147, CssScope);
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "modal-content dashboard-modal-content");
            builder.AddAttribute(150, CssScope);

            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "modal-header");
            builder.AddAttribute(153, CssScope);
            builder.OpenElement(154, "h5");
            builder.AddAttribute(155, "class", "modal-title");
            builder.AddAttribute(156, CssScope);
            builder.AddContent(157, Localizer.T("ExportDataPreview"));
            builder.CloseElement();
            builder.AddMarkupContent(158, "\n                    ");
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "type", "button");
            builder.AddAttribute(161, "class", "btn-close");
            builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseExportModal));
            builder.AddAttribute(163, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(164, "\n                ");

            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "modal-body");
            builder.AddAttribute(167, CssScope);
            builder.OpenElement(168, "textarea");
            builder.AddAttribute(169, "class", "form-control");
            builder.AddAttribute(170, "style", "height: 400px; font-family: monospace; font-size: 11px;");
            // A valueless attribute: its presence alone makes the textarea read-only.
            builder.AddAttribute(171, "readonly");
            builder.AddAttribute(172, CssScope);
            builder.AddContent(173, exportedCsvContent);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(174, "\n                ");

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "modal-footer");
            builder.AddAttribute(177, CssScope);
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "type", "button");
            builder.AddAttribute(180, "class", "btn btn-secondary");
            builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseExportModal));
            builder.AddAttribute(182, CssScope);
            builder.AddContent(183, Localizer.T("Close"));
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n                    ");
            builder.OpenElement(185, "button");
            builder.AddAttribute(186, "type", "button");
            builder.AddAttribute(187, "class", "btn btn-primary");
            // Copies exportedCsvContent, which is the same text shown in the textarea.
            builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyExportToClipboard));
            builder.AddAttribute(189, CssScope);
            builder.AddContent(190, Localizer.T("CopyToClipboard"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // While a load runs, only the loading line shows. The cards, tables and charts return once
        // LoadDashboardData clears isLoadingDashboard in its finally block.
        if (isLoadingDashboard)
        {
            builder.OpenElement(191, "p");
            builder.AddAttribute(192, "class", "text-muted dashboard-loading");
            builder.AddAttribute(193, CssScope);
            builder.AddContent(194, Localizer.T("LoadingDashboardData"));
            builder.CloseElement();
        }
        else
        {
            if (!isYearlyView)
            {
                // Weekly cards show the total in gross and after-tax form, then the saved row
                // count and the counted assignment count.
                builder.OpenElement(195, "div");
                builder.AddAttribute(196, "class", "dashboard-cards");
                builder.AddAttribute(197, CssScope);

                builder.OpenElement(198, "article");
                builder.AddAttribute(199, "class", "dashboard-card total");
                builder.AddAttribute(200, CssScope);
                builder.OpenElement(201, "span");
                builder.AddAttribute(202, "class", "dashboard-card-kicker");
                builder.AddAttribute(203, CssScope);
                builder.AddContent(204, Localizer.T("WeeklyTotal"));
                builder.CloseElement();
                builder.AddMarkupContent(205, "\n                    ");
                builder.OpenElement(206, "h2");
                builder.AddAttribute(207, CssScope);
                builder.AddContent(208, Localizer.T("TotalStaffCostWeek"));
                builder.CloseElement();
                builder.AddMarkupContent(209, "\n                    ");
                builder.OpenElement(210, "p");
                builder.AddAttribute(211, "class", "mb-1");
                builder.AddAttribute(212, CssScope);
                builder.OpenElement(213, "strong");
                builder.AddAttribute(214, CssScope);
                builder.AddContent(215, Localizer.T("Gross"));
                builder.AddContent(216, ":");
                builder.CloseElement();
                builder.AddContent(217, " ");
                builder.AddContent(218, FormatCurrency(weeklyStaffCost.TotalCost));
                builder.CloseElement();
                builder.AddMarkupContent(219, "\n                    ");
                builder.OpenElement(220, "p");
                builder.AddAttribute(221, "class", "big");
                builder.AddAttribute(222, CssScope);
                builder.OpenElement(223, "strong");
                builder.AddAttribute(224, CssScope);
                builder.AddContent(225, Localizer.T("AfterTax"));
                builder.AddContent(226, ":");
                builder.CloseElement();
                builder.AddContent(227, " ");
                // The after-tax figure is computed at render time from the gross total and the
                // current rate, so changing the rate updates it without a reload.
                builder.AddContent(228, FormatCurrency(GetAfterTaxAmount(weeklyStaffCost.TotalCost)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(229, "\n                ");

                builder.OpenElement(230, "article");
                builder.AddAttribute(231, "class", "dashboard-card");
                builder.AddAttribute(232, CssScope);
                builder.AddMarkupContent(233, "<span class=\"dashboard-card-kicker\" b-h6y6nnjx76>Volume</span>\n                    ");
                builder.AddMarkupContent(234, "<h2 b-h6y6nnjx76>Saved Rota Rows</h2>\n                    ");
                builder.OpenElement(235, "p");
                builder.AddAttribute(236, "class", "big");
                builder.AddAttribute(237, CssScope);
                // Counts every saved row of the week, unfilled rows included.
                builder.AddContent(238, savedRotaRowCount);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(239, "\n                ");

                builder.OpenElement(240, "article");
                builder.AddAttribute(241, "class", "dashboard-card");
                builder.AddAttribute(242, CssScope);
                builder.AddMarkupContent(243, "<span class=\"dashboard-card-kicker\" b-h6y6nnjx76>Counted</span>\n                    ");
                builder.AddMarkupContent(244, "<h2 b-h6y6nnjx76>Paid Assignments Counted</h2>\n                    ");
                builder.OpenElement(245, "p");
                builder.AddAttribute(246, "class", "big");
                builder.AddAttribute(247, CssScope);
                builder.AddContent(248, countedAssignmentRows);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The yearly cards mirror the weekly ones. The row count is replaced by the number
                // of weeks that contributed paid rows to the year.
                builder.OpenElement(249, "div");
                builder.AddAttribute(250, "class", "dashboard-cards");
                builder.AddAttribute(251, CssScope);

                builder.OpenElement(252, "article");
                builder.AddAttribute(253, "class", "dashboard-card total");
                builder.AddAttribute(254, CssScope);
                builder.AddMarkupContent(255, "<span class=\"dashboard-card-kicker\" b-h6y6nnjx76>Yearly Total</span>\n                    ");
                builder.OpenElement(256, "h2");
                builder.AddAttribute(257, CssScope);
                builder.AddContent(258, "Total Staff Cost ");
                builder.AddContent(259, selectedYear);
                builder.CloseElement();
                builder.AddMarkupContent(260, "\n                    ");
                builder.OpenElement(261, "p");
                builder.AddAttribute(262, "class", "mb-1");
                builder.AddAttribute(263, CssScope);
                builder.OpenElement(264, "strong");
                builder.AddAttribute(265, CssScope);
                builder.AddContent(266, Localizer.T("Gross"));
                builder.AddContent(267, ":");
                builder.CloseElement();
                builder.AddContent(268, " ");
                builder.AddContent(269, FormatCurrency(yearlyStaffCost.TotalCost));
                builder.CloseElement();
                builder.AddMarkupContent(270, "\n                    ");
                builder.OpenElement(271, "p");
                builder.AddAttribute(272, "class", "big");
                builder.AddAttribute(273, CssScope);
                builder.OpenElement(274, "strong");
                builder.AddAttribute(275, CssScope);
                builder.AddContent(276, Localizer.T("AfterTax"));
                builder.AddContent(277, ":");
                builder.CloseElement();
                builder.AddContent(278, " ");
                builder.AddContent(279, FormatCurrency(GetAfterTaxAmount(yearlyStaffCost.TotalCost)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(280, "\n                ");

                builder.OpenElement(281, "article");
                builder.AddAttribute(282, "class", "dashboard-card");
                builder.AddAttribute(283, CssScope);
                builder.AddMarkupContent(284, "<span class=\"dashboard-card-kicker\" b-h6y6nnjx76>Volume</span>\n                    ");
                builder.AddMarkupContent(285, "<h2 b-h6y6nnjx76>Weeks With Saved Rotas</h2>\n                    ");
                builder.OpenElement(286, "p");
                builder.AddAttribute(287, "class", "big");
                builder.AddAttribute(288, CssScope);
                builder.AddContent(289, yearlySavedRotaWeekCount);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(290, "\n                ");

                builder.OpenElement(291, "article");
                builder.AddAttribute(292, "class", "dashboard-card");
                builder.AddAttribute(293, CssScope);
                builder.AddMarkupContent(294, "<span class=\"dashboard-card-kicker\" b-h6y6nnjx76>Counted</span>\n                    ");
                builder.AddMarkupContent(295, "<h2 b-h6y6nnjx76>Paid Assignments Counted</h2>\n                    ");
                builder.OpenElement(296, "p");
                builder.AddAttribute(297, "class", "big");
                builder.AddAttribute(298, CssScope);
                builder.AddContent(299, yearlyCountedAssignmentRows);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // In weekly mode the grid holds the per-day and per-employee tables. In yearly mode it
            // holds the twelve-month table.
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "dashboard-grid");
            builder.AddAttribute(302, CssScope);
            if (!isYearlyView)
            {
                builder.OpenElement(303, "section");
                builder.AddAttribute(304, "class", "panel");
                builder.AddAttribute(305, CssScope);
                builder.AddMarkupContent(306, "<div class=\"panel-header\" b-h6y6nnjx76><h3 b-h6y6nnjx76>Total Staff Cost Per Day</h3>\n                    <span class=\"panel-note\" b-h6y6nnjx76>Gross vs after-tax view</span></div>\n                ");
                builder.OpenElement(307, "table");
                builder.AddAttribute(308, "class", "table dashboard-table mb-0");
                builder.AddAttribute(309, CssScope);
                builder.AddMarkupContent(310, "<thead b-h6y6nnjx76><tr b-h6y6nnjx76><th b-h6y6nnjx76>Day</th>\n                            <th class=\"text-end\" b-h6y6nnjx76>Gross</th>\n                            <th class=\"text-end\" b-h6y6nnjx76>After Tax</th></tr></thead>\n                    ");
                builder.OpenElement(311, "tbody");
                builder.AddAttribute(312, CssScope);
                // Always seven rows, Monday first, because every load fills dailyStaffCosts with
                // all seven day indexes.
                foreach (var dayCost in dailyStaffCosts)
                {
                    builder.OpenElement(313, "tr");
                    builder.AddAttribute(314, CssScope);
                    builder.OpenElement(315, "td");
                    builder.AddAttribute(316, CssScope);
                    builder.AddContent(317, GetDayName(dayCost.DayOfWeek));
                    builder.CloseElement();
                    builder.AddMarkupContent(318, "\n                                ");
                    builder.OpenElement(319, "td");
                    builder.AddAttribute(320, "class", "text-end");
                    builder.AddAttribute(321, CssScope);
                    builder.AddContent(322, FormatCurrency(dayCost.TotalCost));
                    builder.CloseElement();
                    builder.AddMarkupContent(323, "\n                                ");
                    builder.OpenElement(324, "td");
                    builder.AddAttribute(325, "class", "text-end");
                    builder.AddAttribute(326, CssScope);
                    builder.AddContent(327, FormatCurrency(GetAfterTaxAmount(dayCost.TotalCost)));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(328, "section");
                builder.AddAttribute(329, "class", "panel");
                builder.AddAttribute(330, CssScope);
                builder.AddMarkupContent(331, "<div class=\"panel-header\" b-h6y6nnjx76><h3 b-h6y6nnjx76>Staff Cost Breakdown</h3>\n                    <span class=\"panel-note\" b-h6y6nnjx76>Per employee summary</span></div>");
                // The table shows only when at least one employee had a priced row in the selected
                // week.
                if (staffCostBreakdown.Any())
                {
                    builder.OpenElement(332, "table");
                    builder.AddAttribute(333, "class", "table dashboard-table mb-0");
                    builder.AddAttribute(334, CssScope);
                    builder.AddMarkupContent(335, "<thead b-h6y6nnjx76><tr b-h6y6nnjx76><th b-h6y6nnjx76>Staff</th>\n                                <th class=\"text-end\" b-h6y6nnjx76>Gross</th>\n                                <th class=\"text-end\" b-h6y6nnjx76>After Tax</th></tr></thead>\n                        ");
                    builder.OpenElement(336, "tbody");
                    builder.AddAttribute(337, CssScope);
                    // Rows come in descending gross order, as LoadWeeklyFigures sorted them.
                    foreach (var cost in staffCostBreakdown)
                    {
                        builder.OpenElement(338, "tr");
                        builder.AddAttribute(339, CssScope);
                        builder.OpenElement(340, "td");
                        builder.AddAttribute(341, CssScope);
                        builder.AddContent(342, cost.EmployeeName);
                        builder.CloseElement();
                        builder.AddMarkupContent(343, "\n                                    ");
                        builder.OpenElement(344, "td");
                        builder.AddAttribute(345, "class", "text-end");
                        builder.AddAttribute(346, CssScope);
                        builder.AddContent(347, FormatCurrency(cost.TotalCost));
                        builder.CloseElement();
                        builder.AddMarkupContent(348, "\n                                    ");
                        builder.OpenElement(349, "td");
                        builder.AddAttribute(350, "class", "text-end");
                        builder.AddAttribute(351, CssScope);
                        builder.AddContent(352, FormatCurrency(GetAfterTaxAmount(cost.TotalCost)));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(353, "<p class=\"text-muted mb-0\" b-h6y6nnjx76>No paid assignments found in the saved rota.</p>");
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(354, "section");
                builder.AddAttribute(355, "class", "panel dashboard-grid-span-2");
                builder.AddAttribute(356, CssScope);
                builder.OpenElement(357, "div");
                builder.AddAttribute(358, "class", "panel-header");
                builder.AddAttribute(359, CssScope);
                builder.AddMarkupContent(360, "<h3 b-h6y6nnjx76>Total Staff Cost Per Month</h3>\n                    ");
                builder.OpenElement(361, "span");
                builder.AddAttribute(362, "class", "panel-note");
                builder.AddAttribute(363, CssScope);
                builder.AddContent(364, "Gross vs after-tax view for ");
                builder.AddContent(365, selectedYear);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(366, "\n                ");
                builder.OpenElement(367, "table");
                builder.AddAttribute(368, "class", "table dashboard-table mb-0");
                builder.AddAttribute(369, CssScope);
                builder.AddMarkupContent(370, "<thead b-h6y6nnjx76><tr b-h6y6nnjx76><th b-h6y6nnjx76>Month</th>\n                            <th class=\"text-end\" b-h6y6nnjx76>Gross</th>\n                            <th class=\"text-end\" b-h6y6nnjx76>After Tax</th></tr></thead>\n                    ");
                builder.OpenElement(371, "tbody");
                builder.AddAttribute(372, CssScope);
                // Always twelve rows, January to December, including months with no cost.
                foreach (var monthCost in monthlyStaffCosts)
                {
                    builder.OpenElement(373, "tr");
                    builder.AddAttribute(374, CssScope);
                    builder.OpenElement(375, "td");
                    builder.AddAttribute(376, CssScope);
                    // Month names follow Localizer.Culture, while the day names in the weekly
                    // table stay in English.
                    builder.AddContent(377, GetMonthName(monthCost.Month));
                    builder.CloseElement();
                    builder.AddMarkupContent(378, "\n                                ");
                    builder.OpenElement(379, "td");
                    builder.AddAttribute(380, "class", "text-end");
                    builder.AddAttribute(381, CssScope);
                    builder.AddContent(382, FormatCurrency(monthCost.TotalCost));
                    builder.CloseElement();
                    builder.AddMarkupContent(383, "\n                                ");
                    builder.OpenElement(384, "td");
                    builder.AddAttribute(385, "class", "text-end");
                    builder.AddAttribute(386, CssScope);
                    builder.AddContent(387, FormatCurrency(GetAfterTaxAmount(monthCost.TotalCost)));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The two pie charts appear only in weekly mode. Yearly mode has no chart.
            if (!isYearlyView)
            {
                builder.OpenElement(388, "div");
                builder.AddAttribute(389, "class", "dashboard-grid chart-grid mt-3");
                builder.AddAttribute(390, CssScope);

                builder.OpenElement(391, "section");
                builder.AddAttribute(392, "class", "panel");
                builder.AddAttribute(393, CssScope);
                builder.AddMarkupContent(394, "<div class=\"panel-header\" b-h6y6nnjx76><h3 b-h6y6nnjx76>Who Costs More Per Week (Hours Worked)</h3>\n                    <span class=\"panel-note\" b-h6y6nnjx76>Share of gross weekly cost</span></div>");
                if (staffCostBreakdown.Any())
                {
                    // The slices are built once and used for both the gradient and the legend, so
                    // each legend dot matches its segment.
                    var staffSlices = GetStaffCostPieSlices();
                    builder.OpenElement(395, "div");
                    builder.AddAttribute(396, "class", "pie-layout");
                    builder.AddAttribute(397, CssScope);
                    builder.OpenElement(398, "div");
                    builder.AddAttribute(399, "class", "pie-visual");
                    // The chart is a plain div whose inline conic-gradient background draws the
                    // pie.
                    builder.AddAttribute(400, "style", BuildPieChartStyle(staffSlices));
                    builder.AddAttribute(401, "role", "img");
                    builder.AddAttribute(402, "aria-label", "Weekly staff cost share");
                    builder.AddAttribute(403, CssScope);
                    builder.CloseElement();
                    builder.AddMarkupContent(404, "\n                        ");
                    builder.OpenElement(405, "div");
                    builder.AddAttribute(406, "class", "pie-legend");
                    builder.AddAttribute(407, CssScope);
                    foreach (var slice in staffSlices)
                    {
                        builder.OpenElement(408, "div");
                        builder.AddAttribute(409, "class", "legend-row");
                        builder.AddAttribute(410, CssScope);
                        builder.OpenElement(411, "span");
                        builder.AddAttribute(412, "class", "legend-dot");
                        builder.AddAttribute(413, "style", "background-color: " + slice.Color);
                        builder.AddAttribute(414, CssScope);
                        builder.CloseElement();
                        builder.AddMarkupContent(415, "\n                                    ");
                        builder.OpenElement(416, "span");
                        builder.AddAttribute(417, "class", "legend-label");
                        builder.AddAttribute(418, CssScope);
                        builder.AddContent(419, slice.Label);
                        builder.CloseElement();
                        builder.AddMarkupContent(420, "\n                                    ");
                        builder.OpenElement(421, "span");
                        builder.AddAttribute(422, "class", "legend-value");
                        builder.AddAttribute(423, CssScope);
                        builder.AddContent(424, FormatCurrency(slice.Amount));
                        builder.AddContent(425, " (");
                        // Percentages are shown to one decimal place in the current culture's
                        // number format.
                        builder.AddContent(426, slice.Percentage.ToString("0.0"));
                        builder.AddContent(427, "%)");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(428, "<p class=\"text-muted mb-0\" b-h6y6nnjx76>No staff cost data available yet.</p>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(429, "\n\n            ");

                builder.OpenElement(430, "section");
                builder.AddAttribute(431, "class", "panel");
                builder.AddAttribute(432, CssScope);
                builder.AddMarkupContent(433, "<div class=\"panel-header\" b-h6y6nnjx76><h3 b-h6y6nnjx76>Gross vs Tax Add-On</h3>\n                    <span class=\"panel-note\" b-h6y6nnjx76>Employer uplift composition</span></div>");
                // The tax chart appears only when the weekly gross is above zero.
                if (weeklyStaffCost.TotalCost > 0m)
                {
                    // With a zero rate this returns a single Gross slice, so the chart is a full
                    // disc of one color.
                    var taxSlices = GetTaxCompositionPieSlices();
                    builder.OpenElement(434, "div");
                    builder.AddAttribute(435, "class", "pie-layout");
                    builder.AddAttribute(436, CssScope);
                    builder.OpenElement(437, "div");
                    builder.AddAttribute(438, "class", "pie-visual");
                    builder.AddAttribute(439, "style", BuildPieChartStyle(taxSlices));
                    builder.AddAttribute(440, "role", "img");
                    builder.AddAttribute(441, "aria-label", "Gross and employer tax composition");
                    builder.AddAttribute(442, CssScope);
                    builder.CloseElement();
                    builder.AddMarkupContent(443, "\n                        ");
                    builder.OpenElement(444, "div");
                    builder.AddAttribute(445, "class", "pie-legend");
                    builder.AddAttribute(446, CssScope);
                    foreach (var slice in taxSlices)
                    {
                        builder.OpenElement(447, "div");
                        builder.AddAttribute(448, "class", "legend-row");
                        builder.AddAttribute(449, CssScope);
                        builder.OpenElement(450, "span");
                        builder.AddAttribute(451, "class", "legend-dot");
                        builder.AddAttribute(452, "style", "background-color: " + slice.Color);
                        builder.AddAttribute(453, CssScope);
                        builder.CloseElement();
                        builder.AddMarkupContent(454, "\n                                    ");
                        builder.OpenElement(455, "span");
                        builder.AddAttribute(456, "class", "legend-label");
                        builder.AddAttribute(457, CssScope);
                        builder.AddContent(458, slice.Label);
                        builder.CloseElement();
                        builder.AddMarkupContent(459, "\n                                    ");
                        builder.OpenElement(460, "span");
                        builder.AddAttribute(461, "class", "legend-value");
                        builder.AddAttribute(462, CssScope);
                        builder.AddContent(463, FormatCurrency(slice.Amount));
                        builder.AddContent(464, " (");
                        builder.AddContent(465, slice.Percentage.ToString("0.0"));
                        builder.AddContent(466, "%)");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(467, "<p class=\"text-muted mb-0\" b-h6y6nnjx76>No weekly gross value available yet.</p>");
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(468, "\n\n");

        // The PTO panel renders in both modes, and also while dashboard figures are loading,
        // because it depends on separate state.
        builder.OpenElement(469, "section");
        builder.AddAttribute(470, "class", "dashboard dashboard-page");
        builder.AddAttribute(471, "style", "margin-top:1.5rem;");
        builder.AddAttribute(472, CssScope);
        builder.OpenElement(473, "div");
        builder.AddAttribute(474, "class", "card p-3");
        builder.AddAttribute(475, CssScope);

        builder.OpenElement(476, "div");
        builder.AddAttribute(477, "class", "d-flex align-items-center justify-content-between mb-3");
        builder.AddAttribute(478, CssScope);
        builder.OpenElement(479, "div");
        builder.AddAttribute(480, CssScope);
        builder.OpenElement(481, "h2");
        builder.AddAttribute(482, "class", "h5 mb-0");
        builder.AddAttribute(483, CssScope);
        builder.AddContent(484, Localizer.T("DashboardPtoTitle"));
        builder.CloseElement();
        builder.AddMarkupContent(485, "\n                ");
        builder.OpenElement(486, "p");
        builder.AddAttribute(487, "class", "text-muted mb-0");
        builder.AddAttribute(488, "style", "font-size:0.875rem;");
        builder.AddAttribute(489, CssScope);
        builder.AddContent(490, Localizer.T("DashboardPtoSubtitle"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(491, "\n            ");
        builder.OpenElement(492, "button");
        builder.AddAttribute(493, "class", "btn btn-sm btn-outline-secondary");
        // Reloads only the pending list. It does not rerun the holiday sync.
        builder.AddAttribute(494, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadPtoRequestsAsync));
        builder.AddAttribute(495, CssScope);
        builder.AddContent(496, Localizer.T("Refresh"));
        builder.CloseElement();
        builder.CloseElement();

        // Shows loading text, then an empty-list note, then the table. A load that fails before
        // any list arrived leaves the list empty and falls through to the empty-list note.
        if (isLoadingPto)
        {
            builder.OpenElement(497, "p");
            builder.AddAttribute(498, "class", "text-muted");
            builder.AddAttribute(499, CssScope);
            builder.AddContent(500, Localizer.T("DashboardPtoLoadingRequests"));
            builder.CloseElement();
        }
        else if (ptoRequests.Count == 0)
        {
            builder.OpenElement(501, "p");
            builder.AddAttribute(502, "class", "text-muted mb-0");
            builder.AddAttribute(503, CssScope);
            builder.AddContent(504, Localizer.T("DashboardPtoNoPendingRequests"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(505, "table");
            builder.AddAttribute(506, "class", "table mb-0");
            builder.AddAttribute(507, CssScope);
            builder.OpenElement(508, "thead");
            builder.AddAttribute(509, CssScope);
            builder.OpenElement(510, "tr");
            builder.AddAttribute(511, CssScope);
            builder.OpenElement(512, "th");
            builder.AddAttribute(513, CssScope);
            builder.AddContent(514, Localizer.T("SettingsEmployeeIdLabel"));
            builder.CloseElement();
            builder.AddMarkupContent(515, "\n                        ");
            builder.OpenElement(516, "th");
            builder.AddAttribute(517, CssScope);
            builder.AddContent(518, Localizer.T("Employee"));
            builder.CloseElement();
            builder.AddMarkupContent(519, "\n                        ");
            builder.OpenElement(520, "th");
            builder.AddAttribute(521, CssScope);
            builder.AddContent(522, Localizer.T("From"));
            builder.CloseElement();
            builder.AddMarkupContent(523, "\n                        ");
            builder.OpenElement(524, "th");
            builder.AddAttribute(525, CssScope);
            builder.AddContent(526, Localizer.T("To"));
            builder.CloseElement();
            builder.AddMarkupContent(527, "\n                        ");
            builder.OpenElement(528, "th");
            builder.AddAttribute(529, CssScope);
            builder.AddContent(530, Localizer.T("Reason"));
            builder.CloseElement();
            builder.AddMarkupContent(531, "\n                        ");
            builder.OpenElement(532, "th");
            builder.AddAttribute(533, CssScope);
            builder.AddContent(534, Localizer.T("DashboardPtoRequested"));
            builder.CloseElement();
            builder.AddMarkupContent(535, "\n                        <th b-h6y6nnjx76></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(536, "\n                ");
            builder.OpenElement(537, "tbody");
            builder.AddAttribute(538, CssScope);
            foreach (var req in ptoRequests)
            {
                builder.OpenElement(539, "tr");
                builder.AddAttribute(540, CssScope);
                builder.OpenElement(541, "td");
                builder.AddAttribute(542, CssScope);
                builder.OpenElement(543, "code");
                builder.AddAttribute(544, CssScope);
                // The employee's local id is shown in code style. It is also the staff id written
                // into the holiday entry on approval.
                builder.AddContent(545, req.EmployeeLocalId);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(546, "\n                            ");
                builder.OpenElement(547, "td");
                builder.AddAttribute(548, CssScope);
                // A missing employee name shows as a dash.
                builder.AddContent(549, req.EmployeeName ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(550, "\n                            ");
                builder.OpenElement(551, "td");
                builder.AddAttribute(552, CssScope);
                // Start and end dates are shown exactly as the server sent them, without parsing.
                builder.AddContent(553, req.StartDate);
                builder.CloseElement();
                builder.AddMarkupContent(554, "\n                            ");
                builder.OpenElement(555, "td");
                builder.AddAttribute(556, CssScope);
                builder.AddContent(557, req.EndDate);
                builder.CloseElement();
                builder.AddMarkupContent(558, "\n                            ");
                builder.OpenElement(559, "td");
                builder.AddAttribute(560, CssScope);
                builder.AddContent(561, string.IsNullOrWhiteSpace(req.Reason) ? "—" : req.Reason);
                builder.CloseElement();
                builder.AddMarkupContent(562, "\n                            ");
                builder.OpenElement(563, "td");
                builder.AddAttribute(564, "class", "text-muted");
                builder.AddAttribute(565, "style", "font-size:0.8rem;");
                builder.AddAttribute(566, CssScope);
                // The request time is converted to device local time before formatting.
                builder.AddContent(567, req.RequestedAt.LocalDateTime.ToString("dd MMM yyyy", Localizer.Culture));
                builder.CloseElement();
                builder.AddMarkupContent(568, "\n                            ");
                builder.OpenElement(569, "td");
                builder.AddAttribute(570, CssScope);
                builder.OpenElement(571, "div");
                builder.AddAttribute(572, "class", "d-flex gap-1");
                builder.AddAttribute(573, CssScope);
                builder.OpenElement(574, "button");
                builder.AddAttribute(575, "class", "btn btn-sm btn-outline-success");
                // Each lambda captures its own loop variable, because a foreach variable is fresh
                // on each pass. Each button therefore reviews its own row's request.
                builder.AddAttribute(576, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReviewPtoAsync(req.Id, "approved")));
                builder.AddAttribute(577, "disabled", isReviewingPto);
                builder.AddAttribute(578, CssScope);
                builder.AddContent(579, Localizer.T("Approve"));
                builder.CloseElement();
                builder.AddMarkupContent(580, "\n                                    ");
                builder.OpenElement(581, "button");
                builder.AddAttribute(582, "class", "btn btn-sm btn-outline-danger");
                builder.AddAttribute(583, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReviewPtoAsync(req.Id, "declined")));
                builder.AddAttribute(584, "disabled", isReviewingPto);
                builder.AddAttribute(585, CssScope);
                builder.AddContent(586, Localizer.T("Decline"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The same paragraph shows the approve or decline confirmation and the connection error.
        if (!string.IsNullOrEmpty(ptoStatusMessage))
        {
            builder.OpenElement(587, "p");
            builder.AddAttribute(588, "class", "mt-2 mb-0 text-success");
            builder.AddAttribute(589, "style", "font-size:0.875rem;");
            builder.AddAttribute(590, CssScope);
            builder.AddContent(591, ptoStatusMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Uses the device's local date, so the first view is the week that holds today.
        rotaDate = DateOnly.FromDateTime(DateTime.Now);
        // The dashboard figures and the pending PTO list load at the same time. The holiday sync
        // runs only after both have finished.
        await Task.WhenAll(LoadDashboardData(), LoadPtoRequestsAsync());
        // Its failures are swallowed inside the method, so page setup completes even when the sync
        // cannot reach the server.
        await SyncApprovedPtoToHolidaysAsync();
    }

    private async Task LoadPtoRequestsAsync()
    {
        isLoadingPto = true;
        ptoStatusMessage = string.Empty;
        // Rendering now makes the loading text show before the token and network awaits begin.
        StateHasChanged();
        try
        {
            // A null token ends the load quietly through the finally block, which clears the
            // loading flag.
            var token = await Auth.GetAccessTokenAsync();
            // With no token, or a failed response, the list stays as it was and no message is
            // shown. Only the loading flag is reset.
            if (token is null) return;
            var client = HttpFactory.CreateClient("ElnoLorApi");
            // The header is set on this client instance only. Each method that calls the API
            // creates and authorizes its own client.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The path is relative, so it depends on the named client having a base address.
            var response = await client.GetAsync("pto/pending");
            if (!response.IsSuccessStatusCode) return;
            var json = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camel-case JSON names fill the PascalCase properties.
            // A JSON null body gives an empty list.
            ptoRequests = JsonSerializer.Deserialize<List<PtoItem>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        }
        catch { ptoStatusMessage = Localizer.T("ConnectionError"); }
        finally
        {
            // Always cleared, even after an early return or an exception.
            isLoadingPto = false;
            StateHasChanged();
        }
    }

    private async Task ReviewPtoAsync(Guid id, string decision)
    {
        // Disables every Approve and Decline button until the finally block clears the flag.
        isReviewingPto = true;
        ptoStatusMessage = string.Empty;
        try
        {
            var token = await Auth.GetAccessTokenAsync();
            if (token is null) return;
            var client = HttpFactory.CreateClient("ElnoLorApi");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The body is a one-property object such as {"decision":"approved"}. The property name
            // comes from the anonymous member's name.
            var content = new StringContent(
                JsonSerializer.Serialize(new { decision }),
                Encoding.UTF8, "application/json");
            // A failed status leaves the row in the list and sets no message, so the same button
            // can be pressed again.
            var response = await client.PutAsync($"pto/{id}/review", content);
            if (response.IsSuccessStatusCode)
            {
                // The request is captured before RemoveAll, because its dates are still needed for
                // the holiday entry after it leaves the list.
                var reviewedRequest = ptoRequests.FirstOrDefault(r => r.Id == id);
                ptoRequests.RemoveAll(r => r.Id == id);
                // Any decision other than "approved" gets the declined message. The buttons on
                // this page only ever send the two values.
                ptoStatusMessage = decision == "approved" ? Localizer.T("DashboardPtoRequestApproved") : Localizer.T("DashboardPtoRequestDeclined");
                // Only approvals write a holiday, and only when the request was still in the local
                // list.
                if (decision == "approved" && reviewedRequest is not null)
                    await AddApprovedPtoToHolidaysAsync(reviewedRequest);
            }
        }
        catch { ptoStatusMessage = Localizer.T("ConnectionError"); }
        finally
        {
            isReviewingPto = false;
            StateHasChanged();
        }
    }

    private async Task AddApprovedPtoToHolidaysAsync(PtoItem request)
    {
        // A request whose dates do not parse is skipped without any message.
        if (!DateOnly.TryParse(request.StartDate, out var start) ||
            !DateOnly.TryParse(request.EndDate, out var end))
            return;

        // The id is "pto-" plus the request GUID. The sync uses the same pattern to find entries
        // to remove.
        var holidayId = $"pto-{request.Id}";
        // The whole holiday list is read, changed and written back. A missing key gives a new
        // empty list.
        var holidays = await localStorage.GetItemAsync<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays")
            ?? new List<HolidayEntry.Models.HolidayEntry>();

        // The holiday id comes from the request id, so adding the same request again, whether from
        // approval or from sync, is a no-op.
        if (holidays.Any(h => h.Id == holidayId))
            return;

        // Example: a request with reason "Wedding" gets "Approved PTO: Wedding", and a blank
        // reason gets just "Approved PTO". The entry lists only the requesting employee.
        holidays.Add(new HolidayEntry.Models.HolidayEntry
        {
            Id = holidayId,
            Reason = string.IsNullOrWhiteSpace(request.Reason) ? "Approved PTO" : $"Approved PTO: {request.Reason}",
            StartDate = start,
            EndDate = end,
            StaffIds = new List<string> { request.EmployeeLocalId }
        });

        // Writes the whole list back under the same key, replacing what was stored there.
        await localStorage.SetItemAsync("staffHolidays", holidays);
    }

    /// <summary>
    /// Fetches all PTO requests from the server, adds any approved ones that are missing
    /// from the locally stored holidays, and removes holiday entries that belong to
    /// requests which are no longer approved.
    /// </summary>
    private async Task SyncApprovedPtoToHolidaysAsync()
    {
        try
        {
            // Without a token the sync is skipped, and the local holidays stay as they are.
            var token = await Auth.GetAccessTokenAsync();
            if (token is null) return;

            var client = HttpFactory.CreateClient("ElnoLorApi");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Requests every PTO entry regardless of status, unlike the pending-only request
            // above.
            var response = await client.GetAsync("pto/all");
            if (!response.IsSuccessStatusCode) return;

            var json = await response.Content.ReadAsStringAsync();
            // Each approved request then goes through AddApprovedPtoToHolidaysAsync, which reads
            // and writes storage once per request and skips ids that are already present.
            var allRequests = JsonSerializer.Deserialize<List<PtoItem>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];

            // Write any approved requests whose local record is missing.
            foreach (var r in allRequests.Where(r => r.Status == "approved"))
                await AddApprovedPtoToHolidaysAsync(r);

            // Remove local records for requests that are now pending or declined.
            var noLongerApprovedIds = allRequests
                .Where(r => r.Status != "approved")
                .Select(r => $"pto-{r.Id}")
                .ToHashSet();

            // Only holidays with the "pto-" id prefix from a listed non-approved request are
            // removed. Holidays entered by hand never match that set.
            if (noLongerApprovedIds.Count > 0)
            {
                // The list is read again after the adds, so the removals work on the list that now
                // includes the new entries.
                var holidays = await localStorage.GetItemAsync<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays")
                    ?? new List<HolidayEntry.Models.HolidayEntry>();
                // Storage is written only when at least one entry was removed.
                if (holidays.RemoveAll(h => noLongerApprovedIds.Contains(h.Id)) > 0)
                    await localStorage.SetItemAsync("staffHolidays", holidays);
            }
        }
        catch { }
    }

    /// <summary>
    /// Handler for the Refresh button. It simply reruns the full load.
    /// </summary>
    private async Task RefreshDashboard()
    {
        await LoadDashboardData();
    }

    /// <summary>
    /// Only the flag changes. The page re-renders through the button's event callback.
    /// </summary>
    private void SetViewMode(bool yearly)
    {
        isYearlyView = yearly;
    }

    private async Task LoadDashboardData()
    {
        // No StateHasChanged is called here. The calling event or lifecycle method re-renders at
        // its own awaits, which is what shows the loading line.
        isLoadingDashboard = true;
        dashboardStatusMessage = string.Empty;

        try
        {
            // Staff come from "stafflist" and rotas from the week-keyed list. A missing key gives
            // an empty list, which yields zero figures rather than an error.
            var staffList = await localStorage.GetItemAsync<List<StaffInput.Models.StaffInput>>("stafflist") ?? new();
            var rotaHistory = await localStorage.GetItemAsync<List<StoredWeeklyRota>>(WeeklyRotaStorageKey) ?? new();
            // ToDictionary throws on a duplicate EmployeeID. If it does, the catch below zeroes
            // every figure and shows the exception message instead.
            var staffLookup = staffList.ToDictionary(staff => staff.EmployeeID, staff => staff);
            // Weeks whose WeekStartIso does not parse are dropped here. Every tuple after this
            // point therefore has a non-null Week, and both figure loaders rely on that.
            var parsedWeeks = rotaHistory
                .Select(week =>
                (
                    Week: week,
                    WeekStart: DateOnly.TryParse(week.WeekStartIso, out var parsedDate)
                        ? parsedDate
                        : (DateOnly?)null
                ))
                .Where(item => item.WeekStart.HasValue)
                .Select(item =>
                (
                    Week: (StoredWeeklyRota?)item.Week,
                    WeekStart: item.WeekStart!.Value
                ))
                .ToList();

            // Both the start year and the end year of every week go into the list, so a week that
            // straddles New Year can be chosen from either year. selectedYear is always appended,
            // so the picker never loses the current choice even when no rota falls in that year.
            availableYears = parsedWeeks
                .SelectMany(item => new[]
                {
                    item.WeekStart.Year,
                    item.WeekStart.AddDays(6).Year
                })
                .Append(selectedYear)
                .Distinct()
                .OrderByDescending(year => year)
                .ToList();

            // Both loaders always run, whatever the view mode, so switching mode needs no reload.
            // The weekly loader runs first, but neither one reads the other's results.
            LoadWeeklyFigures(parsedWeeks, staffLookup);
            LoadYearlyFigures(parsedWeeks, staffLookup);

            // In weekly view, no message is shown when the week is missing, because the warning
            // banner covers that case.
            dashboardStatusMessage = isYearlyView
                ? $"Loaded {yearlySavedRotaWeekCount} saved week(s) for {selectedYear}. Counted {yearlyCountedAssignmentRows} paid assignments."
                : noRotaForSelectedWeek
                    ? string.Empty
                    : $"Loaded {savedRotaRowCount} saved rota rows. Counted {countedAssignmentRows} paid assignments.";
        }
        catch (Exception ex)
        {
            // Any exception from the storage reads or from the loaders ends up here, and its
            // message text is shown as is in the status banner.
            dashboardStatusMessage = $"Unable to load dashboard data: {ex.Message}";
            // On failure, every figure is reset to seven zero days and twelve zero months, so the
            // tables still render complete.
            dailyStaffCosts = Enumerable.Range(0, 7).Select(dayIndex => new TotalStaffCostPerDay(dayIndex, 0m)).ToList();
            weeklyStaffCost = new TotalStaffCostPerWeek(0m);
            staffCostBreakdown = new List<StaffCostWithName>();
            monthlyStaffCosts = Enumerable.Range(1, 12).Select(month => new TotalStaffCostPerMonth(month, 0m)).ToList();
            yearlyStaffCost = new TotalStaffCostPerYear(0m);
            currentWeekRows = new();
            savedRotaRowCount = 0;
            countedAssignmentRows = 0;
            selectedWeekRangeLabel = null;
            yearlySavedRotaWeekCount = 0;
            yearlyCountedAssignmentRows = 0;
        }
        finally
        {
            // Cleared on success and on failure alike, so the figures render again either way.
            isLoadingDashboard = false;
        }
    }

    private void LoadWeeklyFigures(
        List<(StoredWeeklyRota? Week, DateOnly WeekStart)> parsedWeeks,
        Dictionary<string, StaffInput.Models.StaffInput> staffLookup)
    {
        // This takes the first stored week whose seven-day span holds rotaDate. If saved weeks
        // overlap, whichever comes first in storage order wins.
        var selectedWeek = parsedWeeks
            .FirstOrDefault(item => rotaDate >= item.WeekStart && rotaDate <= item.WeekStart.AddDays(6));

        // The tuple is a struct, so FirstOrDefault gives back a default tuple with a null Week
        // when nothing matches. That null Week is the only sign that no week was found.
        if (selectedWeek.Week is null)
        {
            // No match resets every weekly figure to zero and raises the no-rota flag that drives
            // the warning banner.
            currentWeekRows = new();
            savedRotaRowCount = 0;
            countedAssignmentRows = 0;
            dailyStaffCosts = Enumerable.Range(0, 7).Select(dayIndex => new TotalStaffCostPerDay(dayIndex, 0m)).ToList();
            weeklyStaffCost = new TotalStaffCostPerWeek(0m);
            staffCostBreakdown = new List<StaffCostWithName>();
            selectedWeekRangeLabel = null;
            noRotaForSelectedWeek = true;
            return;
        }

        noRotaForSelectedWeek = false;
        // The range runs from the week start to six days later, joined by an en dash, with month
        // abbreviations in the current culture.
        selectedWeekRangeLabel = $"{selectedWeek.WeekStart:dd MMM yyyy} – {selectedWeek.WeekStart.AddDays(6):dd MMM yyyy}";
        currentWeekRows = selectedWeek.Week.Rows;
        savedRotaRowCount = currentWeekRows.Count;
        countedAssignmentRows = 0;

        // All seven keys are created up front, so the += below never hits a missing key.
        var dayTotals = Enumerable.Range(0, 7).ToDictionary(dayIndex => dayIndex, _ => 0m);
        // Totals are keyed by EmployeeID, and the breakdown is ordered by gross cost, largest
        // first.
        var perEmployeeTotals = new Dictionary<string, decimal>();

        foreach (var row in currentWeekRows)
        {
            // A row is skipped when its day is not an English weekday name or when it cannot be
            // priced. Skipped rows still count in savedRotaRowCount.
            if (!TryGetDayIndex(row.Day, out var dayIndex) || !TryComputeRowCost(row, staffLookup, out var rowCost))
                continue;

            dayTotals[dayIndex] += rowCost;
            // TryAdd starts the employee's total at the first row's cost. Later rows for the same
            // employee add to that total.
            if (!perEmployeeTotals.TryAdd(row.EmployeeID, rowCost))
                perEmployeeTotals[row.EmployeeID] += rowCost;
            // Counts only the rows that passed both checks.
            countedAssignmentRows++;
        }

        // Each day total is rounded to two places, although its parts are already rounded row
        // costs.
        dailyStaffCosts = Enumerable.Range(0, 7)
            .Select(dayIndex => new TotalStaffCostPerDay(dayIndex, decimal.Round(dayTotals[dayIndex], 2)))
            .ToList();
        // The weekly total is the rounded sum of row costs, so it can differ by a penny from the
        // sum of the rounded daily figures.
        weeklyStaffCost = new TotalStaffCostPerWeek(decimal.Round(dayTotals.Values.Sum(), 2));
        // staffLookup[entry.Key] cannot miss here, because TryComputeRowCost only counts rows
        // whose EmployeeID is in the lookup.
        staffCostBreakdown = perEmployeeTotals
            .OrderByDescending(entry => entry.Value)
            .Select(entry => new StaffCostWithName(entry.Key, decimal.Round(entry.Value, 2), staffLookup[entry.Key].NewStaffName))
            .ToList();
    }

    private void LoadYearlyFigures(
        List<(StoredWeeklyRota? Week, DateOnly WeekStart)> parsedWeeks,
        Dictionary<string, StaffInput.Models.StaffInput> staffLookup)
    {
        // Months run from 1 to 12, matching DateOnly.Month, so rowDate.Month always finds a key.
        var monthTotals = Enumerable.Range(1, 12).ToDictionary(month => month, _ => 0m);
        yearlyCountedAssignmentRows = 0;
        // Keyed by the WeekStartIso string, so two stored entries with the same string count as
        // one week.
        var savedWeekIds = new HashSet<string>();

        foreach (var item in parsedWeeks)
        {
            var weekStart = item.WeekStart;
            // The null-forgiving operator relies on LoadDashboardData, which keeps only weeks with
            // a parsed start.
            var week = item.Week!;

            foreach (var row in week.Rows)
            {
                if (!TryGetDayIndex(row.Day, out var dayIndex))
                    continue;

                // The row's calendar date is the week start plus the weekday index, so a week that
                // crosses New Year splits its rows between two years and two months. Example: a
                // week starting Monday 29 December puts Thursday's row on 1 January of the next
                // year.
                var rowDate = weekStart.AddDays(dayIndex);
                // Only rows that fall in selectedYear are priced. Rows from other years never
                // reach TryComputeRowCost.
                if (rowDate.Year != selectedYear || !TryComputeRowCost(row, staffLookup, out var rowCost))
                    continue;

                monthTotals[rowDate.Month] += rowCost;
                yearlyCountedAssignmentRows++;
                // The week is recorded only when at least one of its rows counts toward
                // selectedYear. A saved week with no paid rows in that year does not raise the
                // week count.
                savedWeekIds.Add(week.WeekStartIso);
            }
        }

        // Uses the same rounding pattern as the weekly figures: monthly sums of rounded row costs
        // are rounded again.
        monthlyStaffCosts = Enumerable.Range(1, 12)
            .Select(month => new TotalStaffCostPerMonth(month, decimal.Round(monthTotals[month], 2)))
            .ToList();
        yearlyStaffCost = new TotalStaffCostPerYear(decimal.Round(monthTotals.Values.Sum(), 2));
        // The week count is the number of distinct saved weeks that had at least one priced row in
        // the year.
        yearlySavedRotaWeekCount = savedWeekIds.Count;
    }

    private static bool TryComputeRowCost(DashboardRotaRow row, Dictionary<string, StaffInput.Models.StaffInput> staffLookup, out decimal cost)
    {
        // Every false return leaves cost at zero.
        cost = 0m;

        // Rows with no employee, or with one of these two placeholder staff names, are never
        // costed. Both Excel and CSV export use the same filter for their rota detail rows.
        if (string.IsNullOrWhiteSpace(row.EmployeeID) || row.StaffName == "Unfilled" || row.StaffName == "No staff required")
            return false;

        // A staff member who is missing from the lookup, or who has a zero or negative wage, adds
        // no cost, and the row is not counted.
        if (!staffLookup.TryGetValue(row.EmployeeID, out var employee) || employee.HourlyWage <= 0)
            return false;

        // Times that do not parse leave the row unpriced. Overnight shifts and shifts with equal
        // start and end times are handled inside TryGetShiftHours.
        if (!TryGetShiftHours(row.StartTime, row.EndTime, out var hours) || hours <= 0)
            return false;

        // Each row is rounded to pennies before it is summed, so day, week and month totals are
        // sums of rounded row costs. Example: 12.35 per hour for 7.5 hours is 92.625, which rounds
        // to 92.62 because decimal.Round uses banker's rounding by default.
        cost = decimal.Round(employee.HourlyWage * (decimal)hours, 2);
        return true;
    }

    /// <summary>
    /// Year 2000 is only a carrier for the month. Month must be between 1 and 12, or the DateTime
    /// constructor throws.
    /// </summary>
    private string GetMonthName(int month) =>
        new DateTime(2000, month, 1).ToString("MMMM", Localizer.Culture);

    private static bool TryGetShiftHours(string startTime, string endTime, out double hours)
    {
        hours = 0d;

        // Times are parsed with the current culture's rules. A value such as "09:00" parses, and
        // text that is not a time fails.
        if (!TimeOnly.TryParse(startTime, out var start) || !TimeOnly.TryParse(endTime, out var end))
            return false;

        var startSpan = start.ToTimeSpan();
        var endSpan = end.ToTimeSpan();
        // A plain subtraction of times of day. Example: 09:00 to 17:30 gives 8.5 hours.
        var duration = endSpan - startSpan;

        // A shift whose end is at or before its start is treated as running past midnight, so one
        // day is added. Example: 22:00 to 06:00 gives -16h, plus 24h, which is 8h. Equal start and
        // end gives a full 24 hours, not zero.
        if (duration <= TimeSpan.Zero)
            duration = duration.Add(TimeSpan.FromDays(1));

        // Hours are a double here. TryComputeRowCost converts them to decimal before multiplying
        // by the wage.
        hours = duration.TotalHours;
        return true;
    }

    private Task OnTaxRateChanged()
    {
        // Clamps the stored rate after the binder has set it. For example, 150 becomes 100 and -5
        // becomes 0, in both the field and the re-rendered input.
        employerTaxRatePercent = Math.Clamp(employerTaxRatePercent, 0m, 100m);
        return Task.CompletedTask;
    }

    private decimal GetAfterTaxAmount(decimal grossAmount)
    {
        // The rate is clamped again here because the bound value is stored before OnTaxRateChanged
        // clamps it. Example: gross 100.00 at 20% gives 120.00.
        var rate = Math.Clamp(employerTaxRatePercent, 0m, 100m) / 100m;
        // Example: gross 92.62 at 20% is 111.144, which rounds to 111.14.
        return decimal.Round(grossAmount * (1 + rate), 2);
    }

    private List<PieSlice> GetStaffCostPieSlices()
    {
        // Sums the rounded per-employee totals. A total of zero or less returns no slices, which
        // also avoids dividing by zero.
        var total = staffCostBreakdown.Sum(x => x.TotalCost);
        if (total <= 0m)
            return new List<PieSlice>();

        // Example: totals of 60.00 and 40.00 give 60.0% and 40.0%. Colors follow the breakdown
        // order, largest cost first.
        return staffCostBreakdown
            .Select((cost, index) => new PieSlice
            {
                Label = cost.EmployeeName,
                Amount = cost.TotalCost,
                Percentage = decimal.Round((cost.TotalCost / total) * 100m, 1),
                Color = PieChartColors[index % PieChartColors.Length]
            })
            .ToList();
    }

    private List<PieSlice> GetTaxCompositionPieSlices()
    {
        // Uses the weekly gross only. The tax chart is never built in yearly mode.
        var grossAmount = weeklyStaffCost.TotalCost;
        var afterTaxAmount = GetAfterTaxAmount(grossAmount);
        // The uplift is rounded and floored at zero. With a 0% rate the chart shows only the Gross
        // slice.
        var taxAddOn = Math.Max(0m, decimal.Round(afterTaxAmount - grossAmount, 2));
        // Example: gross 100.00 at 20% gives an add-on of 20.00 and a chart total of 120.00, so
        // Gross is 83.3% and Tax Add-On is 16.7%.
        var chartTotal = grossAmount + taxAddOn;

        if (chartTotal <= 0m)
            return new List<PieSlice>();

        var slices = new List<PieSlice>
        {
            new()
            {
                // The slice labels are fixed English text.
                Label = "Gross",
                Amount = grossAmount,
                Percentage = decimal.Round((grossAmount / chartTotal) * 100m, 1),
                Color = "#3b82f6"
            }
        };

        // The second slice is added only when the add-on is positive.
        if (taxAddOn > 0m)
        {
            slices.Add(new PieSlice
            {
                Label = "Tax Add-On",
                Amount = taxAddOn,
                Percentage = decimal.Round((taxAddOn / chartTotal) * 100m, 1),
                Color = "#f97316"
            });
        }

        return slices;
    }

    private static string BuildPieChartStyle(List<PieSlice> slices)
    {
        // An empty list draws a full grey disc rather than an empty gradient.
        if (!slices.Any())
            return "background: conic-gradient(#e2e8f0 0% 100%);";

        // Each segment runs from the previous end point to the new running total, so the segments
        // sit edge to edge.
        var segments = new List<string>();
        var runningTotal = 0m;

        foreach (var slice in slices)
        {
            // The running end point is capped at 100 so that rounding overshoot cannot push a
            // segment past the full circle. Example: slices of 33.3, 33.3 and 33.3 stop at 99.9,
            // and the gap from there to 100 is filled with grey below.
            var nextTotal = Math.Min(100m, runningTotal + slice.Percentage);
            // The invariant culture keeps '.' as the decimal separator. A comma from a culture
            // such as de would break the CSS value.
            segments.Add($"{slice.Color} {runningTotal.ToString("0.##", CultureInfo.InvariantCulture)}% {nextTotal.ToString("0.##", CultureInfo.InvariantCulture)}%");
            runningTotal = nextTotal;
        }

        // Any gap left by percentages that sum to less than 100 is filled with grey to close the
        // circle.
        if (runningTotal < 100m)
            segments.Add($"#e2e8f0 {runningTotal.ToString("0.##", CultureInfo.InvariantCulture)}% 100%");

        // Example: the 83.3 and 16.7 tax slices give one segment from 0% to 83.3% and one from
        // 83.3% to 100%, with no grey segment.
        return $"background: conic-gradient({string.Join(", ", segments)});";
    }

    private bool TryGetDayIndex(string day, out int dayIndex)
    {
        // Rows match weekday names in English, ignoring case, and the array order sets Monday as
        // index 0. Any other day string causes the row to be skipped.
        dayIndex = Array.FindIndex(WeekDays, weekDay => string.Equals(weekDay, day, StringComparison.OrdinalIgnoreCase));
        // FindIndex returns -1 when nothing matches, and this check turns that into false.
        return dayIndex >= 0;
    }

    private string GetDayName(int dayIndex)
    {
        // Out-of-range indexes show "Unknown". Names are the English array entries and are not
        // localized.
        if (dayIndex < 0 || dayIndex >= WeekDays.Length)
            return "Unknown";
        return WeekDays[dayIndex];
    }

    private string FormatCurrency(decimal amount)
    {
        // Currency formatting is left entirely to the Localizer. All on-screen amounts and all CSV
        // amounts go through this method.
        return Localizer.FormatCurrency(amount);
    }

    private string GetExcelCurrencyFormatCode()
    {
        // The currency is chosen only from the language code. Any language not listed uses the GBP
        // format.
        return Localizer.CurrentLanguage.ToLowerInvariant() switch
        {
            "es" => "[$EUR ]#,##0.00",
            "fr" => "[$EUR ]#,##0.00",
            "de" => "[$EUR ]#,##0.00",
            _ => "[$GBP ]#,##0.00"
        };
    }

    private async Task ExportToExcel()
    {
        try
        {
            // The message shows at once, because the render forced below runs before the workbook
            // is built.
            dashboardStatusMessage = Localizer.T("GeneratingExcelExport");
            StateHasChanged();

            byte[] excelContent;
            string fileName;

            // The yearly export uses only fields that are already computed. The weekly export also
            // reads the staff list from storage.
            if (isYearlyView)
            {
                excelContent = GenerateYearlyExcelFile();
                fileName = $"rota_export_year_{selectedYear}.xlsx";
            }
            else
            {
                var staffList = await localStorage.GetItemAsync<List<StaffInput.Models.StaffInput>>("stafflist") ?? new();
                excelContent = GenerateExcelFile(staffList, currentWeekRows);
                // The file is named after rotaDate, the picked day, which need not be the first
                // day of the week.
                fileName = $"rota_export_{rotaDate:yyyy-MM-dd}.xlsx";
            }

            // This call sets the saved or cancelled message itself, and on failure it rethrows to
            // the catch below.
            await SaveExportFileToDisk(excelContent, fileName);

        }
        catch (Exception ex)
        {
            // Catches both workbook build errors and rethrown save errors.
            dashboardStatusMessage = Localizer.T("ExportFailed", new object[] { ex.Message });
        }
    }

    private byte[] GenerateYearlyExcelFile()
    {
        // The workbook is disposed when the block ends, after its bytes have been copied out.
        using (var workbook = new XLWorkbook())
        {
            // Chosen once and applied to every currency range in this workbook.
            var currencyFormat = GetExcelCurrencyFormatCode();

            // Create Summary Sheet
            var summaryWorksheet = workbook.Worksheets.Add("Summary");
            summaryWorksheet.Cell(1, 1).Value = "Metric";
            summaryWorksheet.Cell(1, 2).Value = "Value";
            summaryWorksheet.Cell(2, 1).Value = "Year";
            summaryWorksheet.Cell(2, 2).Value = selectedYear;
            summaryWorksheet.Cell(3, 1).Value = "Exported At";
            // The export time is written as text, not as a date cell.
            summaryWorksheet.Cell(3, 2).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            summaryWorksheet.Cell(4, 1).Value = "Employer Tax Percent";
            // The rate is stored as a fraction so that the "0.00%" format shows it as a
            // percentage. Example: 20 is stored as 0.2 and shows as 20.00%.
            summaryWorksheet.Cell(4, 2).Value = employerTaxRatePercent / 100m;
            summaryWorksheet.Cell(4, 2).Style.NumberFormat.Format = "0.00%";
            summaryWorksheet.Cell(5, 1).Value = "Annual Gross Cost";
            // Currency cells hold decimals so they stay numeric in Excel. The format code only
            // changes how they display.
            summaryWorksheet.Cell(5, 2).Value = yearlyStaffCost.TotalCost;
            summaryWorksheet.Cell(6, 1).Value = "Annual After Tax Cost";
            summaryWorksheet.Cell(6, 2).Value = GetAfterTaxAmount(yearlyStaffCost.TotalCost);
            summaryWorksheet.Cell(7, 1).Value = "Tax Add-On";
            // The uplift is unrounded here, but both operands already hold two decimal places.
            summaryWorksheet.Cell(7, 2).Value = GetAfterTaxAmount(yearlyStaffCost.TotalCost) - yearlyStaffCost.TotalCost;
            summaryWorksheet.Cell(8, 1).Value = "Weeks With Saved Rotas";
            summaryWorksheet.Cell(8, 2).Value = yearlySavedRotaWeekCount;
            summaryWorksheet.Cell(9, 1).Value = "Counted Assignments";
            summaryWorksheet.Cell(9, 2).Value = yearlyCountedAssignmentRows;
            summaryWorksheet.Range(1, 1, 1, 2).Style.Font.Bold = true;
            // The three cost rows, gross, after tax and add-on, share the currency format.
            summaryWorksheet.Range(5, 2, 7, 2).Style.NumberFormat.Format = currencyFormat;
            summaryWorksheet.Columns().AdjustToContents();

            // Create Monthly Costs Sheet
            var monthlyWorksheet = workbook.Worksheets.Add("Monthly Costs");
            monthlyWorksheet.Cell(1, 1).Value = "Month";
            monthlyWorksheet.Cell(1, 2).Value = "Gross";
            monthlyWorksheet.Cell(1, 3).Value = "After Tax";

            // Rows start under the header, so the twelve months fill rows 2 to 13.
            var monthRow = 2;
            foreach (var monthCost in monthlyStaffCosts)
            {
                monthlyWorksheet.Cell(monthRow, 1).Value = GetMonthName(monthCost.Month);
                monthlyWorksheet.Cell(monthRow, 2).Value = monthCost.TotalCost;
                monthlyWorksheet.Cell(monthRow, 3).Value = GetAfterTaxAmount(monthCost.TotalCost);
                monthRow++;
            }

            monthlyWorksheet.Range(1, 1, 1, 3).Style.Font.Bold = true;
            // Math.Max keeps the range valid, at least one row, even when the loop added nothing.
            monthlyWorksheet.Range(2, 2, Math.Max(2, monthRow - 1), 3).Style.NumberFormat.Format = currencyFormat;
            monthlyWorksheet.Columns().AdjustToContents();

            // Save to memory stream
            using (var memoryStream = new MemoryStream())
            {
                workbook.SaveAs(memoryStream);
                // ToArray copies the stream's bytes, so the result outlives the disposed stream.
                return memoryStream.ToArray();
            }
        }
    }

    private string GenerateCsvContent(List<StaffInput.Models.StaffInput> staffList, List<DashboardRotaRow> rotaRows)
    {
        // The CSV is a series of sections, each with its own header line and separated by blank
        // lines, rather than one rectangular table.
        var sb = new StringBuilder();

        // Add header with metadata
        sb.AppendLine("Section,Metric,Value");
        // Export Date is the picked rotaDate, not the week start.
        sb.AppendLine($"Summary,Export Date,{EscapeCsv(rotaDate.ToString("yyyy-MM-dd"))}");
        sb.AppendLine($"Summary,Exported At,{EscapeCsv(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))}");
        // The rate and the currency values depend on culture (a decimal comma, a thousands
        // separator), so they are escaped like the table rows.
        sb.AppendLine($"Summary,Employer Tax Percent,{EscapeCsv($"{employerTaxRatePercent:0.##}%")}");
        sb.AppendLine($"Summary,Weekly Gross Cost,{EscapeCsv(FormatCurrency(weeklyStaffCost.TotalCost))}");
        sb.AppendLine($"Summary,Weekly After Tax Cost,{EscapeCsv(FormatCurrency(GetAfterTaxAmount(weeklyStaffCost.TotalCost)))}");
        sb.AppendLine($"Summary,Tax Add-On,{EscapeCsv(FormatCurrency(GetAfterTaxAmount(weeklyStaffCost.TotalCost) - weeklyStaffCost.TotalCost))}");
        // Counts are plain integers and are written without quotes.
        sb.AppendLine($"Summary,Saved Rota Rows,{savedRotaRowCount}");
        sb.AppendLine($"Summary,Counted Assignments,{countedAssignmentRows}");
        sb.AppendLine();

        sb.AppendLine("Daily Costs");
        sb.AppendLine("Day,Gross,After Tax");
        foreach (var dayCost in dailyStaffCosts)
        {
            // Day names are English. Amounts are the display-formatted currency strings, not raw
            // numbers.
            sb.AppendLine($"{EscapeCsv(GetDayName(dayCost.DayOfWeek))},{EscapeCsv(FormatCurrency(dayCost.TotalCost))},{EscapeCsv(FormatCurrency(GetAfterTaxAmount(dayCost.TotalCost)))}");
        }
        sb.AppendLine();

        sb.AppendLine("Staff Breakdown");
        sb.AppendLine("Employee ID,Employee Name,Gross,After Tax");
        foreach (var cost in staffCostBreakdown)
        {
            sb.AppendLine($"{EscapeCsv(cost.EmployeeID)},{EscapeCsv(cost.EmployeeName)},{EscapeCsv(FormatCurrency(cost.TotalCost))},{EscapeCsv(FormatCurrency(GetAfterTaxAmount(cost.TotalCost)))}");
        }
        sb.AppendLine();

        sb.AppendLine("Rota Details");
        sb.AppendLine("Day,Staff ID,Staff Name,Start Time,End Time");
        // Uses the same exclusion as the first check in TryComputeRowCost, so rows with an unknown
        // employee or a zero wage are still listed even though they add no cost.
        foreach (var row in rotaRows.Where(row => !string.IsNullOrWhiteSpace(row.EmployeeID) && row.StaffName != "Unfilled" && row.StaffName != "No staff required"))
        {
            // Times are written exactly as stored, without parsing.
            sb.AppendLine($"{EscapeCsv(row.Day)},{EscapeCsv(row.EmployeeID)},{EscapeCsv(row.StaffName)},{EscapeCsv(row.StartTime)},{EscapeCsv(row.EndTime)}");
        }

        return sb.ToString();
    }

    private byte[] GenerateExcelFile(List<StaffInput.Models.StaffInput> staffList, List<DashboardRotaRow> rotaRows)
    {
        using (var workbook = new XLWorkbook())
        {
            // The workbook has four sheets: Summary, Daily Costs, Staff Breakdown and Rota
            // Details.
            var currencyFormat = GetExcelCurrencyFormatCode();

            // Create Summary Sheet
            var summaryWorksheet = workbook.Worksheets.Add("Summary");
            summaryWorksheet.Cell(1, 1).Value = "Metric";
            summaryWorksheet.Cell(1, 2).Value = "Value";
            summaryWorksheet.Cell(2, 1).Value = "Export Date";
            // Written as a yyyy-MM-dd string, so the cell holds text, not an Excel date.
            summaryWorksheet.Cell(2, 2).Value = rotaDate.ToString("yyyy-MM-dd");

            summaryWorksheet.Cell(3, 1).Value = "Exported At";
            summaryWorksheet.Cell(3, 2).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            summaryWorksheet.Cell(4, 1).Value = "Employer Tax Percent";
            // Stored as a fraction for the percent format, as in the yearly export.
            summaryWorksheet.Cell(4, 2).Value = employerTaxRatePercent / 100m;
            summaryWorksheet.Cell(4, 2).Style.NumberFormat.Format = "0.00%";

            summaryWorksheet.Cell(5, 1).Value = "Weekly Gross Cost";
            summaryWorksheet.Cell(5, 2).Value = weeklyStaffCost.TotalCost;

            summaryWorksheet.Cell(6, 1).Value = "Weekly After Tax Cost";
            summaryWorksheet.Cell(6, 2).Value = GetAfterTaxAmount(weeklyStaffCost.TotalCost);

            summaryWorksheet.Cell(7, 1).Value = "Tax Add-On";
            // An unrounded difference of two values that are already rounded to two places.
            summaryWorksheet.Cell(7, 2).Value = GetAfterTaxAmount(weeklyStaffCost.TotalCost) - weeklyStaffCost.TotalCost;

            summaryWorksheet.Cell(8, 1).Value = "Saved Rota Rows";
            summaryWorksheet.Cell(8, 2).Value = savedRotaRowCount;
            summaryWorksheet.Cell(9, 1).Value = "Counted Assignments";
            summaryWorksheet.Cell(9, 2).Value = countedAssignmentRows;

            // Style header row
            summaryWorksheet.Range(1, 1, 1, 2).Style.Font.Bold = true;
            summaryWorksheet.Range(5, 2, 7, 2).Style.NumberFormat.Format = currencyFormat;
            summaryWorksheet.Columns().AdjustToContents();

            // Create Daily Costs Sheet
            var dailyWorksheet = workbook.Worksheets.Add("Daily Costs");
            dailyWorksheet.Cell(1, 1).Value = "Day";
            dailyWorksheet.Cell(1, 2).Value = "Gross";
            dailyWorksheet.Cell(1, 3).Value = "After Tax";

            // The seven day rows follow the header, in rows 2 to 8.
            var dayRow = 2;
            foreach (var dayCost in dailyStaffCosts)
            {
                dailyWorksheet.Cell(dayRow, 1).Value = GetDayName(dayCost.DayOfWeek);
                dailyWorksheet.Cell(dayRow, 2).Value = dayCost.TotalCost;
                dailyWorksheet.Cell(dayRow, 3).Value = GetAfterTaxAmount(dayCost.TotalCost);
                dayRow++;
            }

            dailyWorksheet.Range(1, 1, 1, 3).Style.Font.Bold = true;
            // The currency format covers the Gross and After Tax columns.
            dailyWorksheet.Range(2, 2, Math.Max(2, dayRow - 1), 3).Style.NumberFormat.Format = currencyFormat;
            dailyWorksheet.Columns().AdjustToContents();

            // Create Staff Breakdown Sheet
            var staffWorksheet = workbook.Worksheets.Add("Staff Breakdown");
            staffWorksheet.Cell(1, 1).Value = "Employee ID";
            staffWorksheet.Cell(1, 2).Value = "Employee Name";
            staffWorksheet.Cell(1, 3).Value = "Gross";
            staffWorksheet.Cell(1, 4).Value = "After Tax";

            var staffRow = 2;
            foreach (var cost in staffCostBreakdown)
            {
                // Employee IDs are written as strings.
                staffWorksheet.Cell(staffRow, 1).Value = cost.EmployeeID;
                staffWorksheet.Cell(staffRow, 2).Value = cost.EmployeeName;
                staffWorksheet.Cell(staffRow, 3).Value = cost.TotalCost;
                staffWorksheet.Cell(staffRow, 4).Value = GetAfterTaxAmount(cost.TotalCost);
                staffRow++;
            }

            staffWorksheet.Range(1, 1, 1, 4).Style.Font.Bold = true;
            // The format covers columns 3 and 4. Math.Max keeps the range valid when there are no
            // staff rows.
            staffWorksheet.Range(2, 3, Math.Max(2, staffRow - 1), 4).Style.NumberFormat.Format = currencyFormat;
            staffWorksheet.Columns().AdjustToContents();

            // Create Rota Details Sheet
            var rotaWorksheet = workbook.Worksheets.Add("Rota Details");
            rotaWorksheet.Cell(1, 1).Value = "Day";
            rotaWorksheet.Cell(1, 2).Value = "Staff ID";
            rotaWorksheet.Cell(1, 3).Value = "Staff Name";
            rotaWorksheet.Cell(1, 4).Value = "Start Time";
            rotaWorksheet.Cell(1, 5).Value = "End Time";

            var rotaRow = 2;
            // Uses the same filter as the rota details in the CSV.
            foreach (var row in rotaRows.Where(row => !string.IsNullOrWhiteSpace(row.EmployeeID) && row.StaffName != "Unfilled" && row.StaffName != "No staff required"))
            {
                rotaWorksheet.Cell(rotaRow, 1).Value = row.Day;
                rotaWorksheet.Cell(rotaRow, 2).Value = row.EmployeeID;
                rotaWorksheet.Cell(rotaRow, 3).Value = row.StaffName;
                // Start and end times go into the cells as their stored strings.
                rotaWorksheet.Cell(rotaRow, 4).Value = row.StartTime;
                rotaWorksheet.Cell(rotaRow, 5).Value = row.EndTime;
                rotaRow++;
            }

            rotaWorksheet.Range(1, 1, 1, 5).Style.Font.Bold = true;
            rotaWorksheet.Columns().AdjustToContents();

            // Save to memory stream
            using (var memoryStream = new MemoryStream())
            {
                workbook.SaveAs(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }

    private async Task SaveExportFileToDisk(byte[] content, string fileName)
    {
        try
        {
            // The tuple holds the saved path, or null on cancel, and whether the file landed in
            // the documents folder.
            var (savedPath, fellBackToDocumentsDirectory) = await SaveFileWithPickerAsync(fileName, content);

            // A null or blank path means the picker was cancelled. Nothing else is reported in
            // that case.
            if (string.IsNullOrWhiteSpace(savedPath))
            {
                dashboardStatusMessage = Localizer.T("ExcelExportCancelled");
                return;
            }

            // The message wording differs when the file went to the documents folder instead of a
            // place chosen in the picker.
            dashboardStatusMessage = fellBackToDocumentsDirectory
                ? Localizer.T("SavePickerUnavailableExcelSavedTo", new object[] { savedPath })
                : Localizer.T("ExcelExportSavedTo", new object[] { savedPath });
        }
        catch (Exception ex)
        {
            dashboardStatusMessage = Localizer.T("FailedToSaveFile", new object[] { ex.Message });
            // The status is set here before the exception is rethrown. ExportToExcel's catch then
            // replaces it with its own message.
            throw;
        }
    }

    private static async Task<(string? SavedPath, bool FellBackToDocumentsDirectory)> SaveFileWithPickerAsync(string fileName, byte[] content)
    {
        // The temporary file keeps the export's own name in the cache folder, so a later export
        // with the same name overwrites it.
        var tempPath = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, fileName);
        // The picker exports a copy of an existing file, so the bytes are written to the cache
        // first.
        await File.WriteAllBytesAsync(tempPath, content);

        // Bridges the picker's events to an awaitable result. The first TrySetResult wins, and
        // later calls are ignored.
        TaskCompletionSource<string?> tcs = new();

        // UIKit controllers are created and presented on the main thread.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                var url = Foundation.NSUrl.FromFilename(tempPath);
                // The second argument asks for a copy of the cached file, which the user then
                // places.
                var picker = new UIKit.UIDocumentPickerViewController([url], true)
                {
                    ShouldShowFileExtensions = true,
                    ModalPresentationStyle = UIKit.UIModalPresentationStyle.FormSheet
                };

                picker.DidPickDocumentAtUrls += (_, args) =>
                {
                    // Only the first picked URL is used. No URL gives a null path, which the
                    // caller treats as a cancel.
                    var path = args.Urls?.FirstOrDefault()?.Path;
                    tcs.TrySetResult(path);
                };

                picker.WasCancelled += (_, _) =>
                {
                    tcs.TrySetResult(null);
                };

                // Starts from the platform's current view controller.
                var topController = Platform.GetCurrentUIViewController();
                // The loop walks to the top-most presented controller, because presenting from a
                // controller that already shows something else would fail.
                while (topController?.PresentedViewController != null)
                {
                    topController = topController.PresentedViewController;
                }

                // When no controller can present the picker, the file is written straight to
                // MyDocuments, and the task completes with that path.
                if (topController == null)
                {
                    var fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
                    await File.WriteAllBytesAsync(fallbackPath, content);
                    tcs.TrySetResult(fallbackPath);
                    return;
                }

                // Presenting returns at once. The outcome arrives later through the handlers
                // above.
                topController.PresentViewController(picker, true, null);
            }
            catch
            {
                // Any UIKit failure falls back to writing the file into MyDocuments.
                var fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
                await File.WriteAllBytesAsync(fallbackPath, content);
                tcs.TrySetResult(fallbackPath);
            }
        });

        // This waits until the picker returns a path or is cancelled. A null path means the export
        // was cancelled.
        var selectedPath = await tcs.Task;
        // FellBackToDocumentsDirectory is true only when the file landed in MyDocuments, which is
        // where both fallback paths write. A file the user saved through the picker to another
        // folder reports false.
        var savedToDocuments = !string.IsNullOrWhiteSpace(selectedPath) &&
            string.Equals(Path.GetDirectoryName(selectedPath), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringComparison.OrdinalIgnoreCase);

        return (selectedPath, savedToDocuments);
    }

    private async Task ShowExportModal()
    {
        try
        {
            var staffList = await localStorage.GetItemAsync<List<StaffInput.Models.StaffInput>>("stafflist") ?? new();
            // Builds the CSV from the fields of the last weekly load and the current tax rate.
            exportedCsvContent = GenerateCsvContent(staffList, currentWeekRows);
            // Set after the content, so the modal's render guard sees both.
            showExportModal = true;
        }
        catch (Exception ex)
        {
            // On failure the modal stays closed, and the error shows in the status banner.
            dashboardStatusMessage = Localizer.T("FailedToGenerateExport", new object[] { ex.Message });
        }
    }

    private Task CloseExportModal()
    {
        // Closing keeps exportedCsvContent. Reopening the modal rebuilds it.
        showExportModal = false;
        return Task.CompletedTask;
    }

    private async Task CopyExportToClipboard()
    {
        try
        {
            // Calls the browser's navigator.clipboard.writeText through JS interop. A rejection
            // surfaces here as an exception.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", exportedCsvContent);
            dashboardStatusMessage = Localizer.T("ExportCopiedToClipboard");
        }
        catch (Exception ex)
        {
            dashboardStatusMessage = Localizer.T("FailedToCopy", new object[] { ex.Message });
        }
    }

    private static string EscapeCsv(string? value)
    {
        // Null and empty both give an empty, unquoted field.
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        // Example: He said "hi" becomes "He said ""hi""" inside the outer quotes.
        var escaped = value.Replace("\"", "\"\"");
        // Every value that is not empty is quoted, and inner quotes are doubled. Null or empty
        // values become an empty field with no quotes.
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// One saved rota row as read from local storage. Day holds an English weekday name, and the
    /// times stay strings until TryGetShiftHours parses them.
    /// </summary>
    private sealed class DashboardRotaRow
    {
        public string Day { get; set; } = string.Empty;
        public string EmployeeID { get; set; } = string.Empty;
        public string StaffName { get; set; } = string.Empty;
        public string StartTime { get; set; } = string.Empty;
        public string EndTime { get; set; } = string.Empty;
    }

    /// <summary>
    /// One saved week. The page parses WeekStartIso with DateOnly.TryParse and ignores entries
    /// whose string fails to parse.
    /// </summary>
    private sealed class StoredWeeklyRota
    {
        public string WeekStartIso { get; set; } = string.Empty;
        public DateTimeOffset UpdatedUtc { get; set; }
        public List<DashboardRotaRow> Rows { get; set; } = new();
    }

    /// <summary>
    /// One pie segment. Percentage is on a 0 to 100 scale, rounded to one decimal place.
    /// </summary>
    private sealed class PieSlice
    {
        public string Label { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal Percentage { get; set; }
        public string Color { get; set; } = string.Empty;
    }

    /// <summary>
    /// One request from the PTO endpoints. Dates arrive as strings and are parsed only when a
    /// holiday is written, and Status is compared to "approved".
    /// </summary>
    private sealed class PtoItem
    {
        /// <summary>
        /// Used both in the review URL and in the "pto-" holiday id.
        /// </summary>
        public Guid Id { get; set; }
        public string EmployeeLocalId { get; set; } = "";
        public string? EmployeeName { get; set; }
        public string StartDate { get; set; } = "";
        public string EndDate { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Reason { get; set; }
        public DateTimeOffset RequestedAt { get; set; }
    }
}
