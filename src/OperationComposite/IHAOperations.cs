using System;
using HAServerService.HAClientInfo;
using HAUtility.DataDefinition;

namespace HAServerService.OperationComposite
{
    /// <summary>
    /// Contract each handler implements to receive client lifecycle events. The composite also
    /// implements it, so composites can be nested. Dispose is called by the owning composite.
    /// </summary>
    public interface IHAOperations : IDisposable
    {
        /// <summary>
        /// Sends the error message.
        /// </summary>
        /// <param name="haclient">The client.</param>
        /// <param name="requestMessage">The message.</param>
        void SendErrorMessage(HAClient haclient, REDIS_MESSAGE requestMessage);

        /// <summary>
        /// Enables on the specified client.
        /// </summary>
        /// <param name="haclient">The client.</param>
        /// <param name="requestMessage">The message.</param>
        void Enable(HAClient haclient, REDIS_MESSAGE requestMessage);

        /// <summary>
        /// Disables on the specified client.
        /// </summary>
        /// <param name="haclient">The client.</param>
        /// <param name="requestMessage">The message.</param>
        /// <param name="failure">Whether the disable is caused by a failure.</param>
        void Disable(HAClient haclient, REDIS_MESSAGE requestMessage, bool failure);

        /// <summary>
        /// Failovers the request.
        /// </summary>
        /// <param name="activeClient">The active client.</param>
        /// <param name="standbyClient">The standby client.</param>
        void FailoverRequest(HAClient activeClient, HAClient standbyClient);

        /// <summary>
        /// Failovers the success.
        /// </summary>
        /// <param name="activeClient">The active client.</param>
        /// <param name="standbyClient">The standby client.</param>
        void FailoverSuccess(HAClient activeClient, HAClient standbyClient);

        /// <summary>
        /// Failovers the failed.
        /// </summary>
        /// <param name="activeClient">The active client.</param>
        /// <param name="standbyClient">The standby client.</param>
        void FailoverFailed(HAClient activeClient, HAClient standbyClient);

        /// <summary>
        /// Failbacks the request.
        /// </summary>
        /// <param name="standbyClient">The standby client.</param>
        /// <param name="activeClient">The active client.</param>
        void FailbackRequest(HAClient standbyClient, HAClient activeClient);

        /// <summary>
        /// Failbacks the success.
        /// </summary>
        /// <param name="standbyClient">The standby client.</param>
        /// <param name="activeClient">The active client.</param>
        void FailbackSuccess(HAClient standbyClient, HAClient activeClient);

        /// <summary>
        /// Failbacks the failed.
        /// </summary>
        /// <param name="standbyClient">The standby client.</param>
        /// <param name="activeClient">The active client.</param>
        void FailbackFailed(HAClient standbyClient, HAClient activeClient);
    }
}
