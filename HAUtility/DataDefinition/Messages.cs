using System;
using HAUtility.LangLib;

namespace HAUtility.DataDefinition
{
    /// <summary>
    /// One message of the control channel between the HA server and its agents.
    /// </summary>
    [Serializable]
    public class REDIS_MESSAGE
    {
        public string Id;                       // control address of the client
        public string ServiceAddress;           // one or two service addresses joined by HAEnvironment.DELIMITER
        public string ServiceSubnet;
        public REDIS_MESSAGE_TYPE MessageType;
        public string RedisAddress;
        public string Channel;
        public string clientNetworkCardMAC;
        public string SSMGuid;
        public string strClientSessionID;       // set by the receiver, never sent
        public MESSAGE_RESPONSE MessageResponse;
        public RECOVERY_REDIS_MESSAGE recoveryMessage;

        public REDIS_MESSAGE(string id, string serviceAddress, string serviceSubnet, REDIS_MESSAGE_TYPE messageType,
            string redisAddress, string channel, string clientNetworkCardMAC, string ssmGuid)
        {
            this.Id = id;
            this.ServiceAddress = serviceAddress;
            this.ServiceSubnet = serviceSubnet;
            this.MessageType = messageType;
            this.RedisAddress = redisAddress;
            this.Channel = channel;
            this.clientNetworkCardMAC = clientNetworkCardMAC;
            this.SSMGuid = ssmGuid;
        }
    }

    [Serializable]
    public class MESSAGE_RESPONSE
    {
        public RESPONSE_TYPE ResponseType;
        public ErrorInfo ErrInfo;
        public bool Result;

        public MESSAGE_RESPONSE(RESPONSE_TYPE responseType)
        {
            this.ResponseType = responseType;
        }

        public MESSAGE_RESPONSE(RESPONSE_TYPE responseType, ERROR_CODE errorCode)
            : this(responseType, new ErrorInfo(errorCode))
        {
        }

        public MESSAGE_RESPONSE(RESPONSE_TYPE responseType, ErrorInfo errInfo)
        {
            this.ResponseType = responseType;
            this.ErrInfo = errInfo;
        }

        public MESSAGE_RESPONSE(RESPONSE_TYPE responseType, bool result)
        {
            this.ResponseType = responseType;
            this.Result = result;
        }
    }

    [Serializable]
    public class ErrorInfo : ICloneable
    {
        public ERROR_CODE errorType;
        public ErrorMessageType errorMessageType;
        public string errorMessage;

        public ErrorInfo()
            : this(ERROR_CODE.SUCCESS)
        {
        }

        public ErrorInfo(ERROR_CODE errorType)
            : this(errorType, ErrorMessageType.NONE, null)
        {
        }

        public ErrorInfo(ERROR_CODE errorType, ErrorMessageType errorMessageType, string errorMessage)
        {
            this.errorType = errorType;
            this.errorMessageType = errorMessageType;
            this.errorMessage = errorMessage;
        }

        /// <summary>
        /// The text of the error: the code's text, followed by the literal message or the exit code
        /// of an unexpectedly ended redis-server.
        /// </summary>
        public string GetErrorMessage()
        {
            string text = LangManager.TransLanguage((int)errorType);
            switch (errorMessageType)
            {
                case ErrorMessageType.LITERAL:
                    return string.Format("{0} : {1}", text, errorMessage);
                case ErrorMessageType.ERR_UNEXPECTED_REDIS_EXIT:
                    return string.Format("{0} : redis-server exited, exit code {1}", text, errorMessage);
                default:
                    return text;
            }
        }

        public object Clone()
        {
            return new ErrorInfo(errorType, errorMessageType, errorMessage);
        }
    }

    /// <summary>
    /// A recovery guide: "REGISTER" from an agent's recovery session, or a command text that is
    /// handed on to the SSM.
    /// </summary>
    [Serializable]
    public class RECOVERY_REDIS_MESSAGE
    {
        public string message;

        /// <summary>
        /// A message published on the recovery channel is the guide's text itself.
        /// </summary>
        public static RECOVERY_REDIS_MESSAGE Deserialize(string serialized)
        {
            return new RECOVERY_REDIS_MESSAGE { message = serialized };
        }
    }

    /// <summary>
    /// Field names and values of the Redis hash kept for each client, keyed by its control address.
    /// </summary>
    public class RadisDBKey
    {
        public const string RADIS_DB_HASH_KEY_STATE = "STATE";
        public const string RADIS_DB_HASH_KEY_MODE = "MODE";
        public const string RADIS_DB_HASH_KEY_TARGETIP1 = "TARGETIP1";
        public const string RADIS_DB_HASH_KEY_TARGETIP2 = "TARGETIP2";
        public const string RADIS_DB_HASH_KEY_ISHA_ENABLE = "ISHA_ENABLE";
        public const string RADIS_DB_HASH_KEY_MACADDRESS = "MACADDRESS";
        public const string RADIS_DB_HASH_KEY_REPLACE = "REPLACE";

        public const string STAG_ACTIVE = "Active";
        public const string STAG_STANDBY = "Standby";
        public const string STAG_FAKE_ACTIVE = "FakeActive";
        public const string STAG_DISABLE = "Disable";

        public const string OPT_TRUE = "true";
        public const string OPT_FALSE = "false";

        // An IPv4 address is at most 15 characters long.
        public const int IP_ADDR_MAX_LENGTH = 15;

        public const string RADIS_RECOVERY_CHANNEL = "HA_RECOVERY_CHANNEL";

        private static readonly RadisDBKey instance = new RadisDBKey();

        public string STATE;
        public string MODE;
        public string TARGETIP1;
        public string TARGETIP2;
        public string ISHA_ENABLE;
        public string MACADDRESS;

        public static RadisDBKey GetInstance()
        {
            return instance;
        }
    }
}
