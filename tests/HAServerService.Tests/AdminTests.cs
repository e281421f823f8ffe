/*
 * Drives the running service through its three admin channels and checks what each request
 * changes. The channels are line requests on the named pipe through Ui, XML request files through
 * ServiceHost.Request, and the TCP login port through ServiceHost.Login. Effects are read back
 * from the UI's notify lines, the saved configuration file, the redis-server process list and the
 * replies agents get. The ServiceHost must be started before a Ui is made, because the Ui
 * constructor connects to the pipe at once and gives up after ten seconds. The using blocks
 * dispose in reverse order, so agents and the UI close before the service stops.
 */
using System;
using HAPeers;
using HAUtility;
using HAUtility.Configuration;
using HAUtility.DataDefinition;
using HAUtility.Encryption;
using Xunit;

namespace HAServerService.Tests
{
    /// <summary>
    /// The admin UI's pipe, the tools' request files and the login port.
    /// </summary>
    public class AdminTests
    {
        /// <summary>
        /// Joins every line the UI has received so far and polls until the text appears anywhere in
        /// it. Lines are never removed, so an earlier match also counts. For example,
        /// "NOTIFY_HASERVER_STATUS DISABLE" is also found inside a later "NOTIFY_HASERVER_STATUS
        /// DISABLE CONFIG_VALIDATION_FAILURE".
        /// </summary>
        private static bool UiGot(Ui ui, string text, int timeoutMs = 10000)
        {
            return ServiceHost.WaitFor(() => string.Join("\n", ui.Lines).Contains(text), timeoutMs);
        }

        [Fact]
        public void Disable_and_enable_through_the_pipe()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Ui ui = new Ui())
            using (Agent agent = host.NewAgent("10.0.0.1", "00:11:22:33:44:55"))
            {
                ui.Send("REQUEST_HASERVER_DISABLE");
                Assert.True(UiGot(ui, "NOTIFY_HASERVER_STATUS DISABLE"));
                // RedisServerRunning looks for any redis-server process on the machine, which is
                // why the assembly turns off parallel test runs.
                Assert.True(ServiceHost.WaitFor(() => !ServiceHost.RedisServerRunning, 5000));
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                // With the server disabled, the enable request is expected to get no reply within
                // 2 s, so WaitFor gives null.
                Assert.Null(agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 2000));

                // An enable reads the configuration again and refuses an invalid one.
                ServerConfigurations config = host.ReadConfig();
                config.SMAddress = "no address";
                // WriteConfig only overwrites the file, so the service sees the bad address only
                // when the ENABLE below makes it read the configuration.
                host.WriteConfig(config);
                ui.Send("REQUEST_HASERVER_ENABLE");
                Assert.True(UiGot(ui, "NOTIFY_HASERVER_STATUS DISABLE CONFIG_VALIDATION_FAILURE"));

