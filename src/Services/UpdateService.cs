using System.Net.Http;
using PrivoTix.Config;
using Velopack;

namespace PrivoTix.Services;

/// <summary>
/// Self-update through Velopack, and the minimum version the TALROVEL API still accepts.
/// </summary>
public class UpdateService
{
    // Null when no update feed is configured.
    private readonly UpdateManager? _manager;

    public UpdateService()
    {
        if (AppConfig.UpdateFeedUrl is { } feed)
            _manager = new UpdateManager(feed);
    }

    public bool CanSelfUpdate => _manager?.IsInstalled == true;

    /// <summary>Never throws: any failure gives <see cref="UpdateOutcome.Failed"/>.</summary>
    public async Task<UpdateOutcome> UpdateAsync(Action<int> onProgress)
    {
        if (!CanSelfUpdate)
            return UpdateOutcome.UpToDate;

        try
        {
            var update = await _manager!.CheckForUpdatesAsync();
            if (update == null)
                return UpdateOutcome.UpToDate;

            await _manager.DownloadUpdatesAsync(update, onProgress);
            _manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
            return UpdateOutcome.Restarting;
        }
        catch
        {
            return UpdateOutcome.Failed;
        }
    }

    /// <summary>Null when the server sets none or cannot be reached, so the launcher is not blocked.</summary>
    public async Task<string?> GetMinVersionAsync()
    {
        try
        {
            var answer = await MatchLaunchService.SendAsync<MinVersionAnswer>(HttpMethod.Get, "/launcher/min-version", null);
            return answer?.MinVersion;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Compares by version numbers (1.0.9 is older than 1.0.10); an unreadable version is not older.</summary>
    public static bool IsOlderThan(string current, string minimum) =>
        Version.TryParse(current, out var have) &&
        Version.TryParse(minimum, out var need) &&
        have < need;

    private record MinVersionAnswer(string? MinVersion);
}
