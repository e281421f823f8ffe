/*
 * Starts and stops a local redis-server process for the service. StartRedisServer does nothing
 * while any process named redis-server is running. Otherwise it writes a configuration file
 * holding the port, log settings and decrypted password, launches the executable hidden with its
 * output redirected, and waits two seconds. The Exited handler reports an unexpected exit through
 * the error callback. StopRedisServer detaches that handler first, then waits, kills the process
 * if needed, and finally sweeps any remaining redis-server processes by name. Both methods share
 * the redisProcess field, which stays null when this instance has not started a process.
 */
using HAUtility;
using HAUtility.DataDefinition;
using HAUtility.Encryption;
using log4net;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace HAServerService.Handler
{
    class RedisProcessHandler
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Process redisProcess;
        private ErrorCallback OnErrorStatus;

        public RedisProcessHandler(ErrorCallback onErrorStatus)
        {
            OnErrorStatus = onErrorStatus;
        }


        public void StartRedisServer(int port)
        {
            // Only the count of these handles is used, so each one is disposed right away.
            Process[] _redisProcesses = Process.GetProcessesByName("redis-server");
            foreach (Process _redisProcess in _redisProcesses)
            {
                _redisProcess.Dispose();
            }

            // When Redis is already running, no handle is stored in redisProcess, so Exited never
            // fires for it and StopRedisServer goes straight to the name sweep.
            if (_redisProcesses.GetLength(0) != 0)
            {
                return;
            }

            log.Debug(string.Format("StartRedisServer port:{0}", port));
            BuildConfigurationFile(port);

            ProcessStartInfo _startInfo = new ProcessStartInfo();

            _startInfo.FileName                = HAEnvironment.SERVER_REDIS_EXECUTION_PATH;
            // The configuration path is passed in quotes with its backslashes doubled.
            _startInfo.Arguments               = "\""+HAEnvironment.SERVER_REDIS_CONFIGURATION_PATH.Replace(@"\",@"\\") + "\"";
            // Both redirected streams are drained below by the asynchronous read calls; if they
            // were never read, a full pipe could block the child process.
            _startInfo.RedirectStandardOutput  = true;
            _startInfo.RedirectStandardError   = true;
            _startInfo.UseShellExecute         = false;
            _startInfo.WindowStyle             = ProcessWindowStyle.Hidden;
            _startInfo.CreateNoWindow          = true;

            log.Debug(string.Format("SERVER_REDIS_EXECUTION_PATH : {0}", HAEnvironment.SERVER_REDIS_EXECUTION_PATH));
            log.Debug(string.Format("SERVER_REDIS_CONFIGURATION_PATH : {0}", HAEnvironment.SERVER_REDIS_CONFIGURATION_PATH));
            redisProcess = new Process();
            redisProcess.StartInfo  = _startInfo;
            // Exited is raised only when EnableRaisingEvents is true.
            redisProcess.EnableRaisingEvents = true;

            redisProcess.Exited += new EventHandler(redisProcess_Exited);

            try
            {  
                if(redisProcess.Start())
                {                    
                    redisProcess.BeginOutputReadLine();
                    redisProcess.BeginErrorReadLine();
                    System.Threading.Thread.Sleep(2000); // Redis가 외부에서 띄워진 상황을 고려하여 2초 대기

                    log.Debug("[RedisProcessHandler] Redis Start() - OK");

                }
                else
                {
                    log.Error("[RedisProcessHandler] Redis Start() - Fail");
                }
            }
            catch(Exception ex)
            {
                log.Error(string.Format("[RedisProcessHandler] StartRedisServer() : redis starting Exception - {0}", ex.Message));
                // The field is cleared before StopRedisServer is called, so that call only runs
                // the by-name sweep.
                redisProcess.Dispose();
                redisProcess = null;
                StopRedisServer();              
            }     
        }

        /// <summary>
        /// StopRedisServer removes this handler before it stops the process, so only an exit it
        /// did not ask for is reported.
        /// </summary>
        void redisProcess_Exited(object sender, EventArgs e)
        {            
            // The event runs on another thread: StopRedisServer may have closed the process (or
            // nulled the field) already, and then no exit code is left to read.
            string exitCode = "-";
            try
            {
                exitCode = ((Process)sender).ExitCode.ToString();
            }
            catch (InvalidOperationException)
            {
            }
            log.Error(string.Format("[RedisProcessHandler] redisProcess_Exited : Unexpectly Terminated, ExitCode : {0}", exitCode));
            // OnErrorStatus is called without a null check, so the constructor must receive a
            // callback.
            OnErrorStatus(new ErrorInfo(ERROR_CODE.HA_REDIS_DISCONNECTED, ErrorMessageType.ERR_UNEXPECTED_REDIS_EXIT, exitCode));
        }

        public void StopRedisServer()
        {
            try
            {
                if (redisProcess != null)
                {                    
                    log.Debug("[RedisProcessHandler] StopRedisServer : Remove ExitEvent Handler");
                    // A new delegate built from the same instance method is equal to the one
                    // added, so this unsubscribes the handler.
                    redisProcess.Exited -= new EventHandler(redisProcess_Exited);

                    log.Debug("[RedisProcessHandler] StopRedisServer : Redis-Process Wait for Exit..");
                    // Nothing here asks Redis to shut down, so a server that is still running is
                    // killed once the one-second wait runs out.
                    if (!redisProcess.WaitForExit(1000))
                    {
                        log.Debug("[RedisProcessHandler] StopRedisServer : Redis-Process Wait Failed, Killing..");
                        redisProcess.Kill();
                        log.Debug("[RedisProcessHandler] StopRedisServer : Redis-Process Killed");
                    }
                    
                    log.Debug("[RedisProcessHandler] StopRedisServer : Redis-Process Exited");
                    if (redisProcess != null)
                    {
                        log.Debug("[RedisProcessHandler] StopRedisServer : Close Process");
                        redisProcess.Close();

                        log.Debug("[RedisProcessHandler] StopRedisServer : Dispose Process");
                        redisProcess.Dispose();
                        redisProcess = null;
                    }
                }
                else
                {
                    log.Debug("[RedisProcessHandler] StopRedisServer : Already redisProcess Stopped");
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[RedisProcessHandler] StopRedisServer : Exception - {0}", e.Message));
            }

            try
            {
                // The sweep targets every process named redis-server, including processes this
                // instance did not start.
                Process[] _redisProcesses = Process.GetProcessesByName("redis-server");

                if (_redisProcesses.Length > 0)
                {
                    log.Debug(string.Format("[RedisProcessHandler] StopRedisServer : Duplicately Executed Redis-Process Count - {0}", _redisProcesses.Length));
                    foreach (Process _onlyTargetRedisProcess in _redisProcesses)
                    {
                        // Entries that have already exited are skipped and not closed or disposed
                        // here.
                        if (!_onlyTargetRedisProcess.HasExited)
                        {
                            log.Debug("[RedisProcessHandler] StopRedisServer : Duplicately Executed Redis-Process WaitForExit..");
                            if (!_onlyTargetRedisProcess.WaitForExit(1000))
                            {
                                log.Debug("[RedisProcessHandler] StopRedisServer : Duplicately Executed Redis-Process Killing..");
                                _onlyTargetRedisProcess.Kill();
                                log.Debug("[RedisProcessHandler] StopRedisServer : Duplicately Executed Redis-Process Killed");
                            }

                            log.Debug("[RedisProcessHandler] StopRedisServer : Duplicately Executed Redis-Process Exited");
                            _onlyTargetRedisProcess.Close();
                            _onlyTargetRedisProcess.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[RedisProcessHandler] StopRedisServer(Duplicated Redis Process Kill) : Exception - {0}", e.Message));
            }
        }
        
        /// <summary>
        /// Overwrites the configuration file on each start with four settings. logfile stdout sends
        /// Redis logs to the redirected output, and requirepass takes the decrypted password.
        /// logFilePath appears only in the debug line below.
        /// </summary>
        private void BuildConfigurationFile(int port)
        {
            string logFilePath = HAEnvironment.SERVER_REDIS_LOG_PATH.Replace(@"\", @"\\");
            string conFilePath = HAEnvironment.SERVER_REDIS_CONFIGURATION_PATH;

            System.IO.File.WriteAllText(conFilePath, "port " + port + Environment.NewLine + "loglevel warning " + Environment.NewLine + "logfile stdout" 
                                                                                           + Environment.NewLine + "requirepass " + AES256Cipher.Decrypt(HAEnvironment.REDIS_PASSWORD, HAEnvironment.AES256_CIPHER_KEY));
            log.Debug(string.Format("{0} : port {1} loglevel debug logfile \"{2}\"", HAEnvironment.SERVER_REDIS_CONFIGURATION_PATH, port, logFilePath));
            
        }
        
    }
}
