/*
 * Builds rota PDFs by hand and supports the rota editing screen. WrapPdfCellText fits text to
 * cells, and the Append* helpers write PDF drawing operators into a StringBuilder for each page.
 * BuildPdfDocument then wraps those page strings into a complete PDF with a cross-reference table.
 * The editing members share generatedRows, staffList, rotaWeekStartDate, isEditMode and
 * hasUnsavedRotaChanges: every row edit sets the unsaved flag, and switching weeks asks for
 * confirmation while it is set. The remaining helpers answer allocation questions such as
 * availability, preferred day targets, start and end times, and role coverage from the staff
 * records and the daily target settings.
 */
using System.Globalization;
using System.Text;
using Blazored.LocalStorage;
using DayRequirements.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using ElnoLor.Scheduling;
using ElnoLor.Services;
using StaffInput.Models;

namespace ElnoLor.Components.Pages
{
    public partial class RotaGenerator : LocalizedComponentBase
    {
        /// <summary>
        /// Wraps by character count rather than measured glyph width. The line limit is max(6,
        /// floor((cellWidth - 2*padding - 6) / approxCharacterWidth)), so a 100-wide cell with
        /// padding 4 and width 5 gives floor(86/5) = 17, and a very narrow cell still gets 6.
        /// </summary>
        private static List<string> WrapPdfCellText(string text, double cellWidth, double padding, double approxCharacterWidth)
        {
            // Blank or null input becomes "-" so every cell draws something.
            var sanitizedText = string.IsNullOrWhiteSpace(text) ? "-" : text.Trim();
            var maximumCharactersPerLine = Math.Max(6, (int)Math.Floor((cellWidth - (padding * 2) - 6) / approxCharacterWidth));
            var wrappedLines = new List<string>();

            // Each newline-separated paragraph wraps on its own, and empty lines are dropped.
            foreach (var paragraph in sanitizedText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (paragraph.Length <= maximumCharactersPerLine)
                {
                    wrappedLines.Add(paragraph);
                    continue;
                }

                var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    wrappedLines.Add(paragraph.Substring(0, Math.Min(paragraph.Length, maximumCharactersPerLine)));
                    continue;
                }

                var currentLine = new StringBuilder();
                foreach (var word in words)
                {
                    // Builds the candidate line with its joining space so the length test includes
                    // the separator.
                    var test = currentLine.Length == 0 ? word : $"{currentLine} {word}";
                    if (test.Length <= maximumCharactersPerLine)
                    {
                        if (currentLine.Length > 0)
                            currentLine.Append(' ');
                        currentLine.Append(word);
                        continue;
                    }

                    // The word did not fit, so the line built so far is flushed before the word is
                    // placed.
                    if (currentLine.Length > 0)
                    {
                        wrappedLines.Add(currentLine.ToString());
                        currentLine.Clear();
                    }

                    // A single word longer than a line is cut to limit-1 characters plus "~" and
                    // the rest is discarded; with a limit of 6, "Supervisor" becomes "Super~".
                    // Nothing carries over to the next line.
                    if (word.Length > maximumCharactersPerLine)
                    {
                        wrappedLines.Add(word.Substring(0, maximumCharactersPerLine - 1) + "~");
                    }
                    else
                    {
                        // The word fits on an empty line, so it starts the next line.
                        currentLine.Append(word);
                    }
                }

                if (currentLine.Length > 0)
                    wrappedLines.Add(currentLine.ToString());
            }

            if (!wrappedLines.Any())
                return new List<string> { "-" };

            return wrappedLines;
        }

