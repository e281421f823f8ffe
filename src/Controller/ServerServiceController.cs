/*
 * Runs the HA server. It loads the server configuration and takes control requests through a file
 * interface and a UI pipe. It hosts a local Redis server that HA clients use for heartbeats and
 * enable/disable requests, and it drives failover and failback between active and standby clients.
 * The constructor wires up these channels, starts Redis and the timers, then enables the service.
 * Incoming Redis messages are dispatched under lockEnableStatus, while two redundancy timers scan
 * the shared HAClientData under lockHAClientsStatus. Errors from every component collect in a
 * bounded queue that a timer drains toward the UI, and enable/disable always passes through a
 * reported WAITING state.
 */
using System;
using System.Threading;
using System.Collections;
using System.Net.Sockets;
using log4net;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Reflection;
using System.Data;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using HAServerService.Handler;
using HAServerService.HAState;
using HAServerService.HAClientInfo;
using HAServerService.OperationComposite;
using HAUtility.DataDefinition;
using HAUtility.Configuration;
using HAUtility.Network;
using HAUtility.Encryption;
using HAUtility.HAFileInterface;
using HAUtility;
using HAUtility.LangLib;


namespace HAServerService.Controller
{
    /// <summary>
    /// Implements IPipeListener for enable, disable and status requests coming from the UI pipe.
    /// Implements IRecoveryRedisListener so RecoveryRedisMessageHandler can hand recovery messages
    /// back to this controller.
    /// </summary>
    class ServerServiceController : IPipeListener, IRecoveryRedisListener
    {
        private readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// When the error queue already holds this many entries, OnErrorStatus clears it completely
        /// before enqueueing. After a burst of 256 unhandled errors, only the newest one remains,
        /// so the queue count drops from 256 to 1.
        /// </summary>
        static readonly int MAX_QUEUE_COUNT = 256;
        /// <summary>
        /// Guarded by lockErrorQueue. OnErrorStatus fills it from callbacks that may run on any
        /// component's thread, and ErrorHandler removes one entry per timer tick.
        /// </summary>
        private Queue<ErrorInfo> errorQueue;

        //HAServerStatus.
        private HAServerStatus serverStatus = HAServerStatus.GetInstance();

        // HAClient Status.      
        public static Object lockHAClientsStatus = new Object();
        /// <summary>
        /// Shared client registry read and written by the heartbeat, enable and disable handlers
        /// and by both redundancy timers. DisableState disposes it and sets it to null, which is
        /// why the timer callbacks test for null, and EnableState fetches the instance again.
        /// </summary>
        private HAClientData clientData = HAClientData.GetInstance();

        // HAServer Enable Status.
        public static Object lockEnableStatus = new Object();        

        //Redundancy State Control
        private Timer RedundancyControlTimer = null;

        //Request Detection for Failover and Failback for Active, Standby.
        private Timer DetectRedundancyRequestTimer = null;

        //NIC
        private Timer NICMonitoringTimer = null;

        //License
        private Timer LicenseCheckerTimer = null;

        // REDIS-Message queue
        private Queue<HAUtility.DataDefinition.REDIS_MESSAGE> redisMessageQueue;
        /// <summary>
        /// Replaced under lockRedisCheckTimer every time StartRedisServerAliveCheckTimer runs, so
        /// at most one alive-check timer exists at a time.
        /// </summary>
        private Timer RedisCheckTimer = null;

        // Redis HA manager
        private HAServerControlHandler m_HACtrlHandler = null;

        //Redis Process Handler.
        private RedisProcessHandler redisServerProcessHandler = null;

        // Receive Message Thread - redis
        private Thread threadOnReceiveRedisMessage = null;
        private bool bStopRedisThread = false;

        // HAClient Status Manager.
        private HAClientStatusUpdateHandlerByRedis statusUpdateHandler = null;

        // Recovery Redis Message Recevie Handler.
        RecoveryRedisMessageHandler recoveryRedisMessageHandler = null;

        // Error Message Handler.
        private Timer ErrorHandleTimer = null;

        // HAClient Operation Topology.
        private HAClientOperationComposite operationComposite = null;

        // SSM Event Message Handler.
        private SSMEventMessageHandler ssmEventMessageHandler = null;

        // Server Configuration.
        private ServerConfigurationHandler configuration = null;

        // Server pipe connection.
        private PipeHandler pipeHandler = null;

        // Server external interface through file.
        private FileInterface fileInterface = null;

        //Process Status.
        private bool isStarted = false;

        /// <summary>
        /// NICMonitoring copies this value into OLD_NICSTATUS before sampling again. A transition
        /// is therefore detected by comparing two consecutive samples taken 5 s apart.
        /// </summary>
        private NetworkConfigurator.NIC_STATUS NICSTATUS = NetworkConfigurator.NIC_STATUS.NONE;
        /// <summary>
        /// Starts as NONE, so the first sample never triggers a stop or restart, because either
        /// side being NONE makes NICMonitoring return early.
        /// </summary>
        private NetworkConfigurator.NIC_STATUS OLD_NICSTATUS = NetworkConfigurator.NIC_STATUS.NONE;

        private readonly object syncLockSMSend = new Object();

        /// <summary>
        /// Protects errorQueue between OnErrorStatus producers and the ErrorHandler timer.
        /// </summary>
        private object lockErrorQueue = new Object();
        /// <summary>
        /// Serializes start, stop, restart and configuration reload. Start and stop also take it
        /// when ReStartHAServerService already holds it, which works because C# lock is re-entrant
        /// on the same thread.
        /// </summary>
        private object lockObj = new Object();
        private object lockLoginServer = new Object();
        /// <summary>
        /// Guards the dispatch of Redis messages against DisableState tearing down the handlers.
        /// </summary>
        private object lockHACtrl = new object();
        private object lockRedisMQ = new object();
        /// <summary>
        /// Keeps concurrent callers such as login connection threads and StartRedisService from
        /// creating two alive-check timers at once.
        /// </summary>
        private object lockRedisCheckTimer = new object();

        /// <summary>
        /// Static flag polled by the LoginServer loop and by every HandleConnection loop.
        /// EnableState sets it, and DisableState clears it so that those threads leave their loops.
        /// </summary>
        private static bool loginServerStart = false;
        /// <summary>
        /// Number of live HandleConnection threads. It is only written to the log.
        /// </summary>
        private static int connections = 0;

        // Login HAClient Server Listener.
        private Thread loginServerThread = null;
        
        /// <summary>
        /// Order matters: the file interface and the pipe start first, so external requests can
        /// arrive even if the configuration fails to load. Then the configuration is loaded, a
        /// missing password is defaulted, Redis is started, and the error, NIC and license timers
        /// are created before the final enable.
        /// </summary>
        public ServerServiceController()
        {
            log.Debug("----------------------------------------------------------------------------------");
            log.Debug("[ServerServiceController] ServerServiceController : HA Server Service Start !!");
            log.Debug("----------------------------------------------------------------------------------");

            configuration = ServerConfigurationHandler.GetInstance();

            errorQueue = new Queue<ErrorInfo>();

            // initialize external interface through file process.
            fileInterface = new FileInterface(HA_SERVICE_TYPE.SERVER, this.OnReceiveFileRequest);
            fileInterface.Start();
                       
            // initialize pipeHandler process.
            pipeHandler = new PipeHandler(this);
            pipeHandler.Start(); 

            // Configuration Loading.
            ERROR_CODE errCode = configuration.LoadConfiguration(false);
            // On a load failure the constructor only logs. It still starts Redis and calls
            // StartHAServerService with whatever values the configuration object holds.
            if (errCode == ERROR_CODE.SUCCESS)
            {
                log.Debug("[ServerServiceController] ServerServiceController : Configuration Loaded,  HA Server Start");
                //Password 없으면 Default로 설정
                if (configuration.Password == "" || configuration.Password == null)
                {
                    // An empty or null password is replaced by the built-in default and written
                    // back immediately. UpdateConfigFile also tells the UI to reload.
                    configuration.Password = HAEnvironment.SERVER_PASSWORD_DEFAULT;

                    ERROR_CODE ret = UpdateConfigFile(false);
                    if (ret == ERROR_CODE.SUCCESS)
                        log.Debug("[ServerServiceController] ServerServiceController : No P/W, Write Default P/W");
                    else
                        log.Error("[ServerServiceController] ServerServiceController : Update Config Error (P/W Init)");
                }



            }
            else
            {
                log.Error("[ServerServiceController] HA Server Start Fail : LoadConfiguration() Error");
            }

            // StartRedisService runs again inside StartHAServerService. The second call only
            // re-issues the server start and restarts the alive-check timer, because the handler
            // objects are created only when they are null.
            StartRedisService();

            
            ErrorHandleTimer = new Timer(this.ErrorHandler);
            // First tick runs at once, then every 1000 ms. EnableState later shortens the period
            // to 300 ms.
            ErrorHandleTimer.Change (0, 1000);

            //NIC Monitoring Timer Starts
            if (NICMonitoringTimer == null)
            {
                this.NICMonitoringTimer = new Timer(this.NICMonitoring);
                // The first NIC sample is taken after 10 s, then one every 5 s.
                NICMonitoringTimer.Change(10000, 5000);
                log.Debug(string.Format("[ServerServiceController] NICMonitoringTimer Start, timerPeriod - {0}", 5000));
            }
            
            //License Checker Start
            if (LicenseCheckerTimer == null)
            {
                // Created with no due time, so it never fires until EnableState arms it with
                // Change(300000, 300000): first after 5 minutes, then every 5 minutes.
                this.LicenseCheckerTimer = new Timer(this.LicenseCheckerHandler);
                log.Debug(string.Format("[ServerServiceController] LicenseCheckerTimer Start, timerPeriod - {0}", 60000));
            }

            // HAServerService Start.
            StartHAServerService();
        }
        /// <summary>
        /// Disarms its own timer first, so each arming by EnableState produces a single check. It
        /// polls up to 5 times at 200 ms (about 1 s in total) for authorization and returns quietly
        /// if the SSM handler disappears, as it does after DisableState. If the license is still
        /// not authorized, it queues SSM_LICENSE_NOT_AUTHORIZED and disables the server.
        /// </summary>
        private void LicenseCheckerHandler(object obj)
        {
            LicenseCheckerTimer.Change(Timeout.Infinite, Timeout.Infinite);

            for (int nRetryCnt = 0; nRetryCnt < 5; nRetryCnt++)
            {
                System.Threading.Thread.Sleep(200);
                if (ssmEventMessageHandler == null)
                    return;

                if (ssmEventMessageHandler.IsLicenseAuthorized())
                {
                    log.Debug("[ServerServiceController] EnableState : License is Authorized!!");
                    break;
                }

            }

            if (ssmEventMessageHandler == null)
                return;

            if (ssmEventMessageHandler.IsLicenseAuthorized() == false)
            {
                log.Debug("[ServerServiceController] EnableState : License is Not Authorized!!");
                this.OnErrorStatus(new ErrorInfo(ERROR_CODE.SSM_LICENSE_NOT_AUTHORIZED));

                this.DisableState();
            }
        }

        /// <summary>
        /// Copies the given settings into the configuration object before writing. The UI reload
        /// notice is sent whatever the write returned, and the caller gets the write result.
        /// </summary>
        private ERROR_CODE UpdateConfigFile(bool validation, ServerConfigurations config)
        {
            configuration.SetConfigData(config);
            ERROR_CODE ret = configuration.UpdateConfiguration(validation);
            this.pipeHandler.SendToUi(PIPE_SERVER_MESSAGE_TYPE.NOTIFY_LOAD_CONFIGRATION);
            return ret;
        }

        /// <summary>
        /// Writes the current in-memory configuration as it stands. Like the other overload, it
        /// always notifies the UI and returns the write result.
        /// </summary>
        private ERROR_CODE UpdateConfigFile(bool validation)
        {
            ERROR_CODE ret = configuration.UpdateConfiguration(validation);
            this.pipeHandler.SendToUi(PIPE_SERVER_MESSAGE_TYPE.NOTIFY_LOAD_CONFIGRATION);
            return ret;
        }
        /// <summary>
        /// Reloads the configuration with validation enabled. If that fails, the error is queued
        /// and the running service is left untouched. Otherwise a running service is stopped and
        /// then started again, all while holding lockObj.
        /// </summary>
        private void ReStartHAServerService()
        {
            ERROR_CODE ret;
            lock (this.lockObj)
            {   
                ret = configuration.LoadConfiguration(true);

                if (ret != ERROR_CODE.SUCCESS)
                {
                    this.OnErrorStatus(new ErrorInfo(ret));
                    return;
                }
                if (isStarted)
                    this.StoptHAServerService(false);

                // HAServerService Start.
                this.StartHAServerService();
            }
        }
        /// <summary>
        /// Redis is started before EnableState so that m_HACtrlHandler exists when EnableState adds
        /// it to the operation composite and calls Start on it. EnableState does nothing unless the
        /// state is DISABLE, so repeated calls only refresh Redis.
        /// </summary>
        private void StartHAServerService()
        {
            lock (this.lockObj)
            {
                //refresh redis service
                this.StartRedisService();
                this.EnableState();
            }
        }

