/*
 * A single instance whose getters and setters each take lockStatus. SetWaitingState is the one
 * call that changes two fields together, moving the server to WAITING along with the state it is
 * heading for.
 */
using HAUtility.DataDefinition;

namespace HAServerService.HAState
{
    public enum HAServerState
    {
        DISABLE,
        ENABLE,
        WAITING
    }

    /// <summary>
    /// The state of the HA server and its last error, shared by the whole process.
    /// </summary>
    public class HAServerStatus
    {
        private static readonly HAServerStatus instance = new HAServerStatus();
        private readonly object lockStatus = new object();
        private HAServerState state = HAServerState.DISABLE;
        /// <summary>
        /// Starts as DISABLE and is left as it was when State is set directly, so it only means
        /// something while State is WAITING.
        /// </summary>
        private HAServerState waitingState = HAServerState.DISABLE;
        private ErrorInfo errInfo;

        public static HAServerStatus GetInstance()
        {
            return instance;
        }

        public HAServerState State
        {
            get { lock (lockStatus) { return state; } }
            set { lock (lockStatus) { state = value; } }
        }

        // The state a WAITING server is going to.
        public HAServerState WaitingState
        {
            get { lock (lockStatus) { return waitingState; } }
        }

        public ErrorInfo ErrInfo
        {
            get { lock (lockStatus) { return errInfo; } }
            set { lock (lockStatus) { errInfo = value; } }
        }

        public void SetWaitingState(HAServerState waitingState)
        {
            lock (lockStatus)
            {
                // The target is set first, then WAITING, under one lock, so anyone who reads
                // WAITING afterwards also reads this target; PipeHandler prints it as, for
                // example, WAITING->ENABLE.
                this.waitingState = waitingState;
                state = HAServerState.WAITING;
            }
        }
    }
}
