using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using PrivoTix.Config;
using PrivoTix.Services;
using PrivoTix.ViewModels;
using Xunit;

namespace PrivoTix.Tests;

/// <summary>
/// The player's jobs through MainViewModel's commands, with the real services against the stand-in.
/// </summary>
public class PlayerJobTests
{
    private static MainViewModel Launcher(FakeDeepLinkLauncher deepLink) =>
        new(new AuthService(deepLink), new MatchLaunchService(), deepLink, new UpdateViewModel(new UpdateService()));

    /// <summary>
    /// Polls every 50 ms up to 200 times, about ten seconds, then asserts. A condition that never
    /// comes true therefore fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private static async Task LinkAsync(StubServer stub, MainViewModel launcher)
    {
        // Each code from /stub/link-codes works only once, so a fresh one is fetched for every
        // link.
        var answer = await (await stub.Http.PostAsync("/stub/link-codes", null)).Content.ReadFromJsonAsync<JsonElement>();
        launcher.LinkCode = answer.GetProperty("linkCode").GetString()!;
        await launcher.LinkCommand.ExecuteAsync();
    }

    [Fact]
    public async Task SignInShowsThePlayerSignOutClearsItAndCancelShowsTheError()
    {
        using var stub = new StubServer();
        var launcher = Launcher(new FakeDeepLinkLauncher("Ana"));

        await launcher.LoginCommand.ExecuteAsync();
        // The footer joins the display name and the Discord tag with a middle dot.
        Assert.Equal("Ana · ana#1234", launcher.AuthFooterText);
        Assert.Equal("Ana", launcher.Home.DisplayName);

        await launcher.LogoutCommand.ExecuteAsync();
        Assert.Equal("não autenticado", launcher.AuthFooterText);

        // A sign-in that the fake cancels leaves the launcher signed out and showing an error.
        var cancelled = Launcher(new FakeDeepLinkLauncher("Bia") { CancelSignIn = true });
        await cancelled.LoginCommand.ExecuteAsync();
        Assert.True(cancelled.IsLoggedOut);
        Assert.True(cancelled.HasLoginError);
    }

    [Fact]
    public async Task LinkWithACodeAndShowTheServersRefusal()
    {
        using var stub = new StubServer();
        var launcher = Launcher(new FakeDeepLinkLauncher("Caio"));
        await launcher.LoginCommand.ExecuteAsync();
        Assert.False(launcher.IsBlackSecurityLinked);

        await LinkAsync(stub, launcher);
        Assert.True(launcher.IsBlackSecurityLinked);
        Assert.Equal("Conta vinculada ao BlackSecurity.", launcher.LaunchFeedback);

        // A code that was never issued is refused, and the server's message is shown exactly as
        // sent.
        launcher.LinkCode = "ZZZZZZZZ";
        await launcher.LinkCommand.ExecuteAsync();
        Assert.Equal("Código de vínculo inválido ou já usado.", launcher.LaunchFeedback);

        // The link is the server's: a new sign-in reads it back.
        var again = Launcher(new FakeDeepLinkLauncher("Caio"));
        await again.LoginCommand.ExecuteAsync();
        Assert.True(again.IsBlackSecurityLinked);
    }

    [Fact]
    public async Task HeartbeatHoldsTheLauncherOpenAndReportsTheChecklist()
    {
        // A one-second heartbeat lets Until see the hold well within its ten-second limit.
        using var stub = new StubServer("--heartbeatSeconds=1");
        var launcher = Launcher(new FakeDeepLinkLauncher("Duda"));
        await launcher.LoginCommand.ExecuteAsync();
        Assert.False(launcher.MustKeepLauncherOpen);

        await stub.Http.PostAsJsonAsync("/stub/players/Duda/match", new { launcherHold = "QUEUE" });
        await Until(() => launcher.MustKeepLauncherOpen);
        Assert.Equal("BUSCANDO PARTIDA", launcher.KeepOpenTitle);

        var player = await stub.Http.GetFromJsonAsync<JsonElement>("/stub/players/Duda");
        Assert.True(player.GetProperty("checklist").GetProperty("anticheatInstalled").GetBoolean());
        await launcher.LogoutCommand.ExecuteAsync();
    }

