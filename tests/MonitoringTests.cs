/*
 * Tests for the monitoring library's request-level features. They cover starting monitoring,
 * setting per-request annotations and errors, bringing an error over to an error page, flushing
 * extensions to the log, pausing diagnostics through a control file, and reporting the library's
 * own errors through Monitoring.Error. Most tests run against a FakeContext, whose server
 * variables, extensions and log lines can be read back. Tests that change static switches such as
 * RestoreErrorsInErrorPages or UseEnhancedLogging reset them in finally blocks, so the next test
 * sees the defaults again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using BelriFen.ApplicationMonitoring;
using BelriFen.ApplicationMonitoring.Diagnostics;
using BelriFen.ApplicationMonitoring.Tracking;
using Xunit;
using ErrorEventArgs = BelriFen.ApplicationMonitoring.ErrorEventArgs;

namespace MonitoringTests
{
    public class MonitoringTests
    {
        [Fact]
        public void StartConfiguresTracingAndRemembersTheLongestAndHighestCpuTrackersOfTheRequest()
        {
            Agent.EnsureCounterCategory();
            // Mono's System.Net lacks the internals that request tracking hooks.
            Monitoring.EnableHttpWebRequestTracking = false;
            Monitoring.Start();

            // Start is expected to finish without keeping an exception and to switch tracking on
            // with method-level detail by default.
            Assert.True(Monitoring.Started);
            Assert.Null(Monitoring.StartException);
            Assert.True(Tracker.Enable);
            Assert.Equal(TrackingDetail.Method, Tracker.DefaultDetail);
            // Start must take the Default listener out of Trace.Listeners and add exactly one IIS
            // listener, matched by either type name. The tracking TraceSource must get that same
            // instance.
            Assert.DoesNotContain(Trace.Listeners.Cast<TraceListener>(), l => l.Name == "Default");
            var iisListener = Trace.Listeners.Cast<TraceListener>().Single(l => l is IisTraceListener || l.GetType().Name == "ThreadSafeIisTraceListener");
            // The tracking source is a private static field, so the test reads its listener
            // collection through reflection.
            var trackingListeners = ((TraceSource)typeof(SystemDiagnosticsTracking).GetField("s_source", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Listeners;
            Assert.Contains(iisListener, trackingListeners.Cast<TraceListener>());

            // A real HttpContext is set as current so the trackers below can record their results
            // in context.Items.
            var context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            HttpContext.Current = context;
            try
            {
                Tracker longest;
                // "slow" runs about 40 ms. The 15 ms "quick" tracker after it is shorter, so it
                // must not take over the longest slot.
                using (longest = new Tracker("slow"))
                {
                    Thread.Sleep(40);
                }
                using (new Tracker("quick"))
                {
                    Thread.Sleep(15);
                }
                Assert.Same(longest, context.Items["_LS_LongestTracker"]);
                // A child that takes at least half of its parent's time stays the longest one.
                Tracker child;
                using (new Tracker("parent"))
                {
                    using (child = new Tracker("child"))
                    {
                        Thread.Sleep(60);
                    }
                }
                Assert.Same(child, context.Items["_LS_LongestTracker"]);
                // The trackers above have no CPU time and must leave the highest-CPU slot to one that has.
                Tracker busy;
                // Only this tracker asks for TrackingDetail.CpuTime, so it is the only candidate
                // for the highest-CPU slot.
                using (busy = new Tracker("busy", "loop", TrackingDetail.Method | TrackingDetail.CpuTime))
                {
                    Thread.Sleep(15);
                }
                Assert.Same(busy, context.Items["_LS_HighestCpuTracker"]);
            }
            finally
            {
                // Clearing the current context keeps later tests from seeing this fake request.
                HttpContext.Current = null;
                // Mono's IIS trace listener fails outside a request, where the other tests run.
                Trace.Listeners.Remove(iisListener);
                trackingListeners.Remove(iisListener);
            }
        }

        [Fact]
        public void AnnotationsSetExtensionsAndServerVariables()
        {
            // Each Set call writes a server variable, an extension, or both. The asserts below
            // check which of these each call produces.
            var context = new FakeContext();
            context.SetUserId("user-1");
            context.SetSessionId("session-1");
            context.SetArea("shop");
            context.SetTags("a,b");
            context.SetSLATime(250);
            context.SetImportance(2.5);
            context.SetUrl("/cart");
            context.SetClientAddress("10.0.0.1");
            context.SetReferrer("/home");
            // The status code 404 and substatus 3 become the extensions "_sc" and "_ssc".
            context.SetResponseStatusCode(404, 3);

            Assert.Equal("user-1", context.Variables["LS_UID"]);
            Assert.Equal("session-1", context.Variables["LS_SID"]);
            Assert.Equal("shop", context.Variables["LS_AREA"]);
            Assert.Equal("a,b", context.Variables["LS_TAGS"]);
            Assert.Equal("250", context.Variables["LS_SLA_TIME"]);
            Assert.Equal(2.5.ToString(), context.Variables["LS_IMPORTANCE"]);
            var extensions = context.Extensions;
            Assert.Equal("user-1", extensions["_uid"]);
            Assert.Equal("/cart", extensions["_url"]);
            Assert.Equal("10.0.0.1", extensions["_cip"]);
            Assert.Equal("/home", extensions["_ref"]);
            Assert.Equal("404", extensions["_sc"]);
            Assert.Equal("3", extensions["_ssc"]);

            // Marking the request as ignored sets "_ig" to "True" and also forces the importance
            // extension "_imp" to "0".
            context.SetIgnore(true);
            Assert.Equal("True", extensions["_ig"]);
            Assert.Equal("0", extensions["_imp"]);

            // Ignoring errors is a separate flag: it starts false and is not affected by the
            // SetIgnore call above.
            Assert.False(context.GetIgnoreError());
            context.SetIgnoreError(true);
            Assert.True(context.GetIgnoreError());
        }

        [Fact]
        public void AnnotationsRefuseValuesOutOfRange()
        {
            var context = new FakeContext();
            // The URL must not be empty, and 256 characters is too long. The client address is
            // also refused at 256 characters and the referrer at 513.
            Assert.Throws<ArgumentException>(() => context.SetUrl(""));
            Assert.Throws<ArgumentException>(() => context.SetUrl(new string('u', 256)));
            Assert.Throws<ArgumentException>(() => context.SetClientAddress(new string('1', 256)));
            Assert.Throws<ArgumentException>(() => context.SetReferrer(new string('r', 513)));
            // A negative SLA time, an importance of 10.5 or NaN, a status code of 0 and a
            // substatus of 1000 are all refused.
            Assert.Throws<ArgumentException>(() => context.SetSLATime(-1));
            Assert.Throws<ArgumentException>(() => context.SetImportance(10.5));
            Assert.Throws<ArgumentException>(() => context.SetImportance(double.NaN));
            Assert.Throws<ArgumentException>(() => context.SetResponseStatusCode(0));
            Assert.Throws<ArgumentException>(() => context.SetResponseStatusCode(200, 1000));
            // No extension collection exists afterwards, so a refused value leaves nothing behind
            // on the request.
            Assert.Null(context.Extensions);
        }

        [Fact]
        public void SetErrorDescribesTheExceptionOnTheRequest()
        {
            var context = new FakeContext();
            Exception error;
            try
            {
                // Checkout always throws. The return only stops the test from going on without an
                // exception.
                Checkout();
                return;
            }
            catch (Exception e)
            {
                error = e;
            }
            // No error counts as set until SetError is called.
            Assert.False(context.IsErrorSet());

            context.SetError(error);

            Assert.True(context.IsErrorSet());
            Assert.Equal("InvalidOperationException", context.Variables["LS_ERROR_TYPE"]);
            Assert.Equal("ASPNET", context.Variables["LS_ERROR_CAT"]);
            // The stored message is shortened: "The cart is empty" keeps its first 17 characters
            // and gets "..." appended.
            Assert.Equal("The cart is empty...", context.Variables["LS_ERROR_MESSAGE"]);
            Assert.StartsWith("MonitoringTests.MonitoringTests.Checkout", context.Variables["LS_ERROR_METHOD"]);
            Assert.StartsWith("InvalidOperationException thrown by MonitoringTests.MonitoringTests.Checkout", context.Variables["LS_ERROR_NAME"]);
            // Each error id is a GUID in its server variable. The matching extension holds the
            // same GUID in "N" form, which is 32 hex digits with no hyphens.
            Assert.Equal(Guid.Parse(context.Variables["LS_ERROR_ID"]).ToString("N"), context.Extensions["_ecid"]);
            Assert.Equal(Guid.Parse(context.Variables["LS_ERROR_ID2"]).ToString("N"), context.Extensions["_ecid2"]);
            Assert.Equal(context.Variables["LS_ERROR_NAME"], context.Extensions["_ecn"]);

            // The second id leaves out the entry and calling methods, so it groups the same throw caught elsewhere.
            var other = new FakeContext();
            other.SetError(CaughtElsewhere());
            Assert.NotEqual(context.Variables["LS_ERROR_ID"], other.Variables["LS_ERROR_ID"]);
            Assert.Equal(context.Variables["LS_ERROR_ID2"], other.Variables["LS_ERROR_ID2"]);
        }

        /// <summary>
        /// NoInlining keeps Checkout as its own stack frame, so its name shows up in the error
        /// method, the error name and the ids built from the stack.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Checkout()
        {
            throw new InvalidOperationException("The cart is empty for this customer today");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Exception CaughtElsewhere()
        {
            try
            {
                Checkout();
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        [Fact]
        public void RestoreErrorInformationBringsTheErrorToTheErrorPageOfTheSameRequest()
        {
            var requestId = Guid.NewGuid();
            // The flag is static and shared, so it is switched off again in finally.
            Monitoring.RestoreErrorsInErrorPages = true;
            try
            {
                // The failing request and its error page share requestId, and that shared id is
                // how the error page finds the earlier error.
                var failing = new FakeContext(requestId);
                failing.SetError(new HttpException(404, "missing"));

                var errorPage = new FakeContext(requestId);
                Assert.True(errorPage.RestoreErrorInformation());
                Assert.Equal(failing.Extensions["_ecn"], errorPage.Extensions["_ecn"]);
                Assert.Equal(failing.Extensions["_ecid"], errorPage.Extensions["_ecid"]);
                // The HttpException's 404 is carried over to the error page as the status code.
                Assert.Equal("404", errorPage.Extensions["_sc"]);

                var plainError = new FakeContext(Guid.NewGuid());
                plainError.SetError(new Exception("boom"));
                // For an exception that is not an HttpException, the restored status code is 500.
                var plainErrorPage = new FakeContext((Guid)plainError.Worker.RequestTraceIdentifier);
                Assert.True(plainErrorPage.RestoreErrorInformation());
                Assert.Equal("500", plainErrorPage.Extensions["_sc"]);

                // A request id with no recorded error restores nothing.
                Assert.False(new FakeContext(Guid.NewGuid()).RestoreErrorInformation());
            }
            finally
            {
                Monitoring.RestoreErrorsInErrorPages = false;
            }
            // With the flag off, even the id that has a recorded error restores nothing.
            Assert.False(new FakeContext(requestId).RestoreErrorInformation());
        }

        [Fact]
        public void FlushWritesTheExtensionsToTheLogOnceAndLocksAfterTheFinalFlush()
        {
            var context = new FakeContext();
            // Space, ')', ',' and '=' are written as the decimal character references &#32;,
            // &#41;, &#44; and &#61;, so they cannot clash with the separators of the "(LS:...)"
            // block.
            context.SetExtension("ab", "x y)z,=");
            context.FlushExtensions();
            Assert.Equal("ab=x&#32;y&#41;z&#44;&#61;", context.Variables["LS_EXTENSIONS"]);
            Assert.Equal(new[] { "(LS:ab=x&#32;y&#41;z&#44;&#61;)" }, context.Log);

            // A later flush takes the earlier extensions out of the logged query string before it appends again.
            context.Variables["LOG_QUERY_STRING"] = "id=1(LS:ab=x)";
            context.SetExtension("cd", "2");
            // This final flush writes every extension set so far, ab and cd, as a new log entry.
            context.FlushExtensions(finalFlush: true);
            Assert.Equal("id=1", context.Variables["LOG_QUERY_STRING"]);
            Assert.Equal("(LS:ab=x&#32;y&#41;z&#44;&#61;,cd=2)", context.Log.Last());

            context.SetExtension("ef", "3");
            // After the final flush the extensions are locked: the new "ef" value is not logged
            // and the log keeps 2 entries.
            context.FlushExtensions();
            Assert.Equal(2, context.Log.Count);

            // Enhanced logging keeps the extensions in the server variable only.
            Monitoring.UseEnhancedLogging = true;
            try
            {
                var enhanced = new FakeContext();
                enhanced.SetExtension("ab", "1");
                enhanced.FlushExtensions(true);
                Assert.Equal("ab=1", enhanced.Variables["LS_EXTENSIONS"]);
                Assert.Empty(enhanced.Log);
            }
            finally
            {
                Monitoring.UseEnhancedLogging = false;
            }
        }

        [Fact]
        public void PauseAndResumeDiagnosticsWriteAndDeleteTheControlFile()
        {
            // The control file is named after the process id passed in, so 4242 gives
            // disablediagnostics_4242.bin.
            var agent = Agent.UseNewSystemDrive();
            var controlFile = Path.Combine(agent, "Control", "disablediagnostics_4242.bin");

            Assert.True(Monitoring.PauseDiagnostics(4242, TimeSpan.FromHours(2)));
            // The file holds the end of the pause as a UTC Windows file time written in decimal. A
            // 2-hour pause must end within the last minute before now plus 2 hours.
            var until = DateTime.FromFileTimeUtc(long.Parse(File.ReadAllText(controlFile)));
            Assert.InRange(until, DateTime.UtcNow.AddHours(2).AddMinutes(-1), DateTime.UtcNow.AddHours(2));
            // A 2-day pause is refused with an exception.
            Assert.Throws<Exception>(() => Monitoring.PauseDiagnostics(4242, TimeSpan.FromDays(2)));

            Monitoring.ResumeDiagnostics(4242);
            Assert.False(File.Exists(controlFile));

            Directory.Delete(Path.Combine(agent, "Control"));
            // With the Control folder gone, pausing returns false instead of throwing.
            Assert.False(Monitoring.PauseDiagnostics(4242));
        }

        [Fact]
        public void ErrorReportsTheLibrarysOwnCaughtErrorsToEverySubscriber()
        {
            var reported = new System.Collections.Generic.List<ErrorEventArgs>();
            // This subscriber throws, yet the recording subscriber added after it must still get
            // the report.
            EventHandler<ErrorEventArgs> failing = (s, e) => { throw new Exception("subscriber"); };
            EventHandler<ErrorEventArgs> recording = (s, e) => reported.Add(e);
            // The Started listener throws when the tracker starts. The exception must not reach
            // the using block; it is reported through Monitoring.Error instead.
            EventHandler<TrackerEventArgs> broken = (s, e) => { throw new InvalidOperationException("listener"); };
            Monitoring.Error += failing;
            Monitoring.Error += recording;
            Tracker.Enable = true;
            Tracker.Started += broken;
            try
            {
                using (new Tracker("guarded"))
                {
                }
            }
            finally
            {
                Tracker.Started -= broken;
                Monitoring.Error -= failing;
                Monitoring.Error -= recording;
            }
            // The report names the operation "Tracker.Start", keeps the listener's exception and
            // adds the tracker's operation name.
            Assert.Contains(reported, r => r.OperationName == "Tracker.Start" && r.Exception.Message == "listener" && r.AdditionalInformation == "OperationName: guarded");
        }
    }
}
