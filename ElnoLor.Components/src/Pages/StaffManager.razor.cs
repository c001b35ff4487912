/*
 * Runs a staff roster page: an add form that can be shown or hidden, a table of current staff, and
 * modal dialogs for editing weekly availability, editing details, warning about a duplicate ID and
 * confirming a delete. BuildRenderTree builds the whole tree by hand and hands each part to a
 * builder method wrapped in its own region. Every event handler only changes fields on this class,
 * and the next render reads them back. The staff list and the configured start times, end times
 * and job roles load from browser local storage once, after the first render, and each change to
 * the list writes the whole list back under the same key. Changing a staff ID also rewrites the
 * matching rows in two stored rota collections, and one status banner reports the outcome of each
 * action.
 */
using Blazored.LocalStorage;
using DayRequirements.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElnoLor.Components.Shared;
using ElnoLor.Services;
using StaffInput.Models;
using System.Globalization;

namespace ElnoLor.Components.Pages
{
    /// <summary>
    /// The class is not partial, so everything it shows comes from the BuildRenderTree override
    /// below. The route makes it a page reached at /StaffManager.
    /// </summary>
    [Route("/StaffManager")]
    public class StaffManager : LocalizedComponentBase
    {
        // --- State: Add Staff panel ---
        bool showInput = false;
        /// <summary>
        /// The new* fields back the add form through change binders. ResetNewStaffForm returns each
        /// one to these defaults whenever the form is opened, cancelled or saved.
        /// </summary>
        string newStaffName = "";
        /// <summary>
        /// A blank value here is allowed. SaveStaff passes it through ResolveEmployeeId, which
        /// swaps an empty or whitespace-only ID for a generated one.
        /// </summary>
        string newEmployeeId = string.Empty;
        /// <summary>
        /// The wage is rounded to two places and clamped at zero by NormalizeHourlyWage only when
        /// saved. The bound value itself can hold anything the number input sends.
        /// </summary>
        decimal newHourlyWage = 0;
        bool newIsManager = false;
        string newStartTime = "";
        string newEndTime = "";
        /// <summary>
        /// Zero means no preference. At save, NormalizePreferredDaysPerWeek expands 0 to the number
        /// of selected working days and caps larger values at that count.
        /// </summary>
        int newPreferredDaysPerWeek = 0;
        /// <summary>
        /// ShowDuplicateIdModal always sets this flag and the message together, and
        /// CloseDuplicateIdModal always clears them together, so the modal never shows a stale
        /// message.
        /// </summary>
        bool showDuplicateIdModal = false;
        string duplicateIdModalMessage = string.Empty;
        /// <summary>
        /// Holds full day names taken from WeekDays in the order they were ticked, with no
        /// duplicates. SaveStaff joins them with ", " into the record's WorkingDays string.
        /// </summary>
        List<string> newWorkingDays = new List<string>();
        /// <summary>
        /// Holds the role names ticked in the add form, each once. SaveStaff copies them into a new
        /// list so that clearing this field later does not empty the saved record's roles.
        /// </summary>
        List<string> newJobRoles = new List<string>();
        /// <summary>
        /// The keys follow the WeekDays names exactly. The toggle and reset methods write through
        /// the indexer, which adds a key if it is missing instead of throwing.
        /// </summary>
        Dictionary<string, bool> newDailyAvailability = new Dictionary<string, bool>
        {
            { "Monday", false },
            { "Tuesday", false },
            { "Wednesday", false },
            { "Thursday", false },
            { "Friday", false },
            { "Saturday", false },
            { "Sunday", false }
        };

        // --- State: Current staff ---
        List<StaffInput.Models.StaffInput> staffList = new List<StaffInput.Models.StaffInput>();
        /// <summary>
        /// weeklyStartTimes keeps the loaded requirements object. availableStartTimes is the list
        /// of "HH:mm" strings built from it, and when that list is empty both forms fall back to a
        /// free time input.
        /// </summary>
        StartTimeRequirements weeklyStartTimes = new StartTimeRequirements();
        List<string> availableStartTimes = new List<string>();
        /// <summary>
        /// The end-time pair follows the same rule as the start-time pair above. It stays empty
        /// until OnAfterRenderAsync finds stored end times.
        /// </summary>
        EndTimeRequirements weeklyEndTimes = new EndTimeRequirements();
        List<string> availableEndTimes = new List<string>();
        /// <summary>
        /// availableJobRoles is a copy of the loaded role names. When it is empty, both forms show
        /// a hint in place of role checkboxes, so no role can be picked.
        /// </summary>
        JobRoleRequirements weeklyJobRoles = new JobRoleRequirements();
        List<string> availableJobRoles = new List<string>();

        // --- State: Edit Availability ---
        bool showEditAvailability = false;
        /// <summary>
        /// This is a reference to an entry in staffList, not a copy. The availability toggles
        /// therefore change the record shown in the table while the modal is still open.
        /// </summary>
        StaffInput.Models.StaffInput? editingStaff = null;
        // The edited record's days as they were when the availability modal opened.
        Dictionary<string, bool>? editingStaffAvailability = null;

        // --- State: Edit Staff Details ---
        bool showEditStaffDetails = false;
        /// <summary>
        /// Also a reference into staffList. Unlike availability editing, the details form edits
        /// only the edit* fields below, and they are copied onto this record only when
        /// SaveEditStaffDetails gets past every check.
        /// </summary>
        StaffInput.Models.StaffInput? staffDetailsToEdit = null;
        /// <summary>
        /// ShowEditStaffDetails loads these fields from the chosen record, and
        /// CloseEditStaffDetails resets them to these defaults.
        /// </summary>
        string editStaffName = string.Empty;
        string editStaffEmployeeId = string.Empty;
        bool editIsManager = false;
        bool editIsActive = true;
        bool editIsAvailableThisWeek = false;
        int editPreferredDaysPerWeek = 0;
        string editStartTime = string.Empty;
        string editEndTime = string.Empty;
        decimal editHourlyWage = 0;
        List<string> editWorkingDays = new List<string>();
        List<string> editJobRoles = new List<string>();

        // --- State: Status banner ---
        string statusMessage = string.Empty;
        /// <summary>
        /// Holds a Bootstrap alert class that is put straight into the banner's class list. The
        /// value "alert-warning" also picks the longer auto-clear delay in SetStatus.
        /// </summary>
        string statusMessageCss = "alert-success";

        // --- Constants ---
        private readonly string[] WeekDays = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// Every element built through Open gets this attribute with no value. The same text also
        /// appears inside the literal markup strings below, so both places have to change together.
        /// </summary>
        private const string CssScope = "b-oz5zrj1rvl";
        /// <summary>
        /// The one inline style for the semi-transparent overlay behind all three hand-built
        /// modals.
        /// </summary>
        private const string ModalBackdropStyle = "background-color: rgba(0,0,0,0.5);";

        /// <summary>
        /// A non-null value is what opens the shared ConfirmModal. Cancel clears it, and
        /// ConfirmDeleteStaffAsync clears it before deleting the record it held.
        /// </summary>
        private StaffInput.Models.StaffInput? pendingDeleteStaff = null;

        // ----------------------------------------------------------------
        // Layout
        // ----------------------------------------------------------------
        private static void Open(RenderTreeBuilder builder, int sequence, string element, string? cssClass = null)
        {
            // Open uses three sequence numbers: sequence for the element, sequence + 1 for the
            // class and sequence + 2 for the scope attribute. This is why every caller moves on by
            // three. Example: Open(builder, 20, "button") takes 20 to 22, and the next attribute
            // uses 23. The element stays open, so each call needs a matching CloseElement.
            builder.OpenElement(sequence, element);
            // With no class, sequence + 1 is simply left unused. The scope attribute still gets
            // sequence + 2, so the three-number step stays the same either way.
            if (cssClass != null)
                builder.AddAttribute(sequence + 1, "class", cssClass);
            // This adds the CSS isolation attribute by hand so the component's scoped styles match
            // elements built in code.
            builder.AddAttribute(sequence + 2, CssScope);
        }

        /// <summary>
        /// The page is built in a fixed order: header with the Add Staff button, help text, the
        /// banner if a message is set, the add form if it is shown, the staff list, any open
        /// modals, and finally the confirm modal, which is always present.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            Open(builder, 0, "div", "staff-page");

            // The header nests a card, a body, and a title block beside the button. The five
            // CloseElement calls that follow close them innermost first.
            Open(builder, 3, "header", "staff-header card");
            Open(builder, 6, "div", "card-body staff-header-body");
            Open(builder, 9, "div");
            Open(builder, 12, "h1");
            builder.AddContent(15, Localizer.T("Staffing"));
            builder.CloseElement();
            Open(builder, 16, "p", "mb-0");
            builder.AddContent(19, Localizer.T("ManageYourTeamKeepAvailabilityCurrentAndControlWhoCanBeAddedToWeeklyRotas"));
            builder.CloseElement();
            builder.CloseElement();
            Open(builder, 20, "button", "btn btn-primary");
            // ShowInput clears the form before showing it, so reopening the panel never brings
            // back values from an earlier attempt.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowInput));
            builder.AddContent(24, Localizer.T("AddStaff"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 25, "p", "page-help-text");
            builder.AddContent(28, Localizer.T("UseThisPageToTrackActiveStaffPreferredWorkingPatternsJobRolesAndWeeklyAvailability"));
            builder.CloseElement();

            // The banner appears only for a message that is not empty or whitespace. Clearing
            // statusMessage, which AutoClearStatusAsync does, removes the banner on the next
            // render.
            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                // The class list is built by joining strings. Example: with statusMessageCss
                // "alert-danger", the result is "alert alert-danger mt-3 status-banner".
                Open(builder, 29, "div", "alert " + statusMessageCss + " mt-3 status-banner");
                builder.AddAttribute(32, "role", "alert");
                builder.AddContent(33, statusMessage);
                builder.CloseElement();
            }

            // The form's builder method numbers its frames from 0. The region keeps those numbers
            // apart from the literal sequences used in this method.
            if (showInput)
            {
                // Each region gets its own sequence space, which is why the builder methods can
                // restart at 0.
                builder.OpenRegion(34);
                BuildAddStaffForm(builder);
                builder.CloseRegion();
            }

            builder.OpenRegion(35);
            BuildStaffList(builder);
            builder.CloseRegion();

            // Both the flag and the record must be set. CloseEditAvailability clears both, and
            // that removes the modal from the tree.
            if (showEditAvailability && editingStaff != null)
            {
                builder.OpenRegion(36);
                BuildEditAvailabilityModal(builder, editingStaff);
                builder.CloseRegion();
            }

