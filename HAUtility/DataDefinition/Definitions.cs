/*
 * Delegates and enums shared by the HA utility and the service. The configuration handler returns
 * ERROR_CODE values, ErrorCallback carries failures such as a lost UDP socket or SSM connection as
 * ErrorInfo, and the names of PIPE_SERVER_MESSAGE_TYPE are the text sent over the admin pipe.
 */
namespace HAUtility.DataDefinition
{
    /// <summary>
    /// Reports an error of a module to its owner.
    /// </summary>
    public delegate void ErrorCallback(ErrorInfo errorInfo);

    /// <summary>
    /// Hands on one message received from a client session.
    /// </summary>
    public delegate void deleOnReceivedWithClientID(string strClientID, byte[] recvMessage, int nReceivedLen);

    public enum ModuleStatus
    {
        STOPPED,
        RUNNING,
        REDIS_CONNECTED,
        STOPPING
    }

    public enum RESPONSE_TYPE
    {
        OK,
        SUCCESS,
        ERROR,
        NOTIFY,
        NORMAL
    }

    /// <summary>
    /// LITERAL is what the UDP channel and the SSM handler pass, with the exception message as the
    /// text of their ErrorInfo.
    /// </summary>
    public enum ErrorMessageType
    {
        NONE,
        LITERAL,
        ERR_UNEXPECTED_REDIS_EXIT
    }

    public enum HA_SERVICE_TYPE
    {
        SERVER,
        CLIENT
    }

    // HA 클라이언트의 상태
    public enum HAClientState
    {
        NONE,
        ACTIVE,
        STANDBY,
        FAKEACTIVE,
        WAITING,
        DISABLE
    }

    // HA 클라이언트의 등록 모드
    public enum HAClientMode
    {
        ACTIVE_MODE,
        STANDBY_MODE
    }

    public enum REDIS_MESSAGE_TYPE
    {
        ACTIVE_CLIENT_ENABLE_REQUEST,
        STANDBY_CLIENT_ENABLE_REQUEST,
        CLIENT_DISABLE_REQUEST,
        ACTIVE_HEARTBEAT,
        STANDBY_HEARTBEAT,
        FAKEACTIVE_HEARTBEAT,
        CHECK_CONNECTION,
        CMD_CLIENT_CHANGE_ACTIVE,
        CMD_CLIENT_CHANGE_STANDBY,
        SEND_GUIDE_RECOVERY,
        ENABLE_HASERVICE_RES,
        DISABLE_HASERVICE_RES,
        FAILOVER_HA_REQ,
        FAILOVER_HA_RES,
        FAILOVER_HA_FAIL_RES,
        FAILOVER_HA_SUCCESS
    }

    /// <summary>
    /// Each member's name is the exact, case-sensitive line text on the pipe, and its position is
    /// its number, which the pipe also accepts; renaming or reordering members changes what the UI
    /// must send. Only the REQUEST_ members are acted on when received; the others are only sent.
    /// </summary>
    public enum PIPE_SERVER_MESSAGE_TYPE
    {
        NOTIFY_LOAD_CONFIGRATION,
        NOTIFY_HASERVER_STATUS,
        NOTIFY_HACLIENT_STATUS,
        REQUEST_CONFIGURATION_CHANGE,
        REQUEST_HASERVER_ENABLE,
        REQUEST_HASERVER_DISABLE,
        REQUEST_STATUS_REPORT
    }

    /// <summary>
    /// SUCCESS comes first, so it is the default value of ERROR_CODE and an unset code reads as
    /// success.
    /// </summary>
    public enum ERROR_CODE
    {
        SUCCESS,
        PARAMETER_ERROR,
        INVALID_OPERATION,
        SERVER_IS_STOPPED,
        SERVER_ACTIVE_TIMEOUT,
        SERVER_ACTIVE_NOTIFYENABLE_TIMEOUT,
        SERVER_ACTIVE_NOTIFYDISABLE_TIMEOUT,
        SERVER_STANDBY_TIMEOUT,
        SERVER_STANDBY_NOTIFYENABLE_TIMEOUT,
        SERVER_STANDBY_NOTIFYDISABLE_TIMEOUT,
        SERVER_ACTIVE_FAILOVER_TIMEOUT,
        SERVER_ACTIVE_FAILBACK_TIMEOUT,
        SERVER_STANDBY_FAILOVER_TIMEOUT,
        SERVER_STANDBY_FAILBACK_TIMEOUT,
        CLIENT_NOTREGISTERD,
        CLIENT_HEARTBEAT_TIMEOUT,
        CLIENT_PUBSUB_CONTROLIP_EQUAL_SERVERIP,
        CLIENT_PUBSUB_CONTROLIP_USED_BY_OTHER_CLIENT,
        HA_REDIS_DISCONNECTED,
        HA_CONTROL_CHANNEL_ERROR,
        SSM_CONNECTION_FAILED,
        SSM_LICENSE_NOT_AUTHORIZED,
        FILE_REQUEST_FAIL,
        FILE_REQUEST_FAIL_INVALID_REQUEST,
        CONFIG_FILE_NOT_FOUND,
        CONFIG_FILE_READ_FAILURE,
        CONFIG_VALIDATION_FAILURE,
        CONFIG_PASSWORD_INVALID,
        // Config-file write errors stand together: the controller tests this range.
        CONFIG_FILE_WRITER_NULL,
        CONFIG_FILE_WRITE_FAILURE,
        CONFIG_FILE_ENCODING_FAILURE
    }
}
