/*
 * Defines the three possible outcomes of an update attempt: current, restarting, or failed.
 */
namespace PrivoTix.Services;

public enum UpdateOutcome
{
    UpToDate,
    Restarting,
    Failed
}
