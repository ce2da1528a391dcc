/*
 * Heartbeat answer: seconds until the next beat, the active match and any hold.
 */
namespace PrivoTix.Models;

public record LauncherHeartbeat(int IntervalSeconds, string? ActiveMatchId, string? LauncherHold);
