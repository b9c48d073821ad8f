/*
 * Typed Rust status and player-list queries plus raw commands; each result may be null.
 */
using MeltaVel.Server.Detector.Core.Models;
namespace MeltaVel.Server.Detector.Core.Services;
public interface IRConService
{
    Task<RustStatusResponse?> GetStatusAsync();
    Task<RustPlayerListResponse?> GetPlayerListAsync();
    Task<string?> SendCommandAsync(string command);
}
