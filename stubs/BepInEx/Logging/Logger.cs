// Stand-in for BepInEx: the static Logger hub. Every registered source's events go to every
// listener (console, BepInEx/LogOutput.log, or whatever a host or test adds).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static partial class Logger
    {
        private static readonly object Gate = new object();
        private static readonly SourceCollection SourceList = new SourceCollection();
        private static readonly List<ILogListener> ListenerList = new List<ILogListener>();

        /// <summary>Listeners receive the events of every source. Safe to change from any thread.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new LockedCollection<ILogListener>(ListenerList);

        /// <summary>Registered sources; a source added here is listened to, a removed one no longer.</summary>
        public static ICollection<ILogSource> Sources => SourceList;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        private static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            ILogListener[] listeners;
            lock (Gate) listeners = ListenerList.ToArray();
            foreach (var listener in listeners)
            {
                // One failing listener must not stop the others nor the plugin that logged.
                try { listener.LogEvent(sender, eventArgs); }
                catch { }
            }
        }

        /// <summary>A list guarded by the hub's lock.</summary>
        private class LockedCollection<T> : ICollection<T>
        {
            protected readonly List<T> Items;
            public LockedCollection(List<T> items) { Items = items; }
            public int Count { get { lock (Gate) return Items.Count; } }
            public bool IsReadOnly => false;
            public virtual void Add(T item) { lock (Gate) Items.Add(item); }
            public virtual bool Remove(T item) { lock (Gate) return Items.Remove(item); }
            public virtual void Clear() { lock (Gate) Items.Clear(); }
            public bool Contains(T item) { lock (Gate) return Items.Contains(item); }
            public void CopyTo(T[] array, int arrayIndex) { lock (Gate) Items.CopyTo(array, arrayIndex); }
            public IEnumerator<T> GetEnumerator() { T[] copy; lock (Gate) copy = Items.ToArray(); return ((IEnumerable<T>)copy).GetEnumerator(); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>Subscribes the hub to a source when it is added and unsubscribes it on removal.</summary>
        private sealed class SourceCollection : LockedCollection<ILogSource>
        {
            public SourceCollection() : base(new List<ILogSource>()) { }
            public override void Add(ILogSource item)
            {
                if (item == null) throw new ArgumentNullException(nameof(item));
                lock (Gate)
                {
                    if (Items.Contains(item)) return;
                    Items.Add(item);
                }
                item.LogEvent += Dispatch;
            }
            public override bool Remove(ILogSource item)
            {
                bool removed;
                lock (Gate) removed = Items.Remove(item);
                if (removed) item.LogEvent -= Dispatch;
                return removed;
            }
            public override void Clear()
            {
                foreach (var item in this) Remove(item);
            }
        }
    }
}
