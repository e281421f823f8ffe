/*
 * Connects a Redis client at construction and subscribes it to the recovery channel, passing each
 * message string to the listener; Dispose releases the client.
 */
using System;
using System.Reflection;
using HAUtility;
using HAUtility.DataDefinition;
using HAUtility.Encryption;
using log4net;
using ServiceStack.Redis;

namespace HAServerService.Handler
{
    /// <summary>
    /// Hands each message published on the recovery channel of the local Redis, as the raw string,
    /// to the listener.
    /// </summary>
    class RecoveryRedisMessageHandler : IDisposable
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IRedisClient redisClient;

        public RecoveryRedisMessageHandler(string redisAddress, int redisPort, IRecoveryRedisListener listener)
        {
            redisClient = RedisClientFactory.Instance.CreateRedisClient(redisAddress, redisPort);
            // The stored Redis password is encrypted and is decrypted here with the service key;
            // this happens outside the try, so a failure here throws out of the constructor.
            redisClient.Password = AES256Cipher.Decrypt(HAEnvironment.REDIS_PASSWORD, HAEnvironment.AES256_CIPHER_KEY);

            try
            {
                redisClient.SubscribeToChannel(RadisDBKey.RADIS_RECOVERY_CHANNEL, message =>
                {
                    log.Debug(string.Format("[RecoveryRedisMessageHandler] OnMessage : {0}", message));
                    listener.OnRecoveryRedisMessage(message);
                });
                log.Debug(string.Format("[RecoveryRedisMessageHandler] Subscribed {0} on {1}:{2}", RadisDBKey.RADIS_RECOVERY_CHANNEL, redisAddress, redisPort));
            }
            catch (Exception e)
            {
                log.Error(string.Format("[RecoveryRedisMessageHandler] Subscribe : {0}", e.Message));
            }
        }

        public void Dispose()
        {
            redisClient.Dispose();
        }
    }
}
