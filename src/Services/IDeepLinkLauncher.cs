namespace PrivoTix.Services;

/// <summary>
/// Abstracts the OS protocol handler so a URI scheme can be checked and opened through one seam.
/// </summary>
public interface IDeepLinkLauncher
{
    /// <summary>
    /// Returns true when there is a registered protocol handler for <paramref name="scheme"/>.
    /// </summary>
    bool IsProtocolAvailable(string scheme);

    /// <summary>
    /// Returns true when a process handling <paramref name="scheme"/> is currently running.
    /// </summary>
    bool IsProtocolRunning(string scheme);

    /// <summary>
    /// Opens the URI via the OS protocol handler.
    /// </summary>
    void Open(string uri);
}
