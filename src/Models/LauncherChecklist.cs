/*
 * Checklist sent with each heartbeat: anticheat installed and its client open.
 */
namespace PrivoTix.Models;

public record LauncherChecklist(bool AnticheatInstalled, bool AnticheatClientOpen);