        /// <summary>
        /// Object numbers are fixed: 1 is the catalog, 2 the page tree, 3 and 4 the fonts, and page
        /// i uses 5+2i for its page and 6+2i for its content stream. With 2 pages that gives
        /// objects 5 to 8, so offsets has 9 slots and slot 0 stands for the free xref entry.
        /// </summary>
        private static byte[] BuildPdfDocument(List<string> pageContents, double pageWidth, double pageHeight)
        {
            var encoding = GetPdfTextEncoding();
            using var stream = new MemoryStream();

            // A fresh writer per call, with leaveOpen, keeps the MemoryStream usable. Flushing
            // makes stream.Position exact before the next offset is recorded.
            void WriteAscii(string text)
            {
                using var writer = new StreamWriter(stream, encoding, leaveOpen: true);
                writer.Write(text);
                writer.Flush();
            }

            var fontRegularObject = 3;
            var fontBoldObject = 4;
            var firstPageObject = 5;
            var pageCount = pageContents.Count;
            var totalObjectCount = 4 + (pageCount * 2);
            var offsets = new long[totalObjectCount + 1];

            void WriteObject(int number, string body)
            {
                // Records the byte offset where the object header starts, which the xref table
                // needs.
                offsets[number] = stream.Position;
                WriteAscii($"{number} 0 obj\n{body}\nendobj\n");
            }

            WriteAscii("%PDF-1.4\n");

            WriteObject(1, "<< /Type /Catalog /Pages 2 0 R >>");
            var pageRefs = string.Join(" ", Enumerable.Range(0, pageCount).Select(index => $"{firstPageObject + (index * 2)} 0 R"));
            WriteObject(2, $"<< /Type /Pages /Count {pageCount} /Kids [{pageRefs}] >>");
            // These are the standard Type1 fonts and are not embedded. Pages expose them as F1 and
            // F2, the names AppendPdfText receives.
            WriteObject(fontRegularObject, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            WriteObject(fontBoldObject, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>");

            for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                var pageObject = firstPageObject + (pageIndex * 2);
                var contentObject = pageObject + 1;
                // /Length must be the byte count of the encoded content, so the same encoding is
                // used here as for writing.
                var contentBytes = encoding.GetBytes(pageContents[pageIndex]);

                WriteObject(pageObject,
                    $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PdfNumber(pageWidth)} {PdfNumber(pageHeight)}] " +
                    $"/Resources << /Font << /F1 {fontRegularObject} 0 R /F2 {fontBoldObject} 0 R >> >> /Contents {contentObject} 0 R >>");

                // The content object is written by hand because its raw bytes must sit between the
                // stream and endstream keywords.
                offsets[contentObject] = stream.Position;
                WriteAscii($"{contentObject} 0 obj\n<< /Length {contentBytes.Length} >>\nstream\n");
                stream.Write(contentBytes, 0, contentBytes.Length);
                WriteAscii("\nendstream\nendobj\n");
            }

            // startxref must hold the byte position where the "xref" keyword begins.
            var xrefPosition = stream.Position;
            WriteAscii($"xref\n0 {offsets.Length}\n");
            // Each xref entry is exactly 20 bytes. This first one is the free head of object 0
            // with generation 65535.
            WriteAscii("0000000000 65535 f \n");
            for (var i = 1; i < offsets.Length; i++)
            {
                // Offsets are zero-padded to ten digits, as the fixed-width entry format requires.
                WriteAscii($"{offsets[i]:0000000000} 00000 n \n");
            }

