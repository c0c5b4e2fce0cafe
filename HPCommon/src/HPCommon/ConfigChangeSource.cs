/*
 * Broadcasts configuration changes. Listeners register once in a shared static list, and FireEvent
 * wraps the source name in one ConfigChangeEvent and passes it to each listener's ConfigChanged,
 * in registration order.
 */
using System;
using System.Collections.Generic;

namespace HPCommon
{
    /// <summary>
    /// Names the source of one configuration change.
    /// </summary>
    public class ConfigChangeEvent : EventArgs
    {
        private readonly string m_source;

        public ConfigChangeEvent(string source)
        {
            m_source = source;
        }

        public string Source
        {
            get { return m_source; }
        }
    }

    /// <summary>
    /// Hands each configuration change to every registered listener.
    /// </summary>
    public static class ConfigChangeSource
    {
        /// <summary>
        /// Shared by all threads; AddListener and FireEvent both lock on this list before touching
        /// it.
        /// </summary>
        private static readonly List<IConfigChangeListener> listeners = new List<IConfigChangeListener>();

        public static void AddListener(IConfigChangeListener listener)
        {
            lock (listeners)
            {
                // Registering the same listener again does nothing, so it is still called once per
                // change.
                if (!listeners.Contains(listener))
                {
                    listeners.Add(listener);
                }
            }
        }

        public static void FireEvent(string source)
        {
            IConfigChangeListener[] current;
            lock (listeners)
            {
                // A listener runs outside the lock, on a snapshot. It can therefore call
                // AddListener without deadlock or disturbing the loop, and a listener added
                // meanwhile first hears the next change.
                current = listeners.ToArray();
            }
            ConfigChangeEvent ce = new ConfigChangeEvent(source);
            foreach (IConfigChangeListener listener in current)
            {
                // An exception from a listener ends the loop, so later listeners miss this change.
                listener.ConfigChanged(ce);
            }
        }
    }
}
