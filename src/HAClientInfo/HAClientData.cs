/*
 * Keeps the process-wide registry of HA clients: active and standby client tables keyed by a
 * string such as an IP address, pending failover and failback requests keyed by the active
 * client's key, and a bounded queue of Redis messages. Callers get the one shared instance through
 * GetInstance and then add, look up and remove entries. Each table has its own lock object, so
 * work on one table does not wait on another. Redis messages are handled one at a time:
 * GetRedisMessage moves one message into a held slot, UpdateRedisMessageResponse writes onto it,
 * and RemoveRedisMessage frees the slot. HAClient holds each client's state machine, where
 * SetWaitingState parks a client in WAITING, UpdateState promotes it to its target, and
 * ChangeState stamps failure and recovery times into its ReplacementInformation. Dispose empties
 * the tables and resets the shared instance, so the next GetInstance builds a new, empty one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;

using log4net;
using HAUtility.DataDefinition;

namespace HAServerService.HAClientInfo
{
    /// <summary>
    /// Every member except GetInstance and Dispose works on one table under that table's lock.
    /// GetClient takes the active lock and the standby lock one after the other, never both at
    /// once.
    /// </summary>
    public  class HAClientData : IDisposable
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// When AddRedisMessage finds 256 messages already queued, it clears the whole queue before
        /// it enqueues. The 257th add therefore leaves a count of 1, so old messages are dropped in
        /// bulk rather than one by one.
        /// </summary>
        private static readonly int MAX_QUEUE_COUNT = 256;
        // members for thread-safe
        private  object lockActive;     
        private  object lockStandby;

        // One HAServerService 프로세스에서는 동일한 HAClientData 가 공유되어짐
        // 동일한 프로세스에서 중복된 Client-ID 는 불허
        // stand-alone 배포 방식인 경우에 중복된 Client-ID 사용 가능
        private static HAClientData _HAClientData { get; set; }
        /// <summary>
        /// Static lock for creating the singleton. It is a separate object because the instance
        /// field it protects may be null.
        /// </summary>
        private static readonly object lockInstance = new object();

        // 활성 클라이언트
        private Dictionary<string, HAClient> ActiveClients { get; set; } 

        // 대기 클라이언트
        private Dictionary<string, HAClient> StandbyClients { get; set; }

        // Failover 진행중인 클라이언트 정보
        private object lockFailoverReq;
        /// <summary>
        /// One pending failover per active key. AddFailoverRequest ignores a second request for a
        /// key that is already present.
        /// </summary>
        private Dictionary<string, FailoverRequestData> FailoverRequests { get; set; }

        // Failback 진행중인 클라이언트 정보
        private object lockFailbackReq;
        private Dictionary<string, FailbackRequestData> FailbackRequests { get; set; }

        // Active Redis 에 직접 접속하여 MessageQueue 에 전달해야 할 메시지를 임시 저장하는 용도의 Queue
        private object lockMessageQueue;
        private Queue<REDIS_MESSAGE> RedisMessageQueue { get; set; }
        /// <summary>
        /// The message handed out by GetRedisMessage. It stays set until RemoveRedisMessage, so
        /// repeated GetRedisMessage calls return this same message and do not dequeue further.
        /// </summary>
        private REDIS_MESSAGE RedisMessage { get; set;  }

        /// <summary>
        /// Makes Dispose(bool) do its work only on the first call.
        /// </summary>
        private bool Disposed { get; set; }

        /// <summary>
        /// Private, so GetInstance is the only way to get an instance. All tables start empty and
        /// no Redis message is held.
        /// </summary>
        private HAClientData()
        {
            log.Debug("[HAClientData] HAClientData : Created Objects");

            ActiveClients = new Dictionary<string, HAClient>();
            StandbyClients = new Dictionary<string, HAClient>();
            FailoverRequests = new Dictionary<string, FailoverRequestData>();
            FailbackRequests = new Dictionary<string, FailbackRequestData>();
            RedisMessageQueue = new Queue<REDIS_MESSAGE>();
            RedisMessage = null;

            Disposed = false;

            lockActive = new object();
            lockStandby = new object();
            lockFailoverReq = new object();
            lockFailbackReq = new object();
            lockMessageQueue = new object();
        }

        // Active Redis 에 직접 접속하여 MessageQueue 에 전달해야 할 메시지를 임시 저장하는 용도의 Queue
        public   int GetRedisMessageCount()
        {
            // -1 appears only after Dispose has set the queue to null, which separates a disposed
            // store from an empty one (0). The held RedisMessage is not counted.
            if ( this.RedisMessageQueue != null )
            {
                return this.RedisMessageQueue.Count;
            }
            return -1;
        }
        public   void AddRedisMessage(REDIS_MESSAGE newRedisMessage)
        {
            lock (lockMessageQueue)
            {
                // After Dispose the queue is null, so a new one is created and the add still
                // succeeds.
                if (this.RedisMessageQueue == null)
                {
                    this.RedisMessageQueue = new Queue<REDIS_MESSAGE>();
                }
                else
                {
                    if ( this.RedisMessageQueue.Count >= MAX_QUEUE_COUNT )
                    {
                        log.Debug(string.Format("[HAClient] AddRedisMessage : this.RedisMessageQueue.Clear()"));
                        this.RedisMessageQueue.Clear();
                    }
                }
                this.RedisMessageQueue.Enqueue(newRedisMessage);
            }
        }
        public   REDIS_MESSAGE GetRedisMessage()
        {
            lock (lockMessageQueue)
            {
                // Dequeues only while no message is held. A null result means nothing is held and
                // the queue is empty.
                if ( (this.RedisMessage == null) && ( this.RedisMessageQueue != null ) && (this.RedisMessageQueue.Count>0) )
                {
                    this.RedisMessage = this.RedisMessageQueue.Dequeue();
                }
                return this.RedisMessage;
            }
        }
        /// <summary>
        /// Writes onto the held message, so it must follow a GetRedisMessage call that returned
        /// non-null and come before RemoveRedisMessage.
        /// </summary>
        public   void UpdateRedisMessageResponse(MESSAGE_RESPONSE response)
        {
            this.RedisMessage.MessageResponse = response;
        }
        /// <summary>
        /// Frees the held slot so the next GetRedisMessage dequeues the next message. The expected
        /// order is GetRedisMessage, then UpdateRedisMessageResponse, then RemoveRedisMessage.
        /// </summary>
        public   void RemoveRedisMessage()
        {
            this.RedisMessage = null;
        }

        // 활성 클라이언트 리스트 얻기
        public   Dictionary<string, HAClient> GetActiveClients()
        {
            // Returns the live dictionary, not a copy. The lock covers only the return, so a
            // caller who enumerates the result does so outside lockActive.
            lock (lockActive)
            {
                return ActiveClients;
            }
        }

        // 활성 클라이언트 추가
        public   void AddActive(string key, HAClient activeClient)
        {
            lock (lockActive)
            {
                if (ActiveClients == null)
                    ActiveClients = new Dictionary<string, HAClient>();

                // Dictionary.Add throws ArgumentException for a key already present and
                // ArgumentNullException for a null key, so a duplicate client key is rejected with
                // an exception.
                ActiveClients.Add(key, activeClient);
            }
        }

        // 활성 클라이언트 삭제
        public   bool RemoveActive(string key)
        {
            lock (lockActive)
            {
                // A null key or a null table counts as already removed and returns true. Otherwise
                // Remove returns false when the key is absent.
                if (ActiveClients != null && key != null)
                {
                    log.Debug(string.Format("[HAClientData] RemoveActive : {0} is removed", key));
                    return ActiveClients.Remove(key);
                }
                else
                {
                    log.Debug(string.Format("[HAClientData] RemoveActive : {0} is already removed", key));
                    return true;
                }
            }
        }

        // 활성 클라이언트 수 얻기
        public   int GetActiveCount()
        {
            lock (lockActive)
            {
                // -1 only after Dispose, which separates that case from an empty table (0).
                if (ActiveClients != null)
                    return ActiveClients.Count;
                else
                    return -1;
            }
        }

        // 활성 클라이언트 얻기
        public  bool GetActive(string key, out HAClient activeClient)
        {
            lock (lockActive)
            {
                // TryGetValue sets activeClient to null when the key is missing. The else branch
                // gives the same result for a null key.
                if (ActiveClients != null && key != null)
                    return ActiveClients.TryGetValue(key, out activeClient);
                else
                {
                    activeClient = null;
                    return false;
                }
            }
        }

        // 해당 클라이언트의 정보 포함 여부
        public   bool ContainsActive(string key)
        {
            lock (lockActive)
            {
                if (ActiveClients != null && key != null)
                    return ActiveClients.ContainsKey(key);
                else
                    return false;
            }
        }

        // 해당 아이디로 등록된 활성 클라이언트 키(IP Address) 리턴
        public  bool ContainReplaceIdInActiveClients(string id, out string activeKey)
        {
            lock (lockActive)
            {
                if ( ActiveClients != null )
                {
                    // Linear scan that returns the table key of the first client whose
                    // ReplaceClientId equals id, not the id itself. A null id matches a client
                    // whose ReplaceClientId is still unset (null).
                    foreach (KeyValuePair<string, HAClient> item in ActiveClients)
                    {
                        if (item.Value.ReplacementInfo.ReplaceClientId == id)
                        {
                            activeKey = item.Key;
                            return true;
                        }
                    }
                }
                activeKey = null;
                return false;
            }
        }

        // 대기 클라이언트 리스트 얻기
        public   Dictionary<string, HAClient> GetStandbyClients()
        {
            lock (lockStandby)
            {
                return StandbyClients;
            }
        }

        // 대기 클라이언트 추가
        public   void AddStandby(string key, HAClient standbyClient)
        {
            lock (lockStandby)
            {
                if (StandbyClients == null)
                    StandbyClients = new Dictionary<string, HAClient>();

                StandbyClients.Add(key, standbyClient);
            }
        }

        // 대기 클라이언트 삭제
        public   bool RemoveStandby(string key)
        {
            lock (lockStandby)
            {
                if (StandbyClients != null && key != null)
                {
                    log.Debug(string.Format("[HAClientData] RemoveStandby : {0} is removed", key));
                    return StandbyClients.Remove(key);
                }
                else
                {
                    log.Debug(string.Format("[HAClientData] RemoveStandby : {0} is already removed", key));
                    return true;
                }
            }
        }

        // 대기 클라이언트 수 얻기
        public   int GetStandbyCount()
        {
            lock (lockStandby)
            {
                if (StandbyClients != null)
                    return StandbyClients.Count;
                else
                    return -1;
            }
        }

        // 대기 클라이언트 얻기
        public   bool GetStandby(string key, out HAClient standbyClient)
        {
            lock (lockStandby)
            {
                if (StandbyClients != null && key != null)
                    return StandbyClients.TryGetValue(key, out standbyClient);
                else
                {
                    standbyClient = null;
                    return false;
                }
            }
        }

        // 해당 클라이언트의 정보 포함 여부
        public   bool ContainsStandby(string key)
        {
            lock (lockStandby)
            {
                if (StandbyClients != null && key != null)
                    return StandbyClients.ContainsKey(key);
                else
                    return false;
            }
        }

        // 해당 아이디로 등록된 대기 클라이언트 키(IP Address) 리턴
        public  bool ContainReplaceIdInStandbyClients(string id, out string standbyKey)
        {
            lock (lockStandby)
            {
                if (StandbyClients != null)
                {
                    // Same scan as the active-side version, over StandbyClients.
                    foreach (KeyValuePair<string, HAClient> item in StandbyClients)
                    {
                        if (item.Value.ReplacementInfo.ReplaceClientId == id)
                        {
                            standbyKey = item.Key;
                            return true;
                        }
                    }
                }
                standbyKey = null;
                return false;
            }
        }

        // 활성/대기 클라이언트 찾기
        public  bool GetClient(string key, out HAClient haClient)
        {
            // Checks the active table first, so a key present in both tables returns the active
            // entry. A null key reaches ContainsKey, which throws ArgumentNullException.
            bool bGetHAClient = false;

            lock (lockActive)
            {
                if (ActiveClients.ContainsKey(key))
                {
                    bGetHAClient = ActiveClients.TryGetValue(key, out haClient);
                    if (bGetHAClient)
                        return bGetHAClient;
                }
            }

            lock (lockStandby)
            {
                if (StandbyClients.ContainsKey(key))
                {
                    bGetHAClient = StandbyClients.TryGetValue(key, out haClient);
                    if (bGetHAClient)
                        return bGetHAClient;
                }
            }

            haClient = null;
            return false;
        }

        // 활성/대기 클라이언트 대체실행 정보 찾기
        public  bool GetReplaceInfo(string key, out ReplacementInformation replaceInfo)
        {
            HAClient client;

            // Hands back the client's own ReplacementInformation object, so changes made through
            // replaceInfo are seen by that client.
            if (GetClient(key, out client))
            {
                replaceInfo = client.ReplacementInfo;
                return true;
            }
            else
            {
                replaceInfo = null;
                return false;
            }
        }

        // FAILOVER 진행중인 대기 클라이언트 등록
        public   void AddFailoverRequest(string activeKey, FailoverRequestData requestData)
        {
            lock (lockFailoverReq)
            {
                // A null key is logged as an error and dropped. For an existing key the first
                // request is kept and the new one is ignored without any log.
                if (activeKey != null)
                {
                    if (!FailoverRequests.ContainsKey(activeKey))
                    {
                        FailoverRequests.Add(activeKey, requestData);
                    }
                }
                else
                {
                    log.Error("[HAClientData] AddFailoverRequest : ActiveKey is null");
                }
            }
        }

        // FAILOVER 진행중인 대기 클라이언트 등록 여부
        public  bool getUsingOtherActiveFailoverRequest(string activeKey, string standbyKey)
        {
            // Returns true when some pending failover for a different active key already targets
            // the same standby. With one request A1 to S1 pending, the query (A2, S1) gives true
            // and (A1, S1) gives false. The loop scans every entry and does not stop at the first
            // match.
            bool bretval = false;

            log.Debug(string.Format("[HAClientData] getUsingOtherActiveFailoverRequest : activeKey({0}) standbyKey({1})", 
                                    activeKey, standbyKey));
            lock (lockFailoverReq)
            {
                FailoverRequestData requestData = null;
                if (FailoverRequests != null && FailoverRequests.Count > 0)
                {
                    foreach (KeyValuePair<string, FailoverRequestData> item in FailoverRequests)
                    {
                        requestData = item.Value;
                        log.Debug(string.Format("[HAClientData] getUsingOtherActiveFailoverRequest : requestData.ActiveKey({0}) requestData.StandbyKey({1})",
                                                requestData.ActiveKey, requestData.StandbyKey));
                        if ((requestData.ActiveKey != activeKey) && (requestData.StandbyKey == standbyKey))
                        {
                            bretval = true;
                        }
                    }
                }
                return bretval;
            }
        }

        // FAILOVER 진행중인 대기 클라이언트 삭제
        public   bool RemoveFailoverRequest(string activeKey)
        {
            lock (lockFailoverReq)
            {
                // Returns false when no request exists for activeKey.
                return this.FailoverRequests.Remove(activeKey);
            }
        }

        // FAILOVER 진행중인 클라이언트 수 얻기
        public   int GetFailoverRequestCount()
        {
            lock (lockFailoverReq)
            {
                if (FailoverRequests != null)
                    return FailoverRequests.Count;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Returns the first entry the dictionary enumerates, or null when none is pending.
        /// Dictionary order is not a defined order, so this is not FIFO. The entry stays in the
        /// table until RemoveFailoverRequest is called.
        /// </summary>
        public   FailoverRequestData GetFailoverRequest()
        {
            lock (lockFailoverReq)
            {
                FailoverRequestData requestData = null;
                if (FailoverRequests != null && FailoverRequests.Count > 0)
                {
                    foreach (KeyValuePair<string, FailoverRequestData> item in FailoverRequests)
                    {
                        requestData = item.Value;
                        break;
                    }
                }

                return requestData;
            }
        }

        // 해당 클라이언트의 정보 포함 여부
        public   bool ContainsFailoverRequest(string activeKey)
        {
            lock (lockFailoverReq)
            {
                if (FailoverRequests != null && activeKey != null)
                    return FailoverRequests.ContainsKey(activeKey);
                else
                    return false;
            }
        }

        // FAILBACK 진행중인 대기 클라이언트 등록
        public   void AddFailbackRequest(string activeKey, FailbackRequestData requestData)
        {
            lock (lockFailbackReq)
            {
                // Same rules as AddFailoverRequest: a null key is logged and dropped, and the
                // first request for a key is kept.
                if (activeKey != null)
                {
                    if (!FailbackRequests.ContainsKey(activeKey))
                    {
                        FailbackRequests.Add(activeKey, requestData);
                    }
                }
                else
                {
                    log.Error("[HAClientData] AddFailbackRequest : ActiveKey is null");
                }
            }
        }

        // FAILBACK 진행중인 대기 클라이언트 삭제
        public   bool RemoveFailbackRequest(string activeKey)
        {
            lock (lockFailbackReq)
            {
                // A null table counts as already removed and returns true. Otherwise Remove
                // returns false when the key is absent.
                if (FailbackRequests != null)
                    return FailbackRequests.Remove(activeKey);
                else
                    return true;
            }
        }

        // FAILBACK 진행중인 클라이언트 수 얻기
        public   int GetFailbackRequestCount()
        {
            lock (lockFailbackReq)
            {
                if (FailbackRequests != null)
                    return FailbackRequests.Count;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Same selection as GetFailoverRequest: an unordered first entry, not removed, or null
        /// when the table is empty.
        /// </summary>
        public   FailbackRequestData GetFailbackRequest()
        {
            lock (lockFailbackReq)
            {
                FailbackRequestData requestData = null;
                if (FailbackRequests != null && FailbackRequests.Count > 0)
                {
                    foreach (KeyValuePair<string, FailbackRequestData> item in FailbackRequests)
                    {
                        requestData = item.Value;
                        break;
                    }
                }

                return requestData;
            }
        }

        // 해당 클라이언트의 정보 포함 여부
        public   bool ContainsFailbackRequest(string activeKey)
        {
            lock (lockFailbackReq)
            {
                if (FailbackRequests != null && activeKey != null)
                    return FailbackRequests.ContainsKey(activeKey);
                else
                    return false;
            }
        }

        /// <summary>
        /// Lazy singleton shared by the whole process. The null check and creation are locked, so
        /// concurrent first calls get the same instance.
        /// </summary>
        public static HAClientData GetInstance()
        {
            lock (lockInstance)
            {
                if (_HAClientData == null)
                    _HAClientData = new HAClientData();

                return _HAClientData;
            }
        }

        /// <summary>
        /// The instance is shared across the process, so disposing it empties the tables for every
        /// component holding this reference, while GetInstance goes on to return a new instance.
        /// </summary>
        public  void Dispose()
        {
            // 매니지 리소스, 언 매니지 리소스 정리를 위해 직접 호출해줌.
            // 이후 Dispose() 은 무시됨.
            Dispose(true);

            // 파괴자 무시
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true the contents are cleared first. In both paths the fields are nulled,
        /// so afterwards the count getters return -1 and the lookups return false or null on this
        /// object.
        /// </summary>
        protected  virtual void Dispose(bool disposing)
        {
            if ( Disposed == false )
            {
                // 매니지 리소스 정리
                if (disposing)
                {
                    if (this.ActiveClients != null)
                    {
                        this.ActiveClients.Clear();
                    }
                    if (this.StandbyClients != null)
                    {
                        this.StandbyClients.Clear();
                    }
                    if (this.FailoverRequests != null)
                    {
                        this.FailoverRequests.Clear();
                    }
                    if (this.FailbackRequests != null)
                    {
                        this.FailbackRequests.Clear();
                    }
                    lock (lockMessageQueue)
                    {
                        if ( this.RedisMessageQueue != null )
                        {
                            this.RedisMessageQueue.Clear();
                            this.RedisMessageQueue = null;
                        }
                    }
                }
                this.ActiveClients = null;
                this.StandbyClients = null;
                this.FailoverRequests = null;
                this.FailbackRequests = null;
                this.RedisMessage = null;

                // Resets the singleton, so the next GetInstance constructs a fresh, empty
                // HAClientData.
                _HAClientData = null;

                Disposed = true;
                log.Debug("[HAClientData] Dispose : Created Disposed");
            }
        }
    }

    /// <summary>
    /// A pending failover pairing an active client with the standby taking over for it.
    /// DateTime.MinValue in RequestTime marks an unset request.
    /// </summary>
    public sealed class FailoverRequestData
    {
        public string Key;
        public string ActiveKey;
        public string StandbyKey;
        public DateTime RequestTime;

        public FailoverRequestData()
        {
            this.Key = null;
            this.ActiveKey = null;
            this.StandbyKey = null;
            this.RequestTime = DateTime.MinValue;
        }

        public FailoverRequestData(string activeKey, string standbyKey, DateTime requestTime )
        {
            this.ActiveKey = activeKey;
            this.StandbyKey = standbyKey;
            this.RequestTime = requestTime;
            // Key mirrors ActiveKey, which matches the key that AddFailoverRequest stores the
            // request under when the caller passes the same active key.
            this.Key = this.ActiveKey;
        }
    }

    /// <summary>
    /// Same shape as FailoverRequestData, for a failback from the standby back to the active
    /// client.
    /// </summary>
    public sealed class FailbackRequestData
    {
        public string Key;
        public string ActiveKey;
        public string StandbyKey;
        public DateTime RequestTime;

        public FailbackRequestData()
        {
            this.Key = null;
            this.ActiveKey = null;
            this.StandbyKey = null;
            this.RequestTime = DateTime.MinValue;
        }

        public FailbackRequestData(string activeKey, string standbyKey, DateTime requestTime)
        {
            this.ActiveKey = activeKey;
            this.StandbyKey = standbyKey;
            this.RequestTime = requestTime;
            this.Key = activeKey;
        }
    }

    /// <summary>
    /// Each property takes _lockData on its own, so reading FailureTime and then RecoveryTime takes
    /// two separate locks, and a ChangeState update can fall between them. DateTime.MinValue in
    /// either time means not set.
    /// </summary>
    public sealed class ReplacementInformation
    {
        private  object _lockData;

        private string _ReplaceClientId { get; set; }   // 클라이언트 대체 실행 상황인 경우 기준 ID(활성모드 clientId)
        private DateTime _FailureTime { get; set; }     // 클라이언트 장애 발생 일시
        private DateTime _RecoveryTime { get; set; }    // 클라이언트 복구 일시

        /// <summary>
        /// Starts with no replacement id and both times unset.
        /// </summary>
        public ReplacementInformation()
        {
            _lockData = new object();

            this.ReplaceClientId = null;
            this.FailureTime = DateTime.MinValue;
            this.RecoveryTime = DateTime.MinValue;
        }

        public string ReplaceClientId
        {
            get
            {
                lock (_lockData)
                {
                    return this._ReplaceClientId;
                }
            }
            set
            {
                lock (_lockData)
                {
                    this._ReplaceClientId = value;
                }
            }
        }
        public DateTime FailureTime
        {
            get
            {
                lock (_lockData)
                {
                    return this._FailureTime;
                }
            }
            set
            {
                lock (_lockData)
                {
                    this._FailureTime = value;
                }
            }
        }
        public DateTime RecoveryTime
        {
            get
            {
                lock (_lockData)
                {
                    return this._RecoveryTime;
                }
            }
            set
            {
                lock (_lockData)
                {
                    this._RecoveryTime = value;
                }
            }
        }

    }

    /// <summary>
    /// Two locks are used here. lockStatus guards State, WaitingState, OldState and ErrInfo, while
    /// _lockData serialises ChangeState and ResetTimestamp. ChangeState holds _lockData and then
    /// takes lockStatus through the state accessors.
    /// </summary>
    public sealed class HAClient
    {
        public HAClientMode ClientMode { get; set; }
        public string ControlAddress { get; set; }		///< Control Service(SSM <-> HASS/HAA) Address(IP,PORT)
        public string ServiceAddress { get; set; }		///< IP Service(Client <-> HASS/HAA) Address(IP,PORT)
        public string ServiceSubnet { get; set; }		///< IP Service(Client <-> HASS/HAA) SubnetMask
        public string clientNetworkCardMAC { get; set; }///< 클라이언트 IP 서비스 NIC MAC 주소(제어 서비스 서버 Dative:DeactiveData 에서만 활용됨)
        public string SSMGuid { get; set; }
        public string strClientSessionID { get; set; }
        public string strRecoverySessionID { get; set; }
        /// <summary>
        /// Counts milliseconds since DateTime.MinValue in UTC, not since the Unix epoch, so only
        /// differences between two such values are meaningful.
        /// </summary>
        public long Timestamp { get; set; }					// ms
        /// <summary>
        /// Set to 30000 ms (30 s) by the constructor.
        /// </summary>
        public long FailureDetectionTime { get; set; }		// ms
        /// <summary>
        /// The constructor sets this to false when a real waiting target is recorded, and to true
        /// when the initial state is not WAITING.
        /// </summary>
        public bool ApprovalWaitingEnd { get; set; }	// Client 로부터 대기 상태 종료에 대한 승인을 요청받았는지 여부
        public ReplacementInformation ReplacementInfo { get; set; } // 대체 실행 정보, 임시 용도

        private  object _lockData { get; set; }

        // 클라이언트 현재의 상태
        public   HAClientState State
        {
            get
            {
                lock (lockStatus)
                {
                    return _State;
                }
            }
            set
            {
                lock (lockStatus)
                {
                    // Leaving WAITING discards any pending target, so a direct State
                    // assignment cancels a request made through SetWaitingState.
                    if (this._State == HAClientState.WAITING)
                        this._WaitingState = HAClientState.NONE;

                    // OldState only ever records a settled state. WAITING and NONE never
                    // overwrite it, so after WAITING -> ACTIVE the previous settled state is still
                    // available.
                    if (this._State != HAClientState.WAITING && this._State != HAClientState.NONE )
                        this._OldState = this._State;

                    // Error info survives only while the state stays at or moves to
                    // DISABLE. Any other state clears it.
                    if (value != HAClientState.DISABLE)
                        this._ErrInfo = null;
                    this._State = value;
                }
            }
        }

        // 클라이언트의 상태 변경 요청
        public   void SetWaitingState(HAClientState waitingState)
        {
            lock (lockStatus)
            {
                // NONE and WAITING are not valid targets and are silently ignored. That leaves
                // State, OldState and WaitingState untouched.
                switch (waitingState)
                {
                    case HAClientState.NONE:
                    case HAClientState.WAITING:
                        break;

                    default:
                        {
                            this._WaitingState = waitingState;

                            // A second SetWaitingState while already WAITING replaces the target
                            // but keeps OldState. For example, ACTIVE, then target STANDBY, then
                            // target DISABLE leaves OldState as ACTIVE and the target as DISABLE.
                            if (this._State != HAClientState.WAITING && this._State != HAClientState.NONE)
                                this._OldState = this._State;

                            this._State = HAClientState.WAITING;
                            break;
                        }
                }
            }
        }

        // 클라이언트의 상태 변경 요청 시 변경 요청한 상태
        public   HAClientState WaitingState
        {
            get
            {
                lock (lockStatus)
                {
                    return _WaitingState;
                }
            }
        }

        // 클라이언트의 이전 상태
        public   HAClientState OldState
        {
            get
            {
                lock (lockStatus)
                {
                    return _OldState;
                }
            }
        }

        // 클라이언트의 상태가 WAITING 인 경우 정해진 상태로 변경처리
        public   void UpdateState()
        {
            lock (lockStatus)
            {
                // Promotion happens only when a real target was recorded. A WAITING client with an
                // NONE target stays WAITING. Promotion does not update OldState.
                if (this._State == HAClientState.WAITING && this._WaitingState != HAClientState.NONE)
                {
                    this._State = this._WaitingState;
                    this._WaitingState = HAClientState.NONE;
                }
            }
        }
        
        // 클라이언트의 상태가 DISABLE 인 경우 관련 에러 메시지
        public   ErrorInfo ErrInfo
        {
            get
            {
                lock (lockStatus)
                {
                    return _ErrInfo;
                }
            }
            // The setter works in any state, but the next State assignment to anything other than
            // DISABLE clears the value again.
            set
            {
                lock (lockStatus)
                {
                    _ErrInfo = value;
                }
            }
        }

        /// <summary>
        /// Created in InitStatus. It must exist before any state accessor runs, because lock on a
        /// null reference throws ArgumentNullException.
        /// </summary>
        private   object lockStatus { get; set; }				///< HAClientState, ErrorInfo 를 내부적으로 Thread Safe 에서 활용됨.

        private HAClientState _State { get; set; }				///< REDIS_MESSAGE_STATUS 와 마찬가지로 클라이언트는 자신의 상태를 알고 있게 됨
        private HAClientState _WaitingState { get; set; }
        private HAClientState _OldState { get; set; }
        private ErrorInfo _ErrInfo { get; set; }				///< Client 상태가 DISABLE 인 경우 설정됨.

        /// <summary>
        /// Writes the backing fields directly and leaves ErrInfo untouched, so the start is State
        /// DISABLE with OldState NONE.
        /// </summary>
        public   void InitStatus()
        {
            this._State = HAClientState.DISABLE;
            this._OldState = HAClientState.NONE;
            this._WaitingState = HAClientState.NONE;

            this.lockStatus = new object();
        }

        public HAClient(string controlAddress, string serviceAddress, string serviceSubnet, HAClientState state, HAClientState waitState,
            string clientNetworkCardMAC, string ssmGuid, string clientSessionID)
        {
            _lockData = new object();

            // Must run before the State assignment below, because the State setter locks
            // lockStatus, which InitStatus creates.
            InitStatus();

            this.ControlAddress = controlAddress;
            this.ServiceAddress = serviceAddress;
            this.ServiceSubnet = serviceSubnet;
            this.clientNetworkCardMAC = clientNetworkCardMAC;
            this.SSMGuid = ssmGuid;
            this.strClientSessionID = clientSessionID;
            // ClientMode is fixed here and nothing else in the class assigns it. A non-null
            // serviceAddress gives ACTIVE_MODE, and a null one gives STANDBY_MODE.
            if (serviceAddress != null)
                this.ClientMode = HAClientMode.ACTIVE_MODE;
            else
                this.ClientMode = HAClientMode.STANDBY_MODE;
            // Goes through the setter starting from DISABLE, so OldState becomes DISABLE. For
            // example, passing ACTIVE gives State ACTIVE with OldState DISABLE.
            this.State = state;
            // Timestamp is UTC time in milliseconds, which matches the ms unit of
            // FailureDetectionTime.
            this.Timestamp = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            this.FailureDetectionTime = 30000;
            this.ReplacementInfo = new ReplacementInformation();

            // When the target is NONE or WAITING, the constructor returns early. The client stays
            // WAITING with a NONE target, which UpdateState does not promote, and
            // ApprovalWaitingEnd keeps its default of false.
            if (state == HAClientState.WAITING)
            {
                if (waitState == HAClientState.NONE || waitState == HAClientState.WAITING)
                    return;

                // State is already WAITING here, so SetWaitingState records only the target and
                // leaves OldState at DISABLE.
                SetWaitingState(waitState);
                this.ApprovalWaitingEnd = false;
            }
            else
            {
                this.ApprovalWaitingEnd = true;
            }
        }

        /// <summary>
        /// For an active-mode client, ChangeState(DISABLE, NONE) from ACTIVE sets OldState to
        /// ACTIVE and State to DISABLE, which stamps FailureTime and resets RecoveryTime. A later
        /// ChangeState(ACTIVE, NONE) sees OldState DISABLE and stamps RecoveryTime. These stamps
        /// use local time, while Timestamp uses UTC.
        /// </summary>
        public   void ChangeState(HAClientState state, HAClientState waitState)
        {
            lock (this._lockData)
            {
                // The setter runs first, so the checks below see OldState as the state before this
                // call. When a valid waitState follows, State becomes WAITING and no branch below
                // matches. For example, ChangeState(DISABLE, ACTIVE) from ACTIVE ends as WAITING
                // and stamps no time.
                this.State = state;

                if (waitState != HAClientState.WAITING && waitState != HAClientState.NONE)
                {
                    SetWaitingState(waitState);
                    this.ApprovalWaitingEnd = false;
                }

                // Active-mode clients record a failure only on ACTIVE -> DISABLE and a
                // recovery on DISABLE -> ACTIVE. Standby-mode clients use STANDBY/FAKEACTIVE
                // instead.
                if (this.ClientMode == HAClientMode.ACTIVE_MODE)
                {
                    if (this.State == HAClientState.DISABLE && this.OldState == HAClientState.ACTIVE)
                    {
                        this.ReplacementInfo.FailureTime = System.DateTime.Now;
                        this.ReplacementInfo.RecoveryTime = System.DateTime.MinValue;
                    }
                    if (this.State == HAClientState.ACTIVE && this.OldState == HAClientState.DISABLE)
                    {
                        // 대체실행된 클라이언트가 Active 모드로 재설정됨
                        this.ReplacementInfo.RecoveryTime = System.DateTime.Now;
                    }
                }
                else
                {
                    // A standby-mode client's failure counts only when it leaves STANDBY or
                    // FAKEACTIVE for DISABLE, and its recovery only on DISABLE to STANDBY.
                    if (this.State == HAClientState.DISABLE)
                    {
                        if (this.OldState == HAClientState.STANDBY || this.OldState == HAClientState.FAKEACTIVE)
                        {
                            this.ReplacementInfo.FailureTime = System.DateTime.Now;
                            this.ReplacementInfo.RecoveryTime = System.DateTime.MinValue;
                        }
                    }
                    if (this.State == HAClientState.STANDBY && this.OldState == HAClientState.DISABLE)
                    {
                        // 대체실행된 클라이언트가 Active 모드로 재설정됨
                        this.ReplacementInfo.RecoveryTime = System.DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the client's last-seen time on the same millisecond scale as
        /// FailureDetectionTime, so a caller can compare the elapsed time against that limit.
        /// </summary>
        public   void ResetTimestamp()
        {
            lock (this._lockData)
            {
                // Same millisecond scale as the constructor.
                this.Timestamp = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            }
        }
    }
}
