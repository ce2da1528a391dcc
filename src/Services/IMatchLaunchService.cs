using System.Threading.Tasks;
using PrivoTix.Models;

namespace PrivoTix.Services;

/// <summary>
/// Encapsulates the API calls needed for the match entry flow.
/// </summary>
public interface IMatchLaunchService
{
    /// <summary>Returns the player's BlackSecurity binding.</summary>
    Task<LauncherMe?> GetMeAsync(string accessToken);

    /// <summary>Persists the link-code the player typed (linka o client com a conta TALROVEL).</summary>
    Task LinkBlackSecurityAsync(string accessToken, string linkCode);

    /// <summary>Requests entry into a match.</summary>
    Task<MatchLaunch?> RequestEnterMatchAsync(string accessToken);

    /// <summary>Aggregate "pode entrar?" report shown by the launcher UI.</summary>
    Task<AcStatus?> GetAcStatusAsync(string accessToken);

    /// <summary>
    /// Keepalive that sends the full checklist.
    /// </summary>
    Task<LauncherHeartbeat?> SendHeartbeatAsync(string accessToken, string? enteredMatchId, LauncherChecklist checklist);
}
