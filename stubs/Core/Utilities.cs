// Stand-in for the Melmedex host platform's utilities.
using System;
using System.Collections.Generic;

namespace Melmedex.Utilities
{
    /// <summary>
    /// The one instance of T.
    /// </summary>
    public static class Singleton<T> where T : new()
    {
        /// <summary>The instance.</summary>
        public static T Instance { get; } = new T();
    }

    internal sealed class DisposableAction : IDisposable
    {
        private Action _onDispose;

        public DisposableAction(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            _onDispose?.Invoke();
            _onDispose = null;
        }
    }
}

namespace Melmedex.Utilities.Collections
{
    /// <summary>
    /// A read-only view of a dictionary.
    /// </summary>
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>
        /// Wraps the given dictionary.
        /// </summary>
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }
    }

    /// <summary>
    /// A set of distinct items.
    /// </summary>
    public class Set<T> : HashSet<T>
    {
        /// <summary>
        /// Creates the set from the given items.
        /// </summary>
        public Set(IEnumerable<T> items)
            : base(items)
        {
        }
    }
}
