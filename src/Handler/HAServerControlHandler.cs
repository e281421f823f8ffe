/*
 * Server-side control channel for an HA service. It tracks a module status and, through the socket
 * server it inherits, sends binary-serialized REDIS_MESSAGE objects to connected clients
 * identified by session IDs. Start and Stop share one lock and move the status between STOPPED,
 * RUNNING, REDIS_CONNECTED and STOPPING while starting or stopping the underlying server. The
 * IHAOperations methods answer enable, disable, failover and failback events in two ways: they
 * echo the request back to the session that sent it, or they build a new response for a client's
 * control or recovery session, or both. Each outgoing message has its session ID read and then
 * cleared before serialization, so the ID drives routing but is not carried in the payload.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.Configuration.Install;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Linq;
using HAUtility.DataDefinition;
using HAUtility.Network;
using HAServerService.HAClientInfo;
using HAServerService.OperationComposite;
using log4net;

namespace HAServerService.Handler
{
    using ServiceStack.Redis;

    public class HAServerControlHandler : HASockServer, IHAOperations, IDisposable
    {
        #region Constant

        #endregion

        #region Member
        public EventWaitHandle eventRequest = new EventWaitHandle(false, EventResetMode.AutoReset);
        private readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private string redisAddress;
        private int redisPort;

        /// <summary>
        /// lockStatus guards only the status value. lockObj serializes Start, Stop and Dispose, so
        /// their status transitions cannot interleave.
        /// </summary>
        private object lockStatus = new object();
        private object lockObj;

        private System.Threading.Timer CheckModulesStatusTimer;

        private int timeoutCount;
        private bool Disposed;
        #endregion

        /// <summary>
        /// Backing value for Status and GetStatus, which both take lockStatus around every access;
        /// reading or writing it directly skips that lock.
        /// </summary>
        private ModuleStatus _status { get; set; }
        private ModuleStatus Status
        {
            get
            { 
                lock (lockStatus) 
                {
                    return _status;
                }
            }
            set
            {
                lock (lockStatus) 
                {
                    _status = value;
                }
            }
        }

        /// <summary>
        /// Public read-only view of the status, read under the same lock the private setter uses.
        /// </summary>
        public ModuleStatus GetStatus
        {
            get { lock (lockStatus) { return _status; } }
        }

        /// <summary>
        /// The handler begins STOPPED, so the first Start call passes the already-started check.
        /// </summary>
        public HAServerControlHandler(deleOnReceivedWithClientID onReceiveMessage, ErrorCallback onErrorStatus)
            : base(0, onReceiveMessage, onErrorStatus)
        {
            lockObj = new object();
            Status = ModuleStatus.STOPPED;
        }

        public bool Start(string redisAddress, int redisPort)
        {
            lock (lockObj)
            {
                // A repeated Start while RUNNING or REDIS_CONNECTED returns true and keeps the
                // previously stored address and port. From STOPPING or STOPPED it goes on to start
                // the server.
                if (Status == ModuleStatus.RUNNING || Status == ModuleStatus.REDIS_CONNECTED)
                {
                    log.Debug("[m_HACtrlHanlder] Start : Already Started");
                    return true;
                }

                // Status is set to RUNNING before the server starts. Only lockObj is held while
                // StartServer runs, not lockStatus, so GetStatus can observe RUNNING during the
                // attempt.
                Status = ModuleStatus.RUNNING;
                this.redisAddress = redisAddress;
                this.redisPort = redisPort;

                try
                {
                    log.Debug(string.Format("[m_HACtrlHanlder] Start : Create Object RedisPublisher - {0}, redisPort - {1}", redisAddress, redisPort));

                    // redisPort is the port passed to StartServer. redisAddress starts nothing and
                    // is only copied into outgoing responses. On failure the status falls back to
                    // STOPPED and false is returned, so a later Start can retry.
                    if (StartServer(redisPort) == false)
                    {
                        UpdateFinalStatus(ModuleStatus.STOPPED);
                        return false;
                    }

                    UpdateFinalStatus(ModuleStatus.REDIS_CONNECTED);
                }
                catch (Exception ex)
                {
                    // Any exception while starting also leaves the status STOPPED and returns
                    // false instead of propagating.
                    log.Error(string.Format("[m_HACtrlHanlder] Start : Exception : {0}", ex));
                    UpdateFinalStatus(ModuleStatus.STOPPED);
                    return false;
                }

                return true;
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                // Stop returns at once when the status is already STOPPING or STOPPED. From
                // RUNNING or REDIS_CONNECTED it moves to STOPPING, stops the server, then sets
                // STOPPED.
                if (Status == ModuleStatus.STOPPING || Status == ModuleStatus.STOPPED)
                {
                    log.Debug("[m_HACtrlHanlder] Stop : Already Stopped");
                    return;
                }

                Status = ModuleStatus.STOPPING;

                // If StopServer throws, the status stays STOPPING: later Stop calls return early,
                // while Start still proceeds from STOPPING.
                StopServer();

                UpdateFinalStatus(ModuleStatus.STOPPED);
            }
        }

        /// <summary>
        /// Echoes the request unchanged back to the session that sent it; a null request sends
        /// nothing.
        /// </summary>
        public void SendErrorMessage(global::HAServerService.HAClientInfo.HAClient haclient, REDIS_MESSAGE requestMessage)
        {
            if(requestMessage != null)
            {
                // The session ID is copied before being cleared, so it can still address the reply
                // while the serialized payload carries a null ID. The caller's message object is
                // changed: after this call its strClientSessionID is null.
                string strClientSessionID = requestMessage.strClientSessionID;
                requestMessage.strClientSessionID = null;

                log.Debug("[m_HACtrlHanlder] SendErrorMessage");

                // Outgoing Message
                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream ms = new MemoryStream();
                serializer.Serialize(ms, requestMessage);
                ms.Position = 0;

                base.Send(strClientSessionID, ms.ToArray());
            }
        }

        /// <summary>
        /// Enable can send two messages. First the request is echoed to its sender session. Then an
        /// ENABLE_HASERVICE_RES, built from the client's control address, MAC and SSMGuid, goes to
        /// the client's recovery session.
        /// </summary>
        public void Enable(global::HAServerService.HAClientInfo.HAClient haclient, REDIS_MESSAGE requestMessage)
        {
            // The echo needs both arguments non-null. With a null haclient nothing is sent at all,
            // not even the echo.
            if( requestMessage != null && haclient != null)
            {
                string strClientSessionID = requestMessage.strClientSessionID;
                requestMessage.strClientSessionID = null;

                Console.WriteLine("[m_HACtrlHanlder] Enable : Client IP({0})", haclient.ControlAddress);
                log.Debug(string.Format("[m_HACtrlHanlder] Enable : Client IP({0})", haclient.ControlAddress));

                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream ms = new MemoryStream();
                serializer.Serialize(ms, requestMessage);
                ms.Position = 0;

                base.Send(strClientSessionID, ms.ToArray());
            }

            if(haclient == null)
            {
                Console.WriteLine("[RecoveryRedisMessageHandler][Enable] HA Client is Null");
                log.Error("[RecoveryRedisMessageHandler][Enable] HA Client is Null");
                return;
            }

            // This step is reached even when requestMessage was null, so the recovery-session
            // response does not depend on there being a request to echo. redisAddress is whatever
            // the last Start stored, and null before any Start.
            REDIS_MESSAGE send_redis_message = new REDIS_MESSAGE(haclient.ControlAddress, null, null,
                REDIS_MESSAGE_TYPE.ENABLE_HASERVICE_RES, redisAddress, haclient.ControlAddress, haclient.clientNetworkCardMAC, haclient.SSMGuid);

            BinaryFormatter serializer2 = new BinaryFormatter();
            MemoryStream ms2 = new MemoryStream();
            serializer2.Serialize(ms2, send_redis_message);
            ms2.Position = 0;

            base.Send(haclient.strRecoverySessionID, ms2.ToArray());
        }

        /// <summary>
        /// Unlike Enable, the echo does not depend on haclient. The request is stamped with a
        /// NORMAL response and returned to its sender first. A null haclient skips only the
        /// DISABLE_HASERVICE_RES sent to the recovery session.
        /// </summary>
        public void Disable(global::HAServerService.HAClientInfo.HAClient haclient, REDIS_MESSAGE requestMessage, bool failure)
        {
            Console.WriteLine("[m_HACtrlHanlder] Disable");
            log.Debug("[m_HACtrlHanlder] Disable");

            if(requestMessage != null)
            {
                string strClientSessionID = requestMessage.strClientSessionID;
                requestMessage.strClientSessionID = null;
                
                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream ms = new MemoryStream();

                requestMessage.MessageResponse = new MESSAGE_RESPONSE(RESPONSE_TYPE.NORMAL);

                serializer.Serialize(ms, requestMessage);
                ms.Position = 0;

                base.Send(strClientSessionID, ms.ToArray());
            }

            if(haclient == null)
            {
                Console.WriteLine("[RecoveryRedisMessageHandler][Disable] HA Client is Null");
                log.Error("[RecoveryRedisMessageHandler][Disable] HA Client is Null");
                return;
            }

            REDIS_MESSAGE send_redis_message = new REDIS_MESSAGE(haclient.ControlAddress, null, null,
                REDIS_MESSAGE_TYPE.DISABLE_HASERVICE_RES, redisAddress, haclient.ControlAddress, haclient.clientNetworkCardMAC, haclient.SSMGuid);

            BinaryFormatter serializer2 = new BinaryFormatter();
            MemoryStream ms2 = new MemoryStream();
            serializer2.Serialize(ms2, send_redis_message);
            ms2.Position = 0;

            base.Send(haclient.strRecoverySessionID, ms2.ToArray());
        }

        /// <summary>
        /// Routes by the session ID carried in the message. Returns false only for a null message;
        /// otherwise it returns true whatever Send reports.
        /// </summary>
        public bool Publish(string channel, REDIS_MESSAGE requestMessage)
        {
            if(requestMessage != null)
            {
                string strClientSessionID = requestMessage.strClientSessionID;
                requestMessage.strClientSessionID = null;

                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream ms = new MemoryStream();
                serializer.Serialize(ms, requestMessage);
                ms.Position = 0;

                base.Send(strClientSessionID, ms.ToArray());

                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the standby to take over the active client's service. The message targets the
        /// standby's control address and MAC but carries the active client's service address,
        /// subnet and SSMGuid.
        /// </summary>
        public void FailoverRequest(global::HAServerService.HAClientInfo.HAClient activeClient, global::HAServerService.HAClientInfo.HAClient standbyClient)
        {
            Console.WriteLine("[m_HACtrlHanlder] FailoverRequest");
            log.Debug("[m_HACtrlHanlder] FailoverRequest");

            string strSSMGuid = null;
            string serviceAddress = null;
            string serviceSubnet = null;
            // With a null activeClient, those three values stay null and the request is still
            // sent.
            if (activeClient != null)
            {
                strSSMGuid = activeClient.SSMGuid;
                serviceAddress = activeClient.ServiceAddress;
                serviceSubnet = activeClient.ServiceSubnet;
            }

            try
            {
                // A null standby sends nothing. The request goes to the standby's client session,
                // not its recovery session.
                if (standbyClient != null)
                {
                    REDIS_MESSAGE send_redis_message = new REDIS_MESSAGE(standbyClient.ControlAddress, 
                        serviceAddress, serviceSubnet, REDIS_MESSAGE_TYPE.FAILOVER_HA_REQ, redisAddress, standbyClient.ControlAddress, standbyClient.clientNetworkCardMAC, strSSMGuid);

                    BinaryFormatter serializer = new BinaryFormatter();
                    MemoryStream ms = new MemoryStream();
                    serializer.Serialize(ms, send_redis_message);
                    ms.Position = 0;

                    base.Send(standbyClient.strClientSessionID, ms.ToArray());
                }
            }
            catch (Exception e)
            {
                // Serialization or send errors are logged by message text only and not rethrown,
                // so the caller gets no sign that the request failed.
                Console.WriteLine("[m_HACtrlHanlder] Failover : Exception - {0}", e.Message);
                log.Error(string.Format("[m_HACtrlHanlder] Failover : Exception - {0}", e.Message));
            }
        }

        /// <summary>
        /// Reports a completed failover as FAILOVER_HA_RES on the standby's recovery session,
        /// stamped with the standby's own SSMGuid.
        /// </summary>
        public void FailoverSuccess(global::HAServerService.HAClientInfo.HAClient activeClient, global::HAServerService.HAClientInfo.HAClient standbyClient)
        {
            if(standbyClient == null)
            {
                Console.WriteLine("[RecoveryRedisMessageHandler][FailoverSuccess] Standby Client is Null");
                log.Error("[RecoveryRedisMessageHandler][FailoverSuccess] Standby Client is Null");
                return;
            }

            REDIS_MESSAGE send_redis_message = new REDIS_MESSAGE(standbyClient.ControlAddress, null, null,
                REDIS_MESSAGE_TYPE.FAILOVER_HA_RES, redisAddress, standbyClient.ControlAddress, standbyClient.clientNetworkCardMAC, standbyClient.SSMGuid);

            BinaryFormatter serializer = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            serializer.Serialize(ms, send_redis_message);
            ms.Position = 0;

            base.Send(standbyClient.strRecoverySessionID, ms.ToArray());
        }

        /// <summary>
        /// Tells the standby, on its client session, that the failover failed. The message uses the
        /// active client's SSMGuid when an active client is given, and null otherwise.
        /// </summary>
        public void FailoverFailed(global::HAServerService.HAClientInfo.HAClient activeClient, global::HAServerService.HAClientInfo.HAClient standbyClient)
        {
            string strSSMGuid = null;
            if (activeClient != null)
            {
                strSSMGuid = activeClient.SSMGuid;
            }

            try
            {
                Console.WriteLine("[m_HACtrlHanlder] FailoverFailed");
                log.Debug("[m_HACtrlHanlder] FailoverFailed");

                if (standbyClient != null)
                {
                    REDIS_MESSAGE send_redis_message = new REDIS_MESSAGE(standbyClient.ControlAddress, null, null,
                        REDIS_MESSAGE_TYPE.FAILOVER_HA_FAIL_RES, redisAddress, standbyClient.ControlAddress, standbyClient.clientNetworkCardMAC, strSSMGuid);

                    BinaryFormatter serializer = new BinaryFormatter();
                    MemoryStream ms = new MemoryStream();
                    serializer.Serialize(ms, send_redis_message);
                    ms.Position = 0;

                    base.Send(standbyClient.strClientSessionID, ms.ToArray());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[m_HACtrlHanlder] Failback : Exception - {0}", e.Message);
                log.Error(string.Format("[m_HACtrlHanlder] Failback : Exception - {0}", e.Message));
            }
        }

        /// <summary>
        /// Parameters come in standby-then-active order, the reverse of the failover methods. Only
        /// the standby is addressed, through its client session and with its own SSMGuid;
        /// exceptions are logged and swallowed.
        /// </summary>
        public void FailbackRequest(global::HAServerService.HAClientInfo.HAClient standbyClient, global::HAServerService.HAClientInfo.HAClient activeClient)
        {
            try
            {
                Console.WriteLine("[m_HACtrlHanlder] FailbackRequest");
                log.Debug("[m_HACtrlHanlder] FailbackRequest");

                if (standbyClient != null)
                {
                    REDIS_MESSAGE send_redis_message = new REDIS_MESSAGE(
                        standbyClient.ControlAddress, null, null, REDIS_MESSAGE_TYPE.FAILOVER_HA_FAIL_RES, redisAddress, standbyClient.ControlAddress, standbyClient.clientNetworkCardMAC, standbyClient.SSMGuid);

                    BinaryFormatter serializer = new BinaryFormatter();
                    MemoryStream ms = new MemoryStream();
                    serializer.Serialize(ms, send_redis_message);
                    ms.Position = 0;

                    base.Send(standbyClient.strClientSessionID, ms.ToArray());
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[m_HACtrlHanlder] Failback : Exception - {0}", e.Message));
            }
        }

        /// <summary>
        /// Both clients must be present, or nothing is sent. Each receives FAILOVER_HA_SUCCESS on
        /// its own recovery session, standby first. Nothing here catches exceptions, so a throw
        /// during the first send leaves the active client without its message.
        /// </summary>
        public void FailbackSuccess(global::HAServerService.HAClientInfo.HAClient standbyClient, global::HAServerService.HAClientInfo.HAClient activeClient)
        {
            if (activeClient == null)
            {
                Console.WriteLine("[RecoveryRedisMessageHandler][FailbackSuccess] Active Client is Null");
                log.Error("[RecoveryRedisMessageHandler][FailbackSuccess] Active Client is Null");
                return;
            }
            if (standbyClient == null)
            {
                Console.WriteLine("[RecoveryRedisMessageHandler][FailbackSuccess] Standby Client is Null");
                log.Error("[RecoveryRedisMessageHandler][FailbackSuccess] Standby Client is Null");
                return;
            }

            REDIS_MESSAGE send_standby_redis_message = new REDIS_MESSAGE(
                standbyClient.ControlAddress, null, null, REDIS_MESSAGE_TYPE.FAILOVER_HA_SUCCESS, redisAddress, standbyClient.ControlAddress, standbyClient.clientNetworkCardMAC, standbyClient.SSMGuid);

            BinaryFormatter serializer1 = new BinaryFormatter();
            MemoryStream ms1 = new MemoryStream();
            serializer1.Serialize(ms1, send_standby_redis_message);
            ms1.Position = 0;

            base.Send(standbyClient.strRecoverySessionID, ms1.ToArray());

            REDIS_MESSAGE send_active_redis_message = new REDIS_MESSAGE(
                activeClient.ControlAddress, null, null, REDIS_MESSAGE_TYPE.FAILOVER_HA_SUCCESS, redisAddress, activeClient.ControlAddress, activeClient.clientNetworkCardMAC, activeClient.SSMGuid);

            BinaryFormatter serializer2 = new BinaryFormatter();
            MemoryStream ms2 = new MemoryStream();
            serializer2.Serialize(ms2, send_active_redis_message);
            ms2.Position = 0;

            base.Send(activeClient.strRecoverySessionID, ms2.ToArray());
        }

        public void FailbackFailed(global::HAServerService.HAClientInfo.HAClient standbyClient, global::HAServerService.HAClientInfo.HAClient activeClient)
        { }

        /// <summary>
        /// Takes lockObj so disposal cannot run in the middle of Start or Stop.
        /// </summary>
        public void Dispose()
        {
            lock (lockObj)
            {
                log.Debug("[m_HACtrlHanlder] Dispose");
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        #region Private Method
        /// <summary>
        /// Sets the Disposed flag once, and repeated calls change nothing more. It does not call
        /// Stop or StopServer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                Disposed = true;
            }
        }

        private void OnMessage(REDIS_MESSAGE message)
        {
            if (message == null)
            {
                return;
            }
            
        }

        /// <summary>
        /// Writes messageResponse into the received message, clears its session ID, sends it back
        /// to the session it came from and returns Send's result. Unlike the null-checking methods
        /// above, a null received message throws on the first line.
        /// </summary>
        public bool Respond(REDIS_MESSAGE received_redis_message, MESSAGE_RESPONSE messageResponse)
        {
            string strClientSessionID = received_redis_message.strClientSessionID;
            received_redis_message.strClientSessionID = null;

            BinaryFormatter serializer = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();

            received_redis_message.MessageResponse = messageResponse;
            serializer.Serialize(ms, received_redis_message);
            ms.Position = 0;

            return base.Send(strClientSessionID, ms.ToArray());
        }

        /// <summary>
        /// Same as the other overload, but MessageResponse is left as it was received.
        /// </summary>
        public bool Respond(REDIS_MESSAGE received_redis_message)
        {
            string strClientSessionID = received_redis_message.strClientSessionID;
            received_redis_message.strClientSessionID = null;

            BinaryFormatter serializer = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();

            serializer.Serialize(ms, received_redis_message);
            ms.Position = 0;

            return base.Send(strClientSessionID, ms.ToArray());
        }

        /// <summary>
        /// Sets the states that Start and Stop settle on. It goes through Status, so the write
        /// happens under lockStatus.
        /// </summary>
        private void UpdateFinalStatus(ModuleStatus status)
        {
            Status = status;
        }

        private void CheckModulesStatus(object status)
        {
        }
        #endregion
    }
}
