/*
 * Runs the load, save and PDF side of the rota page: on first render it reads every saved setting
 * and the rota rows from browser local storage, then refreshes the derived views. Saving keeps one
 * stored rota per week, keyed by the week's start date. A navigation guard, two modals and the
 * hasUnsavedRotaChanges flag stop unsaved edits from being lost. Generation helpers filter staff
 * by conflict rules and rank the rest. Export builds a one-page landscape PDF by hand, writes it
 * to the cache directory and passes it to the platform file saver, with a Documents folder copy
 * when the saver fails.
 */
using System.Text;
using Blazored.LocalStorage;
using DayRequirements.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using ElnoLor.Components.Layout;
using ElnoLor.Scheduling;
using StaffInput.Models;

namespace ElnoLor.Components.Pages
{
    public partial class RotaGenerator : LocalizedComponentBase
    {
        /// <summary>
        /// Only stores the modal's text and callback in fields and shows it. Nothing runs until
        /// ConfirmModalConfirmedAsync, and a second request before then replaces the pending
        /// action.
        /// </summary>
        private void RequestConfirmation(
            string title,
            string message,
            Func<Task> onConfirm,
            bool dangerous = false,
            string? confirmText = null)
        {
            confirmModalTitle = title;
            confirmModalMessage = message;
            confirmModalConfirmText = confirmText;
            confirmModalDangerous = dangerous;
            confirmModalAction = onConfirm;
            showConfirmModal = true;
        }

        private async Task ConfirmModalConfirmedAsync()
        {
            showConfirmModal = false;
            // The action is copied and cleared before it is awaited, so a callback that opens a
            // new confirmation keeps that new action.
            var action = confirmModalAction;
            confirmModalAction = null;
            if (action is not null) await action();
        }

        /// <summary>
        /// Cancelling drops the pending action without running it.
        /// </summary>
        private void ConfirmModalCancelled()
        {
            showConfirmModal = false;
            confirmModalAction = null;
        }

        /// <summary>
        /// Returns today when today is a Monday, otherwise the next Monday. It never returns a past
        /// date.
        /// </summary>
        private static DateOnly GetDefaultWeekStart()
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Adding 7 keeps the left side non-negative before the modulo. For a Wednesday (3): (1
            // - 3 + 7) % 7 = 5 days ahead. For a Sunday (0) it gives 1.
            var daysUntilMonday = ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7;
            return daysUntilMonday == 0 ? today : today.AddDays(daysUntilMonday);
        }

        private string GetWeekRangeLabel()
        {
            // The range is inclusive, so the last day is the start plus 6.
            var weekEnd = rotaWeekStartDate.AddDays(6);
            return $"{rotaWeekStartDate:dd MMM yyyy} – {weekEnd:dd MMM yyyy}";
        }

        private void OnWeekStartDateChanged(ChangeEventArgs e)
        {
            // DateOnly.TryParse uses the current culture. Input that does not parse leaves the
            // week unchanged and shows no message.
            if (!DateOnly.TryParse(e.Value?.ToString(), out var parsed))
            {
                return;
            }

            rotaWeekStartDate = parsed;
            // Rows are saved under the current week start, so changing the week with rows present
            // counts as an unsaved change.
            if (generatedRows.Any())
            {
                hasUnsavedRotaChanges = true;
            }

            // A start date that is not a Monday is still accepted and stored; the status message
            // is only a warning.
            if (parsed.DayOfWeek != DayOfWeek.Monday)
            {
                var weekEnd = parsed.AddDays(6);
                statusMessage = Localizer.T(
                    "WeekStartNotMonday",
                    parsed.ToString("dddd"),
                    parsed.ToString("dd MMM"),
                    weekEnd.ToString("dd MMM yyyy"));
            }
        }

        private string GetWeekdayAbbrev(string day)
        {
            var name = Localizer.T(day);
            // Localized names of three characters or fewer are returned whole; longer ones are cut
            // to their first three characters.
            return name.Length <= 3 ? name : name[..3];
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Local storage is read through JS interop, which this component waits for the first
            // render to use. OnAfterRenderAsync does not re-render on its own, so StateHasChanged
            // is called to show the loaded data.
            if (firstRender)
            {
                await LoadSavedData();
                StateHasChanged();
            }
        }

