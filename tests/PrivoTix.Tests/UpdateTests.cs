/*
 * Checks the launcher's minimum-version gate. UpdateViewModel with UpdateService blocks behind an
 * overlay when the server's minimum is above this version. It stays open when there is no minimum
 * or no server.
 */
using PrivoTix.Services;
using PrivoTix.ViewModels;
using Xunit;

namespace PrivoTix.Tests;

public class UpdateTests
{
    [Fact]
    public async Task AMinimumAboveThisVersionBlocksAndSendsToTheSite()
    {
        using var stub = new StubServer("--minVersion=99.0.0");
        var update = new UpdateViewModel(new UpdateService());

        await update.RunAsync();

        Assert.True(update.IsBlocked);
        Assert.True(update.IsOverlayVisible);
        Assert.Equal("ATUALIZAÇÃO OBRIGATÓRIA", update.Title);
        Assert.True(update.CanDownloadManually);
        Assert.Contains("Baixe a versão mais recente no site", update.Detail);
    }

    [Fact]
    public async Task NoMinimumOrNoServerDoesNotBlock()
    {
        using (new StubServer())
        {
            var update = new UpdateViewModel(new UpdateService());
            await update.RunAsync();
            Assert.False(update.IsOverlayVisible);
        }

        try
        {
            // Port 1 on loopback is used as an unreachable server; the failed check must not
            // block. The variable is cleared afterwards.
            Environment.SetEnvironmentVariable("TALROVEL_API_BASE_URL", "http://127.0.0.1:1");
            var unreachable = new UpdateViewModel(new UpdateService());
            await unreachable.RunAsync();
            Assert.False(unreachable.IsBlocked);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TALROVEL_API_BASE_URL", null);
        }
    }

    [Fact]
    public void VersionsCompareByTheirNumbers()
    {
        // Version parts compare as numbers: 9 is below 10 in the third part, even though as text
        // "1.0.10" sorts before "1.0.9".
        Assert.True(UpdateService.IsOlderThan("1.0.9", "1.0.10"));
        Assert.False(UpdateService.IsOlderThan("1.0.10", "1.0.9"));
        Assert.False(UpdateService.IsOlderThan("1.0.10", "1.0.10"));
        // A minimum that is not a version, such as "nova", does not count as newer.
        Assert.False(UpdateService.IsOlderThan("1.0.0", "nova"));
    }
}
