/*
 * Holds the rota generator page's state: two storage key strings and flags for publishing, edit
 * mode, dialogs, unsaved changes and a held navigation target.
 */
using System.Text.Json;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ElnoLor.Scheduling;

namespace ElnoLor.Components.Pages;

public partial class RotaGenerator : LocalizedComponentBase
{
    private const string WeeklyRotaStorageKey = "generatedRotasByWeek";
    private const string LegacyRotaStorageKey = "generatedRotaRows";
    private bool isPublishing = false;
    private bool isEditMode = false;
    private bool showUnassignedStaffModal = false;
    private bool showUnsavedNavigationModal = false;
    private bool hasUnsavedRotaChanges = false;
    private bool allowNextInternalNavigation = false;
    private string? pendingNavigationTarget;
    /// <summary>
    /// These three fields and the callback below together describe one confirm dialog.
    /// </summary>
    private bool showConfirmModal = false;
    private string? confirmModalConfirmText;
    private bool confirmModalDangerous = false;
    /// <summary>
    /// The callback is nullable, so it may be unset.
    /// </summary>
    private Func<Task>? confirmModalAction;
}
