using System;

namespace BRIVABEX.Installer.EventBus
{
    public interface IEventBus
    {
        /// <summary>
        /// Hands the message to every subscriber of its type and returns it, so a subscriber's
        /// answer can be read off it.
        /// </summary>
        T Publish<T>(T message);

        void Subscribe<T>(Action<T> handler);
    }
}
