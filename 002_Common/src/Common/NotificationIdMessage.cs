/*
 * Carries a single push handle string; the property name is lowercase.
 */
namespace Common
{
    public class NotificationIdMessage
    {
        public string handle { get; set; } 
    }
}
