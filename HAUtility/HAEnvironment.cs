using System.IO;

namespace HAUtility
{
    /// <summary>
    /// Fixed names and paths of the HA server. Every path lies under the folder of the executable.
    /// </summary>
    public static class HAEnvironment
    {
        public static readonly string EXECUTION_PATH = Path.GetDirectoryName(typeof(HAEnvironment).Assembly.Location);

        public static readonly string SERVER_REDIS_EXECUTION_PATH = Path.Combine(EXECUTION_PATH, "Redis", "redis-server");
        public static readonly string SERVER_REDIS_CONFIGURATION_PATH = Path.Combine(EXECUTION_PATH, "Redis", "redis.conf");
        public static readonly string SERVER_REDIS_LOG_PATH = Path.Combine(EXECUTION_PATH, "Redis", "redis.log");
        public static readonly string SERVER_CONFIGURATION_PATH = Path.Combine(EXECUTION_PATH, "HAServerConfig.xml");
        public static readonly string FILE_INTERFACE_PATH = Path.Combine(EXECUTION_PATH, "FileInterface");

        public const string PIPE_NAME = "HAServerServicePipe";

        // Joins the two service addresses of an active client.
        public const string DELIMITER = "|";

        public const string AES256_CIPHER_KEY = "3SrlVm5Fq3pdelgrc7rg2rFmwTJIkO0M";

        // Both held encrypted with AES256_CIPHER_KEY.
        public const string REDIS_PASSWORD = "Td+D+5drVmbZ6vqS86cA/rBdbrvC6jyycbb9k1hgn2EEE9ylaqpCpSG4h9oOQ6x7";
        public const string SERVER_PASSWORD_DEFAULT = "tmEALow6+HK9UBvzLb/VBirj+lE0bu7cMXtPdnPEZmg=";
    }
}
