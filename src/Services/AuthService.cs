/*
 * Signs the player in through the browser. A loopback HttpListener on a free port receives the
 * redirect that carries the access token. The token is then checked against /auth/me before it is
 * returned. LoginAsync drives the whole flow: FreePort supplies the port, and AnswerBrowser closes
 * the browser's request before the token is judged.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using PrivoTix.Config;
using PrivoTix.Models;

namespace PrivoTix.Services;

/// <summary>
/// Discord sign-in through the TALROVEL API: the browser comes back to a loopback listener with
/// the access token.
/// </summary>
public class AuthService : IAuthService
{
    private static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(3);

    private readonly IDeepLinkLauncher _browser;

    public AuthService(IDeepLinkLauncher browser)
    {
        _browser = browser;
    }

    public async Task<AuthResult?> LoginAsync()
    {
        var redirectUri = $"http://127.0.0.1:{FreePort()}/callback/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        _browser.Open($"{AppConfig.TalrovelApiBaseUrl}/auth/discord/login?redirect_uri={Uri.EscapeDataString(redirectUri)}");

        var callback = listener.GetContextAsync();
        // Only the first request is taken. If none arrives within three minutes, the result is
        // null and the using disposes the listener.
        if (await Task.WhenAny(callback, Task.Delay(CallbackTimeout)) != callback)
            return null;

        var context = await callback;
        var token = context.Request.QueryString["token"];
        // The browser is answered before the token check, so a callback without a token still gets
        // a page.
        AnswerBrowser(context.Response);

        if (string.IsNullOrEmpty(token))
            return null;

        // A non-2xx answer throws LauncherApiException from SendAsync instead of returning null.
        var user = await MatchLaunchService.SendAsync<UserSession>(HttpMethod.Get, "/auth/me", token);
        return user == null ? null : new AuthResult(token, user);
    }

    private static void AnswerBrowser(HttpListenerResponse response)
    {
        if (AppConfig.LoginDoneUrl is { } done)
        {
            response.Redirect(done);
        }
        else
        {
            var page = Encoding.UTF8.GetBytes("<html><body><p>Pode fechar esta aba e voltar ao launcher da TALROVEL.</p></body></html>");
            response.ContentType = "text/html; charset=utf-8";
            response.OutputStream.Write(page);
        }
        response.Close();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
