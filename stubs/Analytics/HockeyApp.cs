// Stand-in for HockeyApp crash reports (HockeyApp.CrashHandler): records the calls in CrashHandler.Calls and sends nothing.
using System.Collections.Generic;

namespace HockeyApp
{
    public sealed class CrashHandler
    {
        private static readonly CrashHandler _instance = new CrashHandler();

        private CrashHandler() { }

        public static CrashHandler Instance { get { return _instance; } }

        /// <summary>Every call made, in order (stand-in addition, for the host).</summary>
        public static readonly List<string> Calls = new List<string>();

        /// <summary>Remembers the app and its HockeyApp id (the real one hooks the app's unhandled exceptions).</summary>
        public void Configure(object application, string identifier, object rootFrame = null)
        {
            lock (Calls) Calls.Add("Configure(" + identifier + ")");
        }

        /// <summary>Would send crash reports saved by an earlier run; there are none here.</summary>
        public void HandleCrashes()
        {
            lock (Calls) Calls.Add("HandleCrashes");
        }
    }
}