        private async Task LoadSavedData()
        {
            isLoading = true;
            try
            {
                // Each key that is missing from storage falls back to a new default object. A
                // fresh browser therefore loads empty lists and default settings instead of
                // failing.
                staffList = await localStorage.GetItemAsync<List<StaffInput.Models.StaffInput>>("stafflist") ?? new();
                staffHolidays = await localStorage.GetItemAsync<List<HolidayEntry.Models.HolidayEntry>>("staffHolidays") ?? new();
                weeklyRequirements = await localStorage.GetItemAsync<DayRequirements.Models.DayRequirements>("weeklyDayRequirements") ?? CreateDefaultRequirements();
                dailyOpeningTimes = await localStorage.GetItemAsync<DayRequirements.Models.DaySpecificStartTimes>("daySpecificStartTimes") ?? new DayRequirements.Models.DaySpecificStartTimes();
                dailyCoverageTargets = await localStorage.GetItemAsync<DayRequirements.Models.DaySpecificCoverageRequirements>("daySpecificCoverageRequirements") ?? new DayRequirements.Models.DaySpecificCoverageRequirements();
                rotaGenerationOptions = await localStorage.GetItemAsync<DayRequirements.Models.RotaGenerationOptions>("rotaGenerationOptions") ?? new DayRequirements.Models.RotaGenerationOptions();
                weeklyEndTimes = await localStorage.GetItemAsync<DayRequirements.Models.EndTimeRequirements>("endTimeRequirements") ?? new DayRequirements.Models.EndTimeRequirements();
                dailyJobRoles = await localStorage.GetItemAsync<DayRequirements.Models.DaySpecificJobRoles>("daySpecificJobRoles") ?? new DayRequirements.Models.DaySpecificJobRoles();
                dayShiftBands = await localStorage.GetItemAsync<DayRequirements.Models.DayShiftBands>("dayShiftBands") ?? new DayRequirements.Models.DayShiftBands();
                // generatedRows starts from the legacy key. After that, the migration and the
                // selected-week load run on it in this order.
                generatedRows = await localStorage.GetItemAsync<List<GeneratedRotaRow>>(LegacyRotaStorageKey) ?? new List<GeneratedRotaRow>();

                // This runs before any code that reads per-day availability, so every weekday has
                // an entry.
                EnsureStaffAvailabilityKeys();
                await TryMigrateLegacyRotaRowsAsync();
                await LoadRotaForSelectedWeek(false);
                NormalizeGeneratedRows();
                await RefreshHistoryAsync();
                UpdateCoverageGrid();
                // Reset after loading, so the loaded data is not treated as unsaved edits.
                hasUnsavedRotaChanges = false;

                statusMessage = string.Format(
                    Localizer.T("LoadedActiveStaffAndRequiredSlots"),
                    staffList.Count(s => s.IsActive),
                    GetTotalRequiredSlots());

                if (generatedRows.Any())
                {
                    statusMessage += " " + Localizer.T("SavedRotaReadyToReview", generatedRows.Count);
                }
            }
            catch (Exception ex)
            {
                // If any step throws, the fields read before the failure keep their values. The
                // finally block still clears isLoading.
                statusMessage = Localizer.T("UnableToLoadSavedRotaData", ex.Message);
            }
            finally
            {
                isLoading = false;
            }
        }

        private void EnsureStaffAvailabilityKeys()
        {
            foreach (var staff in staffList)
            {
                // Missing weekdays are added as unavailable (false). Existing entries are never
                // overwritten.
                staff.DailyAvailability ??= new Dictionary<string, bool>();

                foreach (var day in WeekDays)
                {
                    if (!staff.DailyAvailability.ContainsKey(day))
                    {
                        staff.DailyAvailability[day] = false;
                    }
                }
            }
        }

        private void OpenUnassignedStaffModal()
        {
            // The modal only opens when at least one unassigned name is listed.
            if (!unassignedStaffNames.Any())
            {
                return;
            }
            showUnassignedStaffModal = true;
        }

        private void CloseUnassignedStaffModal()
        {
            showUnassignedStaffModal = false;
        }

