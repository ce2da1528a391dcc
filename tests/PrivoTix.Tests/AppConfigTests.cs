/*
 * Checks how the API base URL is read from TALROVEL_API_BASE_URL. The value is trimmed of spaces
 * and of its trailing slash, and a blank value is ignored. The previous value of the variable is
 * restored afterwards.
 */
using PrivoTix.Config;
using Xunit;

namespace PrivoTix.Tests;

public class AppConfigTests
{
    [Fact]
    public void EnvironmentWinsTrimmedAndBlankFallsThrough()
    {
        var saved = Environment.GetEnvironmentVariable("TALROVEL_API_BASE_URL");
        try
        {
            Environment.SetEnvironmentVariable("TALROVEL_API_BASE_URL", " http://127.0.0.1:5080/ ");
            // Both the spaces and the trailing slash are removed, so paths can be appended
            // directly.
            Assert.Equal("http://127.0.0.1:5080", AppConfig.TalrovelApiBaseUrl);

            // Blank falls through to the settings file, which the test run does not have.
            Environment.SetEnvironmentVariable("TALROVEL_API_BASE_URL", "   ");
            Assert.Throws<InvalidOperationException>(() => AppConfig.TalrovelApiBaseUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TALROVEL_API_BASE_URL", saved);
        }
    }
}
