// Stand-in admin UI: connects to the HA server's named pipe, sends requests (one line each) and
// prints each line the server sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using HAUtility;

namespace HAPeers
{
    public class Ui : IDisposable
    {
        private readonly NamedPipeClientStream pipe = new NamedPipeClientStream(".", HAEnvironment.PIPE_NAME, PipeDirection.InOut);
        private readonly StreamWriter writer;
        private readonly List<string> lines = new List<string>();

        public Ui()
        {
            pipe.Connect(10000);
            writer = new StreamWriter(pipe) { AutoFlush = true };
            new Thread(Read) { IsBackground = true }.Start();
        }

        public string[] Lines
        {
            get { lock (lines) { return lines.ToArray(); } }
        }

        public void Send(string request)
        {
            writer.WriteLine(request);
        }

        private void Read()
        {
            try
            {
                StreamReader reader = new StreamReader(pipe);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("[ui] {0}", line);
                    lock (lines)
                    {
                        lines.Add(line);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            pipe.Dispose();
        }
    }
}
