/*
 * Turns each IHAOperations call into a line and hands it to the WriteEvent of a subclass, such as
 * the pipe or SSM handler, which alone decides where the line goes and what prefix it carries.
 */
using System;
using HAServerService.HAClientInfo;
using HAServerService.OperationComposite;
using HAUtility.DataDefinition;

namespace HAServerService.Handler
{
    /// <summary>
    /// Writes each client event as one text line: the operation, then the client addresses (the
    /// active client first, "-" for none).
    /// </summary>
    public abstract class HAClientEventHandler : IHAOperations
    {
        protected bool Disposed { get; private set; }

        protected abstract void WriteEvent(string line);

        private void WriteEvent(string operation, params object[] values)
        {
            // For example, WriteEvent("DISABLE", address, "FAILURE") gives "DISABLE <address>
            // FAILURE"; a null value becomes "-" and enum values appear by name.
            WriteEvent(operation + " " + string.Join(" ", Array.ConvertAll(values, v => v == null ? "-" : v.ToString())));
        }

        private static string Address(HAClient haclient)
        {
            return haclient == null ? null : haclient.ControlAddress;
        }

        public void SendErrorMessage(HAClient haclient, REDIS_MESSAGE requestMessage)
        {
            ErrorInfo errInfo = requestMessage == null || requestMessage.MessageResponse == null ? null : requestMessage.MessageResponse.ErrInfo;
            // When a message is given, its Id is written instead of the client address; the second
            // value is the error type of the response, or "-" when there is none.
            WriteEvent("SEND_ERROR_MESSAGE", requestMessage == null ? Address(haclient) : requestMessage.Id, errInfo == null ? null : (object)errInfo.errorType);
        }

        public void Enable(HAClient haclient, REDIS_MESSAGE requestMessage)
        {
            // haclient must not be null here, since its mode and service address are read
            // directly.
            WriteEvent("ENABLE", Address(haclient), haclient.ClientMode, haclient.ServiceAddress);
        }

        public void Disable(HAClient haclient, REDIS_MESSAGE requestMessage, bool failure)
        {
            // A null haclient falls back to the message Id, so at least one of the two must be
            // given.
            WriteEvent("DISABLE", haclient == null ? requestMessage.Id : haclient.ControlAddress, failure ? "FAILURE" : "REQUEST");
        }

        public void FailoverRequest(HAClient activeClient, HAClient standbyClient)
        {
            WriteEvent("FAILOVER_REQUEST", Address(activeClient), Address(standbyClient));
        }

        public void FailoverSuccess(HAClient activeClient, HAClient standbyClient)
        {
            WriteEvent("FAILOVER_SUCCESS", Address(activeClient), Address(standbyClient));
        }

        public void FailoverFailed(HAClient activeClient, HAClient standbyClient)
        {
            WriteEvent("FAILOVER_FAILED", Address(activeClient), Address(standbyClient));
        }

        public void FailbackRequest(HAClient standbyClient, HAClient activeClient)
        {
            // Failback takes the standby client first, yet the line still puts the active client
            // first, as failover lines do.
            WriteEvent("FAILBACK_REQUEST", Address(activeClient), Address(standbyClient));
        }

        public void FailbackSuccess(HAClient standbyClient, HAClient activeClient)
        {
            WriteEvent("FAILBACK_SUCCESS", Address(activeClient), Address(standbyClient));
        }

        public void FailbackFailed(HAClient standbyClient, HAClient activeClient)
        {
            WriteEvent("FAILBACK_FAILED", Address(activeClient), Address(standbyClient));
        }

        /// <summary>
        /// Only marks the handler: the composite disposes it on disable and it goes on working.
        /// </summary>
        public void Dispose()
        {
            Disposed = true;
        }
    }
}
