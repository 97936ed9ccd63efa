/*
 * Tests for tracing: tracker start and stop events reaching a registered TraceListener, and
 * HttpWebRequestTraceListener turning System.Net trace messages into HttpWebRequest trackers.
 * xUnit builds a new instance for each test and disposes it afterwards. The constructor and
 * Dispose therefore subscribe and unsubscribe a Stopped handler around every test, and _stopped
 * only holds trackers from the current test. The helpers Net and Request feed the listener
 * messages in the text form it parses.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using BelriFen.ApplicationMonitoring;
using BelriFen.ApplicationMonitoring.Diagnostics;
using BelriFen.ApplicationMonitoring.Tracing;
using BelriFen.ApplicationMonitoring.Tracking;
using Xunit;

namespace MonitoringTests
{
    public class TracingTests : IDisposable
    {
        private readonly List<Tracker> _stopped = new List<Tracker>();
        private readonly EventHandler<TrackerEventArgs> _onStopped;

        public TracingTests()
        {
            Tracker.Enable = true;
            _onStopped = (s, e) => _stopped.Add(e.Operation);
            Tracker.Stopped += _onStopped;
        }

        public void Dispose()
        {
            Tracker.Stopped -= _onStopped;
        }

        /// <summary>
        /// Records each trace event as "source type message". Write and WriteLine do nothing
        /// because the tests only look at trace events.
        /// </summary>
        private class CollectingListener : TraceListener
        {
            public readonly List<string> Events = new List<string>();
            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            {
                // The format overload is turned into the plain-message overload, so both end up in
                // Events the same way.
                TraceEvent(eventCache, source, eventType, id, string.Format(format, args));
            }
            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                Events.Add(source + " " + eventType + " " + message);
            }
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }

        [Fact]
        public void TrackerStartsAndStopsReachTheRegisteredListeners()
        {
            var listener = new CollectingListener();
            SystemDiagnosticsTracking.Start();
            SystemDiagnosticsTracking.RegisterListener(listener);
            using (var t = new Tracker("Shop", "checkout", TrackingDetail.Method))
            {
                t["cart"] = "3";
                t.Failed(new InvalidOperationException("declined"));
            }
            // The listener may receive other events, so only those for this tracker are kept: one
            // start and one stop.
            var events = listener.Events.Where(e => e.Contains("checkout")).ToList();
            Assert.Equal(2, events.Count);
            Assert.StartsWith(SystemDiagnosticsTracking.SourceName + " Start Shop checkout", events[0]);
            Assert.StartsWith(SystemDiagnosticsTracking.SourceName + " Stop Shop checkout", events[1]);
            Assert.Contains("error=System.InvalidOperationException: declined", events[1]);
            Assert.Contains("properties=cart=3", events[1]);
            // The stop event includes the name of the calling test method.
            Assert.Contains(nameof(TrackerStartsAndStopsReachTheRegisteredListeners), events[1]);
        }

        private static void Net(HttpWebRequestTraceListener listener, TraceEventType type, string message)
        {
            // Every message goes out under the source "System.Net" with a bracketed prefix in
            // front, as the listener expects.
            listener.TraceEvent(null, "System.Net", type, 0, "[4711] " + message);
        }

        private static void Request(HttpWebRequestTraceListener listener, int id, string url)
        {
            // The constructor message pairs the URL with the request number. Together with
            // GetResponse, these two events start tracking a request.
            Net(listener, TraceEventType.Verbose, "HttpWebRequest#" + id + "::HttpWebRequest(" + url + "#" + id + ")");
            Net(listener, TraceEventType.Verbose, "HttpWebRequest#" + id + "::GetResponse()");
        }

        [Fact]
        public void SystemNetEventsOfARequestBecomeOneHttpWebRequestTracker()
        {
            using (var listener = new HttpWebRequestTraceListener())
            {
                Request(listener, 11, "http://shop.test/api/cart?id=3");
                // The request is linked to connection 22, which gives the status, and then to
                // stream 33. Only closing that stream ends the tracker.
                Net(listener, TraceEventType.Information, "Associating Connection#22 with HttpWebRequest#11");
                Net(listener, TraceEventType.Information, "Connection#22 - Received status line: Version=1.1, StatusCode=404, StatusDescription=Not Found.");
                Net(listener, TraceEventType.Information, "Associating HttpWebRequest#11 with ConnectStream#33");
                Assert.Empty(_stopped);
                Net(listener, TraceEventType.Verbose, "Exiting ConnectStream#33::Close()");

                var tracker = Assert.Single(_stopped);
                Assert.Equal(HttpWebRequestTraceListener.TrackerOperationType, tracker.OperationType);
                // The tracker name drops the query string, while the "url" property keeps the full
                // address.
                Assert.Equal("http://shop.test/api/cart", tracker.Name);
                Assert.Equal("http://shop.test/api/cart?id=3", tracker["url"]);
                // The 404 from the status line is stored as the status name "NotFound". The three
                // timing properties must all be set.
                Assert.Equal("NotFound", tracker["status"]);
                foreach (var timing in new[] { "ttc", "ttfb", "ttlb" })
                {
                    Assert.NotNull(tracker[timing]);
                }
            }
        }

        [Fact]
        public void OnlySystemNetEventsCountAndAnExceptionEndsTheRequest()
        {
            using (var listener = new HttpWebRequestTraceListener())
            {
                // Because this event's source is not "System.Net", request 5 is never started, and
                // its later exception stops nothing.
                listener.TraceEvent(null, "Other", TraceEventType.Verbose, 0, "[1] HttpWebRequest#5::HttpWebRequest(http://a.test/#5)");
                Net(listener, TraceEventType.Verbose, "HttpWebRequest#5::GetResponse()");
                Net(listener, TraceEventType.Error, "Exception in the HttpWebRequest#5::GetResponse - The remote name could not be resolved");
                Assert.Empty(_stopped);

                Request(listener, 6, "http://b.test/x");
                // An error message naming the request ends it without any stream being closed.
                Net(listener, TraceEventType.Error, "Exception in the HttpWebRequest#6::GetResponse - The remote name could not be resolved");
                Assert.Equal("http://b.test/x", Assert.Single(_stopped).Name);

                // A format without arguments is the message itself, braces and all.
                listener.TraceEvent(null, "System.Net", TraceEventType.Verbose, 0, "[1] HttpWebRequest#7::HttpWebRequest(http://b.test/{x}#7)", null);
                Net(listener, TraceEventType.Verbose, "HttpWebRequest#7::GetResponse()");
                Net(listener, TraceEventType.Error, "Exception in the HttpWebRequest#7::GetResponse - failed");
                // Request 7 is tracked and stopped even though its URL contains braces, so a
                // second tracker is stopped.
                Assert.Equal(2, _stopped.Count);
            }
        }

        [Fact]
        public void ConfigurationLimitsTheTrackedRequests()
        {
            using (var listener = new HttpWebRequestTraceListener())
            {
                // Attributes are read from the listener as strings, as they would come from
                // configuration.
                listener.Attributes["maxrequeststotrack"] = "1";
                for (int id = 1; id <= 3; id++)
                {
                    Request(listener, id, "http://c.test/" + id);
                }
                for (int id = 1; id <= 3; id++)
                {
                    Net(listener, TraceEventType.Error, "Exception in the HttpWebRequest#" + id + "::GetResponse - failed");
                }
                // The cap is tested before a request is added, so one more than the cap is tracked.
                Assert.Equal(new[] { "http://c.test/1", "http://c.test/2" }, _stopped.Select(t => t.Name).ToArray());
            }

            using (var invalid = new HttpWebRequestTraceListener())
            {
                invalid.Attributes["maxrequestage"] = "soon";
                // The invalid age is only found when the first event is handled, so the exception
                // comes out of Request and not out of the constructor.
                Assert.Throws<ConfigurationException>(() => Request(invalid, 1, "http://d.test/"));
            }
        }

        [Fact]
        public void PruningEndsRequestsOlderThanTheMaximumAge()
        {
            using (var listener = new HttpWebRequestTraceListener())
            {
                listener.Attributes["maxrequestage"] = "1";
                // With a cap of 4, the three tracked requests are more than half of the cap, so
                // pruning runs.
                listener.Attributes["maxrequeststotrack"] = "4";
                for (int id = 1; id <= 3; id++)
                {
                    Request(listener, id, "http://e.test/" + id);
                }
                // The pruning pass runs every 10 seconds once more than half of the cap is tracked.
                Assert.True(Agent.WaitFor(() => _stopped.Count == 3, 15000));
            }
        }
    }
}
