// Plain stand-in for Flurry analytics (FlurryWP8SDK.Api; the SDK is not a served package): records every call in Api.Calls instead of sending it.
using System;
using System.Collections.Generic;

namespace FlurryWP8SDK
{
    /// <summary>One recorded call: the method, the event or error name, and the exception if any.</summary>
    public sealed class FlurryCall
    {
        public string Method { get; internal set; }
        public string Name { get; internal set; }
        public Exception Exception { get; internal set; }
        public override string ToString() { return Method + "(" + Name + ")"; }
    }

    public static class Api
    {
        /// <summary>Every call made, in order (stand-in addition, for the host).</summary>
        public static readonly List<FlurryCall> Calls = new List<FlurryCall>();

        private static void Record(string method, string name, Exception e)
        {
            lock (Calls) Calls.Add(new FlurryCall { Method = method, Name = name, Exception = e });
        }

        public static void StartSession(string apiKey) { Record("StartSession", apiKey, null); }

        public static void SetVersion(string version) { Record("SetVersion", version, null); }

        public static void LogEvent(string eventName) { Record("LogEvent", eventName, null); }

        public static void LogError(string message, Exception exception) { Record("LogError", message, exception); }
    }
}