        /// <summary>
        /// DisableState runs before StopRedisService because DisableState calls
        /// m_HACtrlHandler.Stop, and StopRedisService disposes that handler and sets it to null.
        /// </summary>
        public void StoptHAServerService( bool isServiceStop)
        {
            lock (this.lockObj)
            {
                this.DisableState();
                this.StopRedisService();
                
            }
        }

        /// <summary>
        /// The client ID is the request file's name, and every branch ends with a response written
        /// back to that ID. The command is matched after ToUpper, so case does not matter, and a
        /// null command falls into the invalid-request branch.
        /// </summary>
        private void OnReceiveFileRequest(RequestFileInfo requestFileInfo)
        {
            // requestMessage.Data is type RequestToServer.
            FileMessage.RequestToServer fileRequest = (FileMessage.RequestToServer)requestFileInfo.Data;

            string processRequest = null;
            if (fileRequest.ProcessRequest != null)
            {
                processRequest = fileRequest.ProcessRequest.ToUpper();
            }

            string clientID = requestFileInfo.FileName;

            ERROR_CODE response = ERROR_CODE.SUCCESS;

            // File Reqeust Enable Process.
            if (processRequest == "ENABLE")
            {
                // When already enabled, only the enabled flag is persisted. The ServerConfig
                // carried by the request is ignored in this branch.
                if (serverStatus.State == HAServerState.ENABLE)
                {
                    log.Debug("[ServerServiceController] OnReceiveFileRequest : Already Enable");

                    // Set Configuration.
                    configuration.IsHAServerEnable = true;

                    // Update Configuration file.
                    this.UpdateConfigFile(false);

                    response = ERROR_CODE.SUCCESS;
                }
                else
                {
                    // Set Configuration.
                    fileRequest.ServerConfig.IsHAServerEnable = true;
                    // The request's whole configuration replaces the current one before the start,
                    // so its addresses and ports are the ones the new service uses.
                    configuration.SetConfigData(fileRequest.ServerConfig);

                    // Update Configuration file.
                    this.UpdateConfigFile(false);

                    // HAServer Enable Request.
                    // internal OnHAServerEnableRequest function.
                    this.StartHAServerService();
                    // Success is judged from the state right after the synchronous start. On
                    // failure the reply carries the error last copied into serverStatus.ErrInfo by
                    // ErrorHandler, or FILE_REQUEST_FAIL if none was recorded.
                    if (serverStatus.State == HAServerState.ENABLE)
                    {
                        log.Debug("[ServerServiceController] OnReceiveFileRequest : Request Enable - Success");
                        response = ERROR_CODE.SUCCESS;
                    }
                    else
                    {
                        if (serverStatus.ErrInfo != null)
                        {
                            response = serverStatus.ErrInfo.errorType;
                        }
                        else
                        {
                            response = ERROR_CODE.FILE_REQUEST_FAIL;
                        }

                        log.Debug(string.Format("[ServerServiceController] OnReceiveFileRequest : Request Enable - Failed({0}) ", LangManager.TransLanguage((int)response)));
                    }
                }
            }
            // File Reqeust Disable Process.
            else if (processRequest == "DISABLE")
            {
                // When already disabled, only the flag is persisted, and the request's
                // configuration is not applied.
                if (serverStatus.State == HAServerState.DISABLE)
                {
                    log.Debug("[ServerServiceController] OnReceiveFileRequest : Already Disable");

                    // Set Configuration.
                    configuration.IsHAServerEnable = false;

                    // Update Configuration file.
                    this.UpdateConfigFile(false);

                    response = ERROR_CODE.SUCCESS;
                }
                else
                {
                    // Set Configuration.
                    fileRequest.ServerConfig.IsHAServerEnable = false;
                    configuration.SetConfigData(fileRequest.ServerConfig);

                    // Update Configuration file.
                    this.UpdateConfigFile(false);

                    // HAServer Disable Request.
                    // internal OnHAServerDisableRequest function.
                    this.DisableState();
                    // DisableState runs synchronously, so the state read here is the outcome of
                    // this request.
                    if (serverStatus.State == HAServerState.DISABLE)
                    {
                        log.Debug("[ServerServiceController] OnReceiveFileRequest : Request Disable - Success");
                        response = ERROR_CODE.SUCCESS;
                    }
                    else
                    {
                        if (serverStatus.ErrInfo != null)
                        {
                            response = serverStatus.ErrInfo.errorType;
                        }
                        else
                        {
                            response = ERROR_CODE.FILE_REQUEST_FAIL;
                        }

                        log.Debug(string.Format("[ServerServiceController] OnReceiveFileRequest : Request Disable - Failed({0}) ", LangManager.TransLanguage((int)response)));
                    }
                }
            }
            // File Request ChangePassword Process.
            else if (processRequest == "CHGPWD")
            {
                // The password may be changed only while the server is disabled. Otherwise the
                // reply is INVALID_OPERATION and nothing is written.
                if (serverStatus.State == HAServerState.DISABLE)
                {
                    response = configuration.ChangePasswordFromEncryptedStr(fileRequest.NewPassword);
                    // The file is rewritten on success and also for any code between
                    // CONFIG_FILE_WRITER_NULL and CONFIG_FILE_ENCODING_FAILURE inclusive. This
                    // test depends on the numeric order of those ERROR_CODE members.
                    if (response == ERROR_CODE.SUCCESS
                        || (response >= ERROR_CODE.CONFIG_FILE_WRITER_NULL
                        && response <= ERROR_CODE.CONFIG_FILE_ENCODING_FAILURE))
                    {
                        // Update Configuration file.
                        this.UpdateConfigFile(false);
                    }
                }
                else
                {
                    response = ERROR_CODE.INVALID_OPERATION;
                }

                log.Debug(string.Format("[ServerServiceController] OnReceiveFileRequest : Request ChangePassword - {0}", LangManager.TransLanguage((int)response)));
            }
            // File Request Invalid Process.
            else
            {
                log.Debug(string.Format("[ClientServiceController] OnReceiveFileRequest : Invalid Request - {0}", LangManager.TransLanguage((int)ERROR_CODE.FILE_REQUEST_FAIL)));
                // Any other command, including a null one, is answered with
                // FILE_REQUEST_FAIL_INVALID_REQUEST.
                response = ERROR_CODE.FILE_REQUEST_FAIL_INVALID_REQUEST;
            }

            // File Request Network Process.
            fileInterface.Response(clientID, response);
        }

        /// <summary>
        /// Listens on ServerAddress at ServerPort + 1; for example, a configured port of 7000 gives
        /// a login port of 7001. If the listener cannot start, it retries every 3 s. After that it
        /// polls for pending connections and starts one HandleConnection thread per accepted client
        /// until loginServerStart is cleared.
        /// </summary>
        private void LoginServer()
        {            
            TcpListener serverSocket = null;
            Thread connectionThread = null;
            String hostAddress = configuration.ServerAddress;
            Int32 port = configuration.ServerPort + 1;

            while (serverSocket == null)
            {
                try
                {
                    serverSocket = new TcpListener(System.Net.IPAddress.Parse(hostAddress), port);
                    log.Debug(string.Format("[ServerServiceController] LoginServer : TcpListener Start - {0} / {1}", hostAddress, port));
                    serverSocket.Start();
                    break;
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ServerServiceController] LoginServer : TcpListener Exception - {0}", e.Message));
                    // Closes a bound socket left by the failed attempt and drops the listener, so
                    // the next retry builds a new one.
                    if (serverSocket != null)
                    {
                        if (serverSocket.Server.IsBound == true)
                        {
                            serverSocket.Server.Close();
                        }
                        serverSocket = null;
                    }

                    System.Threading.Thread.Sleep(3000);
                }
            }

            log.Debug("[ServerServiceController] LoginServer : Waiting for clients...");

            while (loginServerStart)
            {
                // Polls Pending every 500 ms rather than blocking in AcceptTcpClient, so the loop
                // notices within about half a second that loginServerStart was cleared.
                while (loginServerStart && !serverSocket.Pending())
                {
                    try
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format("[ServerServiceController] LoginServer : Thread Sleep Exception - {0}", e.Message));
                    }
                }

