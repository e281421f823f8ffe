/*
 * Checks the service's lifecycle and the jobs it runs on its own, end to end. It covers the
 * startup status over the UI pipe, Redis answering with the configured password, no redis-server
 * left after Stop, a killed redis-server being reported and started again, and the server
 * disabling and re-enabling with the link state of its configured network card. The network test
 * creates a veth pair with the ip tool, so it needs rights to change links, and it deletes the
 * pair in finally.
 */
using System.Diagnostics;
using System.Linq;
using HAPeers;
using HAUtility.DataDefinition;
using Xunit;

namespace HAServerService.Tests
{
    /// <summary>
    /// Start and stop, and the jobs the service runs by itself: the Redis watchdog and the NIC
    /// monitor.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void The_service_comes_up_enabled_with_its_redis_and_leaves_none_after_stop()
        {
            using (ServiceHost host = new ServiceHost().Start())
            {
                // The inner using closes the pipe before the service is stopped.
                using (Ui ui = new Ui())
                {
                    ui.Send("REQUEST_STATUS_REPORT");
                    Assert.True(ServiceHost.WaitFor(() => ui.Lines.Any(l => l.StartsWith("NOTIFY_HASERVER_STATUS ENABLE")), 5000));
                }
                Assert.Equal("PONG", (string)host.Redis.Execute("PING"));
                // The service's redis.conf is expected to require the same password the fixture
                // decrypts.
                Assert.Contains("requirepass " + ServiceHost.RedisPassword, System.IO.File.ReadAllText(System.IO.Path.Combine(host.Folder, "Redis", "redis.conf")));

                host.Stop();
                // No polling here: Stop has already waited for the service to exit.
                Assert.False(ServiceHost.RedisServerRunning);
            }
        }

        [Fact]
        public void A_killed_redis_server_is_reported_and_started_again()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Ui ui = new Ui())
            using (Agent agent = host.NewAgent("10.0.0.1", "00:11:22:33:44:55"))
            {
                // Single throws unless exactly one redis-server is running, so another Redis on
                // the machine fails this test.
                Process.GetProcessesByName("redis-server").Single().Kill();
                Assert.True(ServiceHost.WaitFor(() => string.Join("\n", ui.Lines).Contains("HA_REDIS_DISCONNECTED"), 5000));
                Assert.True(ServiceHost.WaitFor(() => ServiceHost.RedisServerRunning, 12000));

                agent.EnableActive("10.1.0.1", "255.255.255.0");
                // The enable is sent again on every poll, because requests sent while Redis
                // restarts may get no answer.
                Assert.True(ServiceHost.WaitFor(() => { agent.EnableActive("10.1.0.1", "255.255.255.0"); return host.Hash("10.0.0.1", "STATE") == "Active"; }, 10000));
            }
        }

        [Fact]
        public void The_network_card_going_down_disables_the_server_and_coming_up_enables_it()
        {
            // The two ends of a veth pair share carrier, so taking hass1 down takes the carrier
            // off hass0, the card the service watches.
            ServiceHost.Run("ip", "link add hass0 type veth peer name hass1");
            try
            {
                ServiceHost.Run("ip", "link set hass0 up");
                ServiceHost.Run("ip", "link set hass1 up");
                using (ServiceHost host = new ServiceHost(networkCard: "hass0").Start())
                using (Ui ui = new Ui())
                {
                    System.Threading.Thread.Sleep(12000);   // the monitor's first two looks
                    ServiceHost.Run("ip", "link set hass1 down");
                    Assert.True(ServiceHost.WaitFor(() => string.Join("\n", ui.Lines).Contains("NOTIFY_HASERVER_STATUS DISABLE"), 10000));
                    Assert.True(ServiceHost.WaitFor(() => !ServiceHost.RedisServerRunning, 5000));

                    ServiceHost.Run("ip", "link set hass1 up");
                    // Checking the last line proves the current status is ENABLE; Contains would
                    // also match the ENABLE seen at startup.
                    Assert.True(ServiceHost.WaitFor(() => ui.Lines.Last().StartsWith("NOTIFY_HASERVER_STATUS ENABLE"), 10000));
                    Assert.Equal("PONG", (string)host.Redis.Execute("PING"));
                }
            }
            finally
            {
                // Deleting one end of a veth pair removes both.
                ServiceHost.Run("ip", "link del hass0");
            }
        }
    }
}
