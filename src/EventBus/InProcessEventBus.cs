using System;
using System.Collections.Generic;

namespace BRIVABEX.Installer.EventBus
{
    /// <summary>
    /// Calls the handlers in the order they subscribed, on the publishing thread. Publishing is
    /// serialised, since the progress timer publishes from a thread-pool thread.
    /// </summary>
    public class InProcessEventBus : IEventBus
    {
        private readonly List<KeyValuePair<Type, Action<object>>> handlers = new List<KeyValuePair<Type, Action<object>>>();
        private readonly object sync = new object();

        public T Publish<T>(T message)
        {
            lock (sync)
            {
                foreach (var handler in handlers)
                {
                    if (handler.Key.IsInstanceOfType(message))
                        handler.Value(message);
                }
            }
            return message;
        }

        public void Subscribe<T>(Action<T> handler)
        {
            lock (sync)
            {
                handlers.Add(new KeyValuePair<Type, Action<object>>(typeof(T), message => handler((T)message)));
            }
        }
    }
}
