using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// This computer's licence seat and its usage session.
    /// </summary>
    public interface IDeviceSessionService
    {
        DeviceActivation? Activation { get; }
        /// <summary>
        /// The server's code when the seat could not be taken, such as device_limit_reached.
        /// </summary>
        string? ActivationError { get; }
        Task StartAsync(CancellationToken ct = default);
        Task StopAsync(CancellationToken ct = default);
    }

    /// <summary>
    /// Usage tracking while licensed; <see cref="DeviceSessionService"/> opens and keeps the usage
    /// session.
    /// </summary>
    public interface IUsageTrackingService
    {
    }
}
