// Stand-ins for the programs the HA server talks to, one mode a run:
//   HAPeers.exe ssm <address> <port>
//   HAPeers.exe ui <request> [seconds]
//   HAPeers.exe agent <server address> <server port> active <control address> <mac> <service addresses> <subnet> [options]
//   HAPeers.exe agent <server address> <server port> standby <control address> <mac> [options]
// agent options: --seconds N (heartbeats, default 30), --recovery TEXT (a guide sent after REGISTER),
// --disable (CLIENT_DISABLE_REQUEST after the heartbeats).
using System;
using System.Threading;

namespace HAPeers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "ssm")
            {
                using (new Ssm(args[1], int.Parse(args[2])))
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            else if (args.Length >= 2 && args[0] == "ui")
            {
                using (Ui ui = new Ui())
                {
                    ui.Send(args[1]);
                    Thread.Sleep(1000 * (args.Length > 2 ? int.Parse(args[2]) : 5));
                }
            }
            else if (args.Length >= 6 && args[0] == "agent")
            {
                RunAgent(args);
            }
            else
            {
                Console.Error.WriteLine("usage: see the top of Program.cs or the README");
                return 2;
            }
            return 0;
        }

        private static void RunAgent(string[] args)
        {
            bool active = args[3] == "active";
            int next = active ? 8 : 6;
            int seconds = 30;
            string recoveryText = null;
            bool disable = false;
            for (int i = next; i < args.Length; i++)
            {
                if (args[i] == "--seconds") seconds = int.Parse(args[++i]);
                else if (args[i] == "--recovery") recoveryText = args[++i];
                else if (args[i] == "--disable") disable = true;
            }

            using (Agent agent = new Agent(args[1], int.Parse(args[2]), args[4], args[5]))
            {
                if (active)
                {
                    agent.EnableActive(args[6], args[7]);
                }
                else
                {
                    agent.EnableStandby();
                }
                Thread.Sleep(1000);
                agent.SendRecovery("REGISTER");
                if (recoveryText != null)
                {
                    agent.SendRecovery(recoveryText);
                }
                agent.SendHeartbeats(seconds);
                if (disable)
                {
                    agent.Disable();
                }
                Thread.Sleep(2000);
            }
        }
    }
}
