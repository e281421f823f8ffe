using System.Diagnostics;
using HAPeers;
using HAUtility.DataDefinition;
using StackExchange.Redis;
using Xunit;

namespace HAServerService.Tests
{
    /// <summary>
    /// What the service tells the SSM (stand-in), and the licence the SSM decides.
    /// </summary>
    public class SsmTests
    {
        private static bool SsmGot(ServiceHost host, string text)
        {
            return ServiceHost.WaitFor(() => string.Join("\n", host.Ssm.Lines).Contains(text), 5000);
        }

        [Fact]
        public void Client_events_and_recovery_guides_reach_the_ssm()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Agent agent = host.NewAgent("10.0.0.1", "00:11:22:33:44:55"))
            {
                agent.EnableActive("10.1.0.1|10.1.0.2", "255.255.255.0");
                Assert.True(SsmGot(host, "127.0.0.1:" + host.Config.ServerPort + " ENABLE 10.0.0.1 ACTIVE_MODE 10.1.0.1|10.1.0.2"));

                agent.SendRecovery("REGISTER");
                agent.SendRecovery("RESTART service-a");
                Assert.True(SsmGot(host, "RECOVERY RESTART service-a"));
                Assert.DoesNotContain("RECOVERY REGISTER", string.Join("\n", host.Ssm.Lines));

                host.Redis.Publish(new RedisChannel(RadisDBKey.RADIS_RECOVERY_CHANNEL, RedisChannel.PatternMode.Literal), "RESTART service-b");
                Assert.True(SsmGot(host, "RECOVERY RESTART service-b"));
            }
        }

        [Fact]
        public void An_unreachable_ssm_is_reported_and_agents_are_still_served()
        {
            using (ServiceHost host = new ServiceHost(withSsm: false).Start())
            using (Ui ui = new Ui())
            using (Agent agent = host.NewAgent("10.0.0.1", "00:11:22:33:44:55"))
            {
                Stopwatch watch = Stopwatch.StartNew();
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                REDIS_MESSAGE reply = agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000);
                Assert.Equal(RESPONSE_TYPE.SUCCESS, reply.MessageResponse.ResponseType);
                Assert.True(watch.ElapsedMilliseconds < 3000);

                ui.Send("REQUEST_STATUS_REPORT");
                Assert.True(ServiceHost.WaitFor(() => string.Join("\n", ui.Lines).Contains("NOTIFY_HASERVER_STATUS ENABLE SSM_CONNECTION_FAILED"), 5000));
            }
        }

        [Fact]
        public void The_ssm_refusing_the_licence_disables_the_server_five_minutes_after_enable()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Ui ui = new Ui())
            using (Agent agent = host.NewAgent("10.0.0.1", "00:11:22:33:44:55"))
            {
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                Assert.NotNull(agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000));

                Assert.True(ServiceHost.WaitFor(() => string.Join("\n", ui.Lines).Contains("NOTIFY_HASERVER_STATUS DISABLE SSM_LICENSE_NOT_AUTHORIZED"), 330000));
                Assert.Contains("LICENSE", string.Join("\n", host.Ssm.Lines));

                // The server no longer serves its agents.
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                Assert.Null(agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 3000));
            }
        }
    }
}
