/*
 * Keeps the signed-in session (tokens, expiry, role, business and employee ids) in browser local
 * storage under one key, and calls the server's auth and business endpoints through the named HTTP
 * client. Login and both registrations share one path: post the details, store the returned
 * session, raise the state event. Every token read goes through GetAccessTokenAsync, which renews
 * a token near expiry. Renewals are serialized by a semaphore so that each refresh token is posted
 * once. Calls that need authorization go through SendAuthorizedAsync with this service passed in,
 * and their answers are reduced to an AuthResult.
 */
using System.Net.Http.Json;
using Blazored.LocalStorage;

namespace ElnoLor.Services;

/// <summary>
/// Success results always carry a null message. Failures carry either the server's message or text
/// built from the status code.
/// </summary>
public sealed record AuthResult(bool Success, string? Message);

public sealed class EmployeeAccountInfo
{
    public string UserId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string EmployeeLocalId { get; set; } = "";
}

public sealed class UserProfile
{
    public string Email { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public DateTimeOffset? BusinessCreatedAt { get; set; }
}

public interface IAuthService
{
    /// <summary>Raised on sign-in, registration, sign-out and business deletion; never on a token refresh.</summary>
    event Action? AuthStateChanged;

    Task<bool> IsAuthenticatedAsync();
    Task<string?> GetRoleAsync();
    /// <summary>The access token, renewed first when it has expired; null when signed out.</summary>
    Task<string?> GetAccessTokenAsync();
    Task<string?> GetEmployeeLocalIdAsync();
    Task<string?> GetBusinessIdAsync();
    Task<UserProfile> GetProfileAsync();
    Task<List<EmployeeAccountInfo>> GetEmployeeAccountsAsync();
    Task<AuthResult> RevokeEmployeeAccountAsync(string userId);
    Task<AuthResult> DeleteBusinessAsync();
    Task<AuthResult> LoginAsync(string email, string password);
    Task<AuthResult> RegisterBusinessAsync(string businessName, string email, string password);
    Task<AuthResult> RegisterEmployeeAsync(string businessId, string employeeLocalId, string displayName, string email, string password);
    Task<bool> TryRefreshTokenAsync();
    Task LogoutAsync();
}

/// <summary>
/// Signs in against the server's auth calls and keeps the session in local storage, so a reload
/// stays signed in.
/// </summary>
public class AuthService(IHttpClientFactory httpFactory, ILocalStorageService localStorage) : IAuthService
{
    private const string SessionStorageKey = "authSession";

    private readonly SemaphoreSlim renewal = new(1, 1);

    /// <summary>
    /// Read straight from the sign-in and refresh answers and stored unchanged, so its property
    /// names must match the server's JSON.
    /// </summary>
    private sealed record Session(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, string Role, string BusinessId, string? EmployeeLocalId);

    public event Action? AuthStateChanged;

    /// <summary>
    /// An expired session whose renewal fails counts as signed out, and that renewal also removes
    /// it from storage.
    /// </summary>
    public async Task<bool> IsAuthenticatedAsync() => await GetAccessTokenAsync() is not null;

    /// <summary>
    /// These readers skip the expiry check, so they still return values from a stored session whose
    /// token has run out.
    /// </summary>
    public async Task<string?> GetRoleAsync() => (await LoadSessionAsync())?.Role;

    public async Task<string?> GetEmployeeLocalIdAsync() => (await LoadSessionAsync())?.EmployeeLocalId;

    public async Task<string?> GetBusinessIdAsync() => (await LoadSessionAsync())?.BusinessId;

