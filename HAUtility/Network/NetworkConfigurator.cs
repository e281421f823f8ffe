using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace HAUtility.Network
{
    public static class NetworkConfigurator
    {
        // The order matters: every status past CONNECTED is a down network card.
        public enum NIC_STATUS
        {
            NONE,
            CONNECTED,
            DISCONNECTED
        }

        /// <summary>
        /// NONE when no name is given or no network card has that name.
        /// </summary>
        public static NIC_STATUS GetNICStatusFromOneNIC(string nicName)
        {
            if (string.IsNullOrEmpty(nicName))
            {
                return NIC_STATUS.NONE;
            }

            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == nicName);
            if (nic == null)
            {
                return NIC_STATUS.NONE;
            }

            return nic.OperationalStatus == OperationalStatus.Up ? NIC_STATUS.CONNECTED : NIC_STATUS.DISCONNECTED;
        }

        public static string[] GetParsingArray(string joined)
        {
            return joined.Split(new string[] { HAEnvironment.DELIMITER }, StringSplitOptions.None);
        }
    }
}
