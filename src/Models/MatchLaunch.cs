/*
 * Answer of enter-match: the deep link that opens the match.
 */
namespace PrivoTix.Models;

public record MatchLaunch(string DeepLink);
