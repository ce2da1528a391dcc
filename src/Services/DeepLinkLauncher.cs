using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PrivoTix.Services;

public class DeepLinkLauncher : IDeepLinkLauncher
{
    public bool IsProtocolAvailable(string scheme)
    {
        using var root = Registry.ClassesRoot.OpenSubKey(scheme);
        // Windows treats a ClassesRoot key as a URL protocol only when it has a "URL Protocol"
        // value.
        if (root?.GetValue("URL Protocol") == null)
            return false;

        // Detection has to resolve to a binary that actually exists, or the
        // launcher reports the anticheat as installed and then fails the moment
        // it tries to open it.
        using var command = root.OpenSubKey(@"shell\open\command");
        var value = command?.GetValue(null) as string;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var executable = ExecutableFrom(value);
        // A command whose executable cannot be parsed still counts as installed; only a parsed
        // path that is missing fails.
        return executable == null || File.Exists(executable);
    }

    public bool IsProtocolRunning(string scheme)
    {
        using var root = Registry.ClassesRoot.OpenSubKey(scheme);
        using var command = root?.OpenSubKey(@"shell\open\command");
        var value = command?.GetValue(null) as string;
        // The running check starts from the registered command's executable, so it is false
        // whenever that cannot be resolved.
        if (value == null)
            return false;

        var executable = ExecutableFrom(value);
        if (executable == null)
            return false;

        var name = Path.GetFileNameWithoutExtension(executable);
        if (string.IsNullOrWhiteSpace(name))
            return false;

        try
        {
            // Matched by file name only, so any process with the same name counts as running.
            return Process.GetProcessesByName(name).Any();
        }
        catch
        {
            return false;
        }
    }

    public void Open(string uri)
    {
        var psi = new ProcessStartInfo(uri) { UseShellExecute = true };
        // The started process is not tracked; the handle is disposed right away.
        Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Pulls the executable path off the front of a shell command line. A
    /// quoted path can contain spaces, so it is read up to its closing quote
    /// rather than up to the first space.
    /// </summary>
    private static string? ExecutableFrom(string command)
    {
        var trimmed = command.TrimStart();

        if (trimmed.StartsWith('"'))
        {
            var close = trimmed.IndexOf('"', 1);
            // An empty or unclosed quote such as "" or "abc gives null.
            return close > 1 ? trimmed.Substring(1, close - 1) : null;
        }

        // An unquoted path is cut at the first space, e.g. C:\bs.exe %1 gives C:\bs.exe.
        var space = trimmed.IndexOf(' ');
        var whole = space < 0 ? trimmed : trimmed.Substring(0, space);
        return whole.Length > 0 ? whole : null;
    }
}
