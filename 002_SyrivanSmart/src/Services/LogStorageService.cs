/*
 * Keeps log records for each stored type, only MeshService here, in queues capped at
 * RepositoryLength. Each queue is filled by a listener that Init registers with LogService. Init
 * must run before GetLogRecords, because the dictionary is created there.
 */
using Syrivan.Smart.Common;
using System.Collections.Generic;
using System.Linq;

namespace Syrivan.Smart.Services
{
    public static class LogStorageService
    {
        public const int RepositoryLength = 100;

        private static LogType[] storageTypes = new LogType[]
        {
            LogType.MeshService
        };

        private static Dictionary<LogType, ConcurrentLimitedQueue<LogRecord>> repositories;

        public static void Init()
        {
            repositories = new Dictionary<LogType, ConcurrentLimitedQueue<LogRecord>>();

            foreach (var storageType in storageTypes)
            {
                repositories.Add(storageType, new ConcurrentLimitedQueue<LogRecord>(RepositoryLength));
                LogService.AddListener(new LogListener(storageType, log => repositories[storageType].Enqueue(log)));
            }
        }

        public static IEnumerable<LogRecord> GetLogRecords(LogType type)
        {
            // A type not listed in storageTypes throws KeyNotFoundException from the dictionary
            // indexer.
            return repositories[type].ToArray();
        }
    }
}
