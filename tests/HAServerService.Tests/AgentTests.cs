/*
 * Exercises the server's handling of HA agents end to end. Each Agent is built from the host's
 * address and port, with its own control address and MAC. It sends enable, disable, heartbeat and
 * recovery messages and collects replies that WaitFor picks out by message type. The tests read
 * each client's hash straight from Redis through ServiceHost.Hash, keyed by control address, and
 * check the notify lines that reach the UI pipe and the Ssm listener. Timeouts and sleeps are
 * sized against the failure detection and failover success times handed to ServiceHost.
 */
using System.Threading;
using System.Threading.Tasks;
using HAPeers;
using HAUtility.DataDefinition;
using Xunit;

namespace HAServerService.Tests
{
    /// <summary>
    /// The HA agents' jobs, driven over the UDP control channel with the agent stand-in.
    /// </summary>
    public class AgentTests
    {
        /// <summary>
        /// The two MACs differ only in the last byte. An active enable deletes any other hash
        /// holding its MAC, as the first test checks, so the active and the standby in a test each
        /// get their own MAC.
        /// </summary>
        private const string MAC_A = "00:11:22:33:44:55";
        private const string MAC_S = "00:11:22:33:44:66";

        /// <summary>
        /// The null check comes first, so a timed-out wait fails as a missing reply and not as a
        /// null dereference. The error code is compared only when one is passed.
        /// </summary>
        private static void AssertResponse(REDIS_MESSAGE reply, RESPONSE_TYPE type, ERROR_CODE? error = null)
        {
            Assert.NotNull(reply);
            Assert.Equal(type, reply.MessageResponse.ResponseType);
            if (error != null)
            {
                Assert.Equal(error, reply.MessageResponse.ErrInfo.errorType);
            }
        }

        [Fact]
        public void Active_enable_writes_the_client_hash_and_replaces_one_with_the_same_mac()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Ui ui = new Ui())
            using (Agent agent = host.NewAgent("10.0.0.1", MAC_A))
            {
                // A hash under another address holding the same MAC; the enable is expected to
                // delete it, which KeyExists checks below.
                host.Redis.HashSet("10.0.0.9", "MACADDRESS", MAC_A);

                // Several target addresses travel in one field separated by "|". They are expected
                // to be stored in order as TARGETIP1, TARGETIP2 and so on.
                agent.EnableActive("10.1.0.1|10.1.0.2", "255.255.255.0");
                AssertResponse(agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000), RESPONSE_TYPE.SUCCESS);

                Assert.Equal("Active", host.Hash("10.0.0.1", "STATE"));
                Assert.Equal("Active", host.Hash("10.0.0.1", "MODE"));
                Assert.Equal("10.1.0.1", host.Hash("10.0.0.1", "TARGETIP1"));
                Assert.Equal("10.1.0.2", host.Hash("10.0.0.1", "TARGETIP2"));
                Assert.Equal("true", host.Hash("10.0.0.1", "ISHA_ENABLE"));
                Assert.Equal(MAC_A, host.Hash("10.0.0.1", "MACADDRESS"));
                // REPLACE exists but is empty; it names a standby only after a failover, as the
                // failover test shows.
                Assert.Equal("", host.Hash("10.0.0.1", "REPLACE"));
                // Only the presence of the two time fields is checked here, not their values.
                Assert.True(host.Redis.HashExists("10.0.0.1", "FAILURE_TIME") && host.Redis.HashExists("10.0.0.1", "RECOVERY_TIME"));
                Assert.False(host.Redis.KeyExists("10.0.0.9"));
                // The notify line gives the client's control address and then its mode.
                Assert.True(ServiceHost.WaitFor(() => string.Join("\n", ui.Lines).Contains("NOTIFY_HACLIENT_STATUS ENABLE 10.0.0.1 ACTIVE_MODE"), 5000));

