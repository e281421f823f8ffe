/*
 * Start runs Serve on a background thread that creates the pipe, waits for a UI, reads its lines
 * and dispatches each one to the listener. It starts over when the UI leaves or a pipe error
 * occurs. Notifications may come from any thread; WriteLine sends them through the writer that
 * Serve publishes for the current connection, and drops them while none is connected. Client
 * events reach the UI through the base class as NOTIFY_HACLIENT_STATUS lines.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using HAServerService.HAState;
using HAUtility;
using HAUtility.DataDefinition;
using log4net;

namespace HAServerService.Handler
{
    /// <summary>
    /// Serves the named pipe of the admin UI, one UI at a time: each line the UI writes is one
    /// request (a REQUEST_ name of PIPE_SERVER_MESSAGE_TYPE), and each notification is one line to
    /// it while it is connected.
    /// </summary>
    internal class PipeHandler : HAClientEventHandler
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IPipeListener listener;
        /// <summary>
        /// Guards writer between the Serve thread, which sets and clears it, and the notifying
        /// threads, and keeps two lines from interleaving on the pipe.
        /// </summary>
        private readonly object lockWriter = new object();
        private StreamWriter writer;

        public PipeHandler(IPipeListener listener)
        {
            this.listener = listener;
        }

        public void Start()
        {
            new Thread(Serve) { IsBackground = true, Name = "PipeHandler" }.Start();
        }

        public void SendToUi(PIPE_SERVER_MESSAGE_TYPE type)
        {
            WriteLine(type.ToString());
        }

        public void SendToUi(PIPE_SERVER_MESSAGE_TYPE type, HAServerStatus status)
        {
            // For example "NOTIFY_HASERVER_STATUS WAITING->ENABLE", followed by a space and the
            // error message when an error is held.
            string state = status.State == HAServerState.WAITING ? "WAITING->" + status.WaitingState : status.State.ToString();
            ErrorInfo errInfo = status.ErrInfo;
            WriteLine(string.Format("{0} {1}{2}", type, state, errInfo == null ? "" : " " + errInfo.GetErrorMessage()));
        }

        protected override void WriteEvent(string line)
        {
            WriteLine(PIPE_SERVER_MESSAGE_TYPE.NOTIFY_HACLIENT_STATUS + " " + line);
        }

        private void WriteLine(string line)
        {
            lock (lockWriter)
            {
                // Without a connected UI the line is dropped, not queued, so a UI that connects
                // later sees only what is sent after it connects.
                if (writer == null)
                {
                    return;
                }
                try
                {
                    writer.WriteLine(line);
                }
                catch (Exception e)
                {
                    log.Error(string.Format("[PipeHandler] WriteLine : {0}", e.Message));
                }
            }
        }

        private void Serve()
        {
            log.Debug(string.Format("[PipeHandler] Serve : pipe {0} served", HAEnvironment.PIPE_NAME));
            while (true)
            {
                try
                {
                    // A new pipe instance is made for each connection and disposed when that
                    // connection ends.
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(HAEnvironment.PIPE_NAME, PipeDirection.InOut, 1))
                    {
                        pipe.WaitForConnection();
                        log.Debug("[PipeHandler] Serve : UI connected");
                        lock (lockWriter)
                        {
                            // AutoFlush makes each line reach the UI as soon as it is written.
                            writer = new StreamWriter(pipe) { AutoFlush = true };
                        }

                        StreamReader reader = new StreamReader(pipe);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Requests run on this thread one after another: the next line is not
                            // read until the listener returns.
                            OnRequest(line.Trim());
                        }
                        // ReadLine gives null once the UI closes its end.
                        lock (lockWriter)
                        {
                            writer = null;
                        }
                        log.Debug("[PipeHandler] Serve : UI disconnected");
                    }
                }
                catch (Exception e)
                {
                    lock (lockWriter)
                    {
                        writer = null;
                    }
                    log.Error(string.Format("[PipeHandler] Serve : {0}", e.Message));
                    // The pause keeps a failure that repeats, such as a pipe that cannot be
                    // created, from spinning this loop.
                    Thread.Sleep(1000);
                }
            }
        }

        private void OnRequest(string request)
        {
            log.Debug(string.Format("[PipeHandler] OnRequest : {0}", request));
            PIPE_SERVER_MESSAGE_TYPE type;
            // The parse is case-sensitive and also accepts numbers, so "3" means
            // REQUEST_CONFIGURATION_CHANGE, while a NOTIFY_ name or any other number falls to the
            // default branch.
            if (!Enum.TryParse(request, out type))
            {
                log.Error(string.Format("[PipeHandler] OnRequest : unknown request {0}", request));
                return;
            }

            try
            {
                switch (type)
                {
                    case PIPE_SERVER_MESSAGE_TYPE.REQUEST_CONFIGURATION_CHANGE:
                        listener.OnConfigurationChange();
                        break;
                    case PIPE_SERVER_MESSAGE_TYPE.REQUEST_HASERVER_ENABLE:
                        listener.OnHAServerEnableRequest();
                        break;
                    case PIPE_SERVER_MESSAGE_TYPE.REQUEST_HASERVER_DISABLE:
                        listener.OnHAServerDisableRequest();
                        break;
                    case PIPE_SERVER_MESSAGE_TYPE.REQUEST_STATUS_REPORT:
                        listener.OnStatusReportRequest();
                        break;
                    default:
                        log.Error(string.Format("[PipeHandler] OnRequest : {0} is not a request", request));
                        break;
                }
            }
            catch (Exception e)
            {
                // A listener that throws is logged with its stack trace, and the pipe stays
                // connected for the next request.
                log.Error(string.Format("[PipeHandler] OnRequest : {0} - {1}", request, e));
            }
        }
    }
}
