// Stand-in SSM: listens on the SM port, prints each line the HA server sends, and answers every
// licence question with a refusal. It is not the management server: it commands nothing and
// authorizes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HAPeers
{
    public class Ssm : IDisposable
    {
        private readonly TcpListener listener;
        private readonly List<string> lines = new List<string>();

        public Ssm(string address, int port)
        {
            listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string[] Lines
        {
            get { lock (lines) { return lines.ToArray(); } }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                using (client)
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        string line = new StreamReader(stream).ReadLine();
                        Console.WriteLine("[ssm] {0}", line);
                        lock (lines)
                        {
                            lines.Add(line);
                        }
                        if (line != null && line.EndsWith(" LICENSE"))
                        {
                            new StreamWriter(stream) { AutoFlush = true }.WriteLine("refused");
                        }
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine("[ssm] {0}", e.Message);
                    }
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
