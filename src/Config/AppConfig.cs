using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace PrivoTix.Config;

/// <summary>
/// Central configuration for the launcher.
/// Priority: environment variable → appsettings.json (next to exe) → hardcoded default (production).
/// </summary>
public static class AppConfig
{
    /// <summary>Versão do assembly sem o metadata de build (ex.: "1.0.129").</summary>
    public static string LauncherVersion { get; } =
        (Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "0.0.0")
        .Split('+')[0];

    // Loaded once at first access; null = file absent or parse error.
    private static readonly Lazy<JsonElement?> _settings = new(LoadSettings);

    /// <summary>
    /// No default exists for the API base URL, so reading this property throws when neither source
    /// sets it.
    /// </summary>
    public static string TalrovelApiBaseUrl =>
        Resolve("TALROVEL_API_BASE_URL", "talrovelApiBaseUrl")
        ?? throw new InvalidOperationException("TALROVEL API base URL não configurada (TALROVEL_API_BASE_URL ou appsettings.json).");

    /// <summary>Download URL for the BlackSecurity client.</summary>
    public static string BlackSecurityDownloadUrl =>
        Resolve("BLACKSECURITY_DOWNLOAD_URL", "blackSecurityDownloadUrl")
        ?? "https://updates.blacksecurity.ac/releases/BlackSecurity.Client-0.1.64-win-x64-single-exe.rar";

    /// <summary>
    /// The shipped default is used only when neither the environment variable nor the settings file
    /// supplies a slug.
    /// </summary>
    public static string BlackSecurityOrgSlug =>
        Resolve("BLACKSECURITY_ORG_SLUG", "blackSecurityOrgSlug")
        ?? "talrovel";

    /// <summary>Update feed URL for the launcher; null when not configured.</summary>
    public static string? UpdateFeedUrl =>
        Resolve("TALROVEL_UPDATE_FEED_URL", "updateFeedUrl");

    public static string LauncherDownloadUrl =>
        Resolve("PRIVOTIX_DOWNLOAD_URL", "launcherDownloadUrl")
        ?? "https://www.gamehub.example/launcher";

    /// <summary>
    /// Null when unset; there is no default.
    /// </summary>
    public static string? LoginDoneUrl =>
        Resolve("TALROVEL_LOGIN_DONE_URL", "loginDoneUrl");

    // ── helpers ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Resolves a config value: env var first, then appsettings.json key.
    /// Returns null when neither is set.
    /// </summary>
    private static string? Resolve(string envKey, string jsonKey)
    {
        // Environment values win over the settings file, but a blank or whitespace-only variable
        // is treated as unset and falls through.
        var env = Environment.GetEnvironmentVariable(envKey);
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim().TrimEnd('/');

        // A non-string JSON value makes GetString throw, and an empty string counts as unset.
        if (_settings.Value is { } root &&
            root.TryGetProperty(jsonKey, out var prop) &&
            prop.GetString() is { Length: > 0 } val)
        {
            return val.TrimEnd('/');
        }

        return null;
    }

    private static JsonElement? LoadSettings()
    {
        // The file is looked up beside the executable, not in the current working directory.
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Clone keeps the root usable after the document is disposed by the using.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }
}
