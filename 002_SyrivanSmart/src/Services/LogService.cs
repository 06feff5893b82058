/*
 * Routes formatted log messages to listeners registered per log type. Listeners live in a list
 * guarded by a lock, and every add or remove rebuilds a lookup from type to listeners, which Write
 * reads to find its targets. The static constructor registers a no-op listener for three types.
 * Write does nothing while logging is disabled in settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syrivan.Smart.Services
{
    public static class LogService
    {
        private static object listenersLock = new object();
        private static List<LogListener> listeners = new List<LogListener>();
        /// <summary>
        /// The field is replaced with a new lookup on each change, so Write enumerates whichever
        /// lookup it read. For a type with no listeners, the lookup yields an empty sequence, so no
        /// check is needed.
        /// </summary>
        private static ILookup<LogType, LogListener> listenerLookup;

        static LogService()
        {
            var dummy = new Action<LogRecord>(log => { });

            AddListener(new LogListener(LogType.Bluetooth, dummy));
            AddListener(new LogListener(LogType.MeshService, dummy));
            AddListener(new LogListener(LogType.UI, dummy));
        }

        public static void AddListener(LogListener listener)
        {
            lock (listenersLock)
            {
                listeners.Add(listener);
                listenerLookup = listeners.ToLookup(s => s.Type);
            }
        }
        
        public static void RemoveListener(LogListener listener)
        {
            lock (listenersLock)
            {
                listeners.Remove(listener);
                listenerLookup = listeners.ToLookup(s => s.Type);
            }
        }

        public static void Write(LogType type, string format, params object[] arguments)
        {
            if (!SettingsStorageService.IsLoggingEnabled)
                return;

            var msg = string.Format(format, arguments);

            foreach (var listener in listenerLookup[type])
            {
                // The lock is taken around each callback, so callbacks from different threads run
                // one at a time and also exclude AddListener and RemoveListener meanwhile.
                lock (listenersLock)
                {
                    listener.Method(new LogRecord(type, DateTimeOffset.Now, msg));
                }
            }
        }
    }

    public class LogListener
    {
        public LogType Type { get; set; }
        public Action<LogRecord> Method { get; set; }

        public LogListener(LogType type, Action<LogRecord> method)
        {
            Type = type;
            Method = method;
        }
    }

    public class LogRecord
    {
        public LogType Type { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string Message { get; set; }

        public LogRecord(LogType type, DateTimeOffset timestamp, string message)
        {
            Type = type;
            Timestamp = timestamp;
            Message = message;
        }
    }
}
