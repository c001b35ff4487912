/*
 * Works out whether the app is unlocked, from a local test override, from the billing server's
 * subscription answer or, failing both, from a trial counted from the business's creation date in
 * the auth profile. Every public call ends by building a fresh snapshot, so callers always get the
 * status as it stands after their action. The override flag and the last billing message are
 * per-instance state that every later snapshot carries.
 */
using System.Net.Http.Json;
using Microsoft.Maui.ApplicationModel;

namespace ElnoLor.Services;

public enum EntitlementStatus
{
    Trial,
    Active,
    Expired
}

public enum SubscriptionTier
{
    Monthly,
    Yearly
}

public sealed record EntitlementSnapshot(
    EntitlementStatus Status,
    int TrialDaysRemaining,
    bool AllowLocalTestActivation,
    bool IsLocalTestOverride,
    string? LastMessage);

public sealed record EntitlementResult(EntitlementSnapshot Snapshot, string? Message);

public interface IEntitlementService
{
    event Action? StateChanged;

    Task<EntitlementSnapshot> GetSnapshotAsync();
    Task<EntitlementResult> PurchaseSubscriptionAsync(SubscriptionTier tier);
    Task<EntitlementResult> ActivateLocalTestSubscriptionAsync();
    Task<EntitlementResult> DeactivateLocalTestSubscriptionAsync();
}

/// <summary>
/// A 7-day trial from the business's creation, then active only while billing says a subscription
/// is. The local test unlock works only where the constructing code allows it; the program's own
/// registration never does.
/// </summary>
public class EntitlementService(IAuthService auth, IHttpClientFactory httpFactory, bool allowLocalTestActivation = false) : IEntitlementService
{
    private const int TrialDays = 7;

    private bool isLocalTestOverride;
    private string? lastMessage;

    public event Action? StateChanged;

    public async Task<EntitlementSnapshot> GetSnapshotAsync()
    {
        // The override is checked first, so no billing request is sent while it is on. A reported
        // active subscription also reports zero trial days.
        if (isLocalTestOverride || await IsSubscriptionActiveAsync())
            return Snapshot(EntitlementStatus.Active, 0);

        var createdAt = (await auth.GetProfileAsync()).BusinessCreatedAt;
        // Remaining days are rounded up and floored at zero: created 2.5 days ago leaves 4.5 days,
        // reported as 5. With no creation date the trial counts as already over.
        var daysLeft = createdAt is null
            ? 0
            : Math.Max(0, (int)Math.Ceiling((createdAt.Value.AddDays(TrialDays) - DateTimeOffset.UtcNow).TotalDays));
        return Snapshot(daysLeft > 0 ? EntitlementStatus.Trial : EntitlementStatus.Expired, daysLeft);
    }

    public async Task<EntitlementResult> PurchaseSubscriptionAsync(SubscriptionTier tier)
    {
        // The tier is sent by its enum name, "Monthly" or "Yearly".
        var response = await httpFactory.SendAuthorizedAsync(auth, HttpMethod.Post, "stripe/checkout", JsonContent.Create(new { tier = tier.ToString() }));
        var body = response is null ? null : await response.ReadJsonOrDefaultAsync<BillingAnswer>();
        if (response is { IsSuccessStatusCode: true } && body?.Url is { } url)
        {
            // Only the checkout page is opened here. The returned snapshot stays non-active until
            // the billing server itself reports the subscription.
            await Launcher.OpenAsync(url);
            lastMessage = null;
        }
        else
        {
            // This message stays in every later snapshot until a purchase attempt succeeds.
            lastMessage = body?.Message ?? "The subscription could not be started.";
        }
        return new EntitlementResult(await GetSnapshotAsync(), lastMessage);
    }

    public Task<EntitlementResult> ActivateLocalTestSubscriptionAsync() => SetLocalTestOverrideAsync(true);

    public Task<EntitlementResult> DeactivateLocalTestSubscriptionAsync() => SetLocalTestOverrideAsync(false);

    private async Task<EntitlementResult> SetLocalTestOverrideAsync(bool on)
    {
        // When the constructor disallows it, the call does nothing and raises no event, yet still
        // returns the current snapshot.
        if (allowLocalTestActivation)
        {
            isLocalTestOverride = on;
            StateChanged?.Invoke();
        }
        return new EntitlementResult(await GetSnapshotAsync(), null);
    }

    private EntitlementSnapshot Snapshot(EntitlementStatus status, int trialDaysRemaining) =>
        new(status, trialDaysRemaining, allowLocalTestActivation, isLocalTestOverride, lastMessage);

    private async Task<bool> IsSubscriptionActiveAsync()
    {
        var response = await httpFactory.SendAuthorizedAsync(auth, HttpMethod.Get, "stripe/subscription");
        // A missing response, an error status, an unreadable body or an Active that is null or
        // false all count as not subscribed.
        return response is { IsSuccessStatusCode: true } && (await response.ReadJsonOrDefaultAsync<BillingAnswer>())?.Active == true;
    }

    /// <summary>
    /// One shape serves both billing endpoints: the status check reads Active, and checkout reads
    /// Url and Message.
    /// </summary>
    private sealed record BillingAnswer(bool? Active, string? Url, string? Message);
}
