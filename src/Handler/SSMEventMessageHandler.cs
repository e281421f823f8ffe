/*
 * Sends each line on its own short TCP connection to the SSM, prefixed with this server's address
 * and port; only the licence question reads an answer. Every failure is logged, reported through
 * the error callback as SSM_CONNECTION_FAILED and swallowed, so callers see null and never an
 * exception.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using HAUtility.DataDefinition;
using log4net;

namespace HAServerService.Handler
{
    /// <summary>
    /// Talks to the SSM over TCP, one connection a line: each client event and recovery guide is a
    /// line "&lt;server address:port&gt; &lt;event&gt; ...", and the licence question is a line
    /// answered by one line, "authorized" or a refusal.
    /// </summary>
    public class SSMEventMessageHandler : HAClientEventHandler
    {
        // An unreachable SSM must not hold the agents' requests for long.
        private const int CONNECT_TIMEOUT = 1000;
        /// <summary>
        /// Used only as the read timeout for the licence answer; writes have no timeout.
        /// </summary>
        private const int ANSWER_TIMEOUT = 3000;

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string serverID;
        private readonly string smAddress;
        private readonly int smPort;
        private readonly ErrorCallback OnErrorStatus;
        private readonly object lockSend = new object();

        public SSMEventMessageHandler(string serverAddress, int serverPort, string smAddress, int smPort, ErrorCallback errorCallback)
        {
            this.serverID = serverAddress + ":" + serverPort;
            this.smAddress = smAddress;
            this.smPort = smPort;
            this.OnErrorStatus = errorCallback;
        }

        public bool IsLicenseAuthorized()
        {
            string answer = SendLine("LICENSE", true);
            log.Debug(string.Format("[SSMEventMessageHandler] IsLicenseAuthorized : SSM answered {0}", answer));
            // A refusal, a timeout or a failed connection (null) all count as not authorized; the
            // match is exact and case-sensitive.
            return answer == "authorized";
        }

        public void Send(RECOVERY_REDIS_MESSAGE recoveryMessage)
        {
            if (recoveryMessage != null)
            {
                SendLine("RECOVERY " + recoveryMessage.message, false);
            }
        }

        protected override void WriteEvent(string line)
        {
            SendLine(line, false);
        }

        private string SendLine(string line, bool readAnswer)
        {
            // Only one connection is open at a time, so lines reach the SSM in the order sent, and
            // a slow SSM holds every sender for up to the timeouts.
            lock (lockSend)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        // Wait returns false after one second; a failed connect instead makes Wait
                        // throw an AggregateException, which is why the catch unwraps
                        // InnerException.
                        if (!client.ConnectAsync(smAddress, smPort).Wait(CONNECT_TIMEOUT))
                        {
                            throw new TimeoutException("connect timed out");
                        }

                        NetworkStream stream = client.GetStream();
                        stream.ReadTimeout = ANSWER_TIMEOUT;
                        StreamWriter writer = new StreamWriter(stream) { AutoFlush = true };
                        writer.WriteLine(serverID + " " + line);
                        return readAnswer ? new StreamReader(stream).ReadLine() : null;
                    }
                }
                catch (Exception e)
                {
                    Exception cause = e.InnerException ?? e;
                    log.Error(string.Format("[SSMEventMessageHandler] SendLine : SSM {0}:{1} - {2}", smAddress, smPort, cause.Message));
                    OnErrorStatus(new ErrorInfo(ERROR_CODE.SSM_CONNECTION_FAILED, ErrorMessageType.LITERAL, cause.Message));
                    return null;
                }
            }
        }
    }
}