                try
                {
                    // The flag is checked again because it may have been cleared while this thread
                    // was sleeping.
                    if (loginServerStart)
                    {
                        connectionThread = new Thread(new ParameterizedThreadStart(this.HandleConnection));
                        connectionThread.Start(serverSocket.AcceptTcpClient());
                        log.Debug("[ServerServiceController] LoginServer : new connectionThread Created and Start");
                    }
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ServerServiceController] LoginServer : connectionThread Exception - {0}", e.Message));
                }
            }

            // Only the most recently started connection thread is waited on, for up to 1 s, and
            // aborted if it is still running. Earlier connection threads end on their own when
            // they see the cleared flag or their read fails.
            if (connectionThread != null)
            {
                try
                {
                    if (connectionThread.Join(1000) == false)
                    {
                        connectionThread.Abort();
                        connectionThread = null;
                        log.Debug("[ServerServiceController] LoginServer : connectionThread Aborted");
                    }
                    log.Debug("[ServerServiceController] LoginServer : connectionThread Stopped");
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ServerServiceController] LoginServer : connectionThread Stopping Exception - {0}", e.Message));
                }
            }

            if (serverSocket != null)
            {
                try
                {
                    serverSocket.Stop();
                    serverSocket = null;
                    log.Debug("[ServerServiceController] LoginServer : TcpListener Stopped");
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ServerServiceController] LoginServer : TcpListener Stopping Exception - {0}", e.Message));
                }
            }

            log.Debug("[ServerServiceController] LoginServer : Stopped");
        }

        /// <summary>
        /// Simple password check for login clients. Each read of up to 100 bytes is taken as an
        /// ASCII password and compared with the decrypted stored password. The reply is OK or Fail,
        /// and the loop repeats until the flag is cleared, the peer closes the connection, or a
        /// read or write fails.
        /// </summary>
        public void HandleConnection(object connectedClient)
        {
            Byte[] sendBytes_ok = null;
            Byte[] sendBytes_fail = null;

            try
            {
                sendBytes_ok = Encoding.ASCII.GetBytes("OK");
                sendBytes_fail = Encoding.ASCII.GetBytes("Fail");
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[ServerServiceController] HandleConnection : Encoding GetBytes Exception - {0}", ex.Message));
            }

            int bytesRead;
            Byte[] bytes = null;
            char[] recvChars = null;

            TcpClient client = null;
            NetworkStream ns = null;

            try
            {
                client = (TcpClient)connectedClient;
                ns = client.GetStream();
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ServerServiceController] HandleConnection : Thread init failed, TcpListener Exception - {0}", e.Message));
                if (ns != null)
                    ns.Dispose();
                if (client != null)
                    client.Close();
                return;
            }

            connections++;
            log.Debug(string.Format("[ServerServiceController] HandleConnection : New client accepted ( {0} active connections ) / loginServerStart ( {1} )", connections, loginServerStart));

            String data = null;
            while (loginServerStart)
            {
                // A fresh 100-byte buffer is used for every read. A password longer than 100
                // bytes, or one split across TCP reads, is therefore compared in separate pieces.
                bytes = new byte[100];

                try
                {
                    bytesRead = ns.Read(bytes, 0, bytes.Length);
                    // Zero bytes means the peer closed the connection in an orderly way, so the
                    // loop ends.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    recvChars = new char[bytesRead];

                    // The whole 100-byte buffer is decoded, but only the first bytesRead
                    // characters are copied. The unused zero bytes never reach data; for example,
                    // 8 bytes read give an 8-character string.
                    Encoding.ASCII.GetString(bytes).CopyTo(0, recvChars, 0, bytesRead);
                    data = new string(recvChars);
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[ServerServiceController] HandleConnection : Read exception - {0}", e.Message));
                    break;
                }

                // The stored password is decrypted on every message, so a CHGPWD change applies to
                // the next login attempt without a restart.
                if (data.Equals(AES256Cipher.Decrypt(configuration.Password, HAEnvironment.AES256_CIPHER_KEY)))
                {
                    log.Debug("[ServerServiceController] HandleConnection : password - OK");

                    try
                    {
                        ns.Write(sendBytes_ok, 0, sendBytes_ok.Length);

                        // 패스워드 확인 후 Redis Server Alive 체크 타이머를 다시 구동한다.
                        this.StartRedisServerAliveCheckTimer();
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format("[ServerServiceController] HandleConnection : Write exception - {0}", e.Message));
                        break;
                    }

                }
                else
                {
                    log.Debug("[ServerServiceController] HandleConnection : password - Fail");
                    try
                    {
                        ns.Write(sendBytes_fail, 0, sendBytes_fail.Length);
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format("[ServerServiceController] HandleConnection : Write exception - {0}", e.Message));
                        break;
                    }
                }
            }

            try
            {
                if (ns != null)
                {
                    ns.Dispose();
                    ns = null;
                }

                if (client != null)
                {
                    client.Close();
                    client = null;
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ServerServiceController] HandleConnection : Stopping Exception - {0}", e.Message));
            }

            // The count is updated without a lock, and it only feeds the log lines.
            connections--;
            log.Debug("[ServerServiceController] HandleConnection : Client disconnected (" + connections + " active connections )");
            log.Debug("[ServerServiceController] HandleConnection : Terminated");
        }

        /// <summary>
        /// Reloads the configuration without validation, under lockObj. It only logs the result.
        /// Running timers and handlers keep the values they were built with until the next start.
        /// </summary>
        public void OnConfigurationChange()
        {
            lock (this.lockObj)
            {
                log.Debug("[ServerServiceController] OnConfigurationChange");
                ERROR_CODE errCode = configuration.LoadConfiguration(false);
                if (errCode == ERROR_CODE.SUCCESS)
                {
                    log.Debug("[ServerServiceController] OnConfigurationChange : Config File Reload Success");
                }
                else
                {// 컨피그 파일 재로드 실패
                    log.Debug(string.Format("[ServerServiceController] OnConfigurationChange : Config File Reload Failed[ {0}]", errCode));
                }
            }
        }

        /// <summary>
        /// 에러 정보를 에러 큐에 넣는 함수.
        /// </summary>
        /// <param name="errorInfo"></param>
        private void OnErrorStatus(ErrorInfo errorInfo)
        {
            lock (this.lockErrorQueue)
            {
                if (this.errorQueue == null)
                {
                    this.errorQueue = new Queue<ErrorInfo>();
                }
                else if (this.errorQueue.Count >= MAX_QUEUE_COUNT)
                {
                    this.log.Debug(string.Format("[ServerServiceController] OnErrorStatus : this.errorQueue.Clear()" ));
                    this.errorQueue.Clear();
                }

                this.errorQueue.Enqueue(errorInfo);
            }
        }

        /// <summary>
        /// Timer callback that takes at most one error per tick. A burst of 5 errors at the 300 ms
        /// period is therefore reported over about 1.5 s. The cloned ErrorInfo is stored in
        /// serverStatus, so later changes to the queued object do not alter the status sent to the
        /// UI.
        /// </summary>
        private void ErrorHandler(object obj)
        {
            ErrorInfo errorInfo = null;
            lock (this.lockErrorQueue)
            {
                if (this.errorQueue != null && this.errorQueue.Count > 0)
                {
                    errorInfo = this.errorQueue.Dequeue();
                }
            }

            if (errorInfo != null)
            {
                // GetErrorMessage is called before cloning, so the copy stored in serverStatus
                // holds the message text it produces.
                errorInfo.GetErrorMessage();

                this.serverStatus.ErrInfo = (ErrorInfo)errorInfo.Clone();
                //Server Admin Message Send.
                
                this.pipeHandler.SendToUi(PIPE_SERVER_MESSAGE_TYPE.NOTIFY_HASERVER_STATUS, serverStatus);

                switch (errorInfo.errorType)
                {
                    case ERROR_CODE.SERVER_ACTIVE_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_ACTIVE_NOTIFYENABLE_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_ACTIVE_NOTIFYDISABLE_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_STANDBY_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_STANDBY_NOTIFYENABLE_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_STANDBY_NOTIFYDISABLE_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_ACTIVE_FAILOVER_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_ACTIVE_FAILBACK_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_STANDBY_FAILOVER_TIMEOUT:
                        break;
                    case ERROR_CODE.SERVER_STANDBY_FAILBACK_TIMEOUT:
                        break;
                }
            } 
        }

        #region Implementation of IPipeListener

        /// <summary>
        /// Decides from isStarted rather than from serverStatus. A pipe disable request when the
        /// service is not running only logs.
        /// </summary>
        public void OnHAServerDisableRequest()
        {
            // HAServerService Stop.
            if (isStarted)
            {
                this.StoptHAServerService(true);

                log.Info("[ServerServiceController] OnHAServerDisableRequest : HA Server Stopped");
            }
            else
            {
                log.Info("[ServerServiceController] OnHAServerDisableRequest : HA Server Already Stopped");
            }   
        }

        /// <summary>
        /// Reloads the configuration with validation before starting. A failed load is queued as an
        /// error instead of starting the service.
        /// </summary>
        public void OnHAServerEnableRequest()
        {
            // 프로세스 구동 Enable 여부 체크.
            if (isStarted == false)
            {
                ERROR_CODE errCode = configuration.LoadConfiguration(true);
                if (errCode == ERROR_CODE.SUCCESS)
                {
            // HAServerService Start.
                    this.StartHAServerService();
                }
                else
                {
                    this.OnErrorStatus(new ErrorInfo(errCode));
                }

                log.Info("[ServerServiceController] OnHAServerEnableRequest : HA Server Started");
            }
            else
            {
                log.Info("[ServerServiceController] OnHAServerEnableRequest : HA Server Already Started");
            }
        }

        /// <summary>
        /// Sends the current status object as it stands, including the last error recorded by
        /// ErrorHandler.
        /// </summary>
        public void OnStatusReportRequest()
        {
            this.pipeHandler.SendToUi(PIPE_SERVER_MESSAGE_TYPE.NOTIFY_HASERVER_STATUS, serverStatus);
        }

        #endregion

        #region Implementation of IRecoveryRedisListener

        /// <summary>
        /// Creates the Redis process handler only once and asks it to start the server on
        /// ServerPort on every call. It then restarts the alive-check timer and makes sure the
        /// message handlers exist. It always returns true.
        /// </summary>
        public bool StartRedisService()
        {
            if (this.redisServerProcessHandler == null)
            {
                this.redisServerProcessHandler = new RedisProcessHandler(new ErrorCallback(this.OnErrorStatus));
            }

            this.redisServerProcessHandler.StartRedisServer(this.configuration.ServerPort);
            log.Debug(string.Format("[ServerServiceController] EnableState : Redis-Server Start / IP({0}) Port({1})", this.configuration.ServerAddress, this.configuration.ServerPort));

            // Redis Server Process Alive 체크 타이머 Start.
            StartRedisServerAliveCheckTimer();

            // Receive Redis Manager OnReceiveMessage Thread Start.
            this.StartRedisMessageHandler();

            return true;
        }

        /// <summary>
        /// The alive-check timer is stopped before the handler reference is dropped, so the timer
        /// cannot start the server again during shutdown. Setting the handler to null makes the
        /// next StartRedisService build a new one.
        /// </summary>
        public void StopRedisService()
        {
            if (this.redisServerProcessHandler != null)
            {
                this.redisServerProcessHandler.StopRedisServer();
                log.Debug(string.Format("[ServerServiceController] StopRedisService"));
            }

            // Timer-Stop
            StopRedisServerAliveCheckTimer();

            // Receive Redis Manager OnReceiveMessage Thread Stop.
            StopRedisMessageHandler();
            
            // Redis-Server Stop.
            if (this.redisServerProcessHandler != null)
            {
                this.redisServerProcessHandler.StopRedisServer();
                this.redisServerProcessHandler = null;
            }

            log.Debug("[ServerServiceController] Stop :  Redis Server Stopped");
        }

        /// <summary>
        /// Stops any existing timer first, so exactly one timer remains. The new timer fires at
        /// once and then every 10000 ms.
        /// </summary>
        private void StartRedisServerAliveCheckTimer()
        {
            lock (this.lockRedisCheckTimer)
            {
                this.StopRedisServerAliveCheckTimer();
                this.RedisCheckTimer = new Timer(this.RedisServerAliveCheckTimerFunc);
                // 10초 단위로 레디스 서버가 살아있는지 체크 한다.
                this.RedisCheckTimer.Change(0, 10000);
                log.Debug(string.Format("[ServerServiceController] RedisCheckTimer Start, timerPeriod - {0}", 5000));
            }
        }
        private void StopRedisServerAliveCheckTimer()
        {
            lock (this.lockRedisCheckTimer)
            {
                if (this.RedisCheckTimer != null)
                {
                    this.RedisCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    this.RedisCheckTimer.Dispose();
                    this.RedisCheckTimer = null;

                    log.Debug("[ServerServiceController] Stop : RedisCheckTimer Stop");
                }
            }
        }

        /// <summary>
        /// The alive check works by calling StartRedisServer on every tick. What happens when a
        /// server is already running is decided inside RedisProcessHandler. Once StopRedisService
        /// has nulled the handler, ticks do nothing.
        /// </summary>
        private void RedisServerAliveCheckTimerFunc(object obj)
        {
            if (this.redisServerProcessHandler != null)
            {
                this.redisServerProcessHandler.StartRedisServer(this.configuration.ServerPort);
            }
        }

        /// <summary>
        /// Builds the HA control handler with OnReceiveRedisMessage as its receive callback, and
        /// the recovery handler with this controller as its listener. Each is built only if
        /// missing. The control handler is connected later, by EnableState calling Start.
        /// </summary>
        private bool StartRedisMessageHandler()
        {
            if (this.threadOnReceiveRedisMessage == null)
            {
                this.bStopRedisThread = false;

                log.Debug("[ServerServiceController] EnableState : OnReceiveRedisMessageThread Start ");
            }
            else
            {
                log.Debug("[ServerServiceController] EnableState : OnReceiveRedisMessageThread is Alive, do-not new Start ");
            }
                      
            if (this.m_HACtrlHandler == null)
            {
                // Redis HA Manager open
                m_HACtrlHandler = new HAServerControlHandler(this.OnReceiveRedisMessage, new ErrorCallback(OnErrorStatus));
            }

            if (this.recoveryRedisMessageHandler == null)
            {
                recoveryRedisMessageHandler = new RecoveryRedisMessageHandler(this.configuration.ServerAddress, this.configuration.ServerPort, this);
            }

            return true;
        }

        /// <summary>
        /// Both handlers are disposed and set to null, so the next StartRedisMessageHandler creates
        /// new ones.
        /// </summary>
        private void StopRedisMessageHandler()
        {
            bStopRedisThread = true;

            if (this.m_HACtrlHandler != null)
            {
                // Redis HA Manager close
                m_HACtrlHandler.Dispose();
                m_HACtrlHandler.Stop();
                m_HACtrlHandler = null;
            }

            if (this.recoveryRedisMessageHandler != null)
            {
                recoveryRedisMessageHandler.Dispose();
                recoveryRedisMessageHandler = null;
            }
            
            log.Debug("[ServerServiceController] Stop :  messageHandler Stopped");
        }

        /// <summary>
        /// Restricts BinaryFormatter to an allowlist of types while a Redis payload is
        /// deserialized. A type that cannot be resolved (GetType is called with throwOnError false)
        /// or that is not allowed raises SerializationException. OnReceiveRedisMessage catches that
        /// exception and drops the message.
        /// </summary>
        private sealed class RedisMessageBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowedType(type))
                {
                    throw new SerializationException(string.Format("Type not allowed - {0}", typeName));
                }
                return type;
            }

            /// <summary>
            /// Checks types recursively. Arrays are judged by their element type. Generic types
            /// need every type argument allowed, and core-library generics must also come from
            /// System.Collections.Generic or be Nullable&lt;&gt;. List&lt;string&gt; passes, while
            /// Dictionary&lt;string, object&gt; fails because object is none of the listed core
            /// types.
            /// </summary>
            private static bool IsAllowedType(Type type)
            {
                if (type.IsArray)
                    return IsAllowedType(type.GetElementType());

                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsAllowedType(argument))
                            return false;
                    }

                    // Generic types from any other assembly are not decided here. They fall
                    // through to the assembly checks below, so a generic defined in the
                    // REDIS_MESSAGE assembly passes once its arguments do.
                    if (type.Assembly == typeof(object).Assembly)
                        return type.Namespace == "System.Collections.Generic" || type.GetGenericTypeDefinition() == typeof(Nullable<>);
                }

                // Every type in the assembly that defines REDIS_MESSAGE is accepted.
                if (type.Assembly == typeof(REDIS_MESSAGE).Assembly)
                    return true;

                if (type.Assembly != typeof(object).Assembly)
                    return false;

                // Outside that assembly, only these core-library value types, enums and string are
                // accepted. Anything from a third assembly has already been rejected by the
                // previous check.
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime)
                    || type == typeof(decimal) || type == typeof(Guid) || type == typeof(TimeSpan);
            }
        }

        /// <summary>
        /// Redis에서 Message를 받았을때
        /// </summary>
        /// <param name="strClientID"></param>
        /// <param name="recvMessage"></param>
        /// <param name="nReceivedLen"></param>
        private void OnReceiveRedisMessage(String strClientID, Byte[] recvMessage, int nReceivedLen)
        {
            // Receive callback from HAServerControlHandler. The whole array is deserialized,
            // whatever nReceivedLen says.
            if (recvMessage == null)
                return;

            MemoryStream ms = null;
            BinaryFormatter binFormatter = null;
            REDIS_MESSAGE m_RecvMessage = null;

            try
            {
                binFormatter = new BinaryFormatter();
                binFormatter.Binder = new RedisMessageBinder();
                ms = new MemoryStream(recvMessage);
                m_RecvMessage = binFormatter.Deserialize(ms) as REDIS_MESSAGE;
            }
            catch (Exception)
            {
                // 정의되지 않은 유효하지 않은 수신.
                return;
            }

            // The session ID supplied by the transport is stamped onto the message, so the enable
            // and heartbeat handlers can store it on the client.
            m_RecvMessage.strClientSessionID = strClientID;

            // Recevied Recovery Notify Message Definition
            RECOVERY_REDIS_MESSAGE redisRecvMessageForRecovery = null;

            // Response Message Definition
            HAClient client = null;
            MESSAGE_RESPONSE messageResponse;

            // DisableState stops the control handler and tears down the composite under this same
            // lock. A message is therefore either handled completely before teardown, or it finds
            // the handler stopped and is dropped.
            lock (lockEnableStatus)
            {
                if (m_HACtrlHandler == null || m_HACtrlHandler.IsStarted() == false)
                {
                    return;
                }

                if (m_RecvMessage != null)
                {
                    // Message Processing.
                    switch (m_RecvMessage.MessageType)
                    {
                        case REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT:
                            // Heartbeats only update the registry. The returned response is
                            // checked but produces no further action here.
                            messageResponse = this.OnActiveHeartBeat(m_RecvMessage.Id, m_RecvMessage.ServiceAddress, m_RecvMessage.strClientSessionID, m_RecvMessage.SSMGuid);
                            if (messageResponse.ResponseType != RESPONSE_TYPE.OK)
                            {
                            }
                            break;

                        case REDIS_MESSAGE_TYPE.STANDBY_HEARTBEAT:
                            messageResponse = this.OnStandbyHeartBeat(m_RecvMessage.Id, m_RecvMessage.strClientSessionID, m_RecvMessage.SSMGuid);
                            if (messageResponse.ResponseType != RESPONSE_TYPE.OK)
                            {
                            }
                            break;

                        case REDIS_MESSAGE_TYPE.FAKEACTIVE_HEARTBEAT:
                            messageResponse = this.OnFakeActiveHeartBeat(m_RecvMessage.Id, m_RecvMessage.ServiceAddress, m_RecvMessage.strClientSessionID);
                            if (messageResponse.ResponseType != RESPONSE_TYPE.OK)
                            {
                            }
                            break;

                        case REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST:
                            // Enable Register(Active)
                            this.OnRequestActiveClientEnable(m_RecvMessage);
                            break;

                        case REDIS_MESSAGE_TYPE.STANDBY_CLIENT_ENABLE_REQUEST:
                            // Enable Register(Standby)
                            this.OnRequestStandbyClientEnable(m_RecvMessage);
                            break;

                        case REDIS_MESSAGE_TYPE.CLIENT_DISABLE_REQUEST:
                            // Disable REQUEST Process.
                            this.OnRequestClientDisable( m_RecvMessage );
                            break;

                        case REDIS_MESSAGE_TYPE.CHECK_CONNECTION:
                            log.Debug(string.Format("[ServerServiceController] ReceiveRedisMessageProc : CHECK_CONNECTION by {0}", m_RecvMessage.Id));
                            break;

                        case REDIS_MESSAGE_TYPE.CMD_CLIENT_CHANGE_ACTIVE:
                            log.Debug(string.Format("[ServerServiceController] ReceiveRedisMessageProc : CMD_CLIENT_CHANGE_ACTIVE by {0}", m_RecvMessage.Id));
                            break;

                        case REDIS_MESSAGE_TYPE.CMD_CLIENT_CHANGE_STANDBY:
                            log.Debug(string.Format("[ServerServiceController] ReceiveRedisMessageProc : CMD_CLIENT_CHANGE_STANDBY by {0}", m_RecvMessage.Id));
                            break;
                        // Recovery traffic: a REGISTER message records the recovery session ID on
                        // the client found under the sender's Id. Any other recovery message is
                        // forwarded to SSM.
                        case REDIS_MESSAGE_TYPE.SEND_GUIDE_RECOVERY:
                            
                            redisRecvMessageForRecovery = m_RecvMessage.recoveryMessage;

                            if (redisRecvMessageForRecovery.message == "REGISTER")
                            {
                                // Client에게서 Register 메시지가 오면 Recovery의 Session ID를 기록한다.
                                // recovery cmd의 target이 "REGISTER" 인경우, Register 메시지이므로 Session ID를 기록하고 pass 한다.
                                if (clientData.GetClient(m_RecvMessage.Id, out client) == true)
                                {
                                    client.strRecoverySessionID = strClientID;
                                }
                            }
                            else
                            {
                                // Recovery로 GUIDE 메시지가 오면 SS로 전송한다.
                                this.ssmEventMessageHandler.Send(redisRecvMessageForRecovery);
                            }
                             // Recovery pipe로 REDIS_MESSAGE가 올라가는 현상 방지
                            m_RecvMessage.recoveryMessage = null;
                            break;
                    }

                    m_RecvMessage = null;
                }
            }//lock
        }

        // For Recovery Redis Message Process.
        public void OnRecoveryRedisMessage(String message)
        {
            if (message == null || this.ssmEventMessageHandler == null)
            {
                return;
            }

            RECOVERY_REDIS_MESSAGE recoveryRecvRedisMessage = null;
            recoveryRecvRedisMessage = RECOVERY_REDIS_MESSAGE.Deserialize(message);

            if (ssmEventMessageHandler != null)
                ssmEventMessageHandler.Send(recoveryRecvRedisMessage);
        }

        public bool Publish(string channel, REDIS_MESSAGE requestMsg)
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Runs only from DISABLE, first reporting WAITING with ENABLE as the target. It re-creates
        /// the registry, error queue and timers if they were dropped. It builds the SSM and status
        /// handlers, registers the handlers with the operation composite, starts the login
        /// listener, then reports ENABLE and connects the Redis control handler.
        /// </summary>
        private void EnableState()
        {
            if (serverStatus.State != HAServerState.DISABLE)
                return;

            // Start Initialze.
            ChangeState(HAServerState.WAITING, HAServerState.ENABLE);

            // HAClientStatus, HAClientData, PaireeClientData initialize.
            if (this.clientData == null)
            {
                this.clientData = HAClientData.GetInstance();
            }

            if (this.errorQueue == null)
            {
                this.errorQueue = new Queue<ErrorInfo>();
            }

            if (this.ErrorHandleTimer == null)
            {
                this.ErrorHandleTimer = new Timer(ErrorHandler);
            }
            // Shortens the error drain period from the constructor's 1000 ms to 300 ms while
            // enabled.
            this.ErrorHandleTimer.Change(0, 300);

            // Redundancy Control Timer Init.
            if (RedundancyControlTimer == null)
            {
                this.RedundancyControlTimer = new Timer(this.RedundancyControl);
            }

            // DetectRedundancyRequest Timer Init.
            if (DetectRedundancyRequestTimer == null)
            {
                this.DetectRedundancyRequestTimer = new Timer(this.DetectRedundancyRequest);
            }

            // SSM Message Receive Handler Create.
            if ( this.ssmEventMessageHandler == null)
            {
                // DisableState sets this handler to null, so each enable creates a new SSM handler
                // with the current addresses and ports.
                this.ssmEventMessageHandler = new SSMEventMessageHandler(this.configuration.ServerAddress, this.configuration.ServerPort, this.configuration.SMAddress, this.configuration.SMPort, new ErrorCallback(this.OnErrorStatus));
                log.Debug(string.Format("[ServerServiceController] EnableState : SSMEventMessageHandler Start"));
            }

            // Created on every enable, with no null check, and the previous instance is replaced.
            this.statusUpdateHandler = new HAClientStatusUpdateHandlerByRedis(this.configuration.ServerAddress, this.configuration.ServerPort, new ErrorCallback(this.OnErrorStatus));
            log.Debug("[ServerServiceController] EnableState : HAClientStatusUpdateHandler Start");

            // Both redundancy timers run at half the failure detection time, starting immediately.
            // With 10000 ms they tick every 5000 ms, so a timeout is seen within about 5 s of
            // expiring. A value of 0 or 1 gives a period of 0, which makes a Timer fire only once.
            int timerPeriod = this.configuration.FailureDetectionTime / 2;
            // HACtrl.Timer Start.
            this.RedundancyControlTimer.Change(0, timerPeriod);
            log.Debug(string.Format("[ServerServiceController] EnableState : RedundancyControlTimer Start, timerPeriod - {0}", timerPeriod));
            this.DetectRedundancyRequestTimer.Change(0, timerPeriod);
            log.Debug(string.Format("[ServerServiceController] EnableState : DetectRedundancyRequestTimer Start, timerPeriod - {0}", timerPeriod));

            // OperationComposite setting.
            this.operationComposite = HAClientOperationComposite.GetInstance(new ErrorCallback(this.OnErrorStatus));   
            if ( this.ssmEventMessageHandler !=  null )
            {
                this.operationComposite.Add( this.ssmEventMessageHandler );
                log.Debug(string.Format("[ServerServiceController] EnableState : IHAOperations Interface Add - SSMEventMessageHandler"));
            }

            if (this.statusUpdateHandler != null)
            {
                this.operationComposite.Add(this.statusUpdateHandler);
                log.Debug(string.Format("[ServerServiceController] EnableState : IHAOperations Interface Add - HAClientStatusUpdateHandler"));
            }

            if ( this.pipeHandler != null )
            {
                this.operationComposite.Add(this.pipeHandler);
                log.Debug(string.Format("[ServerServiceController] EnableState : IHAOperations Interface Add - pipeHandler"));
            }

            if (m_HACtrlHandler != null)
            {
                this.operationComposite.Add(this.m_HACtrlHandler);
                log.Debug(string.Format("[ServerServiceController] EnableState : IHAOperations Interface Add - m_HACtrlHanlder"));
            }

            // Login client check thread Start.
            try
            {
                // The flag is set before the thread starts so that LoginServer enters its loops. A
                // new thread is created only when none is recorded, and DisableState clears that
                // record.
                if (loginServerStart == false)
                {
                    loginServerStart = true;
                }

                if (loginServerThread == null)
                {
                    this.loginServerThread = new Thread(this.LoginServer);
                    this.loginServerThread.Start();
                    log.Debug("[ServerServiceController] EnableState : loginServerThread Created, Start");
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[ServerServiceController] EnableState : loginServerThread Failed, Exception Message - {0}", ex.Message));
            }

            // isStarted becomes true before the control handler starts receiving, so the first
            // enable requests and heartbeats are not refused as SERVER_IS_STOPPED.
            this.isStarted = true;

            this.ChangeState(HAServerState.ENABLE);

            // HA Control Redis Activate
            m_HACtrlHandler.Start(this.configuration.ServerAddress, this.configuration.ServerPort);

            log.Debug("-------------------------------------------------------------------------");
            log.Debug("[ServerServiceController] EnableState : HA Server state - ENABLE");
            log.Debug("-------------------------------------------------------------------------");


            // Arms the one-shot license check for 5 minutes after enabling.
            this.LicenseCheckerTimer.Change(300000, 300000);
        }

        /// <summary>
        /// Runs only when the state is not DISABLE, first reporting WAITING with DISABLE as the
        /// target. It stops login threads through the static flag, disposes both redundancy timers
        /// and the alive-check timer, then tears down the handlers and the whole client registry.
        /// After re-enabling, clients must register again.
        /// </summary>
        private void DisableState()
        {
            if (serverStatus.State == HAServerState.DISABLE)
                return;

            this.ChangeState(HAServerState.WAITING, HAServerState.DISABLE);

            this.isStarted = false;

            if (this.loginServerThread != null)
            {
                try
                {
                    // Clearing the flag is the only stop signal. LoginServer sees it within one
                    // 500 ms poll, and connection threads see it after their current read returns.
                    loginServerStart = false;
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("[ServerServiceController] DisableState : loginServerThread Stop Failed, Exception Message - {0}", ex.Message));
                }

                this.loginServerThread = null;
                log.Debug("[ServerServiceController] Stop : Login Server Stop");
            }

            if (this.RedundancyControlTimer != null)
            {
                this.RedundancyControlTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.RedundancyControlTimer.Dispose();
                this.RedundancyControlTimer = null;

                log.Debug ("[ServerServiceController] Stop : RedundancyControlTimer Stop");
            }

            if (this.DetectRedundancyRequestTimer != null)
            {
                this.DetectRedundancyRequestTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.DetectRedundancyRequestTimer.Dispose();
                this.DetectRedundancyRequestTimer = null;

                log.Debug("[ServerServiceController] Stop : DetectRedundancyRequestTimer Stop");
            }

            // The Redis alive-check timer is stopped here as well, so a disabled server does not
            // keep restarting Redis on its own.
            StopRedisServerAliveCheckTimer();

            lock (lockEnableStatus)
            {
                // No null check here: the control handler must still exist. StoptHAServerService
                // keeps this true by disabling before StopRedisService.
                this.m_HACtrlHandler.Stop();

                if (this.operationComposite != null)
                {
                    this.operationComposite.Dispose();
                    this.operationComposite = null;
                }

                this.ssmEventMessageHandler = null;

                this.statusUpdateHandler = null;

                // Disposing the registry forgets every active and standby client, along with their
                // pending failover and failback requests, if those are held in the same registry.
                this.clientData.Dispose();
                this.clientData = null;
                log.Debug("[ServerServiceController] Stop : Delete Client List");
            }

            this.ChangeState(HAServerState.DISABLE);

            log.Debug("-------------------------------------------------------------------------");
            log.Debug("[ServerServiceController] DisableState : HA Server state - DISABLE");
            log.Debug("-------------------------------------------------------------------------");
        }

        /// <summary>
        /// With WAITING, it stores the target state and reports it to the UI. With any other state,
        /// it ignores waitingState and sets that state directly.
        /// </summary>
        private void ChangeState(HAServerState newState, HAServerState waitingState)
        {
            if (newState == HAServerState.WAITING)
            {
                this.serverStatus.SetWaitingState(waitingState);
                this.pipeHandler.SendToUi(PIPE_SERVER_MESSAGE_TYPE.NOTIFY_HASERVER_STATUS, serverStatus);
            }
            else
            {
                ChangeState(newState);
            }
        }

        /// <summary>
        /// Errors from setting the state or notifying the UI are logged and not thrown, so the
        /// enable and disable sequences always run to completion.
        /// </summary>
        private void ChangeState(HAServerState newState)
        {
            this.log.Debug(string.Format(" ChangeState Start newState : {0}", newState));
            try
            {
                this.serverStatus.State = newState;
                this.pipeHandler.SendToUi(PIPE_SERVER_MESSAGE_TYPE.NOTIFY_HASERVER_STATUS, serverStatus);
            }
            catch (Exception e)
            {
                this.log.Error(string.Format("ChangeState Error : {0}", e));
            }
            this.log.Debug(string.Format("ChangeState End newState : {0}", newState));
        }

        /// <summary>
        /// Refuses when stopped, when the control address is the server's own address, or when the
        /// address is already a standby. A known active that is DISABLE is brought back by waiting
        /// for ACTIVE, or by starting a failback if its standby is FAKEACTIVE. A known enabled
        /// active just succeeds. A new address is added as ACTIVE. On success the service address
        /// is refreshed and the composite enables the client; on error the composite sends an error
        /// reply.
        /// </summary>
        private void OnRequestActiveClientEnable(REDIS_MESSAGE requestMessage)
        {
            log.Debug(string.Format("RegisterActiveClient Start: clientNetworkCardMAC:::{0}", requestMessage.clientNetworkCardMAC));
            Console.WriteLine("RegisterActiveClient Start: clientNetworkCardMAC:::{0}", requestMessage.clientNetworkCardMAC);
            
            string controlAddress = requestMessage.Id;
            string serviceAddress = requestMessage.ServiceAddress;
            string serviceSubnet = requestMessage.ServiceSubnet;
            string clientNetworkCardMAC = requestMessage.clientNetworkCardMAC;
            string ssmGuid = requestMessage.SSMGuid;
            string clientSessionID = requestMessage.strClientSessionID;

            MESSAGE_RESPONSE response = null;

            if ( this.isStarted == false )
            {
                log.Error("[ServerServiceController] OnRequestActiveClientEnable : No operation, HAServer is Stopped");
                response = new MESSAGE_RESPONSE (RESPONSE_TYPE.ERROR  , ERROR_CODE.SERVER_IS_STOPPED);
            }
            else
            {
                Console.WriteLine("RegisterActiveClient Start: controlAddress-{0}, serviceAddress-{1}, serviceSubnet-{2}, ssmGuid-{3}", controlAddress, serviceAddress, serviceSubnet, ssmGuid);
                log.Debug(string.Format("RegisterActiveClient Start: controlAddress-{0}, serviceAddress-{1}, serviceSubnet-{2}, ssmGuid-{3}", controlAddress, serviceAddress, serviceSubnet, ssmGuid));
                if (this.configuration != null && controlAddress == this.configuration.ServerAddress)
                {
                    Console.WriteLine("[ServerServiceController] OnRequestActiveClientEnable : Request IP have used in HA Server");
                    log.Error("[ServerServiceController] OnRequestActiveClientEnable : Request IP have used in HA Server");
                    response = new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.CLIENT_PUBSUB_CONTROLIP_EQUAL_SERVERIP);
                }
                else if ( this.clientData.ContainsStandby( controlAddress ) )
                {
                    Console.WriteLine("[ServerServiceController] OnRequestActiveClientEnable : Request IP have used in Standby Client");
                    log.Error("[ServerServiceController] OnRequestActiveClientEnable : Request IP have used in Standby Client");
                    response = new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.CLIENT_PUBSUB_CONTROLIP_USED_BY_OTHER_CLIENT);
                }
                else
                {
                    lock (lockHAClientsStatus)
                    {
                    Console.WriteLine("[ServerServiceController] OnRequestActiveClientEnable : Known ActiveClient Enable Request controlAddress:::{0}", controlAddress);
                    log.Debug (string.Format ("[ServerServiceController] OnRequestActiveClientEnable : Known ActiveClient Enable Request controlAddress:::{0}", controlAddress));

                    HAClient activeClient;

                    if ( this.clientData.GetActive(controlAddress, out activeClient))
                    {// Known ActiveClient Enable Request
                        Console.WriteLine("[ServerServiceController] OnRequestActiveClientEnable : Known ActiveClient Enable Request..");
                        log.Debug ("[ServerServiceController] OnRequestActiveClientEnable : Known ActiveClient Enable Request..");

                        if (activeClient.State == HAClientState.DISABLE)
                        {
                            HAClient standbyClient = null;

                            // Taken when there is no replacement ID or the named standby no longer
                            // exists. Pending requests for this active are cleared and it simply
                            // waits to become ACTIVE again.
                            if ( String.IsNullOrEmpty(activeClient.ReplacementInfo.ReplaceClientId) == true
                                || this.clientData.GetStandby(activeClient.ReplacementInfo.ReplaceClientId, out standbyClient ) == false )
                            {
                                activeClient.ReplacementInfo.ReplaceClientId = null;

                                this.clientData.RemoveFailoverRequest(controlAddress);

                                this.clientData.RemoveFailbackRequest(controlAddress);

                                activeClient.SetWaitingState(HAClientState.ACTIVE);
                            }
                            else
                            {
                                log.Debug (string.Format ("[ServerServiceController] OnRequestActiveClientEnable : Search Standby Client({0})", activeClient.ReplacementInfo.ReplaceClientId));

                            if ( this.clientData.GetStandby(activeClient.ReplacementInfo.ReplaceClientId, out standbyClient) == true )
                            {
                                    activeClient.SetWaitingState (HAClientState.ACTIVE);

                                    log.Debug (string.Format ("[ServerServiceController] OnRequestActiveClientEnable : Active({0}) State Chagne Disable -> Waiting(Active)", activeClient.ControlAddress));
                                    Console.WriteLine("[ServerServiceController] OnRequestActiveClientEnable : Active({0}) State Chagne Disable -> Waiting(Active)", activeClient.ControlAddress);

                                    // The standby is covering for this active, so a failback is
                                    // requested. FailbackRequest moves the standby back to waiting
                                    // standby and records the failback for RedundancyControl.
                                    if (standbyClient.State == HAClientState.FAKEACTIVE)
                                    {	
                                        log.Debug (string.Format("[ServerServiceController] OnRequestActiveClientEnable : Search Standby Client({0}) - Success", activeClient.ReplacementInfo.ReplaceClientId));
                                        log.Debug (string.Format ("[ServerServiceController] OnRequestActiveClientEnable : Standby({0}) State Chagne FakeActive -> Waiting(Standby)", standbyClient.ControlAddress));
                                        this.FailbackRequest (controlAddress);
                                    }
                                    else if (standbyClient.State == HAClientState.STANDBY)
                                    {
                                        log.Debug (string.Format("[ServerServiceController] OnRequestActiveClientEnable : Search Standby Client({0}) - Success", activeClient.ReplacementInfo.ReplaceClientId));
                                        log.Debug (string.Format ("[ServerServiceController] OnRequestActiveClientEnable : Standby({0}) State Already Standby, Approval Active Enable", standbyClient.ControlAddress));
                                        activeClient.ReplacementInfo.ReplaceClientId = null;
                                        this.clientData.RemoveFailoverRequest(controlAddress);
                                        this.clientData.RemoveFailbackRequest(controlAddress);
                                    }
                                    else if (standbyClient.State == HAClientState.DISABLE)
                                    {
                                        log.Debug (string.Format ("[ServerServiceController] OnRequestActiveClientEnable : Standby({0}) State Disable(FakeActive Failure), Approval Active Enable", standbyClient.ControlAddress));
                                        activeClient.ReplacementInfo.ReplaceClientId = null;
                                        this.clientData.RemoveFailoverRequest(controlAddress);
                                        this.clientData.RemoveFailbackRequest(controlAddress);
                                    }
                                    else
                                    {
                                        activeClient.ReplacementInfo.ReplaceClientId = null;
                                        this.clientData.RemoveFailoverRequest(controlAddress);
                                        this.clientData.RemoveFailbackRequest(controlAddress);
                                        log.Error (string.Format("[ServerServiceController] OnRequestActiveClientEnable : Search Standby Client({0}) State Control Failed[{1}]", standbyClient.ControlAddress, standbyClient.State));
                                    }
                                }
                                else
                                {
                                    log.Error(string.Format("[ServerServiceController] OnRequestActiveClientEnable : Search Standby Client({0}) - Failed", activeClient.ReplacementInfo.ReplaceClientId));
                                    this.clientData.RemoveFailoverRequest(controlAddress);
                                    this.clientData.RemoveFailbackRequest(controlAddress);

                                    if (activeClient != null)
                                    {
                                        activeClient.ReplacementInfo.ReplaceClientId = null;
                                        activeClient.SetWaitingState(HAClientState.ACTIVE);
                                    }
                                }
                            }

                            // A known disabled active is answered with success whichever branch
                            // above was taken. The actual switch-over is finished later by
                            // heartbeats and RedundancyControl.
                            response = new MESSAGE_RESPONSE(RESPONSE_TYPE.SUCCESS, true);
                        }
                        else
                        {	// Already Enabled -> Response Success
                            response = new MESSAGE_RESPONSE(RESPONSE_TYPE.SUCCESS, true);
                        }
                    }
                    else
                    {// New ClientRegister.
                            log.Debug ("[ServerServiceController] OnRequestActiveClientEnable : New ActiveClient Enable Request..");
                            Console.WriteLine("[ServerServiceController] OnRequestActiveClientEnable : New ActiveClient Enable Request..");
                            // A new active is registered directly in ACTIVE, with no waiting
                            // target.
                            this.clientData.AddActive(controlAddress, new HAClient(controlAddress, serviceAddress, serviceSubnet, HAClientState.ACTIVE, HAClientState.NONE, clientNetworkCardMAC, ssmGuid, clientSessionID));

                            string clientControlAddress = null;

                            this.clientData.RemoveFailoverRequest(controlAddress);

                            this.clientData.RemoveFailbackRequest(controlAddress);

                            // Looks for a standby whose ReplaceClientId still names this address,
                            // as left by a failover for an earlier registration at the same
                            // address. Such a standby is sent back to waiting standby, and the
                            // composite is told its failover failed.
                            bool isReplaceIdExist = this.clientData.ContainReplaceIdInStandbyClients(controlAddress, out clientControlAddress);
                            if (isReplaceIdExist)
                            {
                                HAClient clientChosenForFailOver = null;
                                if (this.clientData.GetStandby(clientControlAddress, out clientChosenForFailOver))
                                {
                                    if (clientChosenForFailOver != null)
                                    {
                                        clientChosenForFailOver.ReplacementInfo.ReplaceClientId = null;
                                        clientChosenForFailOver.SetWaitingState(HAClientState.STANDBY);
                                        operationComposite.FailoverFailed(clientChosenForFailOver, null);
                                    }
                                }
                            }

                            response = new MESSAGE_RESPONSE(RESPONSE_TYPE.SUCCESS, true);
                        }
                    }//lock
                }
            }

            if (response != null)
            {
                // Response Message Setting.
                requestMessage.MessageResponse = response;

                if (response.ResponseType == RESPONSE_TYPE.SUCCESS || response.ResponseType == RESPONSE_TYPE.NOTIFY)
                {
                    // Notify
                    //      - Common - localIP, strSubnet,, Recovery, netGuard, ssmguard ... hImpl
                    //      - Account - Server/ Backup (Pipe : localIP, strSubnet )
                    // String Compare using lockHAClientsStatus object.
                    lock (lockHAClientsStatus)
                    {
                        // find Client.
                        HAClient client = null;
                        // The client is looked up again under the lock. If it was removed in the
                        // meantime, no enable notification is sent.
                        if (this.clientData.GetActive(controlAddress , out client))
                        {
                            log.Debug(string.Format("[ServerServiceController] OnRequestActiveClientEnable : ###### operationComposite.Enable ######response.ResponseType)::{0}", response.ResponseType));
                            log.Debug(string.Format("[ServerServiceController] OnRequestActiveClientEnable : ###### operationComposite.Enable ######activeClient.ServiceAddress)::{0}", client.ServiceAddress));
                            log.Debug(string.Format("[ServerServiceController] OnRequestActiveClientEnable : ###### operationComposite.Enable ######serviceAddress)::{0}", serviceAddress));
                            log.Debug(string.Format("[ServerServiceController] OnRequestActiveClientEnable : ###### operationComposite.Enable ######serviceSubnet)::{0}", serviceSubnet));

                            // The registry takes the service address and subnet from the latest
                            // request, so a client that changed its service interface is tracked
                            // under the new values.
                            if (client.ServiceAddress != serviceAddress)
                            {
                                // Service Interface IP Update.
                                client.ServiceAddress = serviceAddress; 
                            }

                            if (client.ServiceSubnet != serviceSubnet)
                            {
                                // Service Interface Subnet Update.
                                client.ServiceSubnet = serviceSubnet;
                            }

                            Console.WriteLine("[ServerServiceController] OnRequestActiveClientEnable : ###### operationComposite.Enable ######response.ResponseType)::{0}", response.ResponseType);
                            log.Debug(string.Format("[ServerServiceController] OnRequestActiveClientEnable : ###### operationComposite.Enable ######response.ResponseType)::{0}", response.ResponseType));

                            // ActiveClient RehostCallback.  activeClient->standbyClient
                            this.operationComposite.Enable(client, requestMessage);
                        }
                    }
                }
                else if (response.ResponseType == RESPONSE_TYPE.ERROR)
                {
                    // The composite sends the error reply with requestMessage, whose
                    // MessageResponse already carries the error code. Nothing else happens for
                    // this request.
                    operationComposite.SendErrorMessage(null, requestMessage);
                    return;
                }
            }
            else
            {
                this.OnErrorStatus(  new ErrorInfo(ERROR_CODE.PARAMETER_ERROR, ErrorMessageType.LITERAL, "Response is null"));
            }
        }

        /// <summary>
        /// Refuses when stopped, when the address is the server's own, or when the address is
        /// already an active client. Otherwise any existing standby entry is replaced by a fresh
        /// one in STANDBY, which discards its previous state and replacement link. The composite is
        /// then told to enable it.
        /// </summary>
        private void OnRequestStandbyClientEnable(REDIS_MESSAGE requestMessage)
        {
            string controlAddress   = requestMessage.Id;
            string clientNetworkCardMAC = requestMessage.clientNetworkCardMAC;
            string ssmGuid          = requestMessage.SSMGuid;
            string clientSessionID  = requestMessage.strClientSessionID;

            MESSAGE_RESPONSE response = null;

            if ( this.isStarted == false )
            {
                log.Debug("[ServerServiceController] OnRequestStandbyClientEnable : No operation, HAServer is Stopped");
                response = new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.SERVER_IS_STOPPED );
            }
            else
            {
                log.Debug(string.Format("[ServerServiceController] OnRequestStandbyClientEnable : Start, controlAddress - {0}, ssmGuid - {1}", controlAddress, ssmGuid));

                if (this.configuration != null && controlAddress == this.configuration.ServerAddress)
                {
                    log.Error("[ServerServiceController] OnRequestStandbyClientEnable : Request IP have used in HA Server");
                    response = new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, new ErrorInfo(ERROR_CODE.CLIENT_PUBSUB_CONTROLIP_EQUAL_SERVERIP));
                }
                else if ( this.clientData.ContainsActive( controlAddress ) )
                {
                    log.Error("[ServerServiceController] OnRequestStandbyClientEnable : Request IP have used in Active Client");
                    response = new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.CLIENT_PUBSUB_CONTROLIP_USED_BY_OTHER_CLIENT);
                }
                else
                {
                    lock (lockHAClientsStatus)
                    {
                    HAClient standbyClient;

                    if ( this.clientData.GetStandby(controlAddress, out standbyClient ) )
                    {
                            this.clientData.RemoveStandby(controlAddress);
                        }

                        // Standbys are registered without a service address or subnet, since only
                        // actives carry service interface details in this class.
                        this.clientData.AddStandby(controlAddress, new HAClient(controlAddress, null, null, HAClientState.STANDBY, HAClientState.NONE, clientNetworkCardMAC, ssmGuid, clientSessionID));

                        response = new MESSAGE_RESPONSE(RESPONSE_TYPE.SUCCESS, true);
                    }//lock
                }
            }

            if (response != null)
            {
                // Response Message Setting.
                requestMessage.MessageResponse = response;

                if (response.ResponseType == RESPONSE_TYPE.SUCCESS || response.ResponseType == RESPONSE_TYPE.NOTIFY)
                {
                    // Notify
                    //      - Common - localIP, strSubnet,, Recovery, netGuard, ssmguard ... hImpl
                    //      - Account - Server/ Backup (Pipe : localIP, strSubnet )
                    // String Compare using lockHAClientsStatus object.
                    lock (lockHAClientsStatus)
                    {
                        // ActiveClient RehostCallback.  activeClient->standbyClient
                        HAClient standbyClient;
                        if (this.clientData.GetStandby(controlAddress, out standbyClient))
                        {
                            this.operationComposite.Enable(standbyClient, requestMessage);
                        }
                    }
                }
                else if (response.ResponseType == RESPONSE_TYPE.ERROR)
                {
                    operationComposite.SendErrorMessage(null, requestMessage);
                    return;
                }
            }
            else
            {
                this.OnErrorStatus(new ErrorInfo(ERROR_CODE.PARAMETER_ERROR));
            }
        }

        /// <summary>
        /// Removing an active that has a covering standby first releases that standby back to
        /// waiting standby and reports the failover as failed, so the standby is not left covering
        /// a client that no longer exists. Pending failover and failback requests keyed by the
        /// address are dropped too. An address in neither list is ignored.
        /// </summary>
        private void RemoveClientList(string controlAddress)
        {
            lock (lockHAClientsStatus)
            {
                // For DeadLock.
                HAClient activeClient;
                HAClient standbyClient;

                if ( this.clientData.ContainsActive(controlAddress) )
                {
                    activeClient = null;
                    standbyClient = null;
                    if (this.clientData.GetActive(controlAddress, out activeClient))
                    {
                        if ( !string.IsNullOrEmpty(activeClient.ReplacementInfo.ReplaceClientId) )
                        {
                            if (this.clientData.GetStandby(activeClient.ReplacementInfo.ReplaceClientId, out standbyClient))
                            {
                                standbyClient.ReplacementInfo.ReplaceClientId = null;
                                standbyClient.SetWaitingState(HAClientState.STANDBY);

                                this.operationComposite.FailoverFailed(standbyClient,null);
                            }
                        }
                    }
                    this.clientData.RemoveActive(controlAddress);

                    this.clientData.RemoveFailoverRequest(controlAddress);

                    this.clientData.RemoveFailbackRequest(controlAddress);

                    log.Debug("[ServerServiceController] OnRequestClientDisable : Active Client Disable Approval");
                }
                else if ( this.clientData.ContainsStandby(controlAddress) )
                {
                    this.clientData.RemoveStandby(controlAddress);

                    this.clientData.RemoveFailoverRequest(controlAddress);

                    this.clientData.RemoveFailbackRequest(controlAddress);

                    log.Debug("[ServerServiceController] OnRequestClientDisable : Standby Client Disable Approval");
                }
            } // lock
        }

        /// <summary>
        /// Always answers with success. The composite is notified with the client found before
        /// removal, which is null for an unknown address, and the client is then removed. This
        /// order lets the composite still see the client's registered state.
        /// </summary>
        private void OnRequestClientDisable(REDIS_MESSAGE requestMessage)
        {
            // Request DisableProcess.
            string controlAddress = requestMessage.Id;
            string serviceAddress = requestMessage.ServiceAddress;
            string serviceSubnet = requestMessage.ServiceSubnet;
            string ssmGuid = requestMessage.SSMGuid;

            MESSAGE_RESPONSE response = null;
            HAClient client = null;
            clientData.GetClient(controlAddress, out client); 
            log.Debug(string.Format("[OnRequestClientDisable]Unregister Start controlAddress : {0}, ssmGuid:{1}", controlAddress, ssmGuid));

            response = new MESSAGE_RESPONSE(RESPONSE_TYPE.SUCCESS, true);

            if (response != null)
            {
                if (response.ResponseType == RESPONSE_TYPE.SUCCESS)
                {
                    // Disable - HA-Client need to send "ENABLEREQUEST", When HA-Agent policy changed.
                    //  - Notify Under the Condition.
                    //      - Common - localIP, strSubnet, Recovery, netGuard, ssmguard )
                    //      - Account - Server/ Backup (Pipe : localIP, strSubnet)
                    // String Compare using lockHAClientsStatus object.
                    lock (lockHAClientsStatus)
                    {
                        // ActiveClient RehostCallback.  activeClient->standbyClient
                        this.operationComposite.Disable(client, requestMessage, false);
                        
                    }
                }
                else if (response.ResponseType == RESPONSE_TYPE.ERROR)
                {
                    operationComposite.SendErrorMessage(null, requestMessage);
                }
            }
            else
            {
                this.OnErrorStatus(new ErrorInfo(ERROR_CODE.PARAMETER_ERROR));
            }
            // Takes lockHAClientsStatus again on its own, so the notification and the removal
            // happen under separate holds of the lock.
            RemoveClientList(controlAddress);
        }

        /// <summary>
        /// For a registered active, records the session ID and updates SSMGuid only when a
        /// non-empty one is sent. A WAITING client with target ACTIVE becomes ACTIVE, the timestamp
        /// is refreshed, and FailureDetectionTime is restored from the configuration, undoing the
        /// 30000 set by DetectRedundancyRequest.
        /// </summary>
        private MESSAGE_RESPONSE OnActiveHeartBeat(string controlAddress, string serviceAddress, string clientSessionID, string ssmGuid)
        {
            if (this.isStarted == true)
            {
                HAClient activeClient;
                if (this.clientData.GetActive(controlAddress, out activeClient) == true)
                {
                    activeClient.strClientSessionID = clientSessionID;
                    if (String.IsNullOrEmpty(ssmGuid) == false)
                    {
                        activeClient.SSMGuid = ssmGuid;
                    }

                    if ( activeClient.State == HAClientState.WAITING
                        && activeClient.WaitingState == HAClientState.ACTIVE)
                    {
                        // This state change is what RedundancyControl waits for to treat a
                        // failback as complete.
                        activeClient.State = HAClientState.ACTIVE;
                    }

                    activeClient.ResetTimestamp();

                    if (this.configuration != null)
                    {
                        activeClient.FailureDetectionTime = this.configuration.FailureDetectionTime;
                    }

                    return new MESSAGE_RESPONSE(RESPONSE_TYPE.OK);
                }
                log.Debug(string.Format("[ServerServiceController] NotifyActiveHeartBeat : Error, ERROR_0014 - {0}", controlAddress));
                return new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.CLIENT_NOTREGISTERD);
            }
            log.Debug("[ServerServiceController] NotifyActiveHeartBeat : No operation, HAServer is Stopped");
            return new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.SERVER_IS_STOPPED);
        }
        
        /// <summary>
        /// Fake-active heartbeats come from standbys covering a failed active. A standby waiting to
        /// become FAKEACTIVE becomes FAKEACTIVE, which is the condition RedundancyControl uses to
        /// declare the failover successful. Unlike the other heartbeats, it does not refresh
        /// FailureDetectionTime.
        /// </summary>
        private MESSAGE_RESPONSE OnFakeActiveHeartBeat(string controlAddress, string serviceAddress, string clientSessionID)
        {
            if (this.isStarted == true)
            {
                HAClient standbyClient;
                if (this.clientData.GetStandby(controlAddress, out standbyClient) == true)
                {
                    standbyClient.strClientSessionID = clientSessionID;

                    if ( standbyClient.State == HAClientState.WAITING
                        && standbyClient.WaitingState == HAClientState.FAKEACTIVE )
                    {
                        standbyClient.State = HAClientState.FAKEACTIVE;
                    }

                    standbyClient.ResetTimestamp();

                    return new MESSAGE_RESPONSE(RESPONSE_TYPE.OK);
                }
                log.Debug(string.Format("[ServerServiceController] NotifyFakeActiveHeartBeat : Error, ERROR_0014 - {0}", controlAddress));
                return new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.CLIENT_NOTREGISTERD);
            }
            log.Debug("[ServerServiceController] NotifyFakeActiveHeartBeat : No operation, HAServer is Stopped");
            return new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.SERVER_IS_STOPPED);
        }

        /// <summary>
        /// Standby heartbeats move a standby waiting for STANDBY back to STANDBY, which finishes
        /// the standby side of a failback. They also refresh the timestamp and the detection time.
        /// </summary>
        private MESSAGE_RESPONSE OnStandbyHeartBeat(string controlAddress, string clientSessionID, string ssmGuid)
        {
            if (this.isStarted == true)
            {
                HAClient standbyClient;
                if (this.clientData.GetStandby(controlAddress, out standbyClient))
                {
                    standbyClient.strClientSessionID = clientSessionID;
                    if (String.IsNullOrEmpty(ssmGuid) == false)
                    {
                        standbyClient.SSMGuid = ssmGuid;
                    }

                    if (standbyClient.State == HAClientState.WAITING
                        && standbyClient.WaitingState == HAClientState.STANDBY)
                    {
                        standbyClient.State = HAClientState.STANDBY;
                    }

                    standbyClient.ResetTimestamp();

                    if (this.configuration != null)
                    {
                        standbyClient.FailureDetectionTime = this.configuration.FailureDetectionTime;
                    }

                    return new MESSAGE_RESPONSE(RESPONSE_TYPE.OK);
                }
                log.Debug(string.Format("[ServerServiceController] OnStandbyHeartBeat : Error, ERROR_0014 - {0}", controlAddress));
                return new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.CLIENT_NOTREGISTERD);
            }
            log.Debug("[ServerServiceController] OnStandbyHeartBeat : No operation, HAServer is Stopped");
            return new MESSAGE_RESPONSE(RESPONSE_TYPE.ERROR, ERROR_CODE.SERVER_IS_STOPPED);
        }

        /// <summary>
        /// A move from CONNECTED to any status ordered after it stops the service. A move from such
        /// a status back to CONNECTED restarts it with a validated configuration reload. This
        /// depends on CONNECTED sorting before the non-connected NIC_STATUS values.
        /// </summary>
        private void NICMonitoring(object obj)
        {
            this.OLD_NICSTATUS = this.NICSTATUS;
            this.NICSTATUS = NetworkConfigurator.GetNICStatusFromOneNIC(this.configuration.NetworkCard);

            if (this.OLD_NICSTATUS == NetworkConfigurator.NIC_STATUS.NONE
                || this.NICSTATUS == NetworkConfigurator.NIC_STATUS.NONE)
                return;

            if (this.OLD_NICSTATUS == NetworkConfigurator.NIC_STATUS.CONNECTED && this.NICSTATUS  > NetworkConfigurator.NIC_STATUS.CONNECTED)
            {
                log.Error("[ServerServiceController] NICMonitoring : HA Server's NIC is down! - Disable start!");

                this.StoptHAServerService(false);

                return;
            }
            else if (this.OLD_NICSTATUS > NetworkConfigurator.NIC_STATUS.CONNECTED && this.NICSTATUS  == NetworkConfigurator.NIC_STATUS.CONNECTED)
            {
                log.Error("[ServerServiceController] NICMonitoring : HA Server's NIC is up! - Enable start!");

                this.ReStartHAServerService();

                return;
            }
        }

        /// <summary>
        /// Timer callback that runs under lockHAClientsStatus and handles one pending failover and
        /// one pending failback per tick. A failover succeeds once the chosen standby is FAKEACTIVE
        /// and fresh, and fails if it is still waiting after FailoverSuccessTime. A failback
        /// succeeds once the active is ACTIVE and fresh, and fails on timeouts. Requests in neither
        /// condition stay for the next tick.
        /// </summary>
        private void RedundancyControl(Object myObject)
        {
            lock (lockHAClientsStatus)
            {
                if (this.clientData == null)
                {
                    return;
                }

                // For Failover
                FailoverRequestData failoverRequestData = this.clientData.GetFailoverRequest();
                if (failoverRequestData != null)
                {
                    string activeKey = failoverRequestData.ActiveKey;
                    string standbyKey = failoverRequestData.StandbyKey;

                    HAClient standbyClient = null;

                    if (this.clientData.GetStandby(standbyKey, out standbyClient))
                    {
                        // Success requires that the standby still names this active, has reached
                        // FAKEACTIVE and sent a heartbeat within FailoverSuccessTime.
                        if (standbyClient.ReplacementInfo.ReplaceClientId == activeKey
                            && standbyClient.State == HAClientState.FAKEACTIVE
                            && !IsExpired(standbyClient.Timestamp, this.configuration.FailoverSuccessTime))
                        {
                            HAClient activeClient = null;
                            if (this.clientData.GetActive(activeKey, out activeClient))
                            {
                                // Passive Failover is completed.
                                this.operationComposite.FailoverSuccess(activeClient, standbyClient);

                                this.clientData.RemoveFailoverRequest( activeClient.ControlAddress );
                            }
                        }
                        else if (standbyClient.State == HAClientState.WAITING && standbyClient.WaitingState == HAClientState.FAKEACTIVE
                            && IsExpired(standbyClient.Timestamp, this.configuration.FailoverSuccessTime))
                        {
                            // Stop Check Up By Time Expire.
                            ClientFailure(standbyClient.ControlAddress, true);

                            HAClient activeClient = null;
                            if (this.clientData.GetActive(activeKey, out activeClient))
                            {
                                this.operationComposite.FailoverFailed(activeClient, standbyClient);

                                if (standbyClient != null)
                                {
                                    standbyClient.SetWaitingState(HAClientState.STANDBY);
                                    operationComposite.FailoverFailed(standbyClient, activeClient);
                                }

                                this.clientData.RemoveFailoverRequest(activeKey);
                            }
                        }
                    }
                    else
                    {
                        // No usable standby, for example because FailoverRequest recorded a null
                        // standby key when none was in STANDBY. The failover is reported as failed
                        // and the request dropped. If the active has also vanished, a
                        // PARAMETER_ERROR is queued as well.
                        HAClient activeClient = null;
                        if (this.clientData.GetActive(activeKey, out activeClient))
                        {
                            this.operationComposite.FailoverFailed(activeClient, standbyClient);

                            if (standbyClient != null)
                            {
                                standbyClient.SetWaitingState(HAClientState.STANDBY);
                                operationComposite.FailoverFailed(standbyClient, activeClient);
                            }

                            this.clientData.RemoveFailoverRequest(activeKey);
                        }
                        else
                        {
                            this.operationComposite.FailoverFailed(activeClient, standbyClient);

                            if (standbyClient != null)
                            {
                                standbyClient.SetWaitingState(HAClientState.STANDBY);
                                operationComposite.FailoverFailed(standbyClient, activeClient);
                            }

                            this.clientData.RemoveFailoverRequest(activeKey);

                            this.OnErrorStatus(new ErrorInfo(ERROR_CODE.PARAMETER_ERROR, ErrorMessageType.LITERAL, "Failover Requester Active Client Removed"));
                        }
                    }
                }

                // For Failback.
                FailbackRequestData failbackRequestData = this.clientData.GetFailbackRequest();
                if (failbackRequestData != null)
                {
                    string standbyKey = failbackRequestData.StandbyKey;
                    string activeKey = failbackRequestData.ActiveKey;

                    HAClient standbyClient = null;
                    HAClient activeClient = null;
                    // A failback is only processed while its active is registered. Otherwise the
                    // request is only logged on this tick.
                    if ( activeKey != null && this.clientData.GetActive(activeKey, out activeClient) == true)
                    {
                        if (standbyKey != null && this.clientData.GetStandby(standbyKey, out standbyClient) == true)
                        {
                            switch (standbyClient.State)
                            {
                                // The standby is back in STANDBY. Within FailbackSuccessTime, a
                                // waiting active is approved once through ApprovalWaitingEnd, and
                                // the failback succeeds when the active is ACTIVE and fresh. Once
                                // the standby's timestamp is older than that, the active is marked
                                // failed and the failback reported failed.
                                case HAClientState.STANDBY:
                                    // Failback is under processing.

                                    if (!IsExpired(standbyClient.Timestamp, this.configuration.FailbackSuccessTime))
                                    {
                                        if (activeClient.State == HAClientState.WAITING && activeClient.WaitingState == HAClientState.ACTIVE
                                            && false == activeClient.ApprovalWaitingEnd)
                                        {
                                            // Active Enable접수를 승낙 한다.
                                            log.Debug(string.Format("[ServerServiceController] RedundancyControl : ActiveClient({0}) Enable Approval", activeClient.ControlAddress));
                                            activeClient.ApprovalWaitingEnd = true;
                                        }

                                        if (activeClient.State == HAClientState.ACTIVE
                                            && !IsExpired( activeClient.Timestamp,this.configuration.FailbackSuccessTime))
                                        {
                                            // Passive Failback is completed.
                                            this.operationComposite.FailbackSuccess(standbyClient, activeClient);

                                            this.clientData.RemoveFailbackRequest(activeClient.ControlAddress);
                                        }
                                    }
                                    else
                                    {
                                        // The active client is not to stop operations.
                                        log.Error("[ServerServiceController] RedundancyControl : Failback Failed - Active Client Timeout");

                                        ClientFailure(activeClient.ControlAddress, true);

                                        this.operationComposite.FailbackFailed(standbyClient, activeClient);

                                        this.clientData.RemoveFailbackRequest(activeClient.ControlAddress);
                                    }

                                    break;

                                // The standby is still waiting. If it is waiting for STANDBY and
                                // has timed out, the standby is the one that failed. For any other
                                // target, an active still waiting for ACTIVE past the limit is the
                                // one that failed.
                                case HAClientState.WAITING:

                                    if (standbyClient.WaitingState == HAClientState.STANDBY)
                                    {
                                        if (IsExpired(standbyClient.Timestamp, this.configuration.FailbackSuccessTime))
                                        {
                                            log.Error (string.Format ("[ServerServiceController] RedundancyControl : Failback Failed - Standby Client Timeout({0})", standbyClient.ControlAddress));
                                            // Stop Check Up By Time Expire.
                                            this.ClientFailure(standbyClient.ControlAddress, true);

                                            this.operationComposite.FailbackFailed(standbyClient, activeClient);

                                            this.clientData.RemoveFailbackRequest(activeClient.ControlAddress);
                                        }
                                    }
                                    else
                                    {
                                        // Active Enable All, then fail-back.
                                        if (activeClient.WaitingState == HAClientState.ACTIVE)
                                        {
                                            if (IsExpired(activeClient.Timestamp, this.configuration.FailbackSuccessTime))
                                            {
                                                log.Error (string.Format ("[ServerServiceController] RedundancyControl : Failback Failed - Active Client Timeout({0})", activeClient.ControlAddress));
                                                // Stop Check Up By Time Expire.
                                                this.ClientFailure(activeClient.ControlAddress, true);

                                                this.operationComposite.FailbackFailed(standbyClient, activeClient);

                                                this.clientData.RemoveFailbackRequest(activeClient.ControlAddress);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // Standby Client bring down when failback,  then active client Enable.

                            if (activeClient.State == HAClientState.WAITING && activeClient.WaitingState == HAClientState.ACTIVE
                                && false == activeClient.ApprovalWaitingEnd)
                            {
                                // Active Enable 승낙
                                log.Debug(string.Format("[ServerServiceController] RedundancyControl : ActiveClient({0}) Enable Approval", activeClient.ControlAddress));
                                activeClient.ApprovalWaitingEnd = true;
                            }
                            else if( activeClient.State == HAClientState.ACTIVE
                                && !IsExpired(activeClient.Timestamp, this.configuration.FailbackSuccessTime) )
                            {
                                // Passive Failback is completed.
                                this.operationComposite.FailbackSuccess(standbyClient, activeClient);

                                this.clientData.RemoveFailbackRequest(activeClient.ControlAddress);
                            }

                            if (activeClient.State == HAClientState.WAITING && activeClient.WaitingState == HAClientState.ACTIVE
                                && IsExpired(activeClient.Timestamp, this.configuration.FailbackSuccessTime))
                            {
                                // Active LimitTimer Expired.
                                log.Error(string.Format("[ServerServiceController] RedundancyControl : Active Client Timeout({0})", activeClient.ControlAddress));

                                ClientFailure(activeClient.ControlAddress, true);

                                this.operationComposite.FailbackFailed(standbyClient, activeClient);

                                this.clientData.RemoveFailbackRequest(activeClient.ControlAddress);
                            }
                        }
                    }
                    else
                    {
                        log.Error("[ServerServiceController] RedundancyControl : Failback Requester activeClient is null");
                    }
                }
            }//lock
        }

        /// <summary>
        /// Looks the key up among both actives and standbys. The client is marked DISABLE with a
        /// heartbeat timeout error, the failure time is recorded, and approval is reset. A failover
        /// is requested only for active-mode clients, and only when redundancyCtrlFailed is false.
        /// In every case the composite is told to disable the client, with no request message.
        /// </summary>
        private void ClientFailure (string haclientKey, bool redundancyCtrlFailed)
        {
            log.Debug (string.Format("[ServerServiceController] ClientFailure : {0} Failure", haclientKey));

            HAClient client = null;
            if (this.clientData.GetClient(haclientKey, out client))
            {
                // Set key, state.
                client.ReplacementInfo.FailureTime = GetNowTime();
                client.State = HAClientState.DISABLE;
                if (client.ErrInfo == null)
                {
                    client.ErrInfo = new ErrorInfo(ERROR_CODE.CLIENT_HEARTBEAT_TIMEOUT);
                }
                else
                {
                    client.ErrInfo.errorType = ERROR_CODE.CLIENT_HEARTBEAT_TIMEOUT;
                }
                client.ApprovalWaitingEnd = false;

                // Failover Call.
                if (!redundancyCtrlFailed)
                {
                    if (client.ClientMode == HAClientMode.ACTIVE_MODE)
                    {
                        log.Debug(string.Format ("[ServerServiceController] ClientFailure : {0} FailoverRequest", haclientKey));

                        this.FailoverRequest(haclientKey);
                    }
                }
                else
                {
                    log.Debug(string.Format("[ServerServiceController] ClientFailure : {0} Failure, Redundancy Control Failed", haclientKey));
                }

                this.operationComposite.Disable(client, null, true);
            }
            else
            {
                log.Error(string.Format("[ServerServiceController] ClientFailure : Can not find haclilent({0})", haclientKey));
            }

            log.Debug("[ServerServiceController] ClientFailure : End");
        }

        /// <summary>
        /// Does nothing if a failover is already pending for this active. It picks the first
        /// standby in STANDBY, in dictionary enumeration order, puts it in WAITING with target
        /// FAKEACTIVE and links both clients to each other. It then records the request, with a
        /// null standby key when none was free, and notifies the composite.
        /// </summary>
        private void FailoverRequest(string activeClientKey)
        {
            if (this.clientData.ContainsFailoverRequest(activeClientKey) == false)
            {
                log.Debug(string.Format("[ServerServiceController] FailoverRequest : Start({0})", activeClientKey));

                HAClient standbyClientForFailover = null;

                Dictionary<string, HAClient> standbyClients = this.clientData.GetStandbyClients();
                log.Debug(string.Format("[ServerServiceController] FailoverRequest : standbyClients({0})+standbyClients.Count::{1}", standbyClients, standbyClients.Count));

                if (standbyClients != null && standbyClients.Count > 0)
                {
                    foreach (var standbyClientItem in standbyClients)
                    {
                        if (standbyClientItem.Value.State == HAClientState.STANDBY)
                        {
                            standbyClientItem.Value.SetWaitingState(HAClientState.FAKEACTIVE);

                            standbyClientItem.Value.ReplacementInfo.ReplaceClientId = activeClientKey;

                            standbyClientForFailover = standbyClientItem.Value;

                            log.Debug(string.Format("[ServerServiceController] FailoverRequest : Detected Standby Client for failover - {0}", standbyClientItem.Key));

                            break;
                        }
                    }
                } // of if (standbyClients != null && standbyClients.Count > 0)
                HAClient activeClient = null;

                FailoverRequestData failoverRequestData;

                if (this.clientData.GetActive(activeClientKey, out activeClient))
                {
                    if (standbyClientForFailover != null)
                    {
                        activeClient.ReplacementInfo.ReplaceClientId = standbyClientForFailover.ControlAddress; // ReplaceClientId is standby Client ClientID
                    }
                    else
                    {
                        log.Debug(string.Format("[ServerServiceController] FailoverRequest : activeClient.ReplacementInfo.ReplaceClientId null"));
                        // With no free standby, the request is still recorded. RedundancyControl
                        // then finds no standby on its next tick and reports the failover as
                        // failed.
                        activeClient.ReplacementInfo.ReplaceClientId = null; // ReplaceClientId is standby Client ClientID
                    }

                    if (standbyClientForFailover != null)
                    {
                        if (this.clientData.ContainsFailoverRequest(activeClient.ControlAddress) == false)
                        {
                            failoverRequestData = new FailoverRequestData(activeClient.ControlAddress, standbyClientForFailover.ControlAddress, GetNowTime());
                            this.clientData.AddFailoverRequest(activeClient.ControlAddress, failoverRequestData);

                            operationComposite.FailoverRequest(activeClient, standbyClientForFailover);
                        }
                    }
                    else
                    {
                        log.Debug(string.Format("[ServerServiceController] FailoverRequest : standbyClientForFailover is null start"));
                        if (this.clientData.ContainsFailoverRequest(activeClient.ControlAddress) == false)
                        {
                            failoverRequestData = new FailoverRequestData(activeClient.ControlAddress, null, GetNowTime());
                            this.clientData.AddFailoverRequest(activeClient.ControlAddress, failoverRequestData);

                            operationComposite.FailoverRequest(activeClient, null);
                        }
                    }
                }

                log.Debug(string.Format("[ServerServiceController] FailoverRequest : End({0})", activeClientKey));
            }
            else
            {
                log.Debug(string.Format("[ServerServiceController] FailoverRequest : Already Requested({0})", activeClientKey));
            }
        }

        /// <summary>
        /// Does nothing if a failback is already pending for this active. The standby covering it
        /// is found through the active's ReplaceClientId. The active's error is reset, it is put in
        /// WAITING with target ACTIVE, and a FAKEACTIVE standby is sent back to waiting standby.
        /// The standby is linked back to the active, the failback is recorded and the composite is
        /// notified.
        /// </summary>
        private void FailbackRequest(string activeClientKey)
        {
            if (this.clientData.ContainsFailbackRequest(activeClientKey) == false)
            {
                log.Debug(string.Format("[ServerServiceController] FailbackRequest : Start({0})", activeClientKey));

                HAClient activeClient = null;
                HAClient standbyClientForFailback = null;
                string fakeActiveKey = null;

                if (this.clientData.GetActive(activeClientKey, out activeClient))
                {
                    fakeActiveKey = activeClient.ReplacementInfo.ReplaceClientId;
                    log.Debug(string.Format("[ServerServiceController] FailbackRequest : fakeActiveKey({0})", fakeActiveKey));

                    if (fakeActiveKey != null)
                    {
                        if (this.clientData.GetStandby(fakeActiveKey, out standbyClientForFailback) == false)
                        {
                            log.Debug(string.Format("[ServerServiceController] DetectRedundancyRequest : Can not find standby Client for failback - ReplaceClientID In ActiveClient({0})", fakeActiveKey));
                        }
                        else
                        {
                            log.Debug(string.Format("[ServerServiceController] FailbackRequest : fakeActive.State({0})", standbyClientForFailback.State));

                            // When the standby belongs to another active's failover request, or is
                            // not WAITING, this active's pending failover request is removed.
                            // Called from OnRequestActiveClientEnable with the standby in
                            // FAKEACTIVE, the state test is true, so that removal always happens
                            // on that path.
                            if (this.clientData.getUsingOtherActiveFailoverRequest(activeClientKey, fakeActiveKey) || standbyClientForFailback.State != HAClientState.WAITING)
                            {
                                // standby중에 다른 active의 failover에서 이미 처리 중이거나,
                                // fake active가 disable인 상태에서는 Failback 처리가 불가 - 다른 standby를 선택 하도록 유도한다.
                                this.clientData.RemoveFailoverRequest(activeClientKey);
                                log.Debug(string.Format("[ServerServiceController] FailbackRequest : fakeActiveKey({0})", fakeActiveKey));
                            }
                        }
                    }
                    else
                    {
                        log.Debug(string.Format("[ServerServiceController] FailbackRequest : No FakeActive"));
                    }

                    if (activeClient.ErrInfo == null)
                    {
                        activeClient.ErrInfo = new ErrorInfo();
                    }
                    else
                    {
                        activeClient.ErrInfo.errorType = ERROR_CODE.SUCCESS;
                        activeClient.ErrInfo.errorMessageType = ErrorMessageType.NONE;
                        activeClient.ErrInfo.errorMessage = null;
                    }

                    log.Debug(string.Format("[ServerServiceController] FailbackRequest : Update Active Client State - Disable -> Waiting Active"));
                    activeClient.SetWaitingState(HAClientState.ACTIVE);

                    if (standbyClientForFailback != null)
                    {
                        if (standbyClientForFailback.State == HAClientState.FAKEACTIVE)
                        {
                            log.Debug(string.Format("[ServerServiceController] FailbackRequest : Update Standby Client State - FakeActive -> Waiting Standby"));
                            standbyClientForFailback.SetWaitingState(HAClientState.STANDBY);
                        }
                        log.Debug(string.Format("[ServerServiceController] FailbackRequest : Update ReplaceClientId In Standby Client - {0}", activeClientKey));
                        standbyClientForFailback.ReplacementInfo.ReplaceClientId = activeClientKey;
                    }

                    // Recorded even when fakeActiveKey is null. RedundancyControl then takes its
                    // no-standby branch and completes the failback on the active alone.
                    FailbackRequestData failbackRequestData = new FailbackRequestData(activeClientKey, fakeActiveKey, GetNowTime());
                    log.Debug(string.Format("[ServerServiceController] FailbackRequest : Add FailbackRequest - {0}", activeClientKey));
                    this.clientData.AddFailbackRequest(activeClientKey, failbackRequestData);

                    // Failback Request Process
                    operationComposite.FailbackRequest(standbyClientForFailback, activeClient);
                }

                log.Debug(string.Format("[ServerServiceController] FailbackRequest : End({0})", activeClientKey));
            }
            else
            {
                log.Debug(string.Format("[ServerServiceController] FailbackRequest : Already Requested({0})", activeClientKey));
            }
        }

        /// <summary>
        /// Local time is used for request records and failure times. These values are separate from
        /// the millisecond timestamps that IsExpired compares.
        /// </summary>
        private DateTime GetNowTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Timer callback under lockHAClientsStatus. ACTIVE clients silent for longer than their
        /// FailureDetectionTime are failed, which can start a failover. STANDBY clients get an
        /// extra 10000 ms, for example 20000 becomes 30000. Clients in WAITING or FAKEACTIVE are
        /// left to RedundancyControl.
        /// </summary>
        private void DetectRedundancyRequest(Object myObject)
        {
            lock (lockHAClientsStatus)
            {
                if (this.clientData == null)
                {
                    return;
                }

                // Active
                Dictionary<string, HAClient> activeClients = this.clientData.GetActiveClients();
                if (activeClients != null)
                {
                    foreach (KeyValuePair<string, HAClient> activeClientItem in activeClients)
                    {
                        if (activeClientItem.Value.State == HAClientState.ACTIVE
                            && IsExpired(activeClientItem.Value.Timestamp, activeClientItem.Value.FailureDetectionTime))
                        {
                            //Interval (30sec) sync with client heart beat.
                            activeClientItem.Value.FailureDetectionTime = 30000;
                            log.Debug(string.Format("[ServerServiceController] DetectRedundancyRequest : Active({0}) is Failure(Timeout)", activeClientItem.Key));

                            // Passing false lets ClientFailure start a failover for an active-mode
                            // client.
                            this.ClientFailure(activeClientItem.Key, false);
                        }
                    }
                }

                // Standby
                Dictionary<string, HAClient> standbyClients = this.clientData.GetStandbyClients();
                if (standbyClients != null)
                {
                    foreach (KeyValuePair<string, HAClient> standbyClientItem in standbyClients)
                    {
                        if (standbyClientItem.Value.State == HAClientState.STANDBY
                            && IsExpired(standbyClientItem.Value.Timestamp, standbyClientItem.Value.FailureDetectionTime + 10000))
                        {
                            //Interval (30sec) is sync with client heart beat.
                            standbyClientItem.Value.FailureDetectionTime = 30000;
                            log.Debug(string.Format("[ServerServiceController] DetectRedundancyRequest : Standby({0}) is Failure(Timeout)", standbyClientItem.Key));

                            this.ClientFailure(standbyClientItem.Key, false);
                        }
                    }
                }
            } // lock
        }

        /// <summary>
        /// Converts the current UTC time to milliseconds (10000 ticks per millisecond) and reports
        /// expiry only when the gap is strictly greater than the timeout. entryTime must be on that
        /// same millisecond scale. With an entry of 1000 and a timeout of 500, now = 1500 is not
        /// expired and 1501 is.
        /// </summary>
        private bool IsExpired(long entryTime, long timeout_ms)
        {
            long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

            // interval exceeds timeout
            if (now - entryTime > timeout_ms)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
