// Stand-in for the ServiceStack.Redis client, which no registry here serves: only the members the
// HA server calls, each handed on to StackExchange.Redis.
using System;
using System.Collections.Generic;
using System.Linq;
using StackExchange.Redis;

namespace ServiceStack.Redis
{
    public interface IRedisClient : IDisposable
    {
        /// <summary>
        /// Set after creation; the connection is made at the first command.
        /// </summary>
        string Password { get; set; }

        bool ContainsKey(string key);
        List<string> GetAllKeys();
        bool SetEntryInHash(string hashId, string key, string value);
        Dictionary<string, string> GetAllEntriesFromHash(string hashId);
        bool Remove(string key);

        /// <summary>
        /// Calls onMessage with each message published on the channel, also after a reconnect.
        /// </summary>
        void SubscribeToChannel(string channel, Action<string> onMessage);
    }

    public class RedisClientFactory
    {
        public static readonly RedisClientFactory Instance = new RedisClientFactory();

        public IRedisClient CreateRedisClient(string host, int port)
        {
            return new RedisClient(host, port);
        }
    }

    /// <summary>
    /// A command while the server cannot be reached throws RedisConnectionException at once.
    /// </summary>
    internal class RedisClient : IRedisClient
    {
        private readonly string host;
        private readonly int port;
        private readonly object lockConnection = new object();
        private ConnectionMultiplexer connection;

        public RedisClient(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public string Password { get; set; }

        private ConnectionMultiplexer Connection
        {
            get
            {
                lock (lockConnection)
                {
                    if (connection == null)
                    {
                        ConfigurationOptions options = new ConfigurationOptions
                        {
                            Password = Password,
                            AbortOnConnectFail = false,
                            BacklogPolicy = BacklogPolicy.FailFast
                        };
                        options.EndPoints.Add(host, port);
                        connection = ConnectionMultiplexer.Connect(options);
                    }
                    return connection;
                }
            }
        }

        private IDatabase Db
        {
            get { return Connection.GetDatabase(); }
        }

        public bool ContainsKey(string key)
        {
            return Db.KeyExists(key);
        }

        public List<string> GetAllKeys()
        {
            // StackExchange.Redis reads the keys with SCAN in pages where the server supports it,
            // so keys written or deleted during the walk may or may not be listed; ServiceStack's
            // GetAllKeys sends a single KEYS * and returns one snapshot.
            return Connection.GetServer(host, port).Keys(pattern: "*").Select(k => (string)k).ToList();
        }

        public bool SetEntryInHash(string hashId, string key, string value)
        {
            return Db.HashSet(hashId, key, value);
        }

        public Dictionary<string, string> GetAllEntriesFromHash(string hashId)
        {
            return Db.HashGetAll(hashId).ToDictionary(e => (string)e.Name, e => (string)e.Value);
        }

        public bool Remove(string key)
        {
            return Db.KeyDelete(key);
        }

        public void SubscribeToChannel(string channel, Action<string> onMessage)
        {
            Connection.GetSubscriber().Subscribe(new RedisChannel(channel, RedisChannel.PatternMode.Literal), (ch, message) => onMessage(message));
        }

        public void Dispose()
        {
            lock (lockConnection)
            {
                if (connection != null)
                {
                    connection.Dispose();
                    connection = null;
                }
            }
        }
    }
}