            // The details modal is drawn from the live record only for its title. Its inputs read
            // the edit* copies made by ShowEditStaffDetails.
            if (showEditStaffDetails && staffDetailsToEdit != null)
            {
                builder.OpenRegion(37);
                BuildEditStaffDetailsModal(builder, staffDetailsToEdit);
                builder.CloseRegion();
            }

            // This modal can appear on top of the open add form or the open details modal, because
            // those stay rendered while it is shown.
            if (showDuplicateIdModal)
            {
                builder.OpenRegion(38);
                BuildDuplicateIdModal(builder);
                builder.CloseRegion();
            }

            // The confirm modal is always in the tree. Only its IsOpen parameter changes, so
            // opening and closing it is just a matter of setting or clearing pendingDeleteStaff.
            builder.OpenComponent<ConfirmModal>(39);
            builder.AddComponentParameter(40, "IsOpen", pendingDeleteStaff != null);
            builder.AddComponentParameter(41, "Title", Localizer.T("ConfirmDeleteStaffTitle"));
            // The message is built only while a record is pending, because the name is read from
            // that record. When nothing is pending it is empty.
            builder.AddComponentParameter(42, "Message", pendingDeleteStaff != null ? Localizer.T("ConfirmDeleteStaff", pendingDeleteStaff.NewStaffName) : string.Empty);
            builder.AddComponentParameter(43, "ConfirmText", Localizer.T("Delete"));
            builder.AddComponentParameter(44, "IsDangerous", true);
            builder.AddComponentParameter(45, "OnConfirm", EventCallback.Factory.Create(this, ConfirmDeleteStaffAsync));
            // Cancelling only forgets the pending record. Nothing is removed from the list or from
            // storage.
            builder.AddComponentParameter(46, "OnCancel", EventCallback.Factory.Create(this, () => { pendingDeleteStaff = null; }));
            builder.CloseComponent();

            // This closes the staff-page div opened at sequence 0, so every element in between has
            // to be closed in balance before this point.
            builder.CloseElement();
        }