        private IEnumerable<StaffInput.Models.StaffInput> ApplyStaffConflictRules(
            IEnumerable<StaffInput.Models.StaffInput> candidates,
            HashSet<string> assignedIds,
            string day)
        {
            // Rules that are disabled or have either staff ID blank are skipped. Day names are
            // matched case-insensitively. A rule with Days null applies only when ApplyToAllDays
            // is set.
            foreach (var conflict in rotaGenerationOptions.StaffConflictRules.Where(r =>
                         r.IsEnabled
                         && !string.IsNullOrWhiteSpace(r.StaffIdA)
                         && !string.IsNullOrWhiteSpace(r.StaffIdB)))
            {
                var conflictApplies = conflict.ApplyToAllDays
                    || conflict.Days?.Contains(day, StringComparer.OrdinalIgnoreCase) == true;
                if (!conflictApplies)
                {
                    continue;
                }

                // If A is already assigned on this day, B is removed, and the reverse also holds.
                // Each applicable rule adds another lazy Where. The assigned check runs now, but
                // the filtering runs when the result is enumerated.
                if (assignedIds.Contains(conflict.StaffIdA))
                {
                    candidates = candidates.Where(s => s.EmployeeID != conflict.StaffIdB);
                }

                if (assignedIds.Contains(conflict.StaffIdB))
                {
                    candidates = candidates.Where(s => s.EmployeeID != conflict.StaffIdA);
                }
            }

            return candidates;
        }

        private StaffInput.Models.StaffInput PickBestCandidate(
            IEnumerable<StaffInput.Models.StaffInput> candidates,
            HashSet<string> assignedIds,
            Dictionary<string, int> assignmentCounts,
            string day,
            TimeOnly? requiredByTime = null)
        {
            // Already-assigned staff are excluded first. Ranking order is: lower role priority
            // tier, then staff still under their preferred-days target, then lower hourly wage,
            // then larger target, then fewer assignments, then earlier start time, then
            // non-managers, then name. Example: in the same tier, someone with 3 shifts against a
            // target of 3 ranks below someone with 1 of 4, whatever their wages. The method
            // returns null when no candidate remains.
            return candidates
                .Where(s => !assignedIds.Contains(s.EmployeeID))
                .OrderBy(s => PreservedRoles.GetPriorityTier(GetAssignedRoleForStaffAndDay(s, day)))
                .ThenBy(s => assignmentCounts.GetValueOrDefault(s.EmployeeID) >= GetPreferredDaysTarget(s) ? 1 : 0)
                .ThenBy(s => s.HourlyWage)
                .ThenByDescending(s => GetPreferredDaysTarget(s))
                .ThenBy(s => assignmentCounts.GetValueOrDefault(s.EmployeeID))
                .ThenBy(s => GetAssignedStartTime(s, day, requiredByTime))
                .ThenBy(s => s.IsManager)
                .ThenBy(s => s.NewStaffName)
                .FirstOrDefault();
        }

        private void EnsureRotaGenerationOptions()
        {
            rotaGenerationOptions ??= new();
        }

        private GeneratedRotaRow BuildRotaRow(string day, StaffInput.Models.StaffInput staff, string role, TimeOnly? requiredByTime = null)
        {
            // The start time is worked out first because the end time is derived from it. Both are
            // stored as 24-hour HH:mm text.
            var startTime = GetAssignedStartTime(staff, day, requiredByTime);
            var endTime = GetAssignedEndTime(staff, startTime);
            return new GeneratedRotaRow
            {
                Day = day,
                EmployeeID = staff.EmployeeID,
                StaffName = staff.NewStaffName,
                Role = string.IsNullOrWhiteSpace(role) ? "General" : role,
                StartTime = startTime.ToString("HH:mm"),
                EndTime = endTime.ToString("HH:mm")
            };
        }

        private async Task SaveGeneratedRota()
        {
            NormalizeGeneratedRows();
            // The invariant culture keeps the key as yyyy-MM-dd under any UI culture, so the same
            // week always matches the same stored entry.
            var weekKey = rotaWeekStartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var storedWeeks = await localStorage.GetItemAsync<List<StoredWeeklyRota>>(WeeklyRotaStorageKey)
                ?? new List<StoredWeeklyRota>();

            // Any earlier entry for this week is removed before the new one is appended. This
            // keeps one entry per week and leaves the other weeks untouched.
            storedWeeks.RemoveAll(r => string.Equals(r.WeekStartIso, weekKey, StringComparison.Ordinal));
            storedWeeks.Add(new StoredWeeklyRota
            {
                WeekStartIso = weekKey,
                Rows = generatedRows.Select(CloneRow).ToList(),
                UpdatedUtc = DateTimeOffset.UtcNow
            });

            await localStorage.SetItemAsync(WeeklyRotaStorageKey, storedWeeks);
            hasUnsavedRotaChanges = false;
            statusMessage = Localizer.T("SavedRotaRowsLocally", generatedRows.Count);
            await RefreshHistoryAsync();
        }

