/*
 * A single process-wide store that keeps one value per key and tells that key's subscribers of
 * every Set. Subscribe wraps each typed handler in an object-typed one that casts the value back
 * to T. Set records the value, chooses Added or Changed, and copies the handler list under the
 * lock. It then calls the handlers outside the lock, on the caller's thread, in the order they
 * subscribed. One lock on the values dictionary guards both dictionaries.
 */
using System;
using System.Collections.Generic;

namespace Belrabex.Utilities.BlackBoard
{
    public enum ChangeType
    {
        Added,
        Changed
    }

    /// <summary>
    /// Values shared by key across the agent. Each value set for a key is handed to that key's
    /// subscribers, with whether the key is new or changed.
    /// </summary>
    public class BlackBoard
    {
        private static readonly BlackBoard instance = new BlackBoard();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, List<Action<ChangeType, string, object>>> subscribers = new Dictionary<string, List<Action<ChangeType, string, object>>>();

        public static BlackBoard Instance
        {
            get { return instance; }
        }

        public void Subscribe<T>(string key, Action<ChangeType, string, T> handler)
        {
            lock (this.values)
            {
                List<Action<ChangeType, string, object>> handlers;
                if (!this.subscribers.TryGetValue(key, out handlers))
                {
                    handlers = new List<Action<ChangeType, string, object>>();
                    this.subscribers.Add(key, handlers);
                }

                // The cast runs when Set calls the handler, so a value that is not a T throws out
                // of Set, and the handlers after this one are not run for that call.
                handlers.Add((change, changedKey, value) => handler(change, changedKey, (T)value));
            }
        }

        public void Set<T>(string key, T value)
        {
            ChangeType change;
            List<Action<ChangeType, string, object>> handlers;
            lock (this.values)
            {
                // The first Set of a key gives Added and every later one Changed; the value is
                // stored even when the key has no subscriber.
                change = this.values.ContainsKey(key) ? ChangeType.Changed : ChangeType.Added;
                this.values[key] = value;
                this.subscribers.TryGetValue(key, out handlers);
                // The copy lets a handler, running after the lock is released, subscribe to the
                // same key without breaking the loop below; a handler added meanwhile first hears
                // the next Set.
                handlers = handlers == null ? new List<Action<ChangeType, string, object>>() : new List<Action<ChangeType, string, object>>(handlers);
            }

            foreach (var handler in handlers)
            {
                handler(change, key, value);
            }
        }
    }
}
