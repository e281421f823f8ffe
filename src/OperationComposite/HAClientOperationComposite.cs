/*
 * Forwards HA operations to a list of IHAOperations components while being one itself, so callers
 * drive the whole group through one object. GetInstance returns one shared instance, and
 * components join through Add before operations arrive. Each public operation packs its clients
 * into an OperationInfo (Enable, Disable and SendErrorMessage pick the slot from the client's
 * mode). ProcessOperation then calls the matching method on every component in Add order, on the
 * caller's thread. Worker holds a polled, queued form of the same dispatch that takes the shared
 * client-status lock and updates ClientData. Dispose disposes the components, stops the worker and
 * clears the shared instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HAUtility.DataDefinition;
using HAServerService.HAClientInfo;
using System.Threading;

namespace HAServerService.OperationComposite
{
    /// <summary>
    /// Components are called in list order, and a component added twice is called twice per
    /// operation because Add does not check for duplicates.
    /// </summary>
    public class HAClientOperationComposite : IHAOperations
    {
        #region Constructors

        /// <summary>
        /// Empty, but declaring it keeps the type from being marked beforefieldinit, so
        /// clientManager is initialized when the type is first used.
        /// </summary>
        static HAClientOperationComposite()
        { }

        /// <summary>
        /// Private so instances come only from GetInstance. WorkQueue, WorkThread and ClientData
        /// stay null here, and Worker checks WorkQueue for null before dequeuing.
        /// </summary>
        private HAClientOperationComposite(ErrorCallback errorCallback)
        {
            Components    = new List<IHAOperations>();
            Disposed      = false;
            OnErrorStatus = errorCallback;
        }

        #endregion // Constructors


        #region Properties

        /// <summary>
        /// Value type carrying one operation and both client slots; the slot that is filled tells
        /// the dispatch code which client to forward. The shorter constructors default
        /// RequestMessage to null and Failure to false, so only Disable carries a failure flag.
        /// </summary>
        private struct OperationInfo
        {
            public OPERATION          Operation;
            public HAClient           ActiveClient;
            public HAClient           StandbyClient;
            public REDIS_MESSAGE      RequestMessage;
            public bool               Failure;

            public OperationInfo(OPERATION operation, HAClient activeClient, HAClient standbyClient)
            {
                this.Operation      = operation;
                this.ActiveClient   = activeClient;
                this.StandbyClient  = standbyClient;
                this.RequestMessage = null;
                this.Failure        = false;
            }

            public OperationInfo(OPERATION operation, HAClient activeClient, HAClient standbyClient, REDIS_MESSAGE requestMessage)
            {
                this.Operation      = operation;
                this.ActiveClient   = activeClient;
                this.StandbyClient  = standbyClient;
                this.RequestMessage = requestMessage;
                this.Failure        = false;
            }

            public OperationInfo(OPERATION operation, HAClient activeClient, HAClient standbyClient, REDIS_MESSAGE requestMessage, bool failure)
            {
                this.Operation      = operation;
                this.ActiveClient   = activeClient;
                this.StandbyClient  = standbyClient;
                this.RequestMessage = requestMessage;
                this.Failure        = failure;
            }
        }

        /// <summary>
        /// One value per forwarded IHAOperations method; both dispatch switches branch on it, and a
        /// value they do not list falls to their empty default branch.
        /// </summary>
        private enum OPERATION
        {
            SEND_ERROR_MESSAGE,
            ENABLE,
            DISABLE,
            FAILOVER_REQUEST,
            FAILOVER_SUCCESS,
            FAILOVER_FAILED,
            FAILBACK_REQUEST,
            FAILBACK_SUCCESS,
            FAILBACK_FAILED
        }

        /// <summary>
        /// Callback handed to the first GetInstance call; cleared in Dispose.
        /// </summary>
        private ErrorCallback               OnErrorStatus;
        /// <summary>
        /// Registered components in Add order. It is null after Dispose, so a forwarding call made
        /// after disposal throws NullReferenceException when its foreach reaches the list.
        /// </summary>
        private List<IHAOperations>         Components;
        /// <summary>
        /// The shared instance; Dispose resets it to null so the next GetInstance builds a fresh
        /// one.
        /// </summary>
        private static HAClientOperationComposite clientManager = null;
        private Thread                      WorkThread = null;
        /// <summary>
        /// Loop flag for Worker. Dispose sets it false, and Worker sees that at the top of its next
        /// pass, at most 300 ms later plus the time of the item in progress.
        /// </summary>
        private bool                        ThreadRunning = false;
        private bool                        Disposed;
        /// <summary>
        /// Pending operations for Worker, taken from the front one per pass, so they run in the
        /// order queued.
        /// </summary>
        private Queue<OperationInfo>        WorkQueue;
        /// <summary>
        /// Client registry that Worker updates after a disable not caused by failure.
        /// </summary>
        private HAClientData                ClientData;

        #endregion // Properties

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns>HAClientOperationComposite.</returns>
        public static HAClientOperationComposite GetInstance(ErrorCallback errorCallback)
        {
            // Only the first call's errorCallback is kept; later calls return the existing
            // instance and ignore their argument until Dispose resets clientManager.
            if (clientManager == null)
            {
                clientManager = new HAClientOperationComposite(errorCallback);
            }
            return clientManager;
        }

        /// <summary>
        /// Queued counterpart of ProcessOperation: each pass takes at most one item, forwards it to
        /// every component, then sleeps 300 ms, so ten queued items take at least three seconds to
        /// drain. Every component call except SendErrorMessage runs under
        /// ServerServiceController.lockHAClientsStatus, taken once per component, so other holders
        /// of that lock can run between two components.
        /// </summary>
        private void Worker()
        {
            while (ThreadRunning)
            {
                // Nothing is taken while the list or queue is missing or empty, but the pass still
                // sleeps below.
                if (Components != null &&
                    WorkQueue != null &&
                    WorkQueue.Count > 0)
                {
                    OperationInfo info = WorkQueue.Dequeue();
                    switch(info.Operation)
                    {
                        case OPERATION.DISABLE:
                            foreach (IHAOperations com in Components)
                            {
                                // The filled slot decides which client goes out; with both slots
                                // null, components are still told, with a null client.
                                if (info.ActiveClient != null)
                                {
                                    lock (Controller.ServerServiceController.lockHAClientsStatus)
                                    {
                                        com.Disable(info.ActiveClient, info.RequestMessage, info.Failure);
                                    }
                                }
                                else if (info.StandbyClient != null)
                                {
                                    lock (Controller.ServerServiceController.lockHAClientsStatus)
                                    {
                                        com.Disable(info.StandbyClient, info.RequestMessage, info.Failure);
                                    }
                                }
                                else
                                {
                                    lock (Controller.ServerServiceController.lockHAClientsStatus)
                                    {
                                        com.Disable(null, info.RequestMessage, info.Failure);
                                    }
                                }
                            }

                            // Only a disable not caused by failure removes the client from
                            // ClientData, keyed by ControlAddress, and only after every component
                            // has seen it. With both slots null nothing is removed.
                            if (!info.Failure)
                            {
                                if (info.ActiveClient != null)
                                {
                                    lock (Controller.ServerServiceController.lockHAClientsStatus)
                                    {
                                        this.ClientData.RemoveActive(info.ActiveClient.ControlAddress);
                                    }
                                }
                                else if (info.StandbyClient != null)
                                {
                                    lock (Controller.ServerServiceController.lockHAClientsStatus)
                                    {
                                        this.ClientData.RemoveStandby(info.StandbyClient.ControlAddress);
                                    }
                                }
                            }
                            break;

                        case OPERATION.ENABLE:
                            foreach (IHAOperations com in Components)
                            {
                                if (info.ActiveClient != null)
                                {
                                    lock (Controller.ServerServiceController.lockHAClientsStatus)
                                    {
                                        com.Enable(info.ActiveClient, info.RequestMessage);
                                    }
                                }
                                else 
                                {
                                    // Unlike Disable there is no separate null case: whatever sits
                                    // in the standby slot is passed, even when it is null.
                                    lock (Controller.ServerServiceController.lockHAClientsStatus)
                                    {
                                        com.Enable(info.StandbyClient, info.RequestMessage);
                                    }
                                }
                            }
                            break;

                        // Failback calls take the standby client first, the reverse of the order
                        // stored in OperationInfo.
                        case OPERATION.FAILBACK_FAILED:
                            foreach (IHAOperations com in Components)
                            {
                                lock (Controller.ServerServiceController.lockHAClientsStatus)
                                {
                                    com.FailbackFailed(info.StandbyClient, info.ActiveClient);
                                }
                            }
                            break;

                        case OPERATION.FAILBACK_REQUEST:
                            foreach (IHAOperations com in Components)
                            {
                                lock (Controller.ServerServiceController.lockHAClientsStatus)
                                {
                                    com.FailbackRequest(info.StandbyClient, info.ActiveClient);
                                }
                            }
                            break;

                        case OPERATION.FAILBACK_SUCCESS:
                            foreach (IHAOperations com in Components)
                            {
                                lock (Controller.ServerServiceController.lockHAClientsStatus)
                                {
                                    com.FailbackSuccess(info.StandbyClient, info.ActiveClient);
                                }
                            }
                            break;

                        case OPERATION.FAILOVER_FAILED:
                            foreach (IHAOperations com in Components)
                            {
                                lock (Controller.ServerServiceController.lockHAClientsStatus)
                                {
                                    com.FailoverFailed(info.ActiveClient, info.StandbyClient);
                                }
                            }
                            break;

                        case OPERATION.FAILOVER_REQUEST:
                            foreach (IHAOperations com in Components)
                            {
                                lock (Controller.ServerServiceController.lockHAClientsStatus)
                                {
                                    com.FailoverRequest(info.ActiveClient, info.StandbyClient);
                                }
                            }
                            break;

                        case OPERATION.FAILOVER_SUCCESS:
                            foreach (IHAOperations com in Components)
                            {
                                lock (Controller.ServerServiceController.lockHAClientsStatus)
                                {
                                    com.FailoverSuccess(info.ActiveClient, info.StandbyClient);
                                }
                            }
                            break;

                        // Error messages are forwarded without the client-status lock, unlike
                        // every other operation here.
                        case OPERATION.SEND_ERROR_MESSAGE:
                            foreach (IHAOperations com in Components)
                            {
                                if (info.ActiveClient != null)
                                {
                                    com.SendErrorMessage(info.ActiveClient, info.RequestMessage);
                                }
                                else if (info.StandbyClient != null)
                                {
                                    com.SendErrorMessage(info.StandbyClient, info.RequestMessage);
                                }
                                else
                                {
                                    com.SendErrorMessage(null, info.RequestMessage);
                                }
                            }
                            break;

                        default:
                            break;
                    }
                }

                // Sleeps after every pass, whether or not an item was handled, which sets the
                // polling interval.
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Synchronous dispatch used by every public operation: it runs on the caller's thread and
        /// takes no lock, so ordering and locking are left to the caller. Components must not be
        /// added or removed during a call, because List enumeration throws
        /// InvalidOperationException when the list changes, and an exception from one component
        /// stops the ones after it.
        /// </summary>
        private void ProcessOperation(OperationInfo operationInfo)
        {
            switch (operationInfo.Operation)
            {
                case OPERATION.DISABLE:
                    foreach (IHAOperations com in Components)
                    {
                        // The filled slot is forwarded, and callers fill at most one slot for
                        // Disable, so the client they were given comes back out. Example: a
                        // standby client is stored as (null, client), fails the first test and is
                        // passed by the second branch.
                        if (operationInfo.ActiveClient != null)
                        {
                            com.Disable(operationInfo.ActiveClient, operationInfo.RequestMessage, operationInfo.Failure);
                        }
                        else if (operationInfo.StandbyClient != null)
                        {
                            com.Disable(operationInfo.StandbyClient, operationInfo.RequestMessage, operationInfo.Failure);
                        }
                        else
                        {
                            com.Disable(null, operationInfo.RequestMessage, operationInfo.Failure);
                        }
                    }
                    break;

                case OPERATION.ENABLE:
                    foreach (IHAOperations com in Components)
                    {
                        if (operationInfo.ActiveClient != null)
                        {
                            com.Enable(operationInfo.ActiveClient, operationInfo.RequestMessage);
                        }
                        else
                        {
                            com.Enable(operationInfo.StandbyClient, operationInfo.RequestMessage);
                        }
                    }
                    break;

                // FailbackFailed is called standby first to match the IHAOperations parameter
                // order, undoing the swap made when the operation was built.
                case OPERATION.FAILBACK_FAILED:
                    foreach (IHAOperations com in Components)
                    {
                        com.FailbackFailed(operationInfo.StandbyClient, operationInfo.ActiveClient);
                    }
                    break;

                case OPERATION.FAILBACK_REQUEST:
                    foreach (IHAOperations com in Components)
                    {
                        com.FailbackRequest(operationInfo.StandbyClient, operationInfo.ActiveClient);
                    }
                    break;

                case OPERATION.FAILBACK_SUCCESS:
                    foreach (IHAOperations com in Components)
                    {
                        com.FailbackSuccess(operationInfo.StandbyClient, operationInfo.ActiveClient);
                    }
                    break;

                case OPERATION.FAILOVER_FAILED:
                    foreach (IHAOperations com in Components)
                    {
                        com.FailoverFailed(operationInfo.ActiveClient, operationInfo.StandbyClient);
                    }
                    break;

                case OPERATION.FAILOVER_REQUEST:
                    foreach (IHAOperations com in Components)
                    {
                        com.FailoverRequest(operationInfo.ActiveClient, operationInfo.StandbyClient);
                    }
                    break;

                case OPERATION.FAILOVER_SUCCESS:
                    foreach (IHAOperations com in Components)
                    {
                        com.FailoverSuccess(operationInfo.ActiveClient, operationInfo.StandbyClient);
                    }
                    break;

                // Same slot choice as Disable; with both slots empty the message still goes to
                // every component with a null client.
                case OPERATION.SEND_ERROR_MESSAGE:
                    foreach (IHAOperations com in Components)
                    {
                        if (operationInfo.ActiveClient != null)
                        {
                            com.SendErrorMessage(operationInfo.ActiveClient, operationInfo.RequestMessage);
                        }
                        else if (operationInfo.StandbyClient != null)
                        {
                            com.SendErrorMessage(operationInfo.StandbyClient, operationInfo.RequestMessage);
                        }
                        else
                        {
                            com.SendErrorMessage(null, operationInfo.RequestMessage);
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        #region IHAOperations Members

        /// <summary>
        /// Adds the specified component.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <returns><c>true</c> if successfully added, else <c>false</c>.</returns>
        public bool Add(IHAOperations component)
        {
            // Null is refused with false; anything else is appended, with no duplicate check.
            if (component != null)
            {
                Components.Add(component);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the specified component.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <returns><c>true</c> if successfully removed, else <c>false</c>.</returns>
        public bool Remove(IHAOperations component)
        {
            // Returns true for any non-null argument whether or not it was registered, since the
            // result of List.Remove is not passed on; only the first matching entry is removed.
            if (component != null)
            {
                Components.Remove(component);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the error message.
        /// </summary>
        /// <param name="haclient">The client.</param>
        /// <param name="requestMessage">The message.</param>
        public void SendErrorMessage(HAClient haclient, REDIS_MESSAGE requestMessage)
        {
            // Null is allowed and sent with both slots empty. Otherwise ClientMode chooses the
            // slot, and any mode other than ACTIVE_MODE counts as standby.
            if(haclient!=null) 
            {
                if (haclient.ClientMode == HAClientMode.ACTIVE_MODE)
                {
                    ProcessOperation(new OperationInfo(OPERATION.SEND_ERROR_MESSAGE, haclient, null, requestMessage));
                }
                else
                {
                    ProcessOperation(new OperationInfo(OPERATION.SEND_ERROR_MESSAGE, null, haclient, requestMessage));
                }
            }
            else
            {
                ProcessOperation(new OperationInfo(OPERATION.SEND_ERROR_MESSAGE, null, null, requestMessage));
            }
        }

        /// <summary>
        /// Enables on the specified client.
        /// </summary>
        /// <param name="haclient">The client.</param>
        /// <param name="requestMessage">The message.</param>
        public void Enable(HAClient haclient, REDIS_MESSAGE requestMessage)
        {
            // No null check here, so haclient must be non-null: reading ClientMode on null throws
            // NullReferenceException before any component is called.
            if (haclient.ClientMode == HAClientMode.ACTIVE_MODE)
            {
                ProcessOperation(new OperationInfo(OPERATION.ENABLE, haclient, null, requestMessage));
            }
            else
            {
                ProcessOperation(new OperationInfo(OPERATION.ENABLE, null, haclient, requestMessage));
            }
        }

        /// <summary>
        /// Disables on the specified client.
        /// </summary>
        /// <param name="haclient">The client.</param>
        /// <param name="requestMessage">The message.</param>
        /// <param name="failure">Whether the disable is caused by a failure.</param>
        public void Disable(HAClient haclient, REDIS_MESSAGE requestMessage, bool failure)
        {
            // Same slot choice as SendErrorMessage, and failure is carried unchanged to every
            // component.
            if (haclient != null)
            {
                if (haclient.ClientMode == HAClientMode.ACTIVE_MODE)
                {
                    ProcessOperation(new OperationInfo(OPERATION.DISABLE, haclient, null, requestMessage, failure));
                }
                else 
                {
                    ProcessOperation(new OperationInfo(OPERATION.DISABLE, null, haclient, requestMessage, failure));
                }
            }
            else 
            {
                ProcessOperation(new OperationInfo(OPERATION.DISABLE, null, null, requestMessage, failure));
            }
        }

        /// <summary>
        /// Failovers the request.
        /// </summary>
        /// <param name="activeClient">The active client.</param>
        /// <param name="standbyClient">The standby client.</param>
        public void FailoverRequest(HAClient activeClient, HAClient standbyClient)
        {
            // Both clients go straight into their own slots; neither is checked for null here.
            ProcessOperation(new OperationInfo(OPERATION.FAILOVER_REQUEST, activeClient, standbyClient));
        }

        /// <summary>
        /// Failovers the success.
        /// </summary>
        /// <param name="activeClient">The active client.</param>
        /// <param name="standbyClient">The standby client.</param>
        public void FailoverSuccess(HAClient activeClient, HAClient standbyClient)
        {
            ProcessOperation(new OperationInfo(OPERATION.FAILOVER_SUCCESS, activeClient, standbyClient));
        }

        /// <summary>
        /// Failovers the failed.
        /// </summary>
        /// <param name="activeClient">The active client.</param>
        /// <param name="standbyClient">The standby client.</param>
        public void FailoverFailed(HAClient activeClient, HAClient standbyClient)
        {
            ProcessOperation(new OperationInfo(OPERATION.FAILOVER_FAILED, activeClient, standbyClient));
        }

        /// <summary>
        /// Failbacks the request.
        /// </summary>
        /// <param name="standbyClient">The standby client.</param>
        /// <param name="activeClient">The active client.</param>
        public void FailbackRequest(HAClient standbyClient, HAClient activeClient)
        {
            // Parameters arrive standby first but the constructor takes active first, so they are
            // swapped into place here and swapped back in ProcessOperation.
            ProcessOperation(new OperationInfo(OPERATION.FAILBACK_REQUEST, activeClient, standbyClient));
        }

        /// <summary>
        /// Failbacks the success.
        /// </summary>
        /// <param name="standbyClient">The standby client.</param>
        /// <param name="activeClient">The active client.</param>
        public void FailbackSuccess(HAClient standbyClient, HAClient activeClient)
        {
            ProcessOperation(new OperationInfo(OPERATION.FAILBACK_SUCCESS, activeClient, standbyClient));
        }

        /// <summary>
        /// Failbacks the failed.
        /// </summary>
        /// <param name="standbyClient">The standby client.</param>
        /// <param name="activeClient">The active client.</param>
        public void FailbackFailed(HAClient standbyClient, HAClient activeClient)
        {
            ProcessOperation(new OperationInfo(OPERATION.FAILBACK_FAILED, activeClient, standbyClient));
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup path, then tells the runtime no finalizer call is needed
            // for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.Disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (this.Components != null)
                    {
                        // Each component is disposed in list order before the list is cleared;
                        // null entries are skipped, though Add never stores them.
                        foreach (IHAOperations com in this.Components)
                        {
                            if (com != null)
                            {
                                com.Dispose();
                            }
                        }
                        this.Components.Clear();
                    }

                    // Clears the loop flag first so Worker can leave its loop, then waits up to
                    // one second for it to finish.
                    this.ThreadRunning = false;
                    if (this.WorkThread != null && !this.WorkThread.Join(1000))
                    {
                        // Reached only when the worker is still running after that second.
                        this.WorkThread.Abort();
                    }

                    if (this.WorkQueue != null)
                    {
                        this.WorkQueue.Clear();
                    }
                }
                // Call the appropriate methods to clean up 
                // unmanaged resources here.
                this.Components    = null;
                this.OnErrorStatus = null;
                // Resets the shared instance so a later GetInstance builds a new composite with
                // its own callback.
                clientManager      = null;
                this.ThreadRunning = false;
                // On the managed path this repeats the stop step above; a thread that has already
                // finished makes Join return true at once.
                if (this.WorkThread != null && !this.WorkThread.Join(1000))
                {
                    this.WorkThread.Abort();
                }
                this.WorkThread    = null;
                this.WorkQueue     = null;
                // Note disposing has been done.
                this.Disposed = true;
            }
        }

        #endregion

    }
}
