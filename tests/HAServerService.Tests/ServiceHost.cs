/*
 * Test fixture that runs the real service in a throwaway folder and takes it down again. It copies
 * the built service into a new temp folder, writes a configuration with ports of its own, and
 * starts it under mono-service. Tests reach the service through its files (configuration, log,
 * FileInterface requests), its Redis, the login port at ServerPort + 1, and Agent and Ssm peers
 * built from the same configuration. Call Start after construction; it blocks until the log
 * reports the server enabled. The assembly attribute turns off parallel runs, because
 * RedisServerRunning and the redis-server kills look at every process on the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using HAPeers;
using HAUtility;
using HAUtility.Configuration;
using HAUtility.Encryption;
using HAUtility.HAFileInterface;
using StackExchange.Redis;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HAServerService.Tests
{
    /// <summary>
    /// Runs the service as its users do, with the README's start command, in a copy of its build
    /// output with its own configuration and ports.
    /// </summary>
    internal sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// The folder of the test assembly; the service's build output is expected in its "service"
        /// subfolder.
        /// </summary>
        private static readonly string TestFolder = Path.GetDirectoryName(new Uri(typeof(ServiceHost).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Each host adds 10 to this shared counter. The first host gets ServerPort 46410, login
        /// port 46411 and SMPort 46415.
        /// </summary>
        private static int lastPort = 46400;

        /// <summary>
        /// A new GUID per instance, so hosts never share a folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "hass-" + Guid.NewGuid().ToString("N"));
        public readonly ServerConfigurations Config;
        /// <summary>
        /// Stays null when withSsm is false; Dispose checks for that.
        /// </summary>
        public Ssm Ssm;
        private Process process;
        private ConnectionMultiplexer redis;

        /// <summary>
        /// Only prepares the folder and configuration; the process starts in Start.
        /// </summary>
        public ServiceHost(int failureDetectionTime = 30000, int failoverSuccessTime = 10000, string networkCard = "", bool withSsm = true)
        {
            int port = Interlocked.Add(ref lastPort, 10);
            Config = new ServerConfigurations
            {
                ServerAddress = "127.0.0.1", ServerPort = port, SMAddress = "127.0.0.1", SMPort = port + 5, Password = "",
                IsHAServerEnable = true, FailureDetectionTime = failureDetectionTime, FailoverSuccessTime = failoverSuccessTime,
                FailbackSuccessTime = 10000, NetworkCard = networkCard
            };
            // The destination does not exist yet, so cp -a creates Folder as a full copy of the
            // service folder.
            Run("cp", "-a " + Path.Combine(TestFolder, "service") + " " + Folder);
            // Clears any log or request files from the build output. Start waits for a line in the
            // log, and an old log could already hold it.
            Run("rm", "-rf " + Path.Combine(Folder, "Log") + " " + Path.Combine(Folder, "FileInterface"));
            // Written before Start, so the service reads these settings when it comes up.
            WriteConfig(Config);
            if (withSsm)
            {
                Ssm = new Ssm(Config.SMAddress, Config.SMPort);
            }
        }

        /// <summary>
        /// Decrypted on every read; this is the password the service's Redis is expected to
        /// require.
        /// </summary>
        public static string RedisPassword
        {
            get { return AES256Cipher.Decrypt(HAEnvironment.REDIS_PASSWORD, HAEnvironment.AES256_CIPHER_KEY); }
        }

        public string ConfigPath
        {
            get { return Path.Combine(Folder, "HAServerConfig.xml"); }
        }

        public string Log
        {
            get
            {
                // FileShare.ReadWrite lets the log open while the service still has it open for
                // writing. The file must exist, or opening it throws.
                using (FileStream stream = new FileStream(Path.Combine(Folder, "Log", "HAServerService.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        public static bool RedisServerRunning
        {
            get { return Process.GetProcessesByName("redis-server").Length > 0; }
        }

        /// <summary>
        /// mono-service runs in the foreground with --no-daemon, so process is the service itself.
        /// The lock file and working directory both sit in Folder.
        /// </summary>
        public ServiceHost Start()
        {
            process = Process.Start(new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0}/lock -d:{0} {0}/HAServerService.exe", Folder))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The service writes to the console too: read and drop it, so that it never blocks.
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            // File.Exists is checked first, so Log is never read before the service creates it.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(Folder, "Log", "HAServerService.log")) && Log.Contains("HA Server state - ENABLE"), 30000), "service did not come up");
            return this;
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                // SIGTERM lets the service shut down as it normally would; Kill is used only if it
                // has not exited after 30 s.
                Run("kill", "-TERM " + process.Id);
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }
            }
            // Clearing process makes a second Stop, such as the one in Dispose after an explicit
            // Stop, do nothing.
            process = null;
        }

        public IDatabase Redis
        {
            get
            {
                if (redis == null)
                {
                    // AbortOnConnectFail = false keeps the first access from throwing while Redis
                    // is unreachable. The connection is made once and reused.
                    ConfigurationOptions options = new ConfigurationOptions { Password = RedisPassword, AbortOnConnectFail = false };
                    options.EndPoints.Add(Config.ServerAddress, Config.ServerPort);
                    redis = ConnectionMultiplexer.Connect(options);
                }
                return redis.GetDatabase();
            }
        }

        public string Hash(string key, string field)
        {
            // A missing field gives null, so tests that expect "" rely on the field existing with
            // an empty value.
            return Redis.HashGet(key, field);
        }

        public Agent NewAgent(string controlAddress, string mac)
        {
            return new Agent(Config.ServerAddress, Config.ServerPort, controlAddress, mac);
        }

        public void WriteConfig(ServerConfigurations config)
        {
            using (StreamWriter writer = new StreamWriter(ConfigPath))
            {
                new XmlSerializer(typeof(ServerConfigurations)).Serialize(writer, config);
            }
        }

        public ServerConfigurations ReadConfig()
        {
            using (StreamReader reader = new StreamReader(ConfigPath))
            {
                return (ServerConfigurations)new XmlSerializer(typeof(ServerConfigurations)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Writes a request file and returns the answer the service writes back.
        /// </summary>
        public string Request(string processRequest, ServerConfigurations serverConfig = null, string newPassword = null)
        {
            string folder = Path.Combine(Folder, "FileInterface");
            string clientID = "tool" + Guid.NewGuid().ToString("N");
            string temp = Path.Combine(folder, clientID + ".tmp");
            // FileInterface was deleted in the constructor, so this works only after the started
            // service has created it again.
            using (StreamWriter writer = new StreamWriter(temp))
            {
                new XmlSerializer(typeof(FileMessage.RequestToServer)).Serialize(writer,
                    new FileMessage.RequestToServer { ProcessRequest = processRequest, ServerConfig = serverConfig, NewPassword = newPassword });
            }
            // The request is written under .tmp and then renamed, so a .xml file appears only once
            // it is complete.
            File.Move(temp, Path.Combine(folder, clientID + ".xml"));
            string response = Path.Combine(folder, clientID + ".response");
            Assert.True(WaitFor(() => File.Exists(response), 10000), "no response to " + processRequest);
            // The response file may exist before it is fully written; the short pause gives the
            // service time to finish it.
            Thread.Sleep(100);
            return File.ReadAllText(response);
        }

        /// <summary>
        /// Sends the text to the login port and returns the answer.
        /// </summary>
        public string Login(string password)
        {
            using (TcpClient client = new TcpClient(Config.ServerAddress, Config.ServerPort + 1))
            {
                NetworkStream stream = client.GetStream();
                byte[] data = System.Text.Encoding.ASCII.GetBytes(password);
                stream.Write(data, 0, data.Length);
                byte[] answer = new byte[16];
                // A single Read of up to 16 bytes, which holds the short answers the tests
                // compare.
                int read = stream.Read(answer, 0, answer.Length);
                return System.Text.Encoding.ASCII.GetString(answer, 0, read);
            }
        }

        /// <summary>
        /// The condition is checked before any wait, so one that already holds returns at once.
        /// Polls every 200 ms and can run up to one poll past the timeout. An exception thrown by
        /// the condition reaches the caller.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public static void Run(string command, string arguments)
        {
            using (Process run = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                run.WaitForExit();
                // Any nonzero exit code fails the test, with the command line as the message.
                Assert.True(run.ExitCode == 0, command + " " + arguments);
            }
        }

        public void Dispose()
        {
            if (redis != null)
            {
                redis.Dispose();
            }
            Stop();
            if (Ssm != null)
            {
                Ssm.Dispose();
            }
            // The folder goes last, after the process that writes in it has stopped.
            Directory.Delete(Folder, true);
        }
    }
}
