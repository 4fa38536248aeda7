/*
 * A live server connection that signals new messages, a completed connection and failed
 * authentication through parameterless events.
 */
using System;
using System.Threading.Tasks;

namespace Common.Services.Interfaces
{
    public interface IHubService
    {
        event Action NewMessageArrived;

        event Action HubConnected;

        event Action AuthFailed;

        Task InitializeHubConnection();

        void StopHub();
    }
}
