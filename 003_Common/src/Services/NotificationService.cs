/*
 * Keeps one notification-hub registration id cached in local storage under a single key, asks the
 * communication service for a new id only when none is stored, and sends the device registration
 * against that id. Registration retries once when the server answers Gone, by clearing the cached
 * id and fetching a fresh one. Unregistering removes the stored id only when the service reports
 * success, so a failed attempt can be repeated later.
 */
using System.Net;
using System.Threading.Tasks;
using Common.Model;
using Common.Services.Interfaces;

namespace Common.Services
{
    public class NotificationService : INotificationService
    {
        private const string RegistrationIdStorageKey = "HubRegistrationId";
        private readonly ICommunicationService _communicationService;
        private readonly IStorageService _storage;

        public NotificationService(ICommunicationService communicationService, IStorageService storage)
        {
            _communicationService = communicationService;
            _storage = storage;
        }

        /// <summary>
        /// Returns true only when the last update answers Accepted. If the service gives no id on
        /// either attempt, the result is false. For example, Gone then Accepted gives true, but
        /// Gone twice gives false because there is no further retry.
        /// </summary>
        public async Task<bool> RegisterAsync(DeviceRegistration deviceRegistration, string account, string handle = null)
        {
            var hubId = await RetrieveRegistrationIdOrRequestNewOneAsync(account, handle);

            if (hubId == null)
                return false;

            var registrationResult = await _communicationService.UpdateNotificationsRegistrationAsync(hubId, deviceRegistration);
            // The id must be cleared first. Otherwise the next lookup would return the same stale
            // cached id instead of asking the service for a new one.
            if (registrationResult == HttpStatusCode.Gone)
            {
                ClearCurrentRegistrationFromStorage();
                hubId = await RetrieveRegistrationIdOrRequestNewOneAsync(account, handle);

                if (hubId == null)
                    return false;

                registrationResult = await _communicationService.UpdateNotificationsRegistrationAsync(hubId, deviceRegistration);
            }

            if (registrationResult != HttpStatusCode.Accepted)
                return false;

            return true;
        }

        public async Task UnregisterAsync()
        {
            var currentRegistration = GetCurrentRegistrationFromStorage();
            if (currentRegistration != null)
                await UnregisterAsync(currentRegistration);
        }

        /// <summary>
        /// A new id is written to storage before it is returned, so later calls reuse it. A null id
        /// from the service is never stored.
        /// </summary>
        private async Task<string> RetrieveRegistrationIdOrRequestNewOneAsync(string account, string handle = null)
        {
            var currentRegistration = GetCurrentRegistrationFromStorage();

            if (currentRegistration == null)
            {
                var hubId = await _communicationService.GetNotificationsRegistrationIdAsync(handle);

                if (hubId == null)
                    return null;

                currentRegistration = new NotificationRegistration { RegistrationId = hubId };
                StoreCurrentRegistration(currentRegistration);
            }
            return currentRegistration.RegistrationId;
        }

        private async Task<bool> UnregisterAsync(NotificationRegistration currentRegistration)
        {
            var result = await _communicationService.UnregisterNotifications(currentRegistration.RegistrationId);

            // On failure the key is left in place, so a later UnregisterAsync call tries again
            // with the same id.
            if (result)
            {
                _storage.Remove(RegistrationIdStorageKey);
                return true;
            }
            return false;
        }

        private void ClearCurrentRegistrationFromStorage()
        {
            _storage.Remove(RegistrationIdStorageKey);
        }

        private void StoreCurrentRegistration(NotificationRegistration currentRegistration)
        {
            _storage.Set(RegistrationIdStorageKey, currentRegistration.RegistrationId);
        }

        private NotificationRegistration GetCurrentRegistrationFromStorage()
        {
            // Whether the key exists decides whether there is a registration. The stored string is
            // wrapped in a new object on each call.
            return _storage.ContainsKey(RegistrationIdStorageKey) ? new NotificationRegistration { RegistrationId = _storage.Get(RegistrationIdStorageKey) } : null;
        }
    }
}