            WriteAscii($"trailer\n<< /Size {offsets.Length} /Root 1 0 R >>\nstartxref\n{xrefPosition}\n%%EOF");
            return stream.ToArray();
        }

        /// <summary>
        /// Latin1 has no preamble and maps each character up to U+00FF to one byte, so the text
        /// written and the byte offsets agree. Characters beyond that range cannot be written as
        /// themselves.
        /// </summary>
        private static Encoding GetPdfTextEncoding() => Encoding.Latin1;

        /// <summary>
        /// Walks left to right, advancing x by each width. labels must have at least as many
        /// entries as widths. PDF y grows upward, so yTop - height is the cell's lower-left corner.
        /// The fill is wrapped in q/Q so the dark fill colour does not leak. The text baseline sits
        /// max(11, height-9) below the top: 15 for a 24-high cell, 11 for a 16-high one.
        /// </summary>
        private static void AppendPdfHeaderRow(StringBuilder builder, double xStart, double yTop, double height, IReadOnlyList<double> widths, IReadOnlyList<string> labels, double headerFontSize)
        {
            var x = xStart;
            for (var i = 0; i < widths.Count; i++)
            {
                var cellWidth = widths[i];
                var y = yTop - height;
                builder.AppendLine("q");
                builder.AppendLine("0.13 0.17 0.28 rg");
                builder.AppendLine($"{PdfNumber(x)} {PdfNumber(y)} {PdfNumber(cellWidth)} {PdfNumber(height)} re f");
                builder.AppendLine("Q");
                AppendPdfBorderedCell(builder, x, yTop, cellWidth, height, 0.5, (0.2, 0.25, 0.4));

                // Draw header text clearly visible on dark header
                AppendPdfText(builder, "F2", headerFontSize, x + 5, yTop - Math.Max(11, height - 9), labels[i], (1, 1, 1));
                x += cellWidth;
            }
        }

        /// <summary>
        /// Sets the stroke colour and width, strokes one segment, then resets the stroke colour to
        /// black. The line width is left as set.
        /// </summary>
        private static void AppendPdfLine(StringBuilder builder, double x1, double y1, double x2, double y2, double lineWidth, (double r, double g, double b) color)
        {
            builder.AppendLine($"{PdfNumber(color.r)} {PdfNumber(color.g)} {PdfNumber(color.b)} RG");
            builder.AppendLine($"{PdfNumber(lineWidth)} w");
            builder.AppendLine($"{PdfNumber(x1)} {PdfNumber(y1)} m {PdfNumber(x2)} {PdfNumber(y2)} l S");
            builder.AppendLine("0 0 0 RG");
        }

        /// <summary>
        /// Draws an outline only. Without strokeColor the current stroke colour is used; with one,
        /// the stroke colour is reset to black afterwards.
        /// </summary>
        private static void AppendPdfBorderedCell(StringBuilder builder, double x, double yTop, double width, double height, double lineWidth, (double r, double g, double b)? strokeColor = null)
        {
            var y = yTop - height;
            if (strokeColor.HasValue)
            {
                builder.AppendLine($"{PdfNumber(strokeColor.Value.r)} {PdfNumber(strokeColor.Value.g)} {PdfNumber(strokeColor.Value.b)} RG");
            }
            builder.AppendLine($"{PdfNumber(lineWidth)} w");
            builder.AppendLine($"{PdfNumber(x)} {PdfNumber(y)} {PdfNumber(width)} {PdfNumber(height)} re S");
            if (strokeColor.HasValue)
            {
                builder.AppendLine("0 0 0 RG");
            }
        }

        /// <summary>
        /// Fills without a border, and q/Q restores the previous fill colour.
        /// </summary>
        private static void AppendPdfFilledCell(StringBuilder builder, double x, double yTop, double width, double height, double red, double green, double blue)
        {
            var y = yTop - height;
            builder.AppendLine("q");
            builder.AppendLine($"{PdfNumber(red)} {PdfNumber(green)} {PdfNumber(blue)} rg");
            builder.AppendLine($"{PdfNumber(x)} {PdfNumber(y)} {PdfNumber(width)} {PdfNumber(height)} re f");
            builder.AppendLine("Q");
        }

        /// <summary>
        /// Tm places the text at an absolute position. The optional fill colour is set outside any
        /// q/Q and so stays in effect after ET for later text and fills until changed.
        /// </summary>
        private static void AppendPdfText(StringBuilder builder, string fontName, double size, double x, double y, string text, (double r, double g, double b)? color = null)
        {
            builder.AppendLine("BT");
            builder.AppendLine($"/{fontName} {PdfNumber(size)} Tf");
            if (color.HasValue)
            {
                builder.AppendLine($"{PdfNumber(color.Value.r)} {PdfNumber(color.Value.g)} {PdfNumber(color.Value.b)} rg");
            }
            builder.AppendLine($"1 0 0 1 {PdfNumber(x)} {PdfNumber(y)} Tm");
            builder.AppendLine($"({EscapePdfText(text)}) Tj");
            builder.AppendLine("ET");
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point, which PDF needs, and the format trims
        /// to at most two decimals: 3.14159 becomes "3.14" and 10.0 becomes "10".
        /// </summary>
        private static string PdfNumber(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Input that does not parse as yyyy-MM-dd only triggers a re-render and leaves the week
        /// unchanged. Picking the current week does nothing. The picked date is used as given and
        /// is not moved to a Monday here.
        /// </summary>
        private Task OnWeekDateChanged(ChangeEventArgs e)
        {
            if (!TryParseIsoDate(e?.Value?.ToString(), out var pickedDate))
            {
                StateHasChanged();
                return Task.CompletedTask;
            }

            if (pickedDate == rotaWeekStartDate)
            {
                return Task.CompletedTask;
            }

            // With unsaved edits, the switch runs only from the confirmation callback, so
            // cancelling keeps the current week and its edits.
            if (hasUnsavedRotaChanges)
            {
                RequestConfirmation(
                    Localizer.T("RotaUnsavedChangesTitle"),
                    Localizer.T("RotaSwitchWeekConfirm"),
                    () => ApplyWeekDateChangeAsync(pickedDate),
                    dangerous: true,
                    confirmText: Localizer.T("RotaSwitchWeekConfirmButton"));

                StateHasChanged();
                return Task.CompletedTask;
            }

            return ApplyWeekDateChangeAsync(pickedDate);
        }

        private async Task ApplyWeekDateChangeAsync(DateOnly pickedDate)
        {
            // The date is set before loading because the load works from the selected week; the
            // edit state is reset only after the load finishes.
            rotaWeekStartDate = pickedDate;
            await LoadRotaForSelectedWeek(showStatus: true);

            hasUnsavedRotaChanges = false;
            isEditMode = false;
            showUnassignedStaffModal = false;
            coverageWarnings.Clear();
            unassignedStaffNames.Clear();
            StateHasChanged();
        }

        /// <summary>
        /// Runs only when no weekly rotas are stored yet and legacy rows exist. Those rows are
        /// saved as the currently selected week, and because the weekly list is then non-empty the
        /// migration does not repeat.
        /// </summary>
        private async Task TryMigrateLegacyRotaRowsAsync()
        {
            var weeklyRotas = await localStorage.GetItemAsync<List<StoredWeeklyRota>>(WeeklyRotaStorageKey) ?? [];
            if (weeklyRotas.Any())
                return;

            var legacyRotaRows = await localStorage.GetItemAsync<List<GeneratedRotaRow>>(LegacyRotaStorageKey) ?? [];
            if (!legacyRotaRows.Any())
                return;

            weeklyRotas.Add(new StoredWeeklyRota
            {
                WeekStartIso = rotaWeekStartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Rows = legacyRotaRows.Select(CloneRow).ToList(),
                UpdatedUtc = DateTimeOffset.UtcNow
            });

            await localStorage.SetItemAsync(WeeklyRotaStorageKey, weeklyRotas);
        }

        /// <summary>
        /// Copies fields one by one, so any property added to GeneratedRotaRow must be added here
        /// or it is lost when migrating.
        /// </summary>
        private static GeneratedRotaRow CloneRow(GeneratedRotaRow row)
        {
            return new GeneratedRotaRow
            {
                Day = row.Day,
                EmployeeID = row.EmployeeID,
                StaffName = row.StaffName,
                Role = row.Role,
                StartTime = row.StartTime,
                EndTime = row.EndTime
            };
        }

        private string GetSelectedWeekDisplayLabel()
        {
            // Start plus six days covers the seven-day week. The month names follow the current
            // culture, since no culture is passed.
            var weekEndDate = rotaWeekStartDate.AddDays(6);
            return $"{rotaWeekStartDate:dd MMM yyyy} to {weekEndDate:dd MMM yyyy}";
        }

        /// <summary>
        /// Uses the same ISO format that TryParseIsoDate accepts, so values round-trip through the
        /// date input.
        /// </summary>
        private string WeekStartInputValue => rotaWeekStartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static bool TryParseIsoDate(string? value, out DateOnly date)
        {
            date = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private static DateOnly GetWeekStart(DateOnly date)
        {
            // DayOfWeek runs from Sunday=0 to Saturday=6, and adding 6 modulo 7 makes Monday 0 and
            // Sunday 6. A Wednesday (3) goes back 2 days.
            var daysFromMonday = ((int)date.DayOfWeek + 6) % 7;
            return date.AddDays(-daysFromMonday);
        }

        private void ToggleEditMode()
        {
            isEditMode = !isEditMode;

            // Only entering edit mode normalises rows, so the editors see parseable times; leaving
            // does nothing.
            if (isEditMode)
            {
                NormalizeGeneratedRows();
            }
        }

        private void AddManualRow()
        {
            // A new row starts on the first weekday as "Unfilled" with no EmployeeID. It runs from
            // the opening time to the fallback end.
            generatedRows.Add(new GeneratedRotaRow
            {
                Day = WeekDays[0],
                StaffName = "Unfilled",
                Role = "General",
                StartTime = GetOpeningTimeForDay(WeekDays[0]).ToString("HH:mm"),
                EndTime = GetFallbackEndTime(GetOpeningTimeForDay(WeekDays[0])).ToString("HH:mm")
            });
            hasUnsavedRotaChanges = true;
            isEditMode = true;
        }

        private void RemoveRow(GeneratedRotaRow row)
        {
            generatedRows.Remove(row);
            hasUnsavedRotaChanges = true;
        }

        private IEnumerable<string> GetDisplayedStaffNames()
        {
            // Skips "No staff required" and blank names and lists each name once. "Unfilled" sorts
            // last and the rest alphabetically.
            return generatedRows
                .Where(row => row.StaffName != "No staff required")
                .Select(row => row.StaffName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct()
                .OrderBy(name => name == "Unfilled" ? 1 : 0)
                .ThenBy(name => name);
        }

        private IEnumerable<GeneratedRotaRow> GetRowsForStaffAndDay(string staffName, string day)
        {
            return generatedRows
                .Where(row => row.StaffName == staffName && row.Day == day && row.StaffName != "No staff required")
                .OrderBy(row => TimeOnly.TryParse(row.StartTime, out var startTime) ? startTime : new TimeOnly(0, 0));
        }

        private static string FormatTimeRange(GeneratedRotaRow row)
        {
            // An em dash counts as no time, the same as blank. When only one side is present it is
            // shown alone.
            var hasStart = !string.IsNullOrWhiteSpace(row.StartTime) && row.StartTime != "—";
            var hasEnd = !string.IsNullOrWhiteSpace(row.EndTime) && row.EndTime != "—";

            if (!hasStart && !hasEnd)
                return "—";

            if (hasStart && hasEnd)
                return $"{row.StartTime} - {row.EndTime}";

            return hasStart ? row.StartTime : row.EndTime;
        }

        private IEnumerable<StaffInput.Models.StaffInput> GetSelectableStaffForDay(string day)
        {
            // Sorting descending on the bool puts available staff before the others, then by name.
            return staffList
                .Where(s => s.IsActive)
                .OrderByDescending(s => IsStaffAvailableForDay(s, day))
                .ThenBy(s => s.NewStaffName);
        }

        private string GetStaffOptionLabel(StaffInput.Models.StaffInput staff, string day)
        {
            return IsStaffAvailableForDay(staff, day)
                ? staff.NewStaffName
                : $"{staff.NewStaffName} (outside availability)";
        }

        private void OnRowDayChanged(ChangeEventArgs e, GeneratedRotaRow row)
        {
            // A null value keeps the current day.
            row.Day = e?.Value?.ToString() ?? row.Day;
            hasUnsavedRotaChanges = true;
        }

        private void UpdateAssignedStaff(ChangeEventArgs e, GeneratedRotaRow row)
        {
            // The empty choice is the "Unfilled" option.
            var employeeId = e.Value?.ToString() ?? string.Empty;
            row.EmployeeID = employeeId;
            // An ID not found in staffList is still stored, but the name falls back to "Unfilled".
            row.StaffName = staffList.FirstOrDefault(s => s.EmployeeID == employeeId)?.NewStaffName ?? "Unfilled";
            hasUnsavedRotaChanges = true;
        }

        private void OnRowStartTimeChanged(ChangeEventArgs e, GeneratedRotaRow row)
        {
            // The value is not validated here. NormalizeGeneratedRows fills in unparseable times
            // on the next entry into edit mode.
            row.StartTime = e.Value?.ToString() ?? string.Empty;
            hasUnsavedRotaChanges = true;
        }

        private void OnRowEndTimeChanged(ChangeEventArgs e, GeneratedRotaRow row)
        {
            row.EndTime = e.Value?.ToString() ?? string.Empty;
            hasUnsavedRotaChanges = true;
        }

        /// <summary>
        /// First backfills a missing EmployeeID by exact name match; the first match wins when
        /// names are duplicated. Then, for rows that are not "No staff required" and whose role
        /// does not start with "Holiday", it replaces an unparseable start with the day's opening
        /// time and an unparseable end with the fallback end.
        /// </summary>
        private void NormalizeGeneratedRows()
        {
            foreach (var row in generatedRows)
            {
                if (!string.IsNullOrWhiteSpace(row.StaffName)
                    && row.StaffName != "Unfilled"
                    && row.StaffName != "No staff required"
                    && string.IsNullOrWhiteSpace(row.EmployeeID))
                {
                    row.EmployeeID = staffList.FirstOrDefault(staff => staff.NewStaffName == row.StaffName)?.EmployeeID ?? string.Empty;
                }

                var isHolidayRow = row.Role?.StartsWith("Holiday", StringComparison.OrdinalIgnoreCase) == true;

                if (row.StaffName != "No staff required" && !isHolidayRow)
                {
                    if (!TimeOnly.TryParse(row.StartTime, out var parsedStart))
                    {
                        row.StartTime = GetOpeningTimeForDay(row.Day).ToString("HH:mm");
                    }

                    if (!TimeOnly.TryParse(row.EndTime, out var parsedEnd))
                    {
                        // Parses the start again because it may have just been replaced, so the
                        // end is derived from the final start.
                        var startTime = TimeOnly.TryParse(row.StartTime, out var normalizedStart)
                            ? normalizedStart
                            : GetOpeningTimeForDay(row.Day);
                        row.EndTime = GetFallbackEndTime(startTime).ToString("HH:mm");
                    }
                }
            }
        }

        /// <summary>
        /// Being unavailable this week overrides everything. A true daily flag wins, but a false or
        /// missing one falls through to WorkingDays: Monday=false with WorkingDays "Monday,
        /// Tuesday" still returns true. WorkingDays is matched case-insensitively.
        /// </summary>
        private bool IsStaffAvailableForDay(StaffInput.Models.StaffInput staff, string day)
        {
            if (!staff.IsAvailableThisWeek)
                return false;

            if (staff.DailyAvailability.TryGetValue(day, out var isAvailable) && isAvailable)
                return true;

            if (string.IsNullOrWhiteSpace(staff.WorkingDays))
                return false;

            return staff.WorkingDays
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(savedDay => string.Equals(savedDay, day, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both this and NeedsStartTimeOverride run a full resolution on every call.
        /// </summary>
        private TimeOnly GetAssignedStartTime(StaffInput.Models.StaffInput staff, string day, TimeOnly? requiredByTime = null)
        {
            return ResolveStartTime(staff, day, requiredByTime).StartTime;
        }

        private bool NeedsStartTimeOverride(StaffInput.Models.StaffInput staff, string day, TimeOnly? requiredByTime)
        {
            return ResolveStartTime(staff, day, requiredByTime).WasAdjusted;
        }

        private StartTimeResolution ResolveStartTime(StaffInput.Models.StaffInput staff, string day, TimeOnly? requiredByTime)
        {
            // A preferred start that does not parse is passed to the resolver as null.
            TimeOnly? preferredStartTime = TimeOnly.TryParse(staff.StartTime, out var parsedStartTime)
                ? parsedStartTime
                : null;

            return RotaStartTimeResolver.Resolve(
                preferredStartTime,
                GetOpeningTimeForDay(day),
                GetEarliestStaffTimeForDay(day),
                requiredByTime);
        }

        private TimeOnly? GetEarliestStaffTimeForDay(string day)
        {
            // Returns null when no coverage is configured for the day.
            return dailyCoverageTargets.CoverageByDay.TryGetValue(day, out var coverageRequirement)
                ? coverageRequirement.EarliestStaffTime
                : null;
        }

        private bool HasMetPreferredDaysTarget(StaffInput.Models.StaffInput staff, Dictionary<string, int> assignmentCounts)
        {
            // assignmentCounts must hold an entry for this staff member's EmployeeID, or the
            // indexer throws.
            return assignmentCounts[staff.EmployeeID] >= GetPreferredDaysTarget(staff);
        }

        /// <summary>
        /// Load is assignments divided by the preferred target, so 2 assigned against a target of 4
        /// scores 0.5 and lower scores mean less loaded.
        /// </summary>
        private double GetAllocationLoadScore(StaffInput.Models.StaffInput staff, Dictionary<string, int> assignmentCounts)
        {
            var preferredDays = GetPreferredDaysTarget(staff);
            return preferredDays > 0
                ? (double)assignmentCounts[staff.EmployeeID] / preferredDays
                : assignmentCounts[staff.EmployeeID];
        }

        /// <summary>
        /// Always returns at least 1. A preference of 5 with 3 available days gives 3, a preference
        /// of 0 with 4 available gives 4, and a preference of 2 with no known days gives 2.
        /// </summary>
        private int GetPreferredDaysTarget(StaffInput.Models.StaffInput staff)
        {
            var availableDays = CountAvailableDays(staff);
            if (staff.PreferredDaysPerWeek <= 0)
                return Math.Max(1, availableDays);

            if (availableDays <= 0)
                return Math.Max(1, staff.PreferredDaysPerWeek);

            return Math.Clamp(staff.PreferredDaysPerWeek, 1, availableDays);
        }

        private int CountAvailableDays(StaffInput.Models.StaffInput staff)
        {
            // Any true daily flags take precedence. Otherwise distinct WorkingDays entries are
            // counted case-insensitively, so "Mon, mon, Tue" counts as 2.
            var dailyCount = staff.DailyAvailability?.Count(x => x.Value) ?? 0;
            if (dailyCount > 0)
                return dailyCount;

            if (string.IsNullOrWhiteSpace(staff.WorkingDays))
                return 0;

            return staff.WorkingDays
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        private CoverageRequirement GetCoverageRequirementForDay(string day)
        {
            // A day without settings needs no staff, with the opening time as its required-by
            // time.
            return dailyCoverageTargets.CoverageByDay.TryGetValue(day, out var coverageRequirement)
                ? coverageRequirement
                : new CoverageRequirement
                {
                    RequiredStaff = 0,
                    RequiredByTime = GetOpeningTimeForDay(day)
                };
        }

        private TimeOnly GetAssignedEndTime(StaffInput.Models.StaffInput staff, TimeOnly startTime)
        {
            // The preferred end is used only when it is strictly after the start; anything else
            // falls back.
            if (TimeOnly.TryParse(staff.EndTime, out var preferredEndTime) && preferredEndTime > startTime)
                return preferredEndTime;

            return GetFallbackEndTime(startTime);
        }

        /// <summary>
        /// Uses the latest weekly end time when it is after the start, otherwise start plus 8
        /// hours. TimeOnly.Add wraps past midnight, so 20:00 gives 04:00.
        /// </summary>
        private TimeOnly GetFallbackEndTime(TimeOnly startTime)
        {
            if (weeklyEndTimes.EndTimes.Any())
            {
                var latestEnd = weeklyEndTimes.EndTimes.OrderByDescending(time => time).First();
                if (latestEnd > startTime)
                    return latestEnd;
            }

            return startTime.Add(TimeSpan.FromHours(8));
        }

        private TimeOnly GetOpeningTimeForDay(string day)
        {
            // Days without a configured opening time default to 09:00.
            return dailyOpeningTimes.StartTimesByDay.TryGetValue(day, out var openingTime)
                ? openingTime
                : new TimeOnly(9, 0);
        }

        private bool StaffMatchesAnyRequirement(StaffInput.Models.StaffInput staff, IEnumerable<string> roles)
        {
            // Reuses the counting rule with a one-member collection, so the manager rule applies
            // here too.
            return roles.Any(role => CountStaffCoveringRole(role, [staff]) > 0);
        }

        private bool StaffHasRole(StaffInput.Models.StaffInput staff, string role)
        {
            // Both sides are normalised and compared case-insensitively, and a role that
            // normalises to blank matches nothing.
            var normalizedRole = NormalizeRoleName(role);
            if (string.IsNullOrWhiteSpace(normalizedRole))
                return false;

            return staff.JobRoles.Any(job =>
                string.Equals(NormalizeRoleName(job), normalizedRole, StringComparison.OrdinalIgnoreCase));
        }

        private int CountStaffCoveringRole(string role, IEnumerable<StaffInput.Models.StaffInput> staff)
        {
            // A manager counts for the "Manager" role even without it in JobRoles.
            return staff.Count(s =>
                (s.IsManager && string.Equals(role, "Manager", StringComparison.OrdinalIgnoreCase))
                || StaffHasRole(s, role));
        }
    }
}
