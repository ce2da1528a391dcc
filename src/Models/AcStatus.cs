/*
 * Answer of the ac-status call: whether the anticheat reports ready.
 */
namespace PrivoTix.Models;

public record AcStatus(bool AcReady);