                // The same object is reused, so every other setting read above is written back
                // unchanged.
                config.SMAddress = "127.0.0.1";
                host.WriteConfig(config);
                ui.Send("REQUEST_HASERVER_ENABLE");
                Assert.True(UiGot(ui, "NOTIFY_HASERVER_STATUS ENABLE"));
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                Assert.Equal(RESPONSE_TYPE.SUCCESS, agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000).MessageResponse.ResponseType);
                Assert.Equal("Active", host.Hash("10.0.0.1", "STATE"));

                // A file ENABLE after a pipe DISABLE starts Redis and the control channel again.
                ui.Send("REQUEST_HASERVER_DISABLE");
                Assert.True(ServiceHost.WaitFor(() => !ServiceHost.RedisServerRunning, 5000));
                // config still holds the valid settings; Request serializes it into the request
                // file and returns the text the service answers with.
                Assert.Equal("SUCCESS", host.Request("ENABLE", config));
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                Assert.Equal(RESPONSE_TYPE.SUCCESS, agent.WaitFor(REDIS_MESSAGE_TYPE.ACTIVE_CLIENT_ENABLE_REQUEST, false, 5000).MessageResponse.ResponseType);
            }
        }

        [Fact]
        public void A_configuration_change_sets_the_failure_detection_time_of_the_next_heartbeat()
        {
            // Starting with 30 s means only the reload can explain a detection inside the 20 s
            // wait below.
            using (ServiceHost host = new ServiceHost(failureDetectionTime: 30000).Start())
            using (Ui ui = new Ui())
            using (Agent agent = host.NewAgent("10.0.0.1", "00:11:22:33:44:55"))
            {
                agent.EnableActive("10.1.0.1", "255.255.255.0");
                ServerConfigurations config = host.ReadConfig();
                config.FailureDetectionTime = 2000;
                host.WriteConfig(config);
                ui.Send("REQUEST_CONFIGURATION_CHANGE");
                // Waiting for the log line keeps the heartbeat from going out before the new
                // detection time is in force.
                Assert.True(ServiceHost.WaitFor(() => host.Log.Contains("Config File Reload Success"), 5000));

                // One heartbeat, then none: detected after 2 s (checked every 15 s), not 30 s.
                agent.SendHeartbeats(1);
                // 20 s covers the 15 s check interval plus the 2 s detection time.
                Assert.True(ServiceHost.WaitFor(() => host.Hash("10.0.0.1", "STATE") == "Disable", 20000));
            }
        }

        [Fact]
        public void Request_files_enable_disable_and_change_the_password()
        {
            using (ServiceHost host = new ServiceHost().Start())
            using (Ui ui = new Ui())
            {
                ServerConfigurations config = host.ReadConfig();
                Assert.Equal("SUCCESS", host.Request("DISABLE", config));
                Assert.True(UiGot(ui, "NOTIFY_HASERVER_STATUS DISABLE"));
                // A file DISABLE is expected to be saved in the configuration, not only applied.
                Assert.False(host.ReadConfig().IsHAServerEnable);

                // The "N" format gives 32 hex digits and no dashes.
                string newPassword = Guid.NewGuid().ToString("N");
                // CHGPWD carries the new password as AES256 cipher text, so plain text is expected
                // to be refused.
                Assert.Equal("CONFIG_PASSWORD_INVALID", host.Request("CHGPWD", null, "not a cipher text"));
                Assert.Equal("SUCCESS", host.Request("CHGPWD", null, AES256Cipher.Encrypt(newPassword, HAEnvironment.AES256_CIPHER_KEY)));

                config = host.ReadConfig();
                // Decrypting the saved Password with the same key must give back the new password.
                Assert.Equal(newPassword, AES256Cipher.Decrypt(config.Password, HAEnvironment.AES256_CIPHER_KEY));
                Assert.Equal("SUCCESS", host.Request("ENABLE", config));
                Assert.True(UiGot(ui, "NOTIFY_HASERVER_STATUS ENABLE"));
                Assert.True(host.ReadConfig().IsHAServerEnable);
                // Login throws while the port is not yet listening after the enable; those throws
                // count as a failed poll and the login is retried for up to 10 s.
                Assert.True(ServiceHost.WaitFor(() => { try { return host.Login(newPassword) == "OK"; } catch (Exception) { return false; } }, 10000));

                // Once the server is enabled again, this CHGPWD is expected to be refused with
                // INVALID_OPERATION.
                Assert.Equal("INVALID_OPERATION", host.Request("CHGPWD", null, config.Password));
                // A request name the service does not know, sent with no configuration and no
                // password.
                Assert.Equal("FILE_REQUEST_FAIL_INVALID_REQUEST", host.Request("REBOOT"));
            }
        }

        [Fact]
        public void The_login_port_accepts_only_the_configured_password()
        {
            using (ServiceHost host = new ServiceHost().Start())
            {
                // Login sends the text with no terminator and returns one reply of up to 16 bytes;
                // only the decrypted default password is expected to get OK.
                Assert.Equal("OK", host.Login(AES256Cipher.Decrypt(HAEnvironment.SERVER_PASSWORD_DEFAULT, HAEnvironment.AES256_CIPHER_KEY)));
                Assert.Equal("Fail", host.Login("wrong password"));
            }
        }
    }
}