                // A registered recovery session hears of the next enable.
                agent.SendRecovery("REGISTER");
                // The pause lets the registration be in place before the enable it should hear of.
                Thread.Sleep(500);
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                Assert.NotNull(agent.WaitFor(REDIS_MESSAGE_TYPE.ENABLE_HASERVICE_RES, true, 5000));
            }
        }

        [Fact]
        public void Enable_is_refused_for_the_server_address_and_for_an_address_used_by_a_standby()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Agent server = host.NewAgent("127.0.0.1", MAC_A))
            using (Agent agent = host.NewAgent("10.0.0.2", MAC_S))
            {
                // This agent's control address equals the server address, so the enable is
                // expected to be refused with this error code.
                server.EnableActive("10.1.0.1", "255.255.255.0");
                AssertResponse(server.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000), RESPONSE_TYPE.ERROR, ERROR_CODE.CLIENT_PUBSUB_CONTROLIP_EQUAL_SERVERIP);

                agent.EnableStandby();
                AssertResponse(agent.WaitFor(REDIS_MESSAGE_TYPE.STANDBY_CLIENT_ENABLE_REQUEST, false, 5000), RESPONSE_TYPE.SUCCESS);
                // The address now belongs to a standby hash, so an active enable from it is
                // expected to be refused.
                agent.EnableActive("10.1.0.2", "255.255.255.0");
                AssertResponse(agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000), RESPONSE_TYPE.ERROR, ERROR_CODE.CLIENT_PUBSUB_CONTROLIP_USED_BY_OTHER_CLIENT);
            }
        }

        [Fact]
        public void Standby_enable_writes_a_standby_hash()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Agent agent = host.NewAgent("10.0.0.2", MAC_S))
            {
                agent.EnableStandby();
                AssertResponse(agent.WaitFor(REDIS_MESSAGE_TYPE.STANDBY_CLIENT_ENABLE_REQUEST, false, 5000), RESPONSE_TYPE.SUCCESS);
                Assert.Equal("Standby", host.Hash("10.0.0.2", "STATE"));
                Assert.Equal("Standby", host.Hash("10.0.0.2", "MODE"));
            }
        }

        [Fact]
        public void Heartbeats_keep_clients_registered_past_the_failure_detection_time()
        {
            // A 2 s detection time makes a missed heartbeat show up within the test.
            using (ServiceHost host = new ServiceHost(failureDetectionTime: 2000).Start())
            using (Agent active = host.NewAgent("10.0.0.1", MAC_A))
            using (Agent standby = host.NewAgent("10.0.0.2", MAC_S))
            {
                active.EnableActive("10.1.0.1", "255.255.255.0");
                standby.EnableStandby();
                // Both senders run at once, so neither client goes quiet while the other is still
                // beating.
                Parallel.Invoke(() => active.SendHeartbeats(8), () => standby.SendHeartbeats(8));

                // Both states must be unchanged after beating well past the 2 s detection time.
                Assert.Equal("Active", host.Hash("10.0.0.1", "STATE"));
                Assert.Equal("Standby", host.Hash("10.0.0.2", "STATE"));
                Assert.Null(standby.WaitFor(REDIS_MESSAGE_TYPE.FAILOVER_HA_REQ, false, 0));
            }
        }

        [Fact]
        public void Disable_marks_the_hash_and_removes_the_client()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Agent agent = host.NewAgent("10.0.0.1", MAC_A))
            {
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000);

                agent.Disable();
                // A disable is answered with NORMAL rather than SUCCESS.
                AssertResponse(agent.WaitFor(REDIS_MESSAGE_TYPE.CLIENT_DISABLE_REQUEST, false, 5000), RESPONSE_TYPE.NORMAL);
                Assert.Equal("Disable", host.Hash("10.0.0.1", "STATE"));
                Assert.Equal("false", host.Hash("10.0.0.1", "ISHA_ENABLE"));
                // The Ssm listener is expected to get "DISABLE", the control address and
                // "REQUEST".
                Assert.True(ServiceHost.WaitFor(() => string.Join("\n", host.Ssm.Lines).Contains("DISABLE 10.0.0.1 REQUEST"), 5000));

                // Gone from the server: the address is free for a standby now.
                agent.SendHeartbeats(1);
                // In the test above, a standby enable for an address already held was refused;
                // here it succeeds, which shows the client's entry is gone.
                agent.EnableStandby();
                AssertResponse(agent.WaitFor(REDIS_MESSAGE_TYPE.STANDBY_CLIENT_ENABLE_REQUEST, false, 5000), RESPONSE_TYPE.SUCCESS);
            }
        }

        [Fact]
        public void A_failed_active_fails_over_to_the_standby_and_fails_back_when_it_returns()
        {
            using (ServiceHost host = new ServiceHost(failureDetectionTime: 2000).Start())
            using (Agent active = host.NewAgent("10.0.0.1", MAC_A))
            using (Agent standby = host.NewAgent("10.0.0.2", MAC_S))
            {
                active.EnableActive("10.1.0.1", "255.255.255.0");
                standby.EnableStandby();
                // Lets both enables finish before the recovery sessions register.
                Thread.Sleep(500);
                active.SendRecovery("REGISTER");
                standby.SendRecovery("REGISTER");
                // The standby keeps beating in the background for the whole test. The active stops
                // after two beats, and that silence is the failure the server must detect.
                Task.Run(() => standby.SendHeartbeats(40));
                active.SendHeartbeats(2);

                // Failover: the standby is asked to take over and turns fake-active.
                Assert.NotNull(standby.WaitFor(REDIS_MESSAGE_TYPE.FAILOVER_HA_REQ, false, 10000));
                // The second wait, with true, is for the failover response.
                Assert.NotNull(standby.WaitFor(REDIS_MESSAGE_TYPE.FAILOVER_HA_RES, true, 10000));
                // The failed active is expected to be marked Disable, given a FAILURE_TIME, and to
                // name the standby in REPLACE.
                Assert.Equal("Disable", host.Hash("10.0.0.1", "STATE"));
                Assert.NotEqual("", host.Hash("10.0.0.1", "FAILURE_TIME"));
                Assert.Equal("10.0.0.2", host.Hash("10.0.0.1", "REPLACE"));
                Assert.Equal("FakeActive", host.Hash("10.0.0.2", "STATE"));

                // Failback: the active comes back, the standby is sent back to standby.
                active.EnableActive("10.1.0.1", "255.255.255.0");
                AssertResponse(active.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000), RESPONSE_TYPE.SUCCESS);
                // Re-enabling the active is expected to send the standby FAILOVER_HA_FAIL_RES.
                Assert.NotNull(standby.WaitFor(REDIS_MESSAGE_TYPE.FAILOVER_HA_FAIL_RES, false, 5000));
                // The returned active must keep beating, or it would be detected as failed again
                // after 2 s.
                Task.Run(() => active.SendHeartbeats(20));
                Assert.NotNull(active.WaitFor(REDIS_MESSAGE_TYPE.FAILOVER_HA_SUCCESS, true, 15000));
                // A 1 s wait is enough because the standby's FAILOVER_HA_SUCCESS is expected about
                // when the active's arrived.
                Assert.NotNull(standby.WaitFor(REDIS_MESSAGE_TYPE.FAILOVER_HA_SUCCESS, true, 1000));
                // The standby is expected to be back to sending standby heartbeats.
                Assert.Equal(REDIS_MESSAGE_TYPE.STANDBY_HEARTBEAT, standby.Heartbeat);
                Assert.Equal("Active", host.Hash("10.0.0.1", "STATE"));
                Assert.NotEqual("", host.Hash("10.0.0.1", "RECOVERY_TIME"));
                Assert.Equal("true", host.Hash("10.0.0.1", "ISHA_ENABLE"));
                Assert.Equal("Standby", host.Hash("10.0.0.2", "STATE"));
                // On failback the standby's REPLACE is cleared to empty and the field is kept.
                Assert.Equal("", host.Hash("10.0.0.2", "REPLACE"));

                string ssm = string.Join("\n", host.Ssm.Lines);
                // Each Ssm event names the failed active first and then the standby.
                Assert.Contains("FAILOVER_REQUEST 10.0.0.1 10.0.0.2", ssm);
                Assert.Contains("FAILOVER_SUCCESS 10.0.0.1 10.0.0.2", ssm);
                Assert.Contains("FAILBACK_SUCCESS 10.0.0.1 10.0.0.2", ssm);
            }
        }

        [Fact]
        public void A_standby_that_never_turns_fake_active_goes_back_to_standby()
        {
            // A 3 s failover success time bounds how long the server waits for the standby to take
            // over.
            using (ServiceHost host = new ServiceHost(failureDetectionTime: 2000, failoverSuccessTime: 3000).Start())
            using (Agent active = host.NewAgent("10.0.0.1", MAC_A))
            using (Agent standby = host.NewAgent("10.0.0.2", MAC_S))
            {
                active.EnableActive("10.1.0.1", "255.255.255.0");
                standby.EnableStandby();
                // Both agents go quiet after two beats, and neither ever registered a recovery
                // session.
                Parallel.Invoke(() => active.SendHeartbeats(2), () => standby.SendHeartbeats(2));

                Assert.NotNull(standby.WaitFor(REDIS_MESSAGE_TYPE.FAILOVER_HA_REQ, false, 10000));
                // The 15 s wait covers detection, the 3 s failover success time and the checking
                // delay.
                Assert.NotNull(standby.WaitFor(REDIS_MESSAGE_TYPE.FAILOVER_HA_FAIL_RES, false, 15000));
                Assert.Equal("Standby", host.Hash("10.0.0.2", "STATE"));
                Assert.Equal("", host.Hash("10.0.0.2", "REPLACE"));
            }
        }
    }
}
