// Stand-in for the app's back-end server: everything it knows, kept in memory.
using System.Security.Cryptography;
using System.Text;

namespace ElnoLorApi;

public sealed class Business
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Name { get; init; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>Billing answers unpaid unless a test's own call sets this.</summary>
    public bool SubscriptionActive { get; set; }
}

public sealed class User
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid BusinessId { get; init; }
    public required string Email { get; init; }
    public required string PasswordHash { get; init; }
    public required string Role { get; init; }
    public required string DisplayName { get; init; }
    public string? EmployeeLocalId { get; init; }
}

public sealed record Session(Guid UserId, DateTimeOffset ExpiresAt);

public sealed class PtoRequest
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid BusinessId { get; init; }
    public required string EmployeeLocalId { get; init; }
    public required string EmployeeName { get; init; }
    public required string StartDate { get; init; }
    public required string EndDate { get; init; }
    public string? Reason { get; init; }
    public string Status { get; set; } = "pending";
    public DateTimeOffset RequestedAt { get; init; }
}

public sealed record RotaRow(string Day, string? EmployeeID, string? StaffName, string? Role, string StartTime, string EndTime);

public sealed record PublishedRota(DateTimeOffset PublishedAt, List<RotaRow> Rows);

/// <summary>
/// Businesses, users, tokens, leave requests and published rotas. Callers lock on the store.
/// </summary>
public sealed class Store(TimeProvider clock)
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);

    public Dictionary<Guid, Business> Businesses { get; } = new();
    public Dictionary<Guid, User> Users { get; } = new();
    public Dictionary<string, Session> AccessTokens { get; } = new();
    public Dictionary<string, Guid> RefreshTokens { get; } = new();
    public Dictionary<Guid, PtoRequest> PtoRequests { get; } = new();
    /// <summary>Published rotas per business, by week start.</summary>
    public Dictionary<Guid, Dictionary<string, PublishedRota>> Rotas { get; } = new();

    public DateTimeOffset Now => clock.GetUtcNow();

    public static string Hash(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ElnoLor:" + password)));

    public User? FindByEmail(string email) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public object IssueTokens(User user)
    {
        var access = NewToken();
        var refresh = NewToken();
        var expiresAt = Now + AccessTokenLifetime;
        AccessTokens[access] = new Session(user.Id, expiresAt);
        RefreshTokens[refresh] = user.Id;
        return new
        {
            accessToken = access,
            refreshToken = refresh,
            expiresAt,
            role = user.Role,
            businessId = user.BusinessId,
            employeeLocalId = user.EmployeeLocalId
        };
    }

    /// <summary>The user behind a bearer token that has not expired, or null.</summary>
    public User? Authenticate(string? authorization)
    {
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;
        return AccessTokens.TryGetValue(authorization["Bearer ".Length..], out var session)
            && session.ExpiresAt > Now
            && Users.TryGetValue(session.UserId, out var user)
            ? user
            : null;
    }

    public void RemoveUser(Guid userId)
    {
        Users.Remove(userId);
        foreach (var token in AccessTokens.Where(t => t.Value.UserId == userId).Select(t => t.Key).ToList())
            AccessTokens.Remove(token);
        foreach (var token in RefreshTokens.Where(t => t.Value == userId).Select(t => t.Key).ToList())
            RefreshTokens.Remove(token);
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
