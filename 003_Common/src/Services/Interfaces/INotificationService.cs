/*
 * Registers the device for push notifications under an account, with an optional handle, and
 * unregisters it.
 */
using System.Threading.Tasks;

namespace Common.Services.Interfaces
{
    public interface INotificationService
    {
        Task<bool> RegisterAsync(DeviceRegistration deviceRegistration, string account, string handle = null);

        Task UnregisterAsync();
    }
}