        /// <summary>
        /// Navigation is allowed when there are no unsaved changes, or once while
        /// allowNextInternalNavigation is set. Otherwise it is cancelled, the target is remembered,
        /// and the unsaved-changes modal is shown.
        /// </summary>
        private Task ConfirmInternalNavigation(LocationChangingContext context)
        {
            if (!hasUnsavedRotaChanges)
            {
                return Task.CompletedTask;
            }

            if (allowNextInternalNavigation)
            {
                allowNextInternalNavigation = false;
                return Task.CompletedTask;
            }

            context.PreventNavigation();
            pendingNavigationTarget = context.TargetLocation;
            showUnsavedNavigationModal = true;
            // A render is requested so the modal appears, because this runs as a navigation
            // callback rather than a UI event.
            StateHasChanged();
            return Task.CompletedTask;
        }

        private void StayOnRotaPage()
        {
            showUnsavedNavigationModal = false;
            pendingNavigationTarget = null;
        }

        private void LeaveRotaWithoutSaving()
        {
            // With no remembered target, the modal just closes.
            if (string.IsNullOrWhiteSpace(pendingNavigationTarget))
            {
                showUnsavedNavigationModal = false;
                return;
            }

            var target = pendingNavigationTarget;
            showUnsavedNavigationModal = false;
            pendingNavigationTarget = null;
            // Clearing the unsaved flag lets the guard pass the NavigateTo call below.
            hasUnsavedRotaChanges = false;
            allowNextInternalNavigation = true;
            Navigation.NavigateTo(target);
        }

        private async Task ExportToPdf()
        {
            try
            {
                statusMessage = Localizer.T("PreparingPdf");
                // Renders the "preparing" message before the PDF is built and saved.
                StateHasChanged();

                // The name has the form rota_yyyyMMdd_HHmm.pdf: the week start date, then the
                // local time of the export.
                var fileName = $"rota_{rotaWeekStartDate:yyyyMMdd}_{DateTime.Now:HHmm}.pdf";

                await GeneratePdfReport(fileName);
            }
            catch (Exception ex)
            {
                statusMessage = Localizer.T("PdfExportFailed", ex.Message);
            }
        }

        private async Task GeneratePdfReport(string fileName)
        {
            try
            {
                var pdfBytes = GenerateRotaPdf();
                var (selectedPath, fellBackToDocumentsDirectory) = await SavePdfWithPickerAsync(fileName, pdfBytes);

                // A blank path means no file was written, which the page treats as the user
                // cancelling.
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    statusMessage = Localizer.T("PdfExportCancelled");
                    return;
                }

                statusMessage = fellBackToDocumentsDirectory
                    ? Localizer.T("SavePickerUnavailablePdfSavedTo", selectedPath)
                    : Localizer.T("PdfSavedTo", selectedPath);
            }
            catch (Exception ex)
            {
                statusMessage = Localizer.T("FailedToExport", ex.Message);
            }
        }

