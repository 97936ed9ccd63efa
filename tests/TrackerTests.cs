/*
 * Exercises the Tracker timing sections through their public API: nesting via Tracker.Current and
 * Parent, the static Started and Stopped events, message formatting, error capture by Track and
 * Failed, and how much caller stack each TrackingDetail level records. The tests share static
 * state (Enable, the events and the current tracker), so each handler is detached in a finally
 * block and the assembly attribute turns off parallel test runs. CallerOf places a known frame
 * between a test and the tracker constructor, and Lines splits a captured trace into lines the
 * tests can compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelriFen.ApplicationMonitoring;
using BelriFen.ApplicationMonitoring.Tracking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitoringTests
{
    public class TrackerTests
    {
        [Fact]
        public void TracksNestedSectionsWithPropertiesAndEvents()
        {
            // The handlers append names in the order the events fire, so the later checks test
            // ordering as well as membership.
            var started = new List<string>();
            var stopped = new List<string>();
            EventHandler<TrackerEventArgs> onStarted = (s, e) => started.Add(e.Operation.Name);
            EventHandler<TrackerEventArgs> onStopped = (s, e) => stopped.Add(e.Operation.Name);
            // Enable is static and another test changes it, so it is set before any tracker is
            // created here.
            Tracker.Enable = true;
            Tracker.Started += onStarted;
            Tracker.Stopped += onStopped;
            // A tracker that another thread stopped stays current on this one.
            var current = Tracker.Current;
            try
            {
                using (var outer = new Tracker("Job", "outer"))
                {
                    using (var inner = new Tracker("Job", "inner"))
                    {
                        // Creating a tracker while another is current on this thread makes that
                        // one its Parent and replaces it as Current.
                        Assert.Same(outer, inner.Parent);
                        Assert.Same(inner, Tracker.Current);
                        // Property keys ignore case: the value stored under "Key" is read back
                        // under "key".
                        inner["Key"] = "v";
                        Assert.Equal("v", inner["key"]);
                        Thread.Sleep(20);
                    }
                    // Disposing inner makes its parent current again.
                    Assert.Same(outer, Tracker.Current);
                    // The 20 ms sleep inside inner also falls within outer's lifetime, so outer's
                    // Duration must reach at least 20.
                    Assert.True(outer.Duration >= 20);
                }
                Assert.Same(current, Tracker.Current);
                // Started fires in creation order and Stopped in disposal order, so nesting gives
                // outer, inner and then inner, outer.
                Assert.Equal(new[] { "outer", "inner" }, started);
                Assert.Equal(new[] { "inner", "outer" }, stopped);
            }
            finally
            {
                // Detaching the handlers keeps later tests from adding to these lists.
                Tracker.Started -= onStarted;
                Tracker.Stopped -= onStopped;
            }
        }

        [Fact]
        public void StoppedFiresOnlyForTrackersStartedWhileEnabledAndOnce()
        {
            int stopped = 0;
            EventHandler<TrackerEventArgs> onStopped = (s, e) => stopped++;
            Tracker.Stopped += onStopped;
            try
            {
                // quiet is created while Enable is false, so disposing it after re-enabling raises
                // no Stopped event. loud is disposed twice but counted once, which gives a total
                // of 1.
                Tracker.Enable = false;
                var quiet = new Tracker("quiet");
                Tracker.Enable = true;
                quiet.Dispose();
                var loud = new Tracker("loud");
                loud.Dispose();
                loud.Dispose();
                Assert.Equal(1, stopped);
            }
            finally
            {
                Tracker.Stopped -= onStopped;
            }
        }

        [Fact]
        public void MessageIsFormattedOnceAndOnlyWithArguments()
        {
            // With no format arguments the text is kept as given, braces included. With arguments
            // it is formatted once, so the "{x}" substituted for {0} is not expanded again, giving
            // "id {x}".
            using (var plain = new Tracker("t", "plain", "{not a format}"))
            using (var formatted = new Tracker("t", "formatted", "id {0}", "{x}"))
            {
                Assert.Equal("{not a format}", plain.Message);
                Assert.Equal("id {x}", formatted.Message);
            }
        }

        [Fact]
        public void TrackRecordsTheErrorAndRethrowsAndFailedKeepsTheFirst()
        {
            using (var t = new Tracker("failing"))
            {
                var boom = new InvalidOperationException("boom");
                // Track rethrows the same exception instance and records it as Error.
                Assert.Same(boom, Assert.Throws<InvalidOperationException>(() => t.Track(() => { throw boom; })));
                Assert.Same(boom, t.Error);
                // A later successful Track returns the delegate's value and clears Error back to
                // null.
                Assert.Equal(3, t.Track(() => 3));
                Assert.Null(t.Error);
                t.Failed(boom);
                // Failed keeps the first error it receives, so this second call leaves Error as
                // boom.
                t.Failed(new Exception("later"));
                Assert.Same(boom, t.Error);
            }
        }

        [Fact]
        public void MethodDetailCapturesTheCallerOutsideTheLibraryAndDefaultCapturesNothing()
        {
            using (var withMethod = new Tracker("t", "m", TrackingDetail.Method))
            using (var without = new Tracker("t", "d", TrackingDetail.Default))
            {
                // Method detail records the first frame outside the tracking library, which is
                // this test method, written as full type name, dot, method name and parameter
                // list. Default detail records no trace at all.
                Assert.StartsWith(typeof(TrackerTests).FullName + "." + nameof(MethodDetailCapturesTheCallerOutsideTheLibraryAndDefaultCapturesNothing) + "()", withMethod.StackTrace);
                Assert.Null(without.StackTrace);
            }
        }

        [Fact]
        public void IgnorePrefixesSkipFramesAsCaller()
        {
            // Frames whose text starts with a listed prefix are passed over as callers, so no
            // frame from this test namespace may appear. The ?? allows for a null trace.
            var settings = new TrackingSettings { StackTraceIgnoreFramePrefixes = new[] { "MonitoringTests." } };
            using (var t = new Tracker("t", "m", TrackingDetail.Method, settings, null))
            using (var p = new Tracker("t", "p", TrackingDetail.PartialStack, settings, null))
            {
                Assert.DoesNotContain("MonitoringTests", t.StackTrace ?? "");
                Assert.DoesNotContain("MonitoringTests", p.StackTrace ?? "");
            }
        }

        [Fact]
        public void PartialStackListsTheCallersUpToTheLimit()
        {
            // With MaxStackFramesToLog set to 3, the trace holds three lines: the innermost
            // caller, then CallerOf, then this test method.
            var trace = Lines(CallerOf(() => new Tracker("t", "p", TrackingDetail.PartialStack, new TrackingSettings { MaxStackFramesToLog = 3 }, null)));
            Assert.Equal(3, trace.Length);
            Assert.Contains("CallerOf", trace[1]);
            Assert.Contains(nameof(PartialStackListsTheCallersUpToTheLimit), trace[2]);
        }

        [Fact]
        public void DifferentialStackLeavesOutTheParentFramesAndFullStackKeepsThem()
        {
            string[] parent = null, differential = null, full = null;
            string global = null;
            // A thread of its own keeps the stack short, so that every frame stays within the limit.
            var thread = new Thread(() =>
            {
                // The parent tracker stays current while both children are created, so the
                // differential child has a parent trace to compare against.
                using (var p = new Tracker("t", "parent", TrackingDetail.DifferentialStack))
                {
                    parent = Lines(p);
                    differential = Lines(CallerOf(() => new Tracker("t", "child", TrackingDetail.DifferentialStack)));
                    full = Lines(CallerOf(() => new Tracker("t", "child", TrackingDetail.FullStack)));
                }
                // Created after the parent is disposed, from a type declared outside any
                // namespace.
                global = CallerOf(GlobalNamespaceCaller.Create).StackTrace;
            });
            thread.Start();
            thread.Join();
            // parent, differential, full and global are written on the worker thread and read only
            // after Join, which orders those writes before these reads.
            Assert.Equal(parent.Last(), differential.First());
            Assert.Equal(parent.First(), full.First());
            Assert.Contains(differential, l => l.Contains("CallerOf"));
            Assert.True(full.Length > differential.Length);
            // A type in the global namespace has no namespace to compare.
            Assert.Contains("GlobalNamespaceCaller.Create()", global);
        }

        /// <summary>
        /// Adds its own frame between the caller and the tracker's constructor, and disposes the
        /// tracker before returning it, so tests read StackTrace from a stopped tracker.
        /// </summary>
        private static Tracker CallerOf(Func<Tracker> create)
        {
            using (var t = create())
            {
                return t;
            }
        }

        private static string[] Lines(Tracker t)
        {
            // Splitting on both CR and LF with empty entries removed gives one line per frame for
            // CRLF text. Lines starting with "(" are dropped, so the tests compare only the
            // remaining lines.
            return t.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("(")).ToArray();
        }
    }
}

internal static class GlobalNamespaceCaller
{
    /// <summary>
    /// NoInlining keeps Create as a separate frame, so its name can appear in the captured trace.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Tracker Create()
    {
        return new Tracker("t", "global", TrackingDetail.DifferentialStack);
    }
}
