using System.Collections.Concurrent;
using System.Web;
using PrivoTix.Services;

namespace PrivoTix.Tests;

/// <summary>
/// Plays the Windows protocol handler and the player's browser: a sign-in page it is sent to is
/// filled in as <paramref name="displayName"/> (or cancelled), and every URI is kept in Opened.
/// </summary>
public class FakeDeepLinkLauncher(string displayName, bool installed = true) : IDeepLinkLauncher
{
    public bool CancelSignIn { get; set; }

    public ConcurrentQueue<string> Opened { get; } = new();

    public bool IsProtocolAvailable(string scheme) => installed;

    public bool IsProtocolRunning(string scheme) => false;

    public void Open(string uri)
    {
        Opened.Enqueue(uri);
        if (uri.Contains("/auth/discord/login"))
            _ = Task.Run(() => SignInAsync(uri));
    }

    private async Task SignInAsync(string loginUrl)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["redirect_uri"] = HttpUtility.ParseQueryString(new Uri(loginUrl).Query)["redirect_uri"]!,
            ["displayName"] = displayName,
            ["discordTag"] = displayName.ToLowerInvariant() + "#1234",
            ["action"] = CancelSignIn ? "cancel" : "login",
        });
        // Follows the redirect to the launcher's loopback callback, as a browser does.
        using var browser = new HttpClient();
        await browser.PostAsync(loginUrl, form);
    }
}
