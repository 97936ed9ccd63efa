/*
 * Forwards tracker start and stop events to one TraceSource, created with all levels enabled
 * before any member runs. Start subscribes the two handlers to Tracker's static events, and
 * RegisterListener adds listeners; both use the same lock. Each event is written as one formatted
 * line with event id TraceId.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BelriFen.ApplicationMonitoring.Tracking;

namespace BelriFen.ApplicationMonitoring.Diagnostics
{
    /// <summary>
    /// Publishes each tracker's start and stop as System.Diagnostics trace events (Start and Stop)
    /// to the registered listeners.
    /// </summary>
    public static class SystemDiagnosticsTracking
    {
        public const string SourceName = "BelriFen.ApplicationMonitoring.Tracking";
        public const int TraceId = 75000;

        private static object s_lock = new object();
        private static bool s_started;
        private static TraceSource s_source;

        static SystemDiagnosticsTracking()
        {
            s_source = new TraceSource(SourceName, SourceLevels.All);
            // Removes the listener named "Default", so events reach only the listeners that remain
            // or are registered later.
            s_source.Listeners.Remove("Default");
        }

        /// <summary>
        /// Subscribes to the tracker events; later calls do nothing.
        /// </summary>
        public static void Start()
        {
            lock (s_lock)
            {
                // Repeated calls do nothing, so each handler is subscribed only once.
                if (!s_started)
                {
                    Tracker.Started += OnTrackerStarted;
                    Tracker.Stopped += OnTrackerStopped;
                    s_started = true;
                }
            }
        }

        /// <summary>
        /// Adds a listener that receives the tracker events; a listener is added once.
        /// </summary>
        public static void RegisterListener(TraceListener listener)
        {
            lock (s_lock)
            {
                if (!s_source.Listeners.Contains(listener))
                {
                    s_source.Listeners.Add(listener);
                }
            }
        }

        private static void OnTrackerStarted(object sender, TrackerEventArgs e)
        {
            var t = e.Operation;
            s_source.TraceEvent(TraceEventType.Start, TraceId, "{0} {1} {2} started", t.OperationType, t.Name, t.OperationId);
        }

        private static void OnTrackerStopped(object sender, TrackerEventArgs e)
        {
            var t = e.Operation;
            // Joined as key=value pairs, e.g. "a=1,b=2"; no properties gives an empty string.
            var properties = string.Join(",", t.Properties.Select(p => p.Key + "=" + p.Value));
            // When there is no error, the null argument prints as empty text after "error=".
            s_source.TraceEvent(TraceEventType.Stop, TraceId, "{0} {1} {2} stopped: duration={3}ms cpu={4} error={5} properties={6} stack={7}",
                t.OperationType, t.Name, t.OperationId, t.Duration, t.CpuDuration, t.Error != null ? t.Error.GetType().FullName + ": " + t.Error.Message : null, properties, t.StackTrace);
        }
    }
}
