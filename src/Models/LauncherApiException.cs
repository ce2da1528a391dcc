namespace PrivoTix.Models;

/// <summary>
/// An error answer from the TALROVEL API; Message is the server's text, shown to the player as is.
/// </summary>
public class LauncherApiException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
