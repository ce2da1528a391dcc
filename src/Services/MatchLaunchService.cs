/*
 * Wraps each launcher call of the TALROVEL API in one typed method. All of them, and AuthService's
 * /auth/me, go through SendAsync. It joins the configured base URL and the path, adds the Bearer
 * token, sends any body as JSON and turns error answers into LauncherApiException.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using PrivoTix.Config;
using PrivoTix.Models;

namespace PrivoTix.Services;

/// <summary>
/// The match entry calls of the TALROVEL API, against <see cref="AppConfig.TalrovelApiBaseUrl"/>.
/// </summary>
public class MatchLaunchService : IMatchLaunchService
{
    /// <summary>
    /// One HttpClient is shared by every call and every instance.
    /// </summary>
    private static readonly HttpClient Http = new();

    public Task<LauncherMe?> GetMeAsync(string accessToken) =>
        SendAsync<LauncherMe>(HttpMethod.Get, "/launcher/me", accessToken);

    /// <summary>
    /// The answer, if any, is discarded; the caller learns of success only because no exception was
    /// thrown.
    /// </summary>
    public Task LinkBlackSecurityAsync(string accessToken, string linkCode) =>
        SendAsync<object>(HttpMethod.Post, "/launcher/link", accessToken,
            new { linkCode, orgSlug = AppConfig.BlackSecurityOrgSlug });

    public Task<MatchLaunch?> RequestEnterMatchAsync(string accessToken) =>
        SendAsync<MatchLaunch>(HttpMethod.Post, "/launcher/enter-match", accessToken);

    public Task<AcStatus?> GetAcStatusAsync(string accessToken) =>
        SendAsync<AcStatus>(HttpMethod.Get, "/launcher/ac-status", accessToken);

    public Task<LauncherHeartbeat?> SendHeartbeatAsync(string accessToken, string? enteredMatchId, LauncherChecklist checklist) =>
        SendAsync<LauncherHeartbeat>(HttpMethod.Post, "/launcher/heartbeat", accessToken, new { enteredMatchId, checklist });

    /// <summary>
    /// Sends one call, with the Bearer token when there is one; a non-2xx answer throws
    /// <see cref="LauncherApiException"/> with the server's code and message.
    /// </summary>
    internal static async Task<T?> SendAsync<T>(HttpMethod method, string path, string? accessToken, object? body = null)
    {
        // This is plain concatenation, so a base URL ending in a slash would give a double slash
        // before the path.
        using var request = new HttpRequestMessage(method, AppConfig.TalrovelApiBaseUrl + path);
        if (accessToken != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body != null)
            request.Content = JsonContent.Create(body);

        using var response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadFromJsonAsync<ApiError>();
            throw new LauncherApiException(error!.Code, error.Message);
        }

        // A 204 answer gives default, which is null for these record types. Any other 2xx body is
        // read as JSON into T with web defaults, so camelCase names such as deepLink fill
        // DeepLink.
        return response.StatusCode == HttpStatusCode.NoContent
            ? default
            : await response.Content.ReadFromJsonAsync<T>();
    }

    private record ApiError(string Code, string Message);
}
