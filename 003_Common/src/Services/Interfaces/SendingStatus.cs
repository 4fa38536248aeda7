/*
 * Delivery states for outgoing items; default(SendingStatus) is Failed, the zero member.
 */
namespace Common.Services.Interfaces
{
    public enum SendingStatus
    {
        Failed,

        Sending,

        Sent
    }
}