        /// <summary>
        /// The form's inputs use change binders, so each field updates when an input is committed
        /// (on change), not on every keystroke. Validation and saving happen in SaveStaff.
        /// </summary>
        private void BuildAddStaffForm(RenderTreeBuilder builder)
        {
            Open(builder, 0, "section", "input-container card");
            Open(builder, 3, "div", "card-body staff-form-body");

            Open(builder, 6, "div", "form-heading-row");
            Open(builder, 9, "h2", "form-title");
            builder.AddContent(12, Localizer.T("AddStaffMember"));
            builder.CloseElement();
            Open(builder, 13, "p", "text-muted mb-0");
            builder.AddContent(16, Localizer.T("CreateAProfileWithWorkingDaysRolesAndPreferredShiftDetails"));
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 17, "div", "form-field-group");
            Open(builder, 20, "label", "form-label");
            builder.AddAttribute(23, "for", "newStaffName");
            builder.AddContent(24, Localizer.T("FullName"));
            builder.CloseElement();
            Open(builder, 25, "input", "form-control");
            builder.AddAttribute(28, "id", "newStaffName");
            // The maxlength of 40 is enforced only by the browser. SaveStaff trims the name but
            // does not check its length again.
            builder.AddAttribute(29, "maxlength", "40");
            builder.AddAttribute(30, "placeholder", Localizer.T("e.g.AlexJohnson"));
            // FormatValue and CreateBinder together make a two-way binding.
            // SetUpdatesAttributeName tells the renderer that this event updates the value
            // attribute, so the DOM value is tracked.
            builder.AddAttribute(31, "value", BindConverter.FormatValue(newStaffName));
            builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => newStaffName = value, newStaffName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 33, "div", "form-field-group");
            Open(builder, 36, "label", "form-label");
            builder.AddAttribute(39, "for", "newEmployeeId");
            builder.AddContent(40, Localizer.T("StaffIDOptional"));
            builder.CloseElement();
            Open(builder, 41, "input", "form-control");
            builder.AddAttribute(44, "id", "newEmployeeId");
            // The maxlength of 20 matches the length of the generated IDs from ResolveEmployeeId,
            // but typed IDs are only limited by the browser.
            builder.AddAttribute(45, "maxlength", "20");
            builder.AddAttribute(46, "placeholder", Localizer.T("e.g.1024"));
            builder.AddAttribute(47, "value", BindConverter.FormatValue(newEmployeeId));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, value => newEmployeeId = value, newEmployeeId));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            Open(builder, 49, "div", "form-text");
            builder.AddContent(52, Localizer.T("LeaveBlankToAutoGenerateDefaultID"));
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 53, "div", "form-check form-switch mb-0");
            Open(builder, 56, "input", "form-check-input");
            builder.AddAttribute(59, "type", "checkbox");
            builder.AddAttribute(60, "role", "switch");
            builder.AddAttribute(61, "id", "isManager");
            // For checkboxes, the binder writes a bool, and SetUpdatesAttributeName names
            // "checked" instead of "value".
            builder.AddAttribute(62, "checked", BindConverter.FormatValue(newIsManager));
            builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, value => newIsManager = value, newIsManager));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            Open(builder, 64, "label", "form-check-label");
            builder.AddAttribute(67, "for", "isManager");
            builder.AddContent(68, Localizer.T("Manager"));
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 69, "div", "form-field-group");
            Open(builder, 72, "label", "form-label");
            builder.AddContent(75, Localizer.T("WorkingDays"));
            builder.CloseElement();
            Open(builder, 76, "div", "day-chip-row");
            // Every chip in the loop reuses sequences 79 to 90. Because rows are not keyed, the
            // diff matches chips by position. The foreach variable is new on each pass, so every
            // lambda captures its own day.
            foreach (var day in WeekDays)
            {
                // When the chip is inactive the class ends with a trailing space, which has no
                // effect. Its active state and the checkbox are both read from newWorkingDays.
                Open(builder, 79, "label", "day-chip " + (newWorkingDays.Contains(day) ? "day-chip--active" : ""));
                Open(builder, 82, "input");
                builder.AddAttribute(85, "type", "checkbox");
                builder.AddAttribute(86, "id", "day_" + day);
                builder.AddAttribute(87, "checked", newWorkingDays.Contains(day));
                // ToggleDay adds or removes this day in newWorkingDays. That list is what
                // SaveStaff turns into daily availability.
                builder.AddAttribute(88, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleDay(e, day)));
                builder.CloseElement();
                builder.AddMarkupContent(89, " ");
                builder.AddContent(90, GetDayAbbreviation(day));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The numbering jumps to 100 after the loop, so elements that follow the chips never
            // share a sequence number with the repeated frames inside it.
            Open(builder, 100, "div", "form-row-2");
            Open(builder, 103, "div", "form-field-group");
            Open(builder, 106, "label", "form-label");
            builder.AddAttribute(109, "for", "preferredDaysPerWeek");
            builder.AddContent(110, Localizer.T("PreferredDaysPerWeek"));
            builder.CloseElement();
            Open(builder, 111, "input", "form-control");
            builder.AddAttribute(114, "id", "preferredDaysPerWeek");
            builder.AddAttribute(115, "type", "number");
            builder.AddAttribute(116, "min", "0");
            builder.AddAttribute(117, "max", "7");
            // The invariant culture matters because number inputs always use a period for
            // decimals. Parsing in a comma-decimal UI culture would read the value wrongly.
            builder.AddAttribute(118, "value", BindConverter.FormatValue(newPreferredDaysPerWeek, CultureInfo.InvariantCulture));
            builder.AddAttribute(119, "onchange", EventCallback.Factory.CreateBinder(this, value => newPreferredDaysPerWeek = value, newPreferredDaysPerWeek, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            Open(builder, 120, "div", "form-text");
            builder.AddContent(123, Localizer.T("UsedToBalanceFullTimeAndPartTimeAllocations"));
            builder.CloseElement();
            builder.CloseElement();
            Open(builder, 124, "div", "form-field-group");
            Open(builder, 127, "label", "form-label");
            builder.AddAttribute(130, "for", "hourlyWage");
            builder.AddContent(131, Localizer.T("HourlyWage"));
            builder.AddContent(132, " (");
            // The currency symbol comes from the Localizer, so the label follows the same culture
            // as FormatHourlyWage in the table.
            builder.AddContent(133, Localizer.CurrencySymbol);
            builder.AddContent(134, ")");
            builder.CloseElement();
            Open(builder, 135, "input", "form-control");
            builder.AddAttribute(138, "id", "hourlyWage");
            builder.AddAttribute(139, "placeholder", "0.00");
            builder.AddAttribute(140, "type", "number");
            builder.AddAttribute(141, "min", "0");
            builder.AddAttribute(142, "step", "0.01");
            builder.AddAttribute(143, "value", BindConverter.FormatValue(newHourlyWage, CultureInfo.InvariantCulture));
            builder.AddAttribute(144, "onchange", EventCallback.Factory.CreateBinder(this, value => newHourlyWage = value, newHourlyWage, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 145, "div", "form-row-2");
            Open(builder, 148, "div", "form-field-group");
            Open(builder, 151, "label", "form-label");
            builder.AddAttribute(154, "for", "startTime");
            builder.AddContent(155, Localizer.T("StartTime"));
            builder.CloseElement();
            // When configured times exist, the time is picked from a select bound by a binder.
            // Otherwise a free time input writes the raw value through OnStartTimeChanged.
            if (availableStartTimes.Any())
            {
                Open(builder, 156, "select", "form-select");
                builder.AddAttribute(159, "id", "startTime");
                builder.AddAttribute(160, "value", BindConverter.FormatValue(newStartTime));
                builder.AddAttribute(161, "onchange", EventCallback.Factory.CreateBinder(this, value => newStartTime = value, newStartTime));
                builder.SetUpdatesAttributeName("value");
                // The prompt option comes first, so an empty newStartTime selects it.
                Open(builder, 162, "option");
                // The empty value lets the "select" prompt bind back to an empty string.
                builder.AddAttribute(165, "value");
                builder.AddContent(166, Localizer.T("SelectStartTime"));
                builder.CloseElement();
                foreach (var time in availableStartTimes)
                {
                    Open(builder, 167, "option");
                    builder.AddAttribute(170, "value", time);
                    builder.AddContent(171, time);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // This fallback has no binder. OnStartTimeChanged stores whatever string the input
                // sends, and an empty value leaves the time check in SaveStaff skipped.
                Open(builder, 172, "input", "form-control");
                builder.AddAttribute(175, "id", "startTime");
                builder.AddAttribute(176, "type", "time");
                builder.AddAttribute(177, "value", newStartTime);
                builder.AddAttribute(178, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnStartTimeChanged));
                builder.CloseElement();
                Open(builder, 179, "div", "form-text");
                builder.AddContent(182, Localizer.T("NoConfiguredStartTimesFound"));
                builder.CloseElement();
            }
            builder.CloseElement();
            Open(builder, 183, "div", "form-field-group");
            Open(builder, 186, "label", "form-label");
            builder.AddAttribute(189, "for", "endTime");
            builder.AddContent(190, Localizer.T("EndTime"));
            builder.CloseElement();
            // The end-time control follows the same select-or-free-input rule as the start time,
            // keyed on availableEndTimes.
            if (availableEndTimes.Any())
            {
                Open(builder, 191, "select", "form-select");
                builder.AddAttribute(194, "id", "endTime");
                builder.AddAttribute(195, "value", BindConverter.FormatValue(newEndTime));
                builder.AddAttribute(196, "onchange", EventCallback.Factory.CreateBinder(this, value => newEndTime = value, newEndTime));
                builder.SetUpdatesAttributeName("value");
                Open(builder, 197, "option");
                builder.AddAttribute(200, "value");
                builder.AddContent(201, Localizer.T("SelectEndTime"));
                builder.CloseElement();
                foreach (var time in availableEndTimes)
                {
                    Open(builder, 202, "option");
                    builder.AddAttribute(205, "value", time);
                    builder.AddContent(206, time);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                Open(builder, 207, "input", "form-control");
                builder.AddAttribute(210, "id", "endTime");
                builder.AddAttribute(211, "type", "time");
                builder.AddAttribute(212, "value", newEndTime);
                builder.AddAttribute(213, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEndTimeChanged));
                builder.CloseElement();
                Open(builder, 214, "div", "form-text");
                builder.AddContent(217, Localizer.T("NoConfiguredEndTimesFound"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 230, "div", "form-field-group");
            Open(builder, 233, "label", "form-label");
            builder.AddContent(236, Localizer.T("JobRoles"));
            builder.CloseElement();
            // Roles can be picked only from the configured list. With none configured, a hint
            // names the WeeklyPreferences area and no role checkbox is rendered.
            if (availableJobRoles.Any())
            {
                Open(builder, 237, "div", "role-chip-row");
                foreach (var role in availableJobRoles)
                {
                    // The chips repeat the day-chip pattern. The active class and the checked
                    // state both come from newJobRoles, and each lambda captures its own role.
                    Open(builder, 240, "label", "role-chip " + (newJobRoles.Contains(role) ? "role-chip--active" : ""));
                    Open(builder, 243, "input");
                    builder.AddAttribute(246, "type", "checkbox");
                    builder.AddAttribute(247, "id", "role_" + role);
                    builder.AddAttribute(248, "checked", newJobRoles.Contains(role));
                    builder.AddAttribute(249, "maxlength", "40");
                    builder.AddAttribute(250, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleJobRole(e, role)));
                    builder.CloseElement();
                    builder.AddMarkupContent(251, " ");
                    builder.AddContent(252, role);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                Open(builder, 253, "p", "form-text mb-0");
                builder.AddContent(256, Localizer.T("NoJobRolesConfiguredYet"));
                builder.AddContent(257, " ");
                Open(builder, 258, "strong");
                builder.AddContent(261, Localizer.T("WeeklyPreferences"));
                builder.CloseElement();
                builder.AddContent(262, ".");
                builder.CloseElement();
            }
            builder.CloseElement();

            // This note describes what BuildDailyAvailabilityFromWorkingDays does at save: every
            // ticked working day starts as available.
            Open(builder, 263, "div", "form-info-note");
            builder.AddContent(266, Localizer.T("DailyAvailabilityWillBeInitialisedFromWorkingDays"));
            builder.CloseElement();

            Open(builder, 267, "div", "form-action-row");
            Open(builder, 270, "button", "btn btn-primary");
            // SaveStaff validates first. If any check fails it returns without touching staffList,
            // and the form stays open with its values.
            builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveStaff));
            builder.AddContent(274, Localizer.T("SaveStaffMember"));
            builder.CloseElement();
            Open(builder, 275, "button", "btn btn-ghost");
            // Cancel hides the form and resets it, but does not clear the banner, so an earlier
            // validation error can stay visible.
            builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddStaff));
            builder.AddContent(279, Localizer.T("Cancel"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The section shows either an empty-state message or a table with one row per record in
        /// staffList, in list order.
        /// </summary>
        private void BuildStaffList(RenderTreeBuilder builder)
        {
            Open(builder, 0, "section", "staff-list-section card");
            Open(builder, 3, "div", "card-body");
            Open(builder, 6, "div", "section-title-row");
            Open(builder, 9, "h2");
            builder.AddContent(12, Localizer.T("CurrentStaff"));
            builder.CloseElement();
            Open(builder, 13, "span", "staff-count-badge");
            // The count is the total length of the list and includes inactive members. The "
            // staff" suffix is a literal and does not go through the Localizer.
            builder.AddContent(16, staffList.Count);
            builder.AddContent(17, " staff");
            builder.CloseElement();
            builder.CloseElement();

            if (!staffList.Any())
            {
                Open(builder, 18, "div", "empty-state");
                // Markup added as a literal does not go through Open, so the scope attribute is
                // written into each tag by hand to keep the scoped styles working.
                builder.AddMarkupContent(21, "<svg class=\"empty-state-icon\" viewBox=\"0 0 48 48\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" b-oz5zrj1rvl><circle cx=\"24\" cy=\"18\" r=\"8\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" b-oz5zrj1rvl></circle><path d=\"M8 40c0-8.837 7.163-16 16-16s16 7.163 16 16\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" b-oz5zrj1rvl></path></svg>");
                Open(builder, 22, "p", "empty-state-title");
                builder.AddContent(25, Localizer.T("NoStaffMembersYet"));
                builder.CloseElement();
                Open(builder, 26, "p", "empty-state-body");
                builder.AddContent(29, Localizer.T("SelectAddStaffAboveToCreateFirstTeamMember"));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                Open(builder, 30, "div", "table-responsive");
                Open(builder, 33, "table", "staff-table");
                Open(builder, 36, "thead");
                Open(builder, 39, "tr");
                // The heading keys are localized one by one. Their order must match the td cells
                // built for each row below: ID, name, roles, days, preferred, wage, this week,
                // actions.
                var headings = new[] { "StaffID", "Name", "Roles", "AvailableDays", "PreferredDays", "HourlyWage", "ThisWeek", "Actions" };
                foreach (var heading in headings)
                {
                    Open(builder, 42, "th");
                    builder.AddContent(45, Localizer.T(heading));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                Open(builder, 46, "tbody");
                // Every row reuses sequences 49 to 145 and has no key, so after a delete the diff
                // matches rows by position. Each lambda captures the staff record of its own row.
                foreach (var staff in staffList)
                {
                    Open(builder, 49, "tr");

                    Open(builder, 52, "td");
                    Open(builder, 55, "span", "cell-muted");
                    builder.AddContent(58, staff.EmployeeID);
                    builder.CloseElement();
                    builder.CloseElement();

                    Open(builder, 59, "td");
                    Open(builder, 62, "span", "staff-name");
                    builder.AddContent(65, staff.NewStaffName);
                    builder.CloseElement();
                    // The manager pill follows the record's IsManager flag and sits in the name
                    // cell, not in the roles cell.
                    if (staff.IsManager)
                    {
                        Open(builder, 66, "span", "role-pill role-pill--manager");
                        builder.AddContent(69, Localizer.T("Manager"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    Open(builder, 70, "td");
                    if (staff.JobRoles.Any())
                    {
                        Open(builder, 73, "div", "pill-list");
                        foreach (var role in staff.JobRoles)
                        {
                            Open(builder, 76, "span", "role-pill");
                            builder.AddContent(79, role);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(80, "<span class=\"cell-muted\" b-oz5zrj1rvl>—</span>");
                    }
                    builder.CloseElement();

                    Open(builder, 81, "td");
                    // Only days flagged true are listed, abbreviated and in the dictionary's
                    // enumeration order. Example: Monday and Friday true gives "Mon · Fri".
                    var availableDays = staff.DailyAvailability
                        .Where(x => x.Value)
                        .Select(x => GetDayAbbreviation(x.Key))
                        .ToList();
                    if (availableDays.Any())
                    {
                        Open(builder, 84, "span", "day-pill");
                        builder.AddContent(87, string.Join(" · ", availableDays));
                        builder.CloseElement();
                    }
                    else
                    {
                        Open(builder, 88, "span", "cell-muted");
                        builder.AddContent(91, Localizer.T("None"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    Open(builder, 92, "td");
                    Open(builder, 95, "span", "stat-value");
                    // This shows the effective value from GetEffectivePreferredDaysPerWeek, not
                    // the raw stored number, so an unset 0 appears as the count of available days.
                    builder.AddContent(98, GetPreferredDaysDisplay(staff));
                    builder.CloseElement();
                    builder.CloseElement();

                    Open(builder, 99, "td");
                    Open(builder, 102, "span", "wage-value");
                    // A zero wage shows as "not set", so a member saved with a zero wage cannot be
                    // told apart from one with no wage entered.
                    builder.AddContent(105, FormatHourlyWage(staff.HourlyWage));
                    builder.CloseElement();
                    builder.CloseElement();

                    Open(builder, 106, "td");
                    Open(builder, 109, "label", "toggle-switch");
                    builder.AddAttribute(112, "title", Localizer.T("ToggleAvailabilityThisWeek"));
                    Open(builder, 113, "input");
                    builder.AddAttribute(116, "type", "checkbox");
                    builder.AddAttribute(117, "checked", staff.IsAvailableThisWeek);
                    // ToggleAvailability writes the new flag and saves the whole list at once. It
                    // does not change the row's daily availability.
                    builder.AddAttribute(118, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleAvailability(e, staff)));
                    builder.CloseElement();
                    builder.AddMarkupContent(119, "<span class=\"toggle-track\" b-oz5zrj1rvl></span>");
                    builder.CloseElement();
                    builder.CloseElement();

                    Open(builder, 120, "td");
                    Open(builder, 123, "div", "action-group");
                    Open(builder, 126, "button", "btn-action");
                    builder.AddAttribute(129, "title", Localizer.T("EditAvailability"));
                    // This opens the availability modal on the live record. Changes show in this
                    // row at once, and closing without saving undoes them.
                    builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEditAvailability(staff)));
                    builder.AddMarkupContent(131, "<svg viewBox=\"0 0 16 16\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" b-oz5zrj1rvl><path d=\"M2 11L11.5 1.5a1.414 1.414 0 012 2L5 13H2v-2z\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\" b-oz5zrj1rvl></path></svg> ");
                    builder.AddContent(132, Localizer.T("Days"));
                    builder.CloseElement();
                    Open(builder, 133, "button", "btn-action");
                    builder.AddAttribute(136, "title", Localizer.T("EditStaffDetails"));
                    builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEditStaffDetails(staff)));
                    builder.AddMarkupContent(138, "<svg viewBox=\"0 0 16 16\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" b-oz5zrj1rvl><circle cx=\"8\" cy=\"5\" r=\"3\" stroke=\"currentColor\" stroke-width=\"1.4\" b-oz5zrj1rvl></circle><path d=\"M2 14c0-3.314 2.686-6 6-6s6 2.686 6 6\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\" b-oz5zrj1rvl></path></svg> ");
                    builder.AddContent(139, Localizer.T("Edit"));
                    builder.CloseElement();
                    Open(builder, 140, "button", "btn-action btn-action--danger");
                    builder.AddAttribute(143, "title", Localizer.T("DeleteStaffMember"));
                    // The button only marks the record as pending. Nothing is removed until the
                    // ConfirmModal's OnConfirm runs ConfirmDeleteStaffAsync.
                    builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteStaffWithConfirmation(staff)));
                    builder.AddMarkupContent(145, "<svg viewBox=\"0 0 16 16\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" b-oz5zrj1rvl><path d=\"M2 4h12M6 4V2h4v2M5 4v9a1 1 0 001 1h4a1 1 0 001-1V4\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\" b-oz5zrj1rvl></path></svg>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The checkboxes read staff.DailyAvailability directly, and the toggles write to it. The
        /// modal always shows the record's current state, including unsaved clicks.
        /// </summary>
        private void BuildEditAvailabilityModal(RenderTreeBuilder builder, StaffInput.Models.StaffInput staff)
        {
            Open(builder, 0, "div", "modal d-block staff-modal-backdrop");
            builder.AddAttribute(3, "style", ModalBackdropStyle);
            Open(builder, 4, "div", "modal-dialog modal-dialog-centered");
            Open(builder, 7, "div", "modal-content staff-modal-content");

            Open(builder, 10, "div", "modal-header");
            Open(builder, 13, "h5", "modal-title");
            builder.AddContent(16, Localizer.T("EditWeeklyAvailability"));
            builder.AddContent(17, " - ");
            builder.AddContent(18, staff.NewStaffName);
            builder.CloseElement();
            Open(builder, 19, "button", "btn-close");
            builder.AddAttribute(22, "type", "button");
            // The close button cancels: CloseEditAvailability puts back the snapshot taken on
            // open, unless a save has already cleared that snapshot.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditAvailability));
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 24, "div", "modal-body");
            Open(builder, 27, "div", "mb-3");
            Open(builder, 30, "button", "btn btn-sm btn-outline-secondary me-2");
            builder.AddAttribute(33, "type", "button");
            // The bulk buttons change every weekday on the live record and redraw. Like the single
            // toggles, they are undone by closing without saving.
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetEditDaysAllAvailable));
            builder.AddContent(35, Localizer.T("SetAllDays"));
            builder.CloseElement();
            Open(builder, 36, "button", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearEditDays));
            builder.AddContent(41, Localizer.T("ClearAllDays"));
            builder.CloseElement();
            builder.CloseElement();
            Open(builder, 42, "div", "d-flex flex-wrap gap-2");
            foreach (var day in WeekDays)
            {
                Open(builder, 45, "div", "form-check");
                Open(builder, 48, "input", "form-check-input");
                builder.AddAttribute(51, "type", "checkbox");
                builder.AddAttribute(52, "id", "edit_avail_" + day);
                // This indexer throws if the record's dictionary is missing a weekday key.
                builder.AddAttribute(53, "checked", staff.DailyAvailability[day]);
                builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleEditDayAvailability(e, day)));
                builder.CloseElement();
                Open(builder, 55, "label", "form-check-label");
                builder.AddAttribute(58, "for", "edit_avail_" + day);
                // The full day names are used as localization keys here, while the checkbox ids
                // keep the English names.
                builder.AddContent(59, Localizer.T(day));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 60, "div", "modal-footer");
            Open(builder, 63, "button", "btn btn-secondary");
            builder.AddAttribute(66, "type", "button");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditAvailability));
            builder.AddContent(68, Localizer.T("Close"));
            builder.CloseElement();
            Open(builder, 69, "button", "btn btn-primary");
            builder.AddAttribute(72, "type", "button");
            // Saving writes the whole list to storage and then closes. The order inside
            // SaveEditAvailability keeps the close from undoing the change.
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAvailability));
            builder.AddContent(74, Localizer.T("SaveChanges"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// All inputs bind to the edit* fields, not to the record, so the record changes only when
        /// SaveEditStaffDetails gets past every check.
        /// </summary>
        private void BuildEditStaffDetailsModal(RenderTreeBuilder builder, StaffInput.Models.StaffInput staff)
        {
            Open(builder, 0, "div", "modal d-block staff-modal-backdrop");
            builder.AddAttribute(3, "style", ModalBackdropStyle);
            Open(builder, 4, "div", "modal-dialog modal-lg modal-dialog-centered");
            Open(builder, 7, "div", "modal-content staff-modal-content");

            Open(builder, 10, "div", "modal-header");
            Open(builder, 13, "h5", "modal-title");
            builder.AddContent(16, Localizer.T("EditStaffDetails"));
            builder.AddContent(17, " - ");
            builder.AddContent(18, staff.NewStaffName);
            builder.CloseElement();
            Open(builder, 19, "button", "btn-close");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditStaffDetails));
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 24, "div", "modal-body");

            Open(builder, 27, "div", "mb-3");
            Open(builder, 30, "label", "form-label");
            builder.AddContent(33, Localizer.T("StaffName"));
            builder.CloseElement();
            Open(builder, 34, "input", "form-control");
            builder.AddAttribute(37, "maxlength", "40");
            builder.AddAttribute(38, "value", BindConverter.FormatValue(editStaffName));
            builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, value => editStaffName = value, editStaffName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 40, "div", "mb-3");
            Open(builder, 43, "label", "form-label");
            builder.AddContent(46, Localizer.T("StaffID"));
            builder.CloseElement();
            Open(builder, 47, "input", "form-control");
            builder.AddAttribute(50, "maxlength", "20");
            // This placeholder is a literal, unlike the localized placeholder on the add form.
            builder.AddAttribute(51, "placeholder", "e.g. 1024");
            builder.AddAttribute(52, "value", BindConverter.FormatValue(editStaffEmployeeId));
            builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, value => editStaffEmployeeId = value, editStaffEmployeeId));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            Open(builder, 54, "div", "form-text");
            builder.AddContent(57, Localizer.T("LeaveBlankToGenerateID"));
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 58, "div", "d-flex flex-wrap gap-3 mb-3");
            Open(builder, 61, "div", "form-check");
            Open(builder, 64, "input", "form-check-input");
            builder.AddAttribute(67, "type", "checkbox");
            builder.AddAttribute(68, "id", "editIsManager");
            builder.AddAttribute(69, "checked", BindConverter.FormatValue(editIsManager));
            builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, value => editIsManager = value, editIsManager));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            Open(builder, 71, "label", "form-check-label");
            builder.AddAttribute(74, "for", "editIsManager");
            builder.AddContent(75, Localizer.T("Manager"));
            builder.CloseElement();
            builder.CloseElement();
            Open(builder, 76, "div", "form-check");
            Open(builder, 79, "input", "form-check-input");
            builder.AddAttribute(82, "type", "checkbox");
            builder.AddAttribute(83, "id", "editIsActive");
            builder.AddAttribute(84, "checked", BindConverter.FormatValue(editIsActive));
            builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, value => editIsActive = value, editIsActive));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            Open(builder, 86, "label", "form-check-label");
            builder.AddAttribute(89, "for", "editIsActive");
            builder.AddContent(90, Localizer.T("ActiveStaffMember"));
            builder.CloseElement();
            builder.CloseElement();
            Open(builder, 91, "div", "form-check");
            Open(builder, 94, "input", "form-check-input");
            builder.AddAttribute(97, "type", "checkbox");
            builder.AddAttribute(98, "id", "editIsAvailableThisWeek");
            // Clearing this box, or clearing Active, makes the save set every day to unavailable,
            // whatever working days are ticked.
            builder.AddAttribute(99, "checked", BindConverter.FormatValue(editIsAvailableThisWeek));
            builder.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, value => editIsAvailableThisWeek = value, editIsAvailableThisWeek));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            Open(builder, 101, "label", "form-check-label");
            builder.AddAttribute(104, "for", "editIsAvailableThisWeek");
            builder.AddContent(105, Localizer.T("AvailableThisWeek"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 106, "div", "mb-3");
            Open(builder, 109, "label", "form-label");
            builder.AddContent(112, Localizer.T("WorkingDays"));
            builder.CloseElement();
            Open(builder, 113, "div", "d-flex flex-wrap gap-2");
            // The working-day checkboxes show editWorkingDays, which ShowEditStaffDetails parsed
            // from the stored comma-separated string.
            foreach (var day in WeekDays)
            {
                Open(builder, 116, "div", "form-check");
                Open(builder, 119, "input", "form-check-input");
                builder.AddAttribute(122, "type", "checkbox");
                builder.AddAttribute(123, "id", "edit_day_" + day);
                builder.AddAttribute(124, "checked", editWorkingDays.Contains(day));
                builder.AddAttribute(125, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleEditWorkingDay(e, day)));
                builder.CloseElement();
                Open(builder, 126, "label", "form-check-label");
                builder.AddAttribute(129, "for", "edit_day_" + day);
                builder.AddContent(130, Localizer.T(day));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 131, "div", "mb-3");
            Open(builder, 134, "label", "form-label");
            builder.AddContent(137, Localizer.T("PreferredDaysPerWeek"));
            builder.CloseElement();
            Open(builder, 138, "input", "form-control");
            builder.AddAttribute(141, "type", "number");
            builder.AddAttribute(142, "min", "0");
            builder.AddAttribute(143, "max", "7");
            builder.AddAttribute(144, "value", BindConverter.FormatValue(editPreferredDaysPerWeek, CultureInfo.InvariantCulture));
            // As on the add form, the invariant culture keeps number-input parsing independent of
            // the UI culture. The saved value is capped by NormalizePreferredDaysPerWeek.
            builder.AddAttribute(145, "onchange", EventCallback.Factory.CreateBinder(this, value => editPreferredDaysPerWeek = value, editPreferredDaysPerWeek, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            Open(builder, 146, "div", "form-text");
            builder.AddContent(149, Localizer.T("PreferredDaysPerWeekHelpText"));
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 150, "div", "mb-3");
            Open(builder, 153, "label", "form-label");
            builder.AddContent(156, Localizer.T("HourlyWage"));
            builder.CloseElement();
            Open(builder, 157, "input", "form-control");
            builder.AddAttribute(160, "type", "number");
            builder.AddAttribute(161, "min", "0");
            builder.AddAttribute(162, "step", "0.01");
            builder.AddAttribute(163, "value", BindConverter.FormatValue(editHourlyWage, CultureInfo.InvariantCulture));
            builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, value => editHourlyWage = value, editHourlyWage, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 165, "div", "row");
            Open(builder, 168, "div", "col-md-6 mb-3");
            Open(builder, 171, "label", "form-label");
            builder.AddContent(174, Localizer.T("StartTime"));
            builder.CloseElement();
            // In the select, any stored time missing from the configured list is offered as an
            // extra option, so a time saved before the list changed can still be kept.
            if (availableStartTimes.Any())
            {
                Open(builder, 175, "select", "form-select");
                builder.AddAttribute(178, "value", BindConverter.FormatValue(editStartTime));
                builder.AddAttribute(179, "onchange", EventCallback.Factory.CreateBinder(this, value => editStartTime = value, editStartTime));
                builder.SetUpdatesAttributeName("value");
                Open(builder, 180, "option");
                builder.AddAttribute(183, "value");
                builder.AddContent(184, Localizer.T("SelectStartTime"));
                builder.CloseElement();
                // A stored time that is not in the configured list is still offered, so the select
                // keeps the current value instead of falling back to blank.
                if (!string.IsNullOrWhiteSpace(editStartTime) && !availableStartTimes.Contains(editStartTime))
                {
                    Open(builder, 185, "option");
                    builder.AddAttribute(188, "value", editStartTime);
                    builder.AddContent(189, editStartTime);
                    builder.AddContent(190, " (");
                    builder.AddContent(191, Localizer.T("Current"));
                    builder.AddContent(192, ")");
                    builder.CloseElement();
                }
                foreach (var time in availableStartTimes)
                {
                    Open(builder, 193, "option");
                    builder.AddAttribute(196, "value", time);
                    builder.AddContent(197, time);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // The free time input is used only when no start times are configured.
                // OnEditStartTimeChanged writes its raw value into editStartTime.
                Open(builder, 198, "input", "form-control");
                builder.AddAttribute(201, "type", "time");
                builder.AddAttribute(202, "value", editStartTime);
                builder.AddAttribute(203, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEditStartTimeChanged));
                builder.CloseElement();
            }
            builder.CloseElement();
            Open(builder, 204, "div", "col-md-6 mb-3");
            Open(builder, 207, "label", "form-label");
            builder.AddContent(210, Localizer.T("EndTime"));
            builder.CloseElement();
            if (availableEndTimes.Any())
            {
                Open(builder, 211, "select", "form-select");
                builder.AddAttribute(214, "value", BindConverter.FormatValue(editEndTime));
                builder.AddAttribute(215, "onchange", EventCallback.Factory.CreateBinder(this, value => editEndTime = value, editEndTime));
                builder.SetUpdatesAttributeName("value");
                Open(builder, 216, "option");
                builder.AddAttribute(219, "value");
                builder.AddContent(220, Localizer.T("SelectEndTime"));
                builder.CloseElement();
                // The same extra "current" option is offered for an end time that is no longer
                // configured.
                if (!string.IsNullOrWhiteSpace(editEndTime) && !availableEndTimes.Contains(editEndTime))
                {
                    Open(builder, 221, "option");
                    builder.AddAttribute(224, "value", editEndTime);
                    builder.AddContent(225, editEndTime);
                    builder.AddContent(226, " (");
                    builder.AddContent(227, Localizer.T("Current"));
                    builder.AddContent(228, ")");
                    builder.CloseElement();
                }
                foreach (var time in availableEndTimes)
                {
                    Open(builder, 229, "option");
                    builder.AddAttribute(232, "value", time);
                    builder.AddContent(233, time);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                Open(builder, 234, "input", "form-control");
                builder.AddAttribute(237, "type", "time");
                builder.AddAttribute(238, "value", editEndTime);
                builder.AddAttribute(239, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEditEndTimeChanged));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 240, "div", "mb-3");
            Open(builder, 243, "label", "form-label");
            builder.AddContent(246, Localizer.T("JobRoles"));
            builder.CloseElement();
            // The role labels go through the Localizer here, while the value stored in
            // editJobRoles stays the raw role name from the configured list.
            if (availableJobRoles.Any())
            {
                Open(builder, 247, "div", "d-flex flex-wrap gap-2");
                foreach (var role in availableJobRoles)
                {
                    Open(builder, 250, "div", "form-check");
                    Open(builder, 253, "input", "form-check-input");
                    builder.AddAttribute(256, "type", "checkbox");
                    builder.AddAttribute(257, "id", "edit_role_" + role);
                    builder.AddAttribute(258, "checked", editJobRoles.Contains(role));
                    builder.AddAttribute(259, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleEditJobRole(e, role)));
                    builder.CloseElement();
                    Open(builder, 260, "label", "form-check-label");
                    builder.AddAttribute(263, "for", "edit_role_" + role);
                    builder.AddContent(264, Localizer.T(role));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                Open(builder, 265, "div", "form-text");
                builder.AddContent(268, Localizer.T("NoJobRolesConfigured"));
                builder.CloseElement();
            }
            builder.CloseElement();

            // This closes the modal-body div opened at sequence 24. The footer follows as its
            // sibling inside modal-content.
            builder.CloseElement();

            Open(builder, 269, "div", "modal-footer");
            Open(builder, 272, "button", "btn btn-secondary");
            builder.AddAttribute(275, "type", "button");
            builder.AddAttribute(276, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditStaffDetails));
            builder.AddContent(277, Localizer.T("Cancel"));
            builder.CloseElement();
            Open(builder, 278, "button", "btn btn-primary");
            builder.AddAttribute(281, "type", "button");
            // On success, SaveEditStaffDetails closes the modal itself. On a failed check it
            // returns early, so the modal stays open with the values entered.
            builder.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditStaffDetails));
            builder.AddContent(283, Localizer.T("SaveChanges"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The modal only shows duplicateIdModalMessage. Both buttons just close it, and the form
        /// underneath keeps its input so the ID can be changed and saved again.
        /// </summary>
        private void BuildDuplicateIdModal(RenderTreeBuilder builder)
        {
            Open(builder, 0, "div", "modal d-block staff-modal-backdrop");
            builder.AddAttribute(3, "style", ModalBackdropStyle);
            Open(builder, 4, "div", "modal-dialog modal-dialog-centered");
            Open(builder, 7, "div", "modal-content staff-modal-content");

            Open(builder, 10, "div", "modal-header");
            Open(builder, 13, "h5", "modal-title");
            builder.AddContent(16, Localizer.T("DuplicateStaffIDTitle"));
            builder.CloseElement();
            Open(builder, 17, "button", "btn-close");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDuplicateIdModal));
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 22, "div", "modal-body");
            Open(builder, 25, "p", "mb-0");
            builder.AddContent(28, duplicateIdModalMessage);
            builder.CloseElement();
            builder.CloseElement();

            Open(builder, 29, "div", "modal-footer");
            Open(builder, 32, "button", "btn btn-primary");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDuplicateIdModal));
            builder.AddContent(37, Localizer.T("OK"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ----------------------------------------------------------------
        // Add Staff panel
        // ----------------------------------------------------------------
        private void ShowInput()
        {
            // The form is reset before it is shown, so values left from an earlier cancelled or
            // failed attempt never reappear.
            ResetNewStaffForm();
            showInput = true;
            // StateHasChanged is called explicitly here, even though an event callback would also
            // trigger a redraw afterwards.
            StateHasChanged();
        }

        private void CancelAddStaff()
        {
            // The form is hidden first and then reset. Both happen in the same handler, so the
            // next render sees both changes together.
            showInput = false;
            ResetNewStaffForm();
        }

        private void ResetNewStaffForm()
        {
            // Scalar fields go back to their declared defaults.
            newStaffName = string.Empty;
            newEmployeeId = string.Empty;
            newIsManager = false;
            newStartTime = string.Empty;
            newEndTime = string.Empty;
            newHourlyWage = 0;
            newPreferredDaysPerWeek = 0;
            // The lists are cleared in place instead of being replaced. SaveStaff copies the roles
            // first, so the saved record is not affected.
            newWorkingDays.Clear();
            newJobRoles.Clear();
            // Every weekday is set false. Writing through the indexer also puts back any key that
            // was missing.
            foreach (var day in WeekDays) newDailyAvailability[day] = false;
        }

        private void ShowDuplicateIdModal(string message)
        {
            // The message is set before the flag, so the modal's first render already has its
            // text.
            duplicateIdModalMessage = message;
            showDuplicateIdModal = true;
            StateHasChanged();
        }

        private void CloseDuplicateIdModal()
        {
            // Both fields are cleared, but the banner set alongside the modal stays until another
            // status replaces it.
            showDuplicateIdModal = false;
            duplicateIdModalMessage = string.Empty;
            StateHasChanged();
        }

        // ----------------------------------------------------------------
        // Status messaging
        // ----------------------------------------------------------------
        private void SetStatus(string message, string css, bool autoClear)
        {
            // The message and its class are always replaced together, so the banner never pairs
            // one message with another message's colour.
            statusMessage = message;
            statusMessageCss = css;
            // Warnings stay for 6000 ms and other auto-cleared messages for 4000 ms. The returned
            // task is not awaited, so SetStatus returns at once while the timer runs.
            if (autoClear)
                AutoClearStatusAsync(css == "alert-warning" ? 6000 : 4000);
        }

        private async Task AutoClearStatusAsync(int delayMs)
        {
            // Only the message this timer was started for is cleared, so a newer one stays.
            var message = statusMessage;
            // The delay runs on its own. Handlers may change statusMessage many times before it
            // finishes.
            await Task.Delay(delayMs);
            // The comparison is on the message text. If a different message has replaced it, this
            // timer does nothing.
            if (statusMessage != message) return;
            statusMessage = string.Empty;
            // InvokeAsync is needed because the continuation after the delay may run off the
            // renderer's sync context.
            await InvokeAsync(StateHasChanged);
        }

        // ----------------------------------------------------------------
        // Add Staff operations
        // ----------------------------------------------------------------
        private async Task SaveStaff()
        {
            // The checks run in order: name, then time order, then ID uniqueness. The first one
            // that fails returns before staffList changes, and the form stays open.
            if (string.IsNullOrWhiteSpace(newStaffName))
            {
                SetStatus(Localizer.T("EnterStaffNameBeforeSaving"), "alert-danger", false);
                return;
            }

            // The same rule applies as in the edit path. The check happens only when both times
            // parse, and a start equal to the end counts as invalid.
            if (TimeOnly.TryParse(newStartTime, out var newStart)
                && TimeOnly.TryParse(newEndTime, out var newEnd)
                && newStart >= newEnd)
            {
                SetStatus(Localizer.T("StartTimeAfterEndTime"), "alert-danger", false);
                return;
            }

            // A blank ID becomes a new GUID string, so the duplicate check below also covers
            // generated IDs.
            var resolvedEmployeeId = ResolveEmployeeId(newEmployeeId);
            // On a new record no record is excluded, so matching any existing ID, in any casing,
            // counts as a duplicate.
            if (IsEmployeeIdInUse(resolvedEmployeeId))
            {
                // Both the banner and the modal are set here without SetStatus, so this error is
                // not auto-cleared.
                var duplicateMessage = Localizer.T("StaffIDAlreadyAssigned");
                statusMessage = duplicateMessage;
                statusMessageCss = "alert-danger";
                ShowDuplicateIdModal(duplicateMessage);
                return;
            }

            // BuildDailyAvailabilityFromWorkingDays gives one entry per weekday, true only for
            // ticked days, so IsAvailableThisWeek below is true when at least one day is ticked.
            var dailyAvailability = BuildDailyAvailabilityFromWorkingDays();
            // Daily availability is derived from the selected working days. The
            // newDailyAvailability field is not used, so the toggles that write to it have no
            // effect on the saved record.
            var newStaff = new StaffInput.Models.StaffInput
            {
                EmployeeID = resolvedEmployeeId,
                NewStaffName = newStaffName.Trim(),
                LastNameInitial = string.Empty,
                IsManager = newIsManager,
                WorkingDays = string.Join(", ", newWorkingDays),
                StartTime = newStartTime,
                EndTime = newEndTime,
                IsActive = true,
                HourlyWage = NormalizeHourlyWage(newHourlyWage),
                IsAvailableThisWeek = dailyAvailability.Any(x => x.Value),
                PreferredDaysPerWeek = NormalizePreferredDaysPerWeek(newPreferredDaysPerWeek, newWorkingDays.Count),
                JobRoles = new List<string>(newJobRoles),
                DailyAvailability = dailyAvailability
            };

            // The record is added to the list in memory before it is written. SaveStaffListAsync
            // then stores the whole list under "stafflist".
            staffList.Add(newStaff);
            await SaveStaffListAsync();
            // The form is reset here, so the message below reads the saved record.
            ResetNewStaffForm();
            showInput = false;

            // The name and ID are read from the saved record because ResetNewStaffForm has already
            // cleared the form fields.
            var staffName = newStaff.NewStaffName;
            // The message is chosen in order. No working days gives a warning. Otherwise a zero
            // wage adds a warning to the added message. Otherwise it is a success. Example: days
            // ticked and a wage of 0 give "added with ID" followed by the zero-wage note, shown as
            // a warning.
            if (newStaff.WorkingDays.Length == 0)
                SetStatus(Localizer.T("StaffNoWorkingDays", staffName), "alert-warning", true);
            else if (newStaff.HourlyWage == 0)
                SetStatus(
                    string.Format(Localizer.T("StaffAddedWithID"), staffName, newStaff.EmployeeID)
                    + " — " + Localizer.T("StaffZeroWage", staffName),
                    "alert-warning", true);
            else
                SetStatus(string.Format(Localizer.T("StaffAddedWithID"), staffName, newStaff.EmployeeID), "alert-success", true);
        }

        private Dictionary<string, bool> BuildDailyAvailabilityFromWorkingDays()
        {
            // Contains is case-sensitive. This works because the toggles add the exact WeekDays
            // names. Example: Monday and Wednesday ticked gives those two true and the other five
            // false.
            return WeekDays.ToDictionary(day => day, day => newWorkingDays.Contains(day));
        }

        private void ToggleDay(ChangeEventArgs e, string day)
        {
            // Checkbox values can arrive as a bool or as the strings "true" or "on". Anything
            // else, including a null event, reads as unchecked.
            bool isChecked = e?.Value switch
            {
                bool b => b,
                _ => e?.Value is string s && (s == "true" || s == "on")
            };
            // The Contains check keeps each day in the list only once, even if the same change
            // event fires twice.
            if (isChecked)
            {
                if (!newWorkingDays.Contains(day))
                    newWorkingDays.Add(day);
            }
            else
            {
                newWorkingDays.Remove(day);
            }
            // This keeps newDailyAvailability in step for display, but SaveStaff rebuilds
            // availability from newWorkingDays.
            newDailyAvailability[day] = isChecked;
        }

        private void ToggleJobRole(ChangeEventArgs e, string role)
        {
            // The value is parsed the same way as in ToggleDay. A role that is already present is
            // not added again, and unticking removes its first match.
            bool isChecked = e?.Value switch
            {
                bool b => b,
                _ => e?.Value is string s && (s == "true" || s == "on")
            };
            if (isChecked)
            {
                if (!newJobRoles.Contains(role))
                    newJobRoles.Add(role);
            }
            else
            {
                newJobRoles.Remove(role);
            }
        }

        private void ToggleDayAvailability(ChangeEventArgs e, string day)
        {
            // The parsed flag is written only to newDailyAvailability. The list of working days is
            // not touched.
            bool isAvailable = e?.Value switch
            {
                bool b => b,
                _ => e?.Value is string s && (s == "true" || s == "on")
            };
            newDailyAvailability[day] = isAvailable;
        }

        private void SetAllDaysAvailable()
        {
            // This sets all seven keys in newDailyAvailability and redraws.
            foreach (var day in WeekDays) newDailyAvailability[day] = true;
            StateHasChanged();
        }

        private void ClearAllDays()
        {
            foreach (var day in WeekDays) newDailyAvailability[day] = false;
            StateHasChanged();
        }

        // ----------------------------------------------------------------
        // Edit Availability operations
        // ----------------------------------------------------------------
        private void ShowEditAvailability(StaffInput.Models.StaffInput staff)
        {
            // The live record is kept so the modal can read and write its days directly.
            editingStaff = staff;
            // A new dictionary is built from the record's entries. Because the values are bools,
            // the snapshot stays unchanged while the live dictionary is edited.
            editingStaffAvailability = new Dictionary<string, bool>(staff.DailyAvailability);
            showEditAvailability = true;
            StateHasChanged();
        }

        private void CloseEditAvailability()
        {
            // Closing without saving puts the days back as they were when the modal opened.
            if (editingStaff != null && editingStaffAvailability != null)
                editingStaff.DailyAvailability = editingStaffAvailability;
            // The flag and the record are both cleared, so the render condition in BuildRenderTree
            // removes the modal.
            showEditAvailability = false;
            editingStaff = null;
            StateHasChanged();
        }

        private void ToggleEditDayAvailability(ChangeEventArgs e, string day)
        {
            // A null record means no modal is open, so a late change event is ignored.
            if (editingStaff != null)
            {
                bool isAvailable = e?.Value switch
                {
                    bool b => b,
                    _ => e?.Value is string s && (s == "true" || s == "on")
                };
                // This mutates the live record in staffList directly. Closing without saving
                // puts the days back.
                editingStaff.DailyAvailability[day] = isAvailable;
            }
        }

        private void SetEditDaysAllAvailable()
        {
            // The same null guard applies. Every weekday is set to true on the live record, and
            // the change stays only if the modal is then saved.
            if (editingStaff != null)
            {
                foreach (var day in WeekDays) editingStaff.DailyAvailability[day] = true;
                StateHasChanged();
            }
        }

        private void ClearEditDays()
        {
            if (editingStaff != null)
            {
                // Every weekday is set to false on the live record. Closing without saving brings
                // back the snapshot.
                foreach (var day in WeekDays) editingStaff.DailyAvailability[day] = false;
                StateHasChanged();
            }
        }

        private async Task SaveEditAvailability()
        {
            // The whole list is written, including the live changes made in the modal. Clearing
            // the snapshot afterwards is what stops CloseEditAvailability from undoing them.
            await SaveStaffListAsync();
            // Saved, so closing keeps the changes.
            editingStaffAvailability = null;
            // The name is read before CloseEditAvailability clears editingStaff.
            SetStatus(string.Format(Localizer.T("AvailabilityUpdatedFor"), editingStaff?.NewStaffName), "alert-success", true);
            // This has to run after SetStatus, because it sets editingStaff to null.
            CloseEditAvailability();
        }

        // ----------------------------------------------------------------
        // Edit Staff Details operations
        // ----------------------------------------------------------------
        private void ShowEditStaffDetails(StaffInput.Models.StaffInput staff)
        {
            // The record is kept by reference, and the form fields are copied from it, so unsaved
            // edits never reach the table.
            staffDetailsToEdit = staff;
            editStaffName = staff.NewStaffName;
            editStaffEmployeeId = staff.EmployeeID;
            editIsManager = staff.IsManager;
            editIsActive = staff.IsActive;
            editIsAvailableThisWeek = staff.IsAvailableThisWeek;
            // The form starts from the effective value. Example: a stored 0 with 4 available days
            // shows 4, and saving keeps that 4 unless it is changed.
            editPreferredDaysPerWeek = GetEffectivePreferredDaysPerWeek(staff);
            editStartTime = staff.StartTime;
            editEndTime = staff.EndTime;
            editHourlyWage = staff.HourlyWage;
            // The comma-separated string is parsed into a distinct list with blanks dropped.
            // Matching ignores case.
            editWorkingDays = staff.WorkingDays
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Duplicate roles that differ only in case are folded to the first occurrence before
            // the checkboxes are drawn.
            editJobRoles = staff.JobRoles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            showEditStaffDetails = true;
            StateHasChanged();
        }

        private void CloseEditStaffDetails()
        {
            // Clearing staffDetailsToEdit and the flag removes the modal. The record itself is
            // left as the last save, or cancel, left it.
            showEditStaffDetails = false;
            staffDetailsToEdit = null;
            editStaffName = string.Empty;
            editStaffEmployeeId = string.Empty;
            editIsManager = false;
            editIsActive = true;
            editIsAvailableThisWeek = false;
            editPreferredDaysPerWeek = 0;
            editStartTime = string.Empty;
            editEndTime = string.Empty;
            editHourlyWage = 0;
            // These lists were built fresh by ToList in ShowEditStaffDetails, so clearing them in
            // place never empties the record's own role list.
            editWorkingDays.Clear();
            editJobRoles.Clear();
            StateHasChanged();
        }

        private void ToggleEditWorkingDay(ChangeEventArgs e, string day)
        {
            // The value is parsed like the add-form toggles. Contains is case-sensitive, so a
            // parsed day whose casing differs from the WeekDays name is kept alongside it.
            bool isChecked = e?.Value switch
            {
                bool b => b,
                _ => e?.Value is string s && (s == "true" || s == "on")
            };
            if (isChecked)
            {
                if (!editWorkingDays.Contains(day)) editWorkingDays.Add(day);
            }
            else
            {
                editWorkingDays.Remove(day);
            }
        }

        private void ToggleEditJobRole(ChangeEventArgs e, string role)
        {
            // A role that is already listed is not added again. Unticking removes the first exact
            // match.
            bool isChecked = e?.Value switch
            {
                bool b => b,
                _ => e?.Value is string s && (s == "true" || s == "on")
            };
            if (isChecked)
            {
                if (!editJobRoles.Contains(role)) editJobRoles.Add(role);
            }
            else
            {
                editJobRoles.Remove(role);
            }
        }

        /// <summary>
        /// The save validates, updates the live record, rebuilds its daily availability, moves any
        /// stored rota rows to the new ID, then writes the whole list to storage.
        /// </summary>
        private async Task SaveEditStaffDetails()
        {
            // A null record means the modal is not open, so a stray click does nothing.
            if (staffDetailsToEdit == null)
                return;

            // A blank name is refused with the same message as in the add path.
            if (string.IsNullOrWhiteSpace(editStaffName))
            {
                SetStatus(Localizer.T("EnterStaffNameBeforeSaving"), "alert-danger", false);
                return;
            }

            // The order check runs only when both times parse. A blank or unparsable time skips
            // it, and an end that equals the start is rejected as well.
            if (TimeOnly.TryParse(editStartTime, out var start) && TimeOnly.TryParse(editEndTime, out var end) && start >= end)
            {
                SetStatus(Localizer.T("StartTimeAfterEndTime"), "alert-danger", false);
                return;
            }

            // The old ID is captured before the record is mutated, because it is needed later to
            // find the rota rows to relink.
            var oldEmployeeId = staffDetailsToEdit.EmployeeID;
            // A blank edited ID is replaced with a freshly generated one, so clearing the field
            // gives the member a new ID instead of keeping the old one.
            var updatedEmployeeId = ResolveEmployeeId(editStaffEmployeeId);

            // The record being edited is excluded by reference, so keeping its own ID is not
            // reported as a duplicate.
            if (IsEmployeeIdInUse(updatedEmployeeId, staffDetailsToEdit))
            {
                var duplicateMessage = Localizer.T("StaffIDAlreadyAssigned");
                statusMessage = duplicateMessage;
                statusMessageCss = "alert-danger";
                ShowDuplicateIdModal(duplicateMessage);
                return;
            }

            // From here on the live record is changed field by field. No check comes after this
            // point, so a save never leaves the record half changed.
            var updatedName = editStaffName.Trim();
            staffDetailsToEdit.EmployeeID = updatedEmployeeId;
            staffDetailsToEdit.NewStaffName = updatedName;
            staffDetailsToEdit.IsManager = editIsManager;
            staffDetailsToEdit.IsActive = editIsActive;
            // The cap uses the edited working-day count. Example: a preference of 5 with 3 days
            // ticked is stored as 3, and 0 with 3 days is stored as 3.
            staffDetailsToEdit.PreferredDaysPerWeek = NormalizePreferredDaysPerWeek(editPreferredDaysPerWeek, editWorkingDays.Count);
            staffDetailsToEdit.StartTime = editStartTime;
            staffDetailsToEdit.EndTime = editEndTime;
            staffDetailsToEdit.HourlyWage = NormalizeHourlyWage(editHourlyWage);
            // Roles are de-duplicated again, ignoring case, because the toggles could add a casing
            // variant next to an existing entry.
            staffDetailsToEdit.JobRoles = editJobRoles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // The order matters here. BuildEditedDailyAvailability compares against the old
            // WorkingDays string, so WorkingDays is assigned only after this call.
            var updatedDailyAvailability = BuildEditedDailyAvailability(staffDetailsToEdit);
            staffDetailsToEdit.WorkingDays = string.Join(", ", editWorkingDays);
            // An inactive member, or one marked unavailable this week, has every day cleared,
            // whatever working days are selected.
            if (!editIsActive || !editIsAvailableThisWeek)
            {
                // Every weekday is set false here, which overrides the availability just rebuilt
                // from the edited working days.
                updatedDailyAvailability = WeekDays.ToDictionary(day => day, _ => false);
                staffDetailsToEdit.IsAvailableThisWeek = false;
            }
            else
            {
                // The weekly flag follows the rebuilt days, so a member with no selected days ends
                // up unavailable even if the checkbox was ticked.
                staffDetailsToEdit.IsAvailableThisWeek = updatedDailyAvailability.Any(x => x.Value);
            }
            // The rebuilt dictionary replaces the old one instead of being merged into it, so it
            // always holds exactly the seven WeekDays keys.
            staffDetailsToEdit.DailyAvailability = updatedDailyAvailability;

            // The rota rows are rewritten before the staff list is saved. The comparison ignores
            // case, so a change to the casing alone leaves the rota rows untouched.
            if (!string.Equals(oldEmployeeId, updatedEmployeeId, StringComparison.OrdinalIgnoreCase))
                await UpdateStoredRotaRowsEmployeeIdAsync(oldEmployeeId, updatedEmployeeId);

            // The list is saved after the rota rewrite. If the rewrite throws, the edited record
            // stays changed in memory but the list is not written.
            await SaveStaffListAsync();

            SetStatus(
                Localizer.T("StaffUpdatedSuccessfully", updatedName, updatedEmployeeId),
                "alert-success", true);
            // Closing also resets every edit* field, so the next edit starts from the saved
            // record.
            CloseEditStaffDetails();
        }

        /// <summary>
        /// Builds the per-day availability from the edited working days. A day that is not selected
        /// is always unavailable. A day that was already a working day keeps its stored flag, and a
        /// day that is new, or has no stored entry, becomes available. Example: previous days
        /// "Monday, Tuesday" with Tuesday stored false, and edited days Tuesday and Friday, give
        /// Tuesday false, Friday true and every other day false.
        /// </summary>
        private Dictionary<string, bool> BuildEditedDailyAvailability(StaffInput.Models.StaffInput staff)
        {
            // Both sets ignore case, so a stored "monday" still matches the WeekDays name
            // "Monday".
            var selectedDays = editWorkingDays.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // This reads the previous working days from the staff record, so it has to run before
            // SaveEditStaffDetails overwrites WorkingDays.
            var previousWorkingDays = staff.WorkingDays
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Newly added days default to available.
            return WeekDays.ToDictionary(
                day => day,
                day => selectedDays.Contains(day)
                    ? previousWorkingDays.Contains(day) ? (staff.DailyAvailability.TryGetValue(day, out var wasAvailable) ? wasAvailable : true) : true
                    : false);
        }

        /// <summary>
        /// Rewrites the employee ID inside both stored rota collections so generated rotas stay
        /// linked to the staff member after an ID change. Matching ignores case, the same rule
        /// IsEmployeeIdInUse uses, so an ID that differed only in case still gets rewritten. A
        /// missing key is read as an empty list, and nothing is written back unless at least one
        /// row changed, so an absent key is never created.
        /// </summary>
        private async Task UpdateStoredRotaRowsEmployeeIdAsync(string previousEmployeeId, string updatedEmployeeId)
        {
            // Each key is read separately, and a missing key becomes an empty list. Only the
            // properties declared on the two stored types are carried through this read and write.
            var rows = await localStorage.GetItemAsync<List<StoredRotaRow>>("generatedRotaRows")
                       ?? new List<StoredRotaRow>();
            var weeklyRotas = await localStorage.GetItemAsync<List<StoredWeeklyRota>>("generatedRotasByWeek")
                              ?? new List<StoredWeeklyRota>();

            // One flag covers both collections, so a match in either one triggers the write-back
            // of both.
            bool changed = false;
            foreach (var storedRow in rows)
            {
                // Matching ignores case, so a stored row with "a1" moves when the old ID is "A1".
                if (string.Equals(storedRow.EmployeeID, previousEmployeeId, StringComparison.OrdinalIgnoreCase))
                {
                    storedRow.EmployeeID = updatedEmployeeId;
                    changed = true;
                }
            }

            // Rows inside each week are matched with the same rule as the flat list. Weeks with no
            // matching row are written back unchanged.
            foreach (var weeklyRota in weeklyRotas)
            {
                // Stored JSON can carry a null Rows value even though the property defaults to an
                // empty list, so it is skipped here rather than dereferenced.
                if (weeklyRota.Rows is null)
                    continue;

                foreach (var storedRow in weeklyRota.Rows)
                {
                    if (string.Equals(storedRow.EmployeeID, previousEmployeeId, StringComparison.OrdinalIgnoreCase))
                    {
                        storedRow.EmployeeID = updatedEmployeeId;
                        changed = true;
                    }
                }
            }

            // Both keys are written together because a changed row can sit in either collection,
            // and the flag does not track which one changed.
            if (changed)
            {
                await localStorage.SetItemAsync("generatedRotaRows", rows);
                await localStorage.SetItemAsync("generatedRotasByWeek", weeklyRotas);
            }
        }

        /// <summary>
        /// Whitespace is trimmed, and an empty or whitespace-only input gets the first 20 hex digits
        /// of a fresh GUID, the most the staff and employee registration ID fields take, so the
        /// result is never empty.
        /// </summary>
        private static string ResolveEmployeeId(string? inputEmployeeId)
        {
            // Null becomes empty, then surrounding whitespace is trimmed. Example: "  A12 " gives
            // "A12", and null or "   " gives a new GUID in "N" format (32 hex digits without
            // hyphens) cut to its first 20.
            var normalized = (inputEmployeeId ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ? Guid.NewGuid().ToString("N")[..20] : normalized;
        }

        /// <summary>
        /// Comparison ignores case, so "A1" and "a1" count as the same ID. Passing excludeStaff
        /// skips that exact instance.
        /// </summary>
        private bool IsEmployeeIdInUse(string employeeId, StaffInput.Models.StaffInput? excludeStaff = null)
        {
            // With excludeStaff null, ReferenceEquals is false for every record, so every record
            // is checked.
            return staffList.Any(staff =>
                !ReferenceEquals(staff, excludeStaff)
                && string.Equals(staff.EmployeeID, employeeId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolves the staff's preferred days per week, falling back to the number of
        /// available working days if no explicit preference has been set (i.e. value is 0).
        /// </summary>
        private int GetEffectivePreferredDaysPerWeek(StaffInput.Models.StaffInput staff)
        {
            // The count of available days falls back to the distinct working-day names when no day
            // is flagged available or the dictionary is null.
            var availableDays = staff.DailyAvailability?.Count(x => x.Value) ?? 0;
            // The fallback counts distinct names in the WorkingDays string, ignoring case.
            // Example: "Mon, mon, Tue" counts 2.
            if (availableDays == 0 && !string.IsNullOrWhiteSpace(staff.WorkingDays))
                availableDays = staff.WorkingDays
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

            // A preference of 0 or below means "unset", and the available-day count is shown
            // instead. With no available days, the stored preference is returned uncapped.
            if (staff.PreferredDaysPerWeek <= 0)
                return availableDays;

            // Example: a preference of 4 with no available days and an empty WorkingDays string
            // returns 4.
            if (availableDays <= 0)
                return staff.PreferredDaysPerWeek;

            // Example: a preference of 5 with 3 available days gives 3.
            return Math.Min(staff.PreferredDaysPerWeek, availableDays);
        }

        /// <summary>
        /// Makes a preferred days value non-negative and caps it at the number of
        /// available working days; 0 means all available working days.
        /// </summary>
        private static int NormalizePreferredDaysPerWeek(int preferredDays, int availableDaysCount)
        {
            // Negative input is clamped to 0. With no working days the clamped value is kept as
            // is, so 0 stays 0. Otherwise 0 expands to the working-day count and larger values are
            // capped. Example: (0, 4) gives 4, (6, 4) gives 4, and (3, 0) gives 3.
            var safePreferredDays = Math.Max(0, preferredDays);
            // A count of 0 or less keeps the clamped preference. Example: (-2, 0) gives 0.
            if (availableDaysCount <= 0)
                return safePreferredDays;

            // 0 means "all working days" and becomes the count. Anything else is capped at that
            // count.
            return safePreferredDays == 0
                ? availableDaysCount
                : Math.Min(safePreferredDays, availableDaysCount);
        }

        /// <summary>
        /// Rounds to two decimal places using decimal.Round's default banker's rounding before
        /// clamping at zero. Example: 12.345 becomes 12.34, and -1 becomes 0.
        /// </summary>
        private static decimal NormalizeHourlyWage(decimal hourlyWage)
            => Math.Max(0, decimal.Round(hourlyWage, 2));

        /// <summary>
        /// Effective values of 0 or less show as "not set". Example: a stored 0 with no available
        /// days and no working days shows "not set", while 0 with 3 available days shows 3.
        /// </summary>
        private string GetPreferredDaysDisplay(StaffInput.Models.StaffInput staff)
        {
            var effectivePreferredDays = GetEffectivePreferredDaysPerWeek(staff);
            return effectivePreferredDays <= 0
                ? Localizer.T("NotSet")
                : Localizer.T("PreferredDaysPerWeekDisplay", effectivePreferredDays);
        }

        private string FormatHourlyWage(decimal hourlyWage)
        {
            // A zero wage shows as "not set" rather than as a currency amount.
            if (hourlyWage <= 0)
                return Localizer.T("NotSet");

            // Any positive wage is formatted by the Localizer's currency formatter.
            return Localizer.FormatCurrency(hourlyWage);
        }

        /// <summary>
        /// These handlers serve the free time inputs. A null event or value becomes an empty
        /// string, which makes TryParse fail and so skips the time-order check on save.
        /// </summary>
        private void OnStartTimeChanged(ChangeEventArgs e) => newStartTime = e?.Value?.ToString() ?? string.Empty;
        private void OnEndTimeChanged(ChangeEventArgs e) => newEndTime = e?.Value?.ToString() ?? string.Empty;
        private void OnEditStartTimeChanged(ChangeEventArgs e) => editStartTime = e?.Value?.ToString() ?? string.Empty;
        private void OnEditEndTimeChanged(ChangeEventArgs e) => editEndTime = e?.Value?.ToString() ?? string.Empty;

        // ----------------------------------------------------------------
        // Existing staff list operations
        // ----------------------------------------------------------------
        private async Task ToggleAvailability(ChangeEventArgs e, StaffInput.Models.StaffInput staff)
        {
            // Any value that is neither a bool nor the strings "true" or "on", including a null
            // event, is read as unavailable.
            bool isAvailable = false;
            if (e?.Value is bool b)
            {
                isAvailable = b;
            }
            else if (e?.Value is string s)
            {
                isAvailable = s == "true" || s == "on";
            }
            // The change is persisted immediately, and no status message is shown.
            staff.IsAvailableThisWeek = isAvailable;
            await SaveStaffListAsync();
        }

        private async Task DeleteStaff(StaffInput.Models.StaffInput staff)
        {
            // The record is removed from the list in memory first, and then the whole list is
            // written. The status message reads the name from the removed record, which is still
            // held here.
            staffList.Remove(staff);
            await SaveStaffListAsync();
            SetStatus(
                Localizer.T("StaffDeletedFromList", staff.NewStaffName),
                "alert-success", true);
        }
        // Replaces the direct call to DeleteStaff for the UI button.
        // Direct DeleteStaff(staff) call is still fine for internal/programmatic use.
        private void DeleteStaffWithConfirmation(StaffInput.Models.StaffInput staff)
        {
            // Setting this field is enough for the next render to open the ConfirmModal, because
            // IsOpen is computed from it.
            pendingDeleteStaff = staff;
            // The modal in the markup handles the rest.
        }

        private async Task ConfirmDeleteStaffAsync()
        {
            // If the pending record is already gone, for example after a cancel, the confirm does
            // nothing.
            if (pendingDeleteStaff is null) return;
            // Clearing the pending record first closes the confirm modal before the asynchronous
            // delete runs.
            var toDelete = pendingDeleteStaff;
            pendingDeleteStaff = null;
            await DeleteStaff(toDelete);
        }

        private async Task SaveStaffListAsync()
        {
            // The whole list is written under "stafflist", the same key OnAfterRenderAsync reads.
            await localStorage.SetItemAsync("stafflist", staffList);
        }

        /// <summary>
        /// Times are formatted as "HH:mm" and de-duplicated, so each string is usable directly as
        /// an option value.
        /// </summary>
        private static List<string> BuildStartTimeOptions(StartTimeRequirements startTimes)
        {
            // The times keep their stored order and are not sorted. Distinct runs after
            // formatting, so two times that differ only in seconds become a single option.
            return startTimes.StartTimes
                .Select(t => t.ToString("HH:mm"))
                .Distinct()
                .ToList();
        }

        private static List<string> BuildEndTimeOptions(EndTimeRequirements endTimes)
        {
            // Built the same way as the start options, so end times differing only in seconds
            // collapse into one "HH:mm" option.
            return endTimes.EndTimes
                .Select(t => t.ToString("HH:mm"))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// This assumes a day name of at least three characters, which holds for WeekDays. A
        /// shorter key would throw.
        /// </summary>
        private static string GetDayAbbreviation(string day) => day[..3];

        // ----------------------------------------------------------------
        // Lifecycle
        // ----------------------------------------------------------------
        [Inject] private ILocalStorageService localStorage { get; set; } = default!;

        /// <summary>
        /// Data is loaded after the first render because local storage goes through JS interop,
        /// which is not available earlier. StateHasChanged then redraws with the loaded data.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Loading runs only on the first render. Later renders use the fields already in
            // memory.
            if (firstRender)
            {
                try
                {
                    // The reads are awaited one after another in this order. If one throws, the
                    // reads after it are skipped and control goes to the catch.
                    var loaded = await localStorage.GetItemAsync<List<StaffInput.Models.StaffInput>>("stafflist");
                    // A missing key returns null, which keeps the empty list the field started
                    // with.
                    if (loaded != null) staffList = loaded;

                    var loadedStartTimes = await localStorage.GetItemAsync<StartTimeRequirements>("startTimeRequirements");
                    if (loadedStartTimes != null)
                    {
                        weeklyStartTimes = loadedStartTimes;
                        // The option strings are rebuilt only when stored start times exist.
                        // Otherwise the free time input stays in use.
                        availableStartTimes = BuildStartTimeOptions(loadedStartTimes);
                    }

                    var loadedEndTimes = await localStorage.GetItemAsync<EndTimeRequirements>("endTimeRequirements");
                    if (loadedEndTimes != null)
                    {
                        weeklyEndTimes = loadedEndTimes;
                        availableEndTimes = BuildEndTimeOptions(loadedEndTimes);
                    }

                    var loadedJobRoles = await localStorage.GetItemAsync<JobRoleRequirements>("jobRoleRequirements");
                    if (loadedJobRoles != null)
                    {
                        weeklyJobRoles = loadedJobRoles;
                        // The roles are copied into a new list, so later changes to the
                        // requirements object do not change the options shown.
                        availableJobRoles = weeklyJobRoles.JobRoles.ToList();
                    }

                    // A redraw is needed because the data loaded after the first render had
                    // already finished.
                    StateHasChanged();
                }
                catch (Exception ex)
                {
                    // Bad data under "stafflist" itself discards the stored staff list. Bad data in
                    // the other keys keeps the list that already loaded, and shows it.
                    Console.WriteLine("StaffManager load error: " + ex.Message);
                    // An empty list here means either that the staff read failed or that nothing
                    // was stored. In both cases the key is removed and the list starts empty.
                    if (staffList.Count == 0)
                    {
                        await localStorage.RemoveItemAsync("stafflist");
                        staffList = new List<StaffInput.Models.StaffInput>();
                    }
                    StateHasChanged();
                }
            }
        }

        // ----------------------------------------------------------------
        // Types
        // ----------------------------------------------------------------
        private sealed class StoredRotaRow
        {
            /// <summary>
            /// These properties mirror the stored row shape so that a read and write back keeps
            /// them. Only EmployeeID is ever changed by this page.
            /// </summary>
            public string Day { get; set; } = string.Empty;
            public string EmployeeID { get; set; } = string.Empty;
            public string StaffName { get; set; } = string.Empty;
            public string Role { get; set; } = string.Empty;
            public string StartTime { get; set; } = string.Empty;
            public string EndTime { get; set; } = string.Empty;
        }

        /// <summary>
        /// A stored week groups its rota rows. Rewriting IDs changes the rows only, and UpdatedUtc
        /// is written back with the value that was read.
        /// </summary>
        private sealed class StoredWeeklyRota
        {
            public string WeekStartIso { get; set; } = string.Empty;
            public List<StoredRotaRow> Rows { get; set; } = new();
            public DateTimeOffset UpdatedUtc { get; set; }
        }
    }
}
