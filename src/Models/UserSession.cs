/*
 * Player shown after sign-in: display name and Discord tag from /auth/me.
 */
namespace PrivoTix.Models;

public record UserSession(string DisplayName, string DiscordTag);
