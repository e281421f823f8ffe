/*
 * Contract for objects that receive a recovery message as a string.
 */
using System;

namespace HAServerService.Handler
{
    public interface IRecoveryRedisListener
    {
        void OnRecoveryRedisMessage(String message);
    }
}