    [Fact]
    public async Task AnActiveMatchOpensTheDeepLinkAndWaitsForTheAnticheat()
    {
        using var stub = new StubServer("--heartbeatSeconds=1");
        var deepLink = new FakeDeepLinkLauncher("Eva");
        var launcher = Launcher(deepLink);
        await launcher.LoginCommand.ExecuteAsync();

        // Not linked yet: the heartbeat enters the match on its own and shows the server's refusal.
        await stub.Http.PostAsJsonAsync("/stub/players/Eva/match", new { activeMatchId = "M1" });
        await Until(() => launcher.EnterButtonText == "TENTAR NOVAMENTE");
        Assert.Equal("Vincule sua conta ao BlackSecurity antes de entrar.", launcher.LaunchFeedback);

        await LinkAsync(stub, launcher);
        // This is not awaited yet: the command waits for the anticheat, which ReadyAsync supplies.
        var entering = launcher.EnterMatchCommand.ExecuteAsync();
        await ReadyAsync("M1", 1);
        await entering;
        Assert.Equal("Anticheat ativo. Pode entrar na partida.", launcher.LaunchFeedback);

        // M2 starts while the player reopens the anticheat, so the heartbeat leaves it to the
        // button; once entered by hand, the next heartbeat does not enter it again.
        entering = launcher.EnterMatchCommand.ExecuteAsync();
        // M2 is set only after the second M1 deep link has opened, so it starts while the
        // anticheat is being reopened.
        await Until(() => deepLink.Opened.Count(uri => uri.StartsWith("blacksecurity://join?match=M1&")) == 2);
        await stub.Http.PostAsJsonAsync("/stub/players/Eva/match", new { activeMatchId = "M2" });
        // Two seconds cover about two one-second heartbeats, neither of which may enter M2.
        await Task.Delay(2000);
        await ReadyAsync("M1", 2);
        await entering;
        Assert.Equal("ENTRAR NA PARTIDA", launcher.EnterButtonText);
        entering = launcher.EnterMatchCommand.ExecuteAsync();
        await ReadyAsync("M2", 1);
        await entering;
        Assert.Equal("REABRIR ANTICHEAT", launcher.EnterButtonText);
        await Task.Delay(2000);
        // Exactly one M2 deep link after two more seconds shows the heartbeat did not enter M2
        // again.
        Assert.Single(deepLink.Opened, uri => uri.StartsWith("blacksecurity://join?match=M2&"));
        await launcher.LogoutCommand.ExecuteAsync();

        // The opened argument is how many times the match's deep link must have been opened. The
        // trailing & keeps M1 from matching a longer ID such as M10. Each enter-match issues a new
        // ticket, so the last blacksecurity URI is the one confirmed to /stub/anticheat.
        async Task ReadyAsync(string match, int opened)
        {
            await Until(() => deepLink.Opened.Count(uri => uri.StartsWith($"blacksecurity://join?match={match}&")) == opened);
            var ticket = HttpUtility.ParseQueryString(new Uri(deepLink.Opened.Last(uri => uri.StartsWith("blacksecurity://"))).Query)["ticket"];
            await stub.Http.PostAsync($"/stub/anticheat?ticket={ticket}", null);
        }
    }

    [Fact]
    public async Task WithoutBlackSecurityEnterAndRepairOpenTheDownloadOnce()
    {
        using var stub = new StubServer();
        var deepLink = new FakeDeepLinkLauncher("Fabi", installed: false);
        var launcher = Launcher(deepLink);
        await launcher.LoginCommand.ExecuteAsync();
        Assert.Equal("INSTALAR BLACKSECURITY", launcher.EnterButtonText);

        await launcher.EnterMatchCommand.ExecuteAsync();
        Assert.Equal(AppConfig.BlackSecurityDownloadUrl, deepLink.Opened.Last());
        Assert.StartsWith("Baixando o BlackSecurity", launcher.Home.LaunchFeedback);

        await launcher.Home.RepairCommand.ExecuteAsync();
        // Repair after the download has opened does not open it a second time.
        Assert.Single(deepLink.Opened, AppConfig.BlackSecurityDownloadUrl);
        Assert.StartsWith("Instale o BlackSecurity", launcher.Home.LaunchFeedback);
        await launcher.LogoutCommand.ExecuteAsync();
    }
}
