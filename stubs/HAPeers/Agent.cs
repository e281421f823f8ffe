// Stand-in HA agent: talks to the HA server's control channel as an agent does (REDIS_MESSAGE as
// BinaryFormatter bytes over UDP, one socket for the whole run, and a second one for the recovery
// session) and prints every message it receives. It is not an agent: it moves no service address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using HAUtility.DataDefinition;

namespace HAPeers
{
    public class Agent : IDisposable
    {
        private readonly IPEndPoint server;
        private readonly string controlAddress;
        private readonly string mac;
        private readonly UdpClient control = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        private readonly UdpClient recovery = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        private readonly List<KeyValuePair<string, REDIS_MESSAGE>> received = new List<KeyValuePair<string, REDIS_MESSAGE>>();
        private string serviceAddress;
        private string serviceSubnet;

        // The heartbeat sent now: STANDBY turns FAKEACTIVE on FAILOVER_HA_REQ and back on the
        // failback request (FAILOVER_HA_FAIL_RES).
        public REDIS_MESSAGE_TYPE Heartbeat { get; private set; }

        public Agent(string serverAddress, int serverPort, string controlAddress, string mac)
        {
            this.server = new IPEndPoint(IPAddress.Parse(serverAddress), serverPort);
            this.controlAddress = controlAddress;
            this.mac = mac;
            new Thread(() => Receive(control, "control")) { IsBackground = true }.Start();
            new Thread(() => Receive(recovery, "recovery")) { IsBackground = true }.Start();
        }

        public void EnableActive(string serviceAddresses, string subnet)
        {
            serviceAddress = serviceAddresses;
            serviceSubnet = subnet;
            Heartbeat = REDIS_MESSAGE_TYPE.ACTIVE_HEARTBEAT;
            Send(control, REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, null);
        }

        public void EnableStandby()
        {
            Heartbeat = REDIS_MESSAGE_TYPE.STANDBY_HEARTBEAT;
            Send(control, REDIS_MESSAGE_TYPE.STANDBY_CLIENT_ENABLE_REQUEST, null);
        }

        public void Disable()
        {
            Send(control, REDIS_MESSAGE_TYPE.CLIENT_DISABLE_REQUEST, null);
        }

        /// <summary>
        /// "REGISTER" from the recovery socket makes it the recovery session; other text is a guide.
        /// </summary>
        public void SendRecovery(string message)
        {
            Send(recovery, REDIS_MESSAGE_TYPE.SEND_GUIDE_RECOVERY, new RECOVERY_REDIS_MESSAGE { message = message });
        }

        /// <summary>
        /// One heartbeat a second for the given time, then none (a failed agent).
        /// </summary>
        public void SendHeartbeats(int seconds)
        {
            for (int i = 0; i < seconds; i++)
            {
                Send(control, Heartbeat, null);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Waits for a message of that type on the control socket, or on the recovery socket.
        /// </summary>
        public REDIS_MESSAGE WaitFor(REDIS_MESSAGE_TYPE type, bool onRecovery, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            do
            {
                lock (received)
                {
                    KeyValuePair<string, REDIS_MESSAGE> found = received.FirstOrDefault(m => m.Value.MessageType == type && (m.Key == "recovery") == onRecovery);
                    if (found.Value != null)
                    {
                        received.Remove(found);
                        return found.Value;
                    }
                }
                Thread.Sleep(100);
            } while (DateTime.Now < end);
            return null;
        }

        private void Send(UdpClient socket, REDIS_MESSAGE_TYPE type, RECOVERY_REDIS_MESSAGE recoveryMessage)
        {
            bool active = serviceAddress != null;
            REDIS_MESSAGE message = new REDIS_MESSAGE(controlAddress, active ? serviceAddress : null, active ? serviceSubnet : null,
                type, null, null, mac, null) { recoveryMessage = recoveryMessage };
            MemoryStream ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, message);
            socket.Send(ms.ToArray(), (int)ms.Length, server);
        }

        private void Receive(UdpClient socket, string session)
        {
            while (true)
            {
                REDIS_MESSAGE message;
                try
                {
                    IPEndPoint from = null;
                    message = (REDIS_MESSAGE)new BinaryFormatter().Deserialize(new MemoryStream(socket.Receive(ref from)));
                }
                catch (Exception)
                {
                    return;
                }

                MESSAGE_RESPONSE response = message.MessageResponse;
                Console.WriteLine("[agent {0}] {1} {2} {3} {4}", controlAddress, session, message.MessageType,
                    response == null ? "-" : response.ResponseType.ToString(),
                    response == null || response.ErrInfo == null ? "-" : response.ErrInfo.errorType.ToString());

                if (message.MessageType == REDIS_MESSAGE_TYPE.FAILOVER_HA_REQ && Heartbeat == REDIS_MESSAGE_TYPE.STANDBY_HEARTBEAT)
                {
                    Heartbeat = REDIS_MESSAGE_TYPE.FAKEACTIVE_HEARTBEAT;
                }
                else if (message.MessageType == REDIS_MESSAGE_TYPE.FAILOVER_HA_FAIL_RES && Heartbeat == REDIS_MESSAGE_TYPE.FAKEACTIVE_HEARTBEAT)
                {
                    Heartbeat = REDIS_MESSAGE_TYPE.STANDBY_HEARTBEAT;
                }

                lock (received)
                {
                    received.Add(new KeyValuePair<string, REDIS_MESSAGE>(session, message));
                }
            }
        }

        public void Dispose()
        {
            control.Close();
            recovery.Close();
        }
    }
}
