/*
 * Answer of /launcher/me: whether the account is already linked.
 */
namespace PrivoTix.Models;

public record LauncherMe(bool Linked);
