using System;

namespace HAUtility.Configuration
{
    /// <summary>
    /// The HA server's configuration file, as XmlSerializer writes it. Times are in ms.
    /// </summary>
    [Serializable]
    public class ServerConfigurations
    {
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public string SMAddress { get; set; }
        public int SMPort { get; set; }
        public string Password { get; set; }                // AES256Cipher text
        public bool IsHAServerEnable { get; set; }
        public int FailureDetectionTime { get; set; }
        public int FailoverSuccessTime { get; set; }
        public int FailbackSuccessTime { get; set; }
        public string NetworkCard { get; set; }             // empty: not monitored
    }
}
