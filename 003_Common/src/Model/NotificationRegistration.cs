/*
 * Carries the id of a push registration as one settable property.
 */
namespace Common.Model
{
    public class NotificationRegistration
    {
        public string RegistrationId { get; set; }
    }
}
