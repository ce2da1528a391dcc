/*
 * Sign-in result: the access token paired with the player it belongs to.
 */
namespace PrivoTix.Models;

public record AuthResult(string AccessToken, UserSession User);
