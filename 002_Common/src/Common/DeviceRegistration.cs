/*
 * Pairs a platform name with a device handle string for push registration.
 */
namespace Common
{
    public class DeviceRegistration
    {
        public string Platform { get; set; }
        public string Handle { get; set; }
    }
}