    public async Task<string?> GetAccessTokenAsync()
    {
        var session = await LoadSessionAsync();
        if (session is null)
            return null;
        // A 30-second margin renews early. With an expiry of 12:00:00 and a current time of
        // 11:59:45, the token is renewed rather than returned.
        if (session.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
            return session.AccessToken;
        // Storage is read again because a successful renewal has just replaced the session there.
        return await TryRefreshTokenAsync() ? (await LoadSessionAsync())!.AccessToken : null;
    }

    public async Task<bool> TryRefreshTokenAsync()
    {
        // The token is captured before waiting. A different token found after the wait shows that
        // another caller already renewed.
        var refreshToken = (await LoadSessionAsync())?.RefreshToken;
        // One renewal at a time: each refresh token can be spent only once.
        await renewal.WaitAsync();
        try
        {
            var session = await LoadSessionAsync();
            if (session is null)
                return false;
            // A renewal that ran while this call waited has stored a new session already.
            if (session.RefreshToken != refreshToken)
                return true;
            var response = await httpFactory.CreateClient("ElnoLorApi").PostAsJsonAsync("auth/refresh", new { refreshToken = session.RefreshToken });
            if (!response.IsSuccessStatusCode)
            {
                // The refresh token is spent or revoked: the session is over.
                await localStorage.RemoveItemAsync(SessionStorageKey);
                return false;
            }
            // The whole stored session is replaced, so the role and ids come from the server's
            // latest answer too.
            await localStorage.SetItemAsync(SessionStorageKey, await response.Content.ReadFromJsonAsync<Session>());
            return true;
        }
        finally
        {
            renewal.Release();
        }
    }

    public async Task<UserProfile> GetProfileAsync()
    {
        // Any failure, including a null response when signed out, yields an empty profile instead
        // of an error.
        var response = await SendAsync(HttpMethod.Get, "auth/me");
        return response is { IsSuccessStatusCode: true }
            ? (await response.Content.ReadFromJsonAsync<UserProfile>())!
            : new UserProfile();
    }

    public async Task<List<EmployeeAccountInfo>> GetEmployeeAccountsAsync()
    {
        var response = await SendAsync(HttpMethod.Get, "business/employees");
        // As with the profile, failure is indistinguishable from a business with no employee
        // accounts.
        return response is { IsSuccessStatusCode: true }
            ? (await response.Content.ReadFromJsonAsync<List<EmployeeAccountInfo>>())!
            : new List<EmployeeAccountInfo>();
    }

    public async Task<AuthResult> RevokeEmployeeAccountAsync(string userId) =>
        await ResultOfAsync(await SendAsync(HttpMethod.Delete, $"business/employees/{Uri.EscapeDataString(userId)}"));

    public async Task<AuthResult> DeleteBusinessAsync()
    {
        var result = await ResultOfAsync(await SendAsync(HttpMethod.Delete, "business"));
        // Local sign-out happens only after the server confirms the deletion.
        if (result.Success)
            await LogoutAsync();
        return result;
    }

    public Task<AuthResult> LoginAsync(string email, string password) =>
        SignInAsync("auth/login", new { email, password });

    public Task<AuthResult> RegisterBusinessAsync(string businessName, string email, string password) =>
        SignInAsync("auth/register-business", new { businessName, email, password });

    public Task<AuthResult> RegisterEmployeeAsync(string businessId, string employeeLocalId, string displayName, string email, string password) =>
        SignInAsync("auth/register-employee", new { businessId, employeeLocalId, displayName, email, password });

    public async Task LogoutAsync()
    {
        await localStorage.RemoveItemAsync(SessionStorageKey);
        // Subscribers run after the key is removed, so they see a signed-out state.
        AuthStateChanged?.Invoke();
    }

    private async Task<AuthResult> SignInAsync(string path, object body)
    {
        var response = await httpFactory.CreateClient("ElnoLorApi").PostAsJsonAsync(path, body);
        // A success result leaves the body unread, so the session can still be read from it below.
        var result = await ResultOfAsync(response);
        if (result.Success)
        {
            await localStorage.SetItemAsync(SessionStorageKey, await response.Content.ReadFromJsonAsync<Session>());
            AuthStateChanged?.Invoke();
        }
        return result;
    }

    private Task<HttpResponseMessage?> SendAsync(HttpMethod method, string path) =>
        httpFactory.SendAuthorizedAsync(this, method, path);

    /// <summary>
    /// A null response means no token could be had. For example, a 404 whose body has no message
    /// yields "The server answered 404 Not Found."
    /// </summary>
    private static async Task<AuthResult> ResultOfAsync(HttpResponseMessage? response)
    {
        if (response is null)
            return new AuthResult(false, "You are not signed in.");
        if (response.IsSuccessStatusCode)
            return new AuthResult(true, null);
        var error = await response.ReadJsonOrDefaultAsync<ServerMessage>();
        return new AuthResult(false, error?.Message ?? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
    }

    private sealed record ServerMessage(string? Message);

    /// <summary>
    /// Yields null when nothing is stored under the key.
    /// </summary>
    private async Task<Session?> LoadSessionAsync() => await localStorage.GetItemAsync<Session>(SessionStorageKey);
}
