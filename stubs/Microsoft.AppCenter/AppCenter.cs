// Stand-in for Microsoft.AppCenter, .Analytics and .Crashes: events and error reports are kept in memory for tests to read.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        /// <summary>Every tracked event's name, oldest first. Lock it to read while the app runs.</summary>
        public static readonly List<string> TrackedEvents = new List<string>();

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            lock (TrackedEvents)
            {
                TrackedEvents.Add(name);
            }
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        /// <summary>Every reported error (null too), oldest first. Lock it to read while the app runs.</summary>
        public static readonly List<Exception> TrackedErrors = new List<Exception>();

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            lock (TrackedErrors)
            {
                TrackedErrors.Add(exception);
            }
        }
    }
}
