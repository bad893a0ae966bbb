/*
 * Delivers typed messages to the handlers registered for the message's generic type argument, kept
 * in a dictionary of per-type delegate lists. Registration, removal and delivery all lock that
 * dictionary. SendMessage and PostMessage run the handlers at once when the caller is already on
 * the captured context; otherwise they go through it, blocking with Send or queuing with Post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AgentManager.BLL.EventAggregator
{
    /// <summary>
    /// One shared instance that hands each message to the handlers registered for its type. The
    /// handlers change bound UI state, so messages are delivered through the SynchronizationContext
    /// captured when the instance is made (the UI thread's, as MainWindow asks first).
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        #region Fields
        private static readonly object _instanceLock = new object();
        private static EventAggregator _instance;

        private readonly SynchronizationContext _context;
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        #endregion

        #region Constructors
        private EventAggregator()
        {
            // If the first GetInstance call runs on a thread without a context, this is null and
            // IsOnContext makes every message run on the sender's thread.
            _context = SynchronizationContext.Current;
        }

        public static EventAggregator GetInstance()
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                    _instance = new EventAggregator();
                return _instance;
            }
        }
        #endregion

        #region Methods
        public Action<T> RegisterHandler<T>(Action<T> eventHandler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(typeof(T), out List<Delegate> handlers))
                {
                    handlers = new List<Delegate>();
                    _handlers[typeof(T)] = handlers;
                }
                // A handler registered twice is called twice per message; UnregisterHandler's
                // Remove drops only one of the copies.
                handlers.Add(eventHandler);
            }
            // Returning the same delegate lets the caller keep it for UnregisterHandler, since
            // removal matches by delegate equality.
            return eventHandler;
        }

        public void UnregisterHandler<T>(Action<T> eventHandler)
        {
            lock (_handlers)
            {
                if (_handlers.TryGetValue(typeof(T), out List<Delegate> handlers))
                    handlers.Remove(eventHandler);
            }
        }

        /// <summary>
        /// Returns once every handler has run.
        /// </summary>
        public void SendMessage<T>(T message)
        {
            if (IsOnContext())
                Deliver(message);
            else
                _context.Send(state => Deliver(message), null);
        }

        /// <summary>
        /// Returns without waiting for the handlers.
        /// </summary>
        public void PostMessage<T>(T message)
        {
            if (IsOnContext())
                Deliver(message);
            else
                _context.Post(state => Deliver(message), null);
        }

        private bool IsOnContext()
        {
            return _context == null || _context == SynchronizationContext.Current;
        }

        private void Deliver<T>(T message)
        {
            List<Action<T>> handlers;
            lock (_handlers)
            {
                // The key is typeof(T), not message.GetType(), so a message sent as a derived type
                // never reaches handlers registered for its base type.
                if (!_handlers.TryGetValue(typeof(T), out List<Delegate> registered))
                    return;
                // The copy lets handlers register or unregister during delivery without altering
                // the list being walked.
                handlers = registered.Cast<Action<T>>().ToList();
            }
            // The loop runs outside the lock; a throwing handler stops the remaining ones.
            foreach (Action<T> handler in handlers)
                handler(message);
        }
        #endregion
    }
}
