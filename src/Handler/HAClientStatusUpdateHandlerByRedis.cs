/*
 * Keeps each client's high-availability status in Redis hashes keyed by the client's control
 * address, and updates it on enable, disable, failover and failback events. The constructor
 * creates one Redis client with a decrypted password, and the handler methods share it to write
 * fields such as state, mode, enable flag, target IPs, MAC address, replacement address and
 * failure or recovery timestamps. Enable first deletes hashes under other control addresses that
 * carry the same MAC. It then fills the client's hash. The failover and failback methods move the
 * active and standby hashes between opposing states. Dispose releases the shared client, so no
 * handler method should run after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using HAServerService.HAClientInfo;
using HAServerService.OperationComposite;
using log4net;
using System.Reflection;
using HAUtility.Network;
using HAUtility;
using HAUtility.DataDefinition;
using ServiceStack.Redis;
using HAUtility.Encryption;
using System.Net.NetworkInformation;
using System.Management;


namespace HAServerService.Handler
{
    public class HAClientStatusUpdateHandlerByRedis : IHAOperations, IDisposable
    {
        private readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private RadisDBKey KeyValue = RadisDBKey.GetInstance();
        /// <summary>
        /// The one connection used by every handler method; created in the constructor and released
        /// by Dispose(bool).
        /// </summary>
        private IRedisClient radisDBClient;
        private ErrorCallback OnErrorStatus;

        private string RedisServerIPAddress = null;
        private int RedisServerPort = 0;

        /// <summary>
        /// Lets Dispose(bool) release the Redis client only once; a second call does nothing.
        /// </summary>
        private bool Disposed = false;

        public HAClientStatusUpdateHandlerByRedis(string redisServerIPAddress, int redisServerPort, ErrorCallback errorCallback)
        {
            RedisServerIPAddress = redisServerIPAddress;
            RedisServerPort = redisServerPort;
            OnErrorStatus = errorCallback;
            radisDBClient = RedisClientFactory.Instance.CreateRedisClient(redisServerIPAddress, redisServerPort);
            // The stored password is decrypted with the environment's AES-256 key and set before
            // this class sends any command.
            radisDBClient.Password = AES256Cipher.Decrypt(HAEnvironment.REDIS_PASSWORD, HAEnvironment.AES256_CIPHER_KEY);

            Disposed = false;
        }
        

        /// <summary>
        /// Only logs; nothing is written to Redis for an error message.
        /// </summary>
        public void SendErrorMessage(HAClient haclient, REDIS_MESSAGE requestMessage)
        {
            log.Debug("[HAClientStatusUpdateHandler] SendErrorMessage");
            Console.WriteLine("[HAClientStatusUpdateHandler] SendErrorMessage");
        }



        public void Enable(HAClient haclient, REDIS_MESSAGE requestMessage)
        {
            // This local instance holds the values for this one call and hides the field of the
            // same name.
            RadisDBKey KeyValue = new RadisDBKey();

            log.Debug("[HAClientStatusUpdateHandler] Enable : start");
            Console.WriteLine("[HAClientStatusUpdateHandler] Enable : start");

            // If listing the keys fails, the method returns before any write, so the client's hash
            // is left as it was.
            if (!removeMatchMacAddressClient(haclient.ControlAddress, haclient.clientNetworkCardMAC))
            {
                log.Debug(string.Format("[HAClientStatusUpdateHandler] removeMatchMacAddressClient is failed. can not connect redis server"));
                Console.WriteLine("[HAClientStatusUpdateHandler] removeMatchMacAddressClient is failed. can not connect redis server");
                return;
            }


            // Only a new hash gets the replacement and timestamp fields set to empty; an existing
            // hash keeps its earlier failure and recovery times.
            bool existKey = radisDBClient.ContainsKey(haclient.ControlAddress);
            log.Debug(string.Format("[HAClientStatusUpdateHandler] existKey########{0}", existKey));
            Console.WriteLine("[HAClientStatusUpdateHandler] existKey########{0}", existKey);
            if (!existKey)
            {
                Console.WriteLine("[HAClientStatusUpdateHandler] SetEntryInHash REPLACE{0}", haclient.ControlAddress);
                radisDBClient.SetEntryInHash(haclient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_REPLACE, "");
                radisDBClient.SetEntryInHash(haclient.ControlAddress, "FAILURE_TIME", "");
                radisDBClient.SetEntryInHash(haclient.ControlAddress, "RECOVERY_TIME", "");
                radisDBClient.SetEntryInHash(haclient.ControlAddress, "RECOVERY_STATE", "");
            }

            // Any mode other than standby is written as active, in both the state and the mode
            // field.
            if (haclient.ClientMode == HAClientMode.STANDBY_MODE)
            {
                KeyValue.STATE = RadisDBKey.STAG_STANDBY;
                KeyValue.MODE  = RadisDBKey.STAG_STANDBY;
            }
            else
            {
                KeyValue.STATE = RadisDBKey.STAG_ACTIVE;
                KeyValue.MODE  = RadisDBKey.STAG_ACTIVE;
            }

            if (!string.IsNullOrEmpty(haclient.ServiceAddress))
            {
                // The first parsed element becomes TARGETIP1. A second element is read only when
                // the address contains HAEnvironment.DELIMITER; otherwise TARGETIP2 stays null and
                // is stored as an empty string below.
                KeyValue.TARGETIP1 = NetworkConfigurator.GetParsingArray(haclient.ServiceAddress)[0];
                if (haclient.ServiceAddress.IndexOf(HAEnvironment.DELIMITER) >= 0)
                    KeyValue.TARGETIP2 = NetworkConfigurator.GetParsingArray(haclient.ServiceAddress)[1];
            }

            KeyValue.ISHA_ENABLE = RadisDBKey.OPT_TRUE;

            ///2.네트워카드..
            KeyValue.MACADDRESS = haclient.clientNetworkCardMAC == null ? "" : haclient.clientNetworkCardMAC;

            Console.WriteLine("[HAClientStatusUpdateHandler] SetEntryInHash STATE{0}", KeyValue.STATE);
            // Each field is a separate hash write, and null target IPs are turned into empty
            // strings first, so every field exists in the hash after Enable.
            radisDBClient.SetEntryInHash(haclient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_STATE, KeyValue.STATE);
            radisDBClient.SetEntryInHash(haclient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_MODE, KeyValue.MODE);
            radisDBClient.SetEntryInHash(haclient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_TARGETIP1, KeyValue.TARGETIP1 == null ? "" : KeyValue.TARGETIP1);
            radisDBClient.SetEntryInHash(haclient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_TARGETIP2, KeyValue.TARGETIP2 == null ? "" : KeyValue.TARGETIP2);
            radisDBClient.SetEntryInHash(haclient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_ISHA_ENABLE, KeyValue.ISHA_ENABLE);
            radisDBClient.SetEntryInHash(haclient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_MACADDRESS, KeyValue.MACADDRESS);

            log.Debug("[HAClientStatusUpdateHandler] Enable  MACADDRESS : "+KeyValue.MACADDRESS);
            log.Debug("[HAClientStatusUpdateHandler] Enable : end");
            KeyValue = null;
        }

        /// <summary>
        /// Scans every key, reads each remaining hash's MAC field, and deletes the whole hash when
        /// that MAC equals the given one under a different control address. Example: a client with
        /// MAC M re-enables under address B while hash A still holds M, so A is removed and B is
        /// kept. Returns false only when GetAllKeys throws; failures in later calls are not caught
        /// here.
        /// </summary>
        private bool removeMatchMacAddressClient(string controlAddress, string clientNetworkCardMAC)
        {

            List<string> keyLists = null;

            try
            {
                keyLists = radisDBClient.GetAllKeys();
            }
            catch
            {
                return false;
            }

         
            foreach (string key in keyLists)
            {
                // Keys longer than RadisDBKey.IP_ADDR_MAX_LENGTH are not read as client hashes.
                if (key.Length > RadisDBKey.IP_ADDR_MAX_LENGTH)
                {
                    continue;
                }
               
                Dictionary<string, string> clientInfo = radisDBClient.GetAllEntriesFromHash(key);

                string storedMacAddress = "";

                if (clientInfo.Count > 0)
                {
                    // When the MAC field is missing, TryGetValue sets storedMacAddress to null,
                    // and the check below skips the key.
                    clientInfo.TryGetValue(RadisDBKey.RADIS_DB_HASH_KEY_MACADDRESS, out storedMacAddress);
                
                }

                // A stored MAC must be non-empty to match, so a client enabling with a null MAC
                // removes nothing.
                if (!string.IsNullOrEmpty(storedMacAddress) && storedMacAddress == clientNetworkCardMAC && key != controlAddress)
                {
                    radisDBClient.Remove(key);
                    log.Debug(string.Format("[HAClientStatusUpdateHandler] removeMatchMacAddressClient : execute remove clientNetworkCardMAC::{0}//id::{1}", clientNetworkCardMAC, key));
                }
            }

            return true;
        }

        /// <summary>
        /// The key comes from the client's control address, or from the message Id when no client
        /// is given. Redis errors are logged and swallowed, and the failure flag does not change
        /// what is written.
        /// </summary>
        public void Disable(HAClient haclient, REDIS_MESSAGE requestMessage, bool failure)
        {
            log.Debug("[HAClientStatusUpdateHandler] Disable");

            string key = null;
            if (haclient != null)
            {
                key = haclient.ControlAddress;
            }
            else
            {
                key = requestMessage.Id;
            }
            try
            {
                radisDBClient.SetEntryInHash(key, RadisDBKey.RADIS_DB_HASH_KEY_STATE, RadisDBKey.STAG_DISABLE);
                radisDBClient.SetEntryInHash(key, RadisDBKey.RADIS_DB_HASH_KEY_ISHA_ENABLE, RadisDBKey.OPT_FALSE);
            }
            catch 
            { 
                log.Debug("[HAClientStatusUpdateHandler] Disable: Can not access redis-server."); 
            }
        } 




        /// <summary>
        /// Disables the active client's hash before the switch. The standby hash is not touched,
        /// and Redis errors are not caught here.
        /// </summary>
        public void FailoverRequest(HAClient activeClient, HAClient standbyClient)
        {
            log.Debug("[HAClientStatusUpdateHandler] FailoverRequest");

            string key = null;
            if (activeClient != null)
            {
                key = activeClient.ControlAddress;
                radisDBClient.SetEntryInHash(key, RadisDBKey.RADIS_DB_HASH_KEY_STATE, RadisDBKey.STAG_DISABLE);
                radisDBClient.SetEntryInHash(key, RadisDBKey.RADIS_DB_HASH_KEY_ISHA_ENABLE, RadisDBKey.OPT_FALSE);
            }
        }

        /// <summary>
        /// Marks the old active as disabled, clears its recovery time, stamps its failure time, and
        /// records the standby's control address as its replacement. The standby's hash is written
        /// even when the active client is missing.
        /// </summary>
        public void FailoverSuccess(HAClient activeClient, HAClient standbyClient)
        {
            log.Debug("[HAClientStatusUpdateHandler] FailoverSuccess");

            if (activeClient != null && !string.IsNullOrEmpty(activeClient.ControlAddress))
            {
                radisDBClient.SetEntryInHash(activeClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_STATE, RadisDBKey.STAG_DISABLE);
                radisDBClient.SetEntryInHash(activeClient.ControlAddress, "RECOVERY_TIME", "");
                // The format gives a 14-digit UTC time followed by the literal characters "000",
                // because '0' is not a DateTime format specifier.
                radisDBClient.SetEntryInHash(activeClient.ControlAddress, "FAILURE_TIME", DateTime.UtcNow.ToString("yyyyMMddHHmmss000"));


                string failureTime = "";

                // The hash is read back only so that the stored failure time can be logged.
                Dictionary<string, string> clientInfo = radisDBClient.GetAllEntriesFromHash(activeClient.ControlAddress);

                if (clientInfo.Count > 0)
                {
                    clientInfo.TryGetValue("FAILURE_TIME", out failureTime);
                }
                log.Debug(string.Format("[HAClientStatusUpdateHandler] FailoverSuccess FAILURE_TIME:::{0}", failureTime));

                radisDBClient.SetEntryInHash(activeClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_ISHA_ENABLE, RadisDBKey.OPT_FALSE);
                // Without a standby client, the replacement field is cleared to an empty string.
                radisDBClient.SetEntryInHash(activeClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_REPLACE, standbyClient != null ? standbyClient.ControlAddress : "");

                radisDBClient.SetEntryInHash(activeClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_ISHA_ENABLE, RadisDBKey.OPT_FALSE);
            }
            else
            {
                log.Debug("[HAClientStatusUpdateHandler] FailoverSuccess - Redis UPdate Fail");
            }

            if (standbyClient != null)
            {
                // The standby is marked with the fake-active state rather than the active state.
                radisDBClient.SetEntryInHash(standbyClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_STATE,      RadisDBKey.STAG_FAKE_ACTIVE);
            }
        }
       
        /// <summary>
        /// Returns the standby to standby state and clears its replacement field; the active
        /// client's hash is not touched.
        /// </summary>
        public void FailoverFailed(HAClient activeClient, HAClient standbyClient)
        {
            log.Debug("[HAClientStatusUpdateHandler] FailoverFailed");

            if (standbyClient != null)
            {
                radisDBClient.SetEntryInHash(standbyClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_STATE,      RadisDBKey.STAG_STANDBY);
                radisDBClient.SetEntryInHash(standbyClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_REPLACE,     "");
            }
        }


        /// <summary>
        /// Only logs; no Redis state changes when a failback is requested.
        /// </summary>
        public void FailbackRequest(HAClient standbyClient, HAClient activeClient)
        {
            log.Debug("[HAClientStatusUpdateHandler] FailbackRequest");
        }

        /// <summary>
        /// Restores the active client to active state with HA enabled and stamps its recovery time,
        /// and resets the standby. FAILURE_TIME is kept, so both timestamps can be read back for
        /// the log at the end.
        /// </summary>
        public void FailbackSuccess(HAClient standbyClient, HAClient activeClient)
        {
            log.Debug("[HAClientStatusUpdateHandler] FailbackSuccess");


            if (activeClient != null && !string.IsNullOrEmpty(activeClient.ControlAddress))
            {
                radisDBClient.SetEntryInHash(activeClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_STATE,     RadisDBKey.STAG_ACTIVE);
                radisDBClient.SetEntryInHash(activeClient.ControlAddress, "RECOVERY_TIME", DateTime.UtcNow.ToString("yyyyMMddHHmmss000"));

                radisDBClient.SetEntryInHash(activeClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_ISHA_ENABLE, RadisDBKey.OPT_TRUE);
            }
            else
            {
                log.Debug("[HAClientStatusUpdateHandler] FailbackSuccess - Redis UPdate Fail");
            }

            if (standbyClient != null)
            {
                radisDBClient.SetEntryInHash(standbyClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_STATE,        RadisDBKey.STAG_STANDBY);
                radisDBClient.SetEntryInHash(standbyClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_REPLACE,      "");
            }

            // Without an active client there is no hash to read back, so the method stops after
            // the standby update.
            if (activeClient == null)
            {
                return;
            }

            string failureTime = "";
            string recoveryTime = "";
            Dictionary<string, string> clientInfo = radisDBClient.GetAllEntriesFromHash(activeClient.ControlAddress);

            if (clientInfo.Count > 0)
            {
                clientInfo.TryGetValue("FAILURE_TIME", out failureTime);
                clientInfo.TryGetValue("RECOVERY_TIME", out recoveryTime);
            }

            log.Debug(string.Format("[HAClientStatusUpdateHandler] FailbackSuccess activeClient.ControlAddress::{0}//FAILURE_TIME:::{1}", activeClient.ControlAddress, failureTime));
            log.Debug(string.Format("[HAClientStatusUpdateHandler] FailbackSuccess activeClient.ControlAddress::{0}//RECOVERY_TIME:::{1}", activeClient.ControlAddress, recoveryTime));

        }

        /// <summary>
        /// Same standby reset as FailoverFailed: standby state, with the replacement field cleared.
        /// </summary>
        public void FailbackFailed(HAClient standbyClient, HAClient activeClient)
        {
            log.Debug("[HAClientStatusUpdateHandler] FailbackFailed");

            if (standbyClient != null)
            {
                radisDBClient.SetEntryInHash(standbyClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_STATE,      RadisDBKey.STAG_STANDBY);
                radisDBClient.SetEntryInHash(standbyClient.ControlAddress, RadisDBKey.RADIS_DB_HASH_KEY_REPLACE,      "");
            }
        }

        /// <summary>
        /// Runs the disposal in Dispose(bool) and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            log.Debug("[HAClientStatusUpdateHandler] Dispose");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The store client is disposed, which closes its connection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The disposing flag is not checked, so the client is released on either path.
            if (!this.Disposed)
            {
                radisDBClient.Dispose();
                this.Disposed = true;
            }
        }
    }
}
