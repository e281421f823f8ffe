/*
 * Runs the UDP control channel with the HA agents. StartServer binds the port and starts a
 * background thread that receives datagrams, records each sender's endpoint under its "ip:port"
 * text and hands the bytes to the receive callback. Send answers only IDs recorded this way.
 * StopServer closes the socket, which makes the blocked receive fail and the thread end.
 * lockSocket guards the socket, the thread reference and the client table between these threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using HAUtility.DataDefinition;
using log4net;

namespace HAUtility.Network
{
    /// <summary>
    /// The control channel with the HA agents, over UDP. Each datagram is one message; the sender's
    /// "ip:port" is its client ID, which Send answers to.
    /// </summary>
    public class HASockServer
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly deleOnReceivedWithClientID onReceived;
        private readonly ErrorCallback onError;
        /// <summary>
        /// This table is filled only by Receive and never pruned, so an ID heard before a restart
        /// can be sent to again once the port is bound anew.
        /// </summary>
        private readonly Dictionary<string, IPEndPoint> clients = new Dictionary<string, IPEndPoint>();
        private readonly object lockSocket = new object();

        private int port;
        private UdpClient socket;
        private Thread receiveThread;

        public HASockServer(int port, deleOnReceivedWithClientID onReceived, ErrorCallback onError)
        {
            this.port = port;
            this.onReceived = onReceived;
            this.onError = onError;
        }

        public bool StartServer(int port)
        {
            lock (lockSocket)
            {
                // An already bound socket counts as success, even if it was bound to a different
                // port than the one now asked for.
                if (socket != null)
                {
                    return true;
                }

                try
                {
                    this.port = port;
                    socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                }
                catch (SocketException e)
                {
                    log.Error(string.Format("[HASockServer] StartServer : UDP port {0} - {1}", port, e.Message));
                    onError(new ErrorInfo(ERROR_CODE.HA_CONTROL_CHANNEL_ERROR, ErrorMessageType.LITERAL, e.Message));
                    return false;
                }

                receiveThread = new Thread(Receive) { IsBackground = true, Name = "HASockServer" };
                // The socket is passed to the thread instead of being read from the field, so the
                // loop keeps its own socket after StopServer clears the field.
                receiveThread.Start(socket);
                log.Debug(string.Format("[HASockServer] StartServer : UDP control port {0} bound", port));
                return true;
            }
        }

        public void StopServer()
        {
            Thread thread;
            lock (lockSocket)
            {
                if (socket == null)
                {
                    return;
                }
                socket.Close();
                socket = null;
                thread = receiveThread;
                receiveThread = null;
            }

            // The receiving thread may wait for a lock its caller holds: it is not waited for long.
            if (thread != Thread.CurrentThread)
            {
                // A receive callback that stops the server runs on this very thread, which cannot
                // join itself; other callers wait at most one second and then go on whether or not
                // the thread has ended.
                thread.Join(1000);
            }
            log.Debug(string.Format("[HASockServer] StopServer : UDP control port {0} closed", port));
        }

        public bool IsStarted()
        {
            lock (lockSocket)
            {
                return socket != null;
            }
        }

        public bool Send(string clientID, byte[] data)
        {
            if (clientID == null || data == null)
            {
                return false;
            }

            lock (lockSocket)
            {
                IPEndPoint endPoint;
                if (socket == null || !clients.TryGetValue(clientID, out endPoint))
                {
                    return false;
                }

                try
                {
                    socket.Send(data, data.Length, endPoint);
                    return true;
                }
                catch (SocketException e)
                {
                    log.Error(string.Format("[HASockServer] Send : {0} - {1}", clientID, e.Message));
                    return false;
                }
            }
        }

        private void Receive(object state)
        {
            UdpClient udp = (UdpClient)state;
            while (true)
            {
                // A new endpoint is made on each pass, because the one filled by Receive is stored
                // in the table and must not be overwritten by the next datagram.
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = udp.Receive(ref sender);
                }
                catch (Exception)
                {
                    // The socket was closed by StopServer.
                    return;
                }

                string clientID = sender.ToString();
                lock (lockSocket)
                {
                    // The sender is recorded before the callback runs, so the callback can answer
                    // at once with Send.
                    clients[clientID] = sender;
                }

                try
                {
                    onReceived(clientID, data, data.Length);
                }
                catch (Exception e)
                {
                    // A failing callback is only logged, so one bad message does not end the
                    // receive loop.
                    log.Error(string.Format("[HASockServer] Receive : message of {0} failed - {1}", clientID, e));
                }
            }
        }
    }
}