        private static async Task<(string? Path, bool FellBackToDocumentsDirectory)> SavePdfWithPickerAsync(string fileName, byte[] pdfBytes)
        {
            // The PDF is written to the app cache first, because the file saver and the Documents
            // copy both read from that file.
            var tempPath = Path.Combine(FileSystem.CacheDirectory, fileName);
            await File.WriteAllBytesAsync(tempPath, pdfBytes);

            var tcs = new TaskCompletionSource<string?>();

            // The file saver runs on the main thread. The TaskCompletionSource carries its path or
            // exception back to the awaiting code.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var file = new PdfSaveFileResult(tempPath);
                    var fileSaverResult = await global::CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(
                        fileName,
                        file);

                    var resultPath = fileSaverResult.FilePath;

                    // A result equal to the temporary path counts as no chosen location.
                    if (string.Equals(resultPath, tempPath, StringComparison.OrdinalIgnoreCase))
                    {
                        resultPath = null;
                    }

                    // When no path came back and the error is anything but the saver's
                    // user-cancelled message (compared ignoring case), the cached file is copied
                    // to the Documents folder, overwriting any file of the same name.
                    if (string.IsNullOrWhiteSpace(resultPath)
                        && fileSaverResult.Exception is not null
                        && !string.Equals(fileSaverResult.Exception.Message, "User canceled.", StringComparison.OrdinalIgnoreCase))
                    {
                        resultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
                        File.Copy(tempPath, resultPath, overwrite: true);
                    }

                    tcs.SetResult(resultPath);
                }
                catch (Exception exception)
                {
                    tcs.SetException(exception);
                }
            });

            // Awaiting the task rethrows any exception set inside the main-thread callback.
            var result = await tcs.Task;
            // The fallback is reported whenever the resulting file sits directly in the Documents
            // folder.
            var fellBackToDocumentsDirectory = !string.IsNullOrWhiteSpace(result)
                && string.Equals(Path.GetDirectoryName(result), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringComparison.OrdinalIgnoreCase);
            return (result, fellBackToDocumentsDirectory);
        }

        /// <summary>
        /// The cached PDF handed to the file saver: a read-only stream that leaves the file free to
        /// be read again, as the Documents fallback copies it.
        /// </summary>
        private sealed class PdfSaveFileResult(string path) : FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        private byte[] GenerateRotaPdf()
        {
            // Sizes are PDF points at 72 per inch, so the page is 14 by 8.5 inches, landscape. PDF
            // y runs upward from the bottom, so the layout works down from pageHeight.
            const double pageWidth = 1008;
            const double pageHeight = 612;
            const double leftMargin = 18;
            const double rightMargin = 18;
            const double topMargin = 18;
            const double tableWidth = pageWidth - leftMargin - rightMargin;
            const double headerBandHeight = 48;
            const double accentStripeHeight = 3;
            const double headerGap = 6;
            const double footerLineY = 38;
            const double footerClearance = 28;
            const double staffColumnWidth = 155;
            // tableWidth is 1008 - 36 = 972. With seven weekdays, each day column is (972 - 155) /
            // 7, about 116.7 points.
            var dayColumnWidth = (tableWidth - staffColumnWidth) / WeekDays.Length;

            var columnWidths = new List<double>
            {
                staffColumnWidth
            };
            for (var index = 0; index < WeekDays.Length; index++)
            {
                columnWidths.Add(dayColumnWidth);
            }

            // Worked values: band top 594, band bottom 546, table top 546 - 3 - 6 = 537, content
            // bottom 38 + 28 = 66. That leaves 471 points for the header row and the body.
            var headerBandTop = pageHeight - topMargin;
            var headerBandBottom = headerBandTop - headerBandHeight;
            var tableAreaTop = headerBandBottom - accentStripeHeight - headerGap;
            var contentBottom = footerLineY + footerClearance;
            double fontScale = 1;
            double padding, textLineHeight, minimumRowHeight, headerTextHeight, headerFontSize, bodyFontSize;
            List<PdfTableRow> tableRows;

            // Shrinks the font scale by 0.06 per pass until the table's header row and body fit
            // between the header band and footer, or the scale reaches 0.5. At 0.5 the loop stops
            // even if the rows still overflow, so the output stays one page and rows past the
            // bottom are drawn below the footer area.
            while (true)
            {
                // Every size has a floor. At scale 0.7: padding 5.6, line height 10.5, minimum row
                // 23.8. Starting at 1 in steps of 0.06, the last scale tried is about 0.46, where
                // the floors decide most sizes.
                padding = Math.Max(3, 8 * fontScale);
                textLineHeight = Math.Max(8.5, 15 * fontScale);
                minimumRowHeight = Math.Max(18, 34 * fontScale);
                headerTextHeight = Math.Max(18, 24 * fontScale);
                headerFontSize = Math.Max(7.1, 9.8 * fontScale);
                bodyFontSize = Math.Max(6.6, 10.2 * fontScale);

                // Rows are rebuilt on each pass because text wrapping depends on the body font
                // size.
                tableRows = BuildPdfTableRows(columnWidths, padding, bodyFontSize);
                var totalBodyHeight = tableRows.Sum(row =>
                {
                    // Row height is the larger of the minimum and 2×padding plus lines×line
                    // height. At scale 1, a cell with 3 lines gives 16 + 45 = 61, above the 34
                    // minimum.
                    var maxLines = Math.Max(1, row.Cells.Max(cell => cell.Count));
                    return Math.Max(minimumRowHeight, padding * 2 + maxLines * textLineHeight);
                });

                if (headerTextHeight + totalBodyHeight <= (tableAreaTop - contentBottom) || fontScale <= 0.5)
                {
                    break;
                }

                fontScale -= 0.06;
            }

            var content = new StringBuilder();

            // Branded dark header band
            AppendPdfFilledCell(content, leftMargin, headerBandTop, tableWidth, headerBandHeight, 0.06, 0.09, 0.15);
            // The top argument is the band's bottom edge, so the 3-point accent stripe sits just
            // under the dark band (546 down to 543). Colours are RGB values from 0 to 1.
            AppendPdfFilledCell(content, leftMargin, headerBandBottom, tableWidth, accentStripeHeight, 0.82, 0.09, 0.16);
            // Text is placed by baseline, 26 and 13 points above the band's bottom edge.
            var headerTitleBaseline = headerBandBottom + 26;
            var headerSubBaseline = headerBandBottom + 13;
            AppendPdfText(content, "F2", 15, 28, headerTitleBaseline,
                Localizer.T("GeneratedWeeklyRota").ToUpperInvariant(), (1, 1, 1));
            AppendPdfText(content, "F1", 9, 28, headerSubBaseline,
                Localizer.T("WeekOf", GetWeekRangeLabel()), (0.72, 0.74, 0.82));
            // Text width is never measured, so the right-side labels use fixed offsets from the
            // page width.
            AppendPdfText(content, "F2", 8, pageWidth - 92, headerTitleBaseline,
                "ElnoLor", (0.82, 0.09, 0.16));
            AppendPdfText(content, "F1", 7, pageWidth - 109, headerSubBaseline,
                "shiftplanner.example", (0.50, 0.52, 0.62));

            // Table header row
            var currentTop = tableAreaTop;
            // One label for the staff column, then one per weekday, matching the entries in
            // columnWidths.
            var headerLabels = new List<string> { Localizer.T("StaffMember") }
                .Concat(WeekDays.Select(Localizer.T))
                .ToList();
            AppendPdfHeaderRow(content, leftMargin, currentTop, headerTextHeight, columnWidths, headerLabels, headerFontSize);
            currentTop -= headerTextHeight;

            // No rows notice when table is empty
            if (!tableRows.Any())
            {
                // An empty table gets one full-width notice row, 28 points tall, with its text
                // baseline 18 points below the row top.
                AppendPdfFilledCell(content, leftMargin, currentTop, tableWidth, 28, 0.97, 0.97, 0.99);
                AppendPdfBorderedCell(content, leftMargin, currentTop, tableWidth, 28, 0.5, (0.78, 0.79, 0.83));
                AppendPdfText(content, "F1", 10, 26, currentTop - 18, Localizer.T("NoRotaRowsToExport"), (0.40, 0.42, 0.50));
                currentTop -= 28;
            }

            // Data rows
            var rowIndex = 0;
            foreach (var row in tableRows)
            {
                var maxLines = Math.Max(1, row.Cells.Max(cell => cell.Count));
                var rowHeight = Math.Max(minimumRowHeight, padding * 2 + maxLines * textLineHeight);
                // Even and odd rows alternate shading. Unfilled rows use a red tint instead and
                // get no accent stripe.
                var isAlternateRow = rowIndex % 2 == 1;
                var currentLeft = leftMargin;

                for (var columnIndex = 0; columnIndex < row.Cells.Count; columnIndex++)
                {
                    var colWidth = columnWidths[columnIndex];

                    // Background fill
                    if (row.IsUnfilled)
                    {
                        AppendPdfFilledCell(content, currentLeft, currentTop, colWidth, rowHeight, 0.99, 0.93, 0.93);
                    }
                    else if (isAlternateRow)
                    {
                        AppendPdfFilledCell(content, currentLeft, currentTop, colWidth, rowHeight, 0.97, 0.97, 0.99);
                    }

                    // Accent stripe on staff column
                    if (columnIndex == 0 && !row.IsUnfilled)
                    {
                        AppendPdfFilledCell(content, currentLeft, currentTop, 3, rowHeight, 0.82, 0.09, 0.16);
                    }

                    // Cell borders
                    var borderColor = row.IsUnfilled
                        ? (0.72, 0.12, 0.12)
                        : (0.78, 0.79, 0.83);
                    AppendPdfBorderedCell(content, currentLeft, currentTop, colWidth, rowHeight, 0.5, borderColor);

                    // Cell text
                    var textLeft = columnIndex == 0 ? currentLeft + 8 : currentLeft + 4;
                    // The first baseline sits one padding plus the font size (plus 0.4) below the
                    // cell top. Each further line is one line height lower.
                    var textTop = currentTop - padding - (bodyFontSize + 0.4);
                    var textColor = row.IsUnfilled ? (0.55, 0.04, 0.04) : (0.10, 0.10, 0.13);
                    foreach (var line in row.Cells[columnIndex])
                    {
                        AppendPdfText(content, "F1", bodyFontSize, textLeft, textTop, line, textColor);
                        textTop -= textLineHeight;
                    }

                    currentLeft += colWidth;
                }

                currentTop -= rowHeight;
                rowIndex++;
            }

            // Footer divider line
            content.AppendLine("q");
            content.AppendLine("0.80 0.81 0.84 RG");
            content.AppendLine("0.5 w");
            content.AppendLine($"{PdfNumber(18)} {PdfNumber(footerLineY)} m {PdfNumber(pageWidth - 18)} {PdfNumber(footerLineY)} l S");
            content.AppendLine("Q");

            // The footer font has a floor of 7 points, so it stays readable at the smallest scale.
            var footerFontSize = Math.Max(7, 8.5 * fontScale);
            const double footerTextY = 23; // below the divider line

            // Footer left: brand + website
            AppendPdfText(content, "F2", footerFontSize, 18, footerTextY, "ElnoLor", (0.82, 0.09, 0.16));
            AppendPdfText(content, "F1", footerFontSize - 0.5, 58, footerTextY, "• shiftplanner.example", (0.48, 0.50, 0.58));

            // Footer right: page number
            AppendPdfText(content, "F1", footerFontSize, pageWidth - 50, footerTextY,
                Localizer.T("PageNumber", 1), (0.48, 0.50, 0.58));

            // All content goes into one stream, so the output is a single page, which is why the
            // page number is fixed at 1.
            return BuildPdfDocument(new List<string> { content.ToString() }, pageWidth, pageHeight);
        }

        private static string EscapePdfText(string text)
        {
            // Backslashes are escaped first so the ones added for parentheses are not doubled.
            // Unescaped parentheses would end a PDF literal string early.
            return text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        private List<PdfTableRow> BuildPdfTableRows(List<double> columnWidths, double padding, double bodyFontSize)
        {
            var rows = new List<PdfTableRow>();
            // Character width is estimated as 0.54 of the font size, never below 3.35, because
            // wrapping uses no font metrics.
            var bodyCharWidth = Math.Max(3.35, bodyFontSize * 0.54);

            foreach (var staffName in GetDisplayedStaffNames())
            {
                var row = new List<List<string>>
                {
                    WrapPdfCellText(GetPdfDisplayStaffName(staffName), columnWidths[0], padding, bodyCharWidth)
                };

                foreach (var day in WeekDays)
                {
                    var rangesForDay = GetRowsForStaffAndDay(staffName, day)
                        .Select(FormatTimeRange)
                        .ToList();

                    var displayLines = rangesForDay.Count == 0
                        ? new List<string> { "-" }
                        : rangesForDay.SelectMany(range => WrapPdfCellText(range, columnWidths[1], padding, bodyCharWidth)).ToList();

                    row.Add(displayLines);
                }

                rows.Add(new PdfTableRow
                {
                    IsUnfilled = string.Equals(staffName, "Unfilled", StringComparison.OrdinalIgnoreCase),
                    Cells = row
                });
            }

            return rows;
        }

        private string GetPdfDisplayStaffName(string staffName)
        {
            // Only the unfilled placeholder is localized; real staff names are printed as stored.
            return string.Equals(staffName, "Unfilled", StringComparison.OrdinalIgnoreCase)
                ? Localizer.T("Unfilled")
                : staffName;
        }
    }
}
