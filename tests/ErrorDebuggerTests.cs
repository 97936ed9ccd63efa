using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using BelriFen.ApplicationMonitoring;
using Xunit;

namespace MonitoringTests
{
    public class ErrorDebuggerTests : IDisposable
    {
        private class ProbeException : Exception
        {
            public ProbeException(string message) : base(message) { }
        }

        private class DerivedProbeException : ProbeException
        {
            public DerivedProbeException(string message) : base(message) { }
        }

        private readonly List<string> _calls = new List<string>();

        public ErrorDebuggerTests()
        {
            ErrorDebugger.MinAttemptPeriod = TimeSpan.Zero;
        }

        public void Dispose()
        {
            ErrorDebugger.Configure(null);
            ErrorDebugger.MinAttemptPeriod = TimeSpan.FromHours(1);
        }

        private ErrorDebugger.ErrorFilter Filter(string message, string stack, DateTime lastAttempted, bool allow = true)
        {
            return new ErrorDebugger.ErrorFilter(message, stack, lastAttempted, TimeSpan.Zero)
            {
                OnBeforeDiagnosing = (f, e) => { _calls.Add("before:" + e.Message); return allow; },
                OnDiagnosed = (f, e, ms) => _calls.Add("diagnosed:" + e.Message),
                OnDiagnoseFailed = (f, e, ms, why) => _calls.Add("failed:" + e.Message),
            };
        }

        private void Configure(params ErrorDebugger.ErrorFilter[] filters)
        {
            ErrorDebugger.Configure(new List<ErrorDebugger.ErrorFilterSet> { new ErrorDebugger.ErrorFilterSet(typeof(ProbeException), filters) });
        }

        internal static void Throw(Exception e)
        {
            try
            {
                throw e;
            }
            catch (Exception caught)
            {
                // Mono never raises FirstChanceException: raise it here as the CLR does at each throw.
                var handlers = (EventHandler<FirstChanceExceptionEventArgs>)typeof(AppDomain)
                    .GetField("FirstChanceException", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
                handlers?.Invoke(AppDomain.CurrentDomain, new FirstChanceExceptionEventArgs(caught));
            }
        }

        [Fact]
        public void MatchingFirstChanceExceptionLaunchesTheDebuggerAndReportsTheFailure()
        {
            Configure(Filter("boom", null, DateTime.MinValue));
            var before = ErrorDebugger.GetStatus();
            Assert.True(before.Enabled);

            Throw(new ProbeException("a boom here"));

            // Mono cannot launch a debugger, so the attempt ends on the failure path.
            Assert.Equal(new[] { "before:a boom here", "failed:a boom here" }, _calls);
            var after = ErrorDebugger.GetStatus();
            Assert.Equal(before.ExceptionsAttemptedToDiagnose + 1, after.ExceptionsAttemptedToDiagnose);
            Assert.Equal(before.ExceptionsDiagnoseFailed + 1, after.ExceptionsDiagnoseFailed);
            Assert.Contains("ProbeException", after.LastDiagnoseError);

            ErrorDebugger.Configure(null);
            Assert.False(ErrorDebugger.GetStatus().Enabled);
        }

        [Fact]
        public void FiltersMatchExactTypeMessageAndStackAndMayVeto()
        {
            Configure(Filter("boom", "MonitoringTests.ErrorDebuggerTests.Throw", DateTime.MinValue));
            Throw(new ProbeException("other"));
            Throw(new DerivedProbeException("boom"));
            Assert.Empty(_calls);
            Throw(new ProbeException("BOOM"));
            Assert.Equal(new[] { "before:BOOM", "failed:BOOM" }, _calls);

            _calls.Clear();
            Configure(Filter(null, null, DateTime.MinValue, allow: false));
            var skipped = ErrorDebugger.GetStatus().ExceptionsSkippedByFilter;
            Throw(new ProbeException("anything"));
            Assert.Equal(new[] { "before:anything" }, _calls);
            Assert.Equal(skipped + 1, ErrorDebugger.GetStatus().ExceptionsSkippedByFilter);

            Assert.Throws<Exception>(() => new ErrorDebugger.ErrorFilterSet(typeof(string)));
            // A filter made without arguments matches every exception of the set.
            Assert.NotNull(new ErrorDebugger.ErrorFilterSet(typeof(ProbeException), new[] { new ErrorDebugger.ErrorFilter() }).MatchesFilter(new ProbeException("any"), DateTime.UtcNow));
        }

        [Fact]
        public void ThrottlesPerFilterAndAcrossFilters()
        {
            // A filter attempted within the per-error period is skipped; replacing it keeps the later attempt time.
            var recent = DateTime.UtcNow;
            var set = new ErrorDebugger.ErrorFilterSet(typeof(ProbeException), new[] { Filter("boom", null, recent) });
            set.AddFilter(Filter("boom", null, DateTime.MinValue));
            ErrorDebugger.Configure(new List<ErrorDebugger.ErrorFilterSet> { set });
            var skipped = ErrorDebugger.GetStatus().ExceptionsSkippedDueToMinPeriod;
            Throw(new ProbeException("boom"));
            Assert.Empty(_calls);
            Assert.Equal(skipped + 1, ErrorDebugger.GetStatus().ExceptionsSkippedDueToMinPeriod);

            // A filter's own period replaces the per-error one.
            var own = Filter("boom", null, DateTime.UtcNow.AddHours(-2));
            own.MinAttemptPeriod = TimeSpan.FromHours(1);
            Configure(own);
            Throw(new ProbeException("boom"));
            Assert.Equal(new[] { "before:boom", "failed:boom" }, _calls);
            _calls.Clear();

            // After an attempt, the filter waits out its own period and every exception is ignored for MinAttemptPeriod.
            Configure(Filter("first", null, DateTime.MinValue), Filter("second", null, DateTime.MinValue));
            Throw(new ProbeException("first"));
            Throw(new ProbeException("first"));
            ErrorDebugger.MinAttemptPeriod = TimeSpan.FromHours(1);
            var ignored = ErrorDebugger.GetStatus().ExceptionsIgnoredMinPeriod;
            Throw(new ProbeException("second"));
            Assert.Equal(new[] { "before:first", "failed:first" }, _calls);
            Assert.Equal(ignored + 1, ErrorDebugger.GetStatus().ExceptionsIgnoredMinPeriod);
        }
    }
}
