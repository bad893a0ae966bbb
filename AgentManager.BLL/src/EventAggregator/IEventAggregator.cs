/*
 * Typed publish/subscribe contract in which handlers are registered and unregistered per message
 * type T, and messages are sent or posted to them.
 */
using System;

namespace AgentManager.BLL.EventAggregator
{
    public interface IEventAggregator
    {
        void SendMessage<T>(T message);
        void PostMessage<T>(T message);
        Action<T> RegisterHandler<T>(Action<T> eventHandler);
        void UnregisterHandler<T>(Action<T> eventHandler);
    }
}
