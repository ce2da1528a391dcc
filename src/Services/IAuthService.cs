using System.Threading.Tasks;
using PrivoTix.Models;

namespace PrivoTix.Services;

/// <summary>
/// Drives the player login flow.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Null signals that no login result was produced.
    /// </summary>
    Task<AuthResult?> LoginAsync();
}
