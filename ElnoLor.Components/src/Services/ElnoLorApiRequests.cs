using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace ElnoLor.Services;

/// <summary>The signed-in calls to the server that the services share.</summary>
internal static class ElnoLorApiRequests
{
    /// <summary>Sends a request with the signed-in user's token; null when signed out.</summary>
    public static async Task<HttpResponseMessage?> SendAuthorizedAsync(this IHttpClientFactory httpFactory, IAuthService auth, HttpMethod method, string path, HttpContent? content = null)
    {
        var token = await auth.GetAccessTokenAsync();
        if (token is null)
            return null;
        var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await httpFactory.CreateClient("ElnoLorApi").SendAsync(request);
    }

    /// <summary>The JSON body, or null when the server answered with something else.</summary>
    public static async Task<T?> ReadJsonOrDefaultAsync<T>(this HttpResponseMessage response) =>
        response.Content.Headers.ContentType?.MediaType == "application/json"
            ? await response.Content.ReadFromJsonAsync<T>()
            : default;
}
