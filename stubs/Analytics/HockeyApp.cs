// Plain stand-in for HockeyApp crash reports (HockeyApp.CrashHandler; the SDK is not a served package): records the calls in
// CrashHandler.Calls and sends nothing; a configured app's unhandled exceptions are kept and the next HandleCrashes records them.
using System;
using System.Collections.Generic;
using System.Windows;

namespace HockeyApp
{
    public sealed class CrashHandler
    {
        private static readonly CrashHandler _instance = new CrashHandler();

        /// <summary>The crashes kept since the last HandleCrashes (the real one saves them in the isolated store).</summary>
        private static readonly List<Exception> Crashes = new List<Exception>();

        private CrashHandler() { }

        public static CrashHandler Instance { get { return _instance; } }

        /// <summary>Every call made, in order, and each crash reported as "Report(type: message)" (stand-in addition, for the host).</summary>
        public static readonly List<string> Calls = new List<string>();

        /// <summary>Remembers the app and its HockeyApp id and keeps the app's unhandled exceptions.</summary>
        public void Configure(Application application, string identifier, object rootFrame = null)
        {
            lock (Calls) Calls.Add("Configure(" + identifier + ")");
            application.UnhandledException += (sender, e) => { lock (Crashes) Crashes.Add(e.ExceptionObject); };
        }

        /// <summary>Sends the crash reports kept from an earlier run: here they are recorded.</summary>
        public void HandleCrashes()
        {
            lock (Calls) Calls.Add("HandleCrashes");
            lock (Crashes)
            {
                lock (Calls) Crashes.ForEach(e => Calls.Add("Report(" + e.GetType().Name + ": " + e.Message + ")"));
                Crashes.Clear();
            }
        }
    }
}
