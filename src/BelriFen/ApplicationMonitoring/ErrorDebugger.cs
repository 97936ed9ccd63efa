/*
 * Watches every first-chance exception in the app domain and, when one matches a configured
 * filter, tries to launch a debugger into the process. Configure stores the filter sets and
 * attaches OnException to FirstChanceException only while at least one set is given. OnException
 * picks the first set whose exception type equals the thrown type exactly, asks that set for a
 * filter past its own cooldown, and hands the filter to TryDiagnoseException. All state is static
 * and shared: s_lock serializes configuring and diagnosing, s_diagnosing stops exceptions raised
 * during a diagnosis from starting another, and a global gap plus a per-filter period throttle
 * attempts. Counters and timestamps along the way feed GetStatus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Threading;

namespace BelriFen.ApplicationMonitoring
{
    /// <summary>
    /// Dumps "first chance" exceptions and diagnoses them when desired.
    /// </summary>
    public class ErrorDebugger
    {
        /// <summary>
        /// Set by OnException when processing an exception throws; that exception is swallowed
        /// there and kept here for GetStatus.
        /// </summary>
        public static Exception LastError { get; private set; }
        /// <summary>
        /// Holds the wrapping exception built in TryDiagnoseException, whose inner exception is the
        /// actual launch or callback failure.
        /// </summary>
        public static Exception LastDiagnoseError { get; private set; }

        /// <summary>
        /// Guards Configure and the body of TryDiagnoseException, so reconfiguring and diagnosing
        /// never overlap.
        /// </summary>
        private static object s_lock = new object();
        /// <summary>
        /// True while OnException is attached; Configure changes it together with the handler and
        /// the running timer, which keeps repeated calls from attaching the handler twice.
        /// </summary>
        private static bool s_subscribed = false;
        /// <summary>
        /// OnException copies this reference once per exception, and Configure replaces the whole
        /// array, so a handler never sees a half-updated list.
        /// </summary>
        private static ErrorFilterSet[] s_errorFilters;

        /// <summary>
        /// While set, OnException ignores every exception on any thread, including ones thrown by
        /// Debugger.Launch or by the filter callbacks.
        /// </summary>
        private static bool s_diagnosing = false;
        /// <summary>
        /// UTC time of the last launch attempt, MinValue until one happens; OnException compares it
        /// with MinAttemptPeriod before any matching.
        /// </summary>
        private static DateTime s_lastDiagnoseAttempt = DateTime.MinValue;
        private static DateTime s_lastDiagnosed = DateTime.MinValue;
        private static DateTime s_lastDiagnoseFailed = DateTime.MinValue;

        /// <summary>
        /// A filter without a period of its own may fire at most once in this period, 20 hours by
        /// default; a filter attempted at 09:00 is eligible again from 05:00 the next day.
        /// </summary>
        public static TimeSpan MinAttemptPeriodPerError { get; set; }
        /// <summary>
        /// Global gap between attempts regardless of filter, 1 hour by default: after an attempt at
        /// 09:00 UTC, OnException only counts exceptions until 10:00.
        /// </summary>
        public static TimeSpan MinAttemptPeriod { get; set; }

        /// <summary>
        /// Counters read by GetStatus; each increment in this class goes through
        /// Interlocked.Increment because OnException runs on whichever thread threw.
        /// </summary>
        private static long _exceptionsTotal = 0;
        private static long _exceptionsIgnored = 0;
        private static long _exceptionsIgnoredMinPeriod = 0;
        /// <summary>
        /// Incremented both by MatchesFilter, for a matching filter still inside its period, and by
        /// OnExceptionSkippedDueToMinPeriod.
        /// </summary>
        private static long _exceptionsSkippedMinPeriod = 0;
        private static long _exceptionsSkippedFilter = 0;
        private static long _exceptionsIgnoredDisabled = 0;
        private static long _exceptionsMatchedSet = 0;
        private static long _exceptionsMatchedFilter = 0;
        private static long _exceptionsAttemptedToDiagnose = 0;
        private static long _exceptionsDiagnosed = 0;
        private static long _exceptionsFailedToProcess = 0;
        private static long _exceptionsDiagnoseFailed = 0;
        /// <summary>
        /// Counts both launches skipped because a debugger was already attached and launches where
        /// Debugger.Launch returned false.
        /// </summary>
        private static long _exceptionsDidNotDiagnoseDebugger = 0;

        static ErrorDebugger()
        {
            MinAttemptPeriodPerError = TimeSpan.FromHours(20.0);
            MinAttemptPeriod = TimeSpan.FromHours(1.0);
        }

        /// <summary>
        /// Snapshot returned by GetStatus and marked for data contract serialization; times are
        /// local-time strings and errors their ToString text.
        /// </summary>
        [DataContract]
        public class Status
        {
            [DataMember] public bool Enabled { get; set; }
            [DataMember] public long RunningTimeMs { get; set; }
            [DataMember] public long ExceptionsSeen { get; set; }
            [DataMember] public long ExceptionsMatchedSet { get; set; }
            [DataMember] public long ExceptionsMatchedFilter { get; set; }
            [DataMember] public long ExceptionsFailedToProcess { get; set; }
            [DataMember] public long ExceptionsAttemptedToDiagnose { get; set; }
            [DataMember] public long ExceptionsDiagnoseFailed { get; set; }
            [DataMember] public long ExceptionsDiagnoseCompleted { get; set; }
            [DataMember] public string LastAttempted { get; set; }
            [DataMember] public string LastDiagnosed { get; set; }
            [DataMember] public string LastDiagnoseFailed { get; set; }
            [DataMember] public string LastError { get; set; }
            [DataMember] public string LastDiagnoseError { get; set; }

            [DataMember] public long ExceptionsIgnored { get; set; }
            [DataMember] public long ExceptionsIgnoredMinPeriod { get; set; }
            [DataMember] public long ExceptionsSkippedDueToMinPeriod { get; set; }
            [DataMember] public long ExceptionsSkippedByFilter { get; set; }
        }

        private static Stopwatch _runningTimer = new Stopwatch();

        /// <summary>
        /// Copies the static fields one by one into a new Status; a timestamp still at MinValue,
        /// meaning nothing happened yet, is still converted and formatted.
        /// </summary>
        public static Status GetStatus()
        {
            return new Status()
            {
                Enabled = s_subscribed,
                RunningTimeMs = _runningTimer.ElapsedMilliseconds,
                ExceptionsSeen = _exceptionsTotal,
                ExceptionsMatchedSet = _exceptionsMatchedSet,
                ExceptionsMatchedFilter = _exceptionsMatchedFilter,
                ExceptionsIgnored = _exceptionsIgnored,
                ExceptionsIgnoredMinPeriod = _exceptionsIgnoredMinPeriod,
                ExceptionsSkippedDueToMinPeriod = _exceptionsSkippedMinPeriod,
                ExceptionsSkippedByFilter = _exceptionsSkippedFilter,
                ExceptionsAttemptedToDiagnose = _exceptionsAttemptedToDiagnose,
                ExceptionsDiagnoseCompleted = _exceptionsDiagnosed,
                ExceptionsFailedToProcess = _exceptionsFailedToProcess,
                ExceptionsDiagnoseFailed = _exceptionsDiagnoseFailed,
                LastAttempted = s_lastDiagnoseAttempt.ToLocalTime().ToString(),
                LastDiagnosed = s_lastDiagnosed.ToLocalTime().ToString(),
                LastDiagnoseFailed = s_lastDiagnoseFailed.ToLocalTime().ToString(),
                LastError = LastError != null ? LastError.ToString() : null,
                LastDiagnoseError = LastDiagnoseError != null ? LastDiagnoseError.ToString() : null,
            };
        }

        /// <summary>
        /// Lets other code in the assembly add to the same skipped-by-period count that
        /// MatchesFilter increments.
        /// </summary>
        internal static void OnExceptionSkippedDueToMinPeriod()
        {
            Interlocked.Increment(ref _exceptionsSkippedMinPeriod);
        }

        public static void Configure(List<ErrorFilterSet> errors)
        {
            lock (s_lock)
            {
                try
                {
                    // The list is copied, so later changes to the caller's list do not reach
                    // OnException; null and an empty list both turn monitoring off below.
                    s_errorFilters = errors != null ? errors.ToArray() : null;
                    if (s_errorFilters != null && s_errorFilters.Length != 0)
                    {
                        if (!s_subscribed)
                        {
                            AppDomain.CurrentDomain.FirstChanceException += OnException;
                            s_subscribed = true;
                            // The running timer measures how long monitoring has been enabled;
                            // Reset on unsubscribe makes the next enable start from zero.
                            _runningTimer.Start();
                        }
                    }
                    else
                    {
                        if (s_subscribed)
                        {
                            AppDomain.CurrentDomain.FirstChanceException -= OnException;
                            s_subscribed = false;
                            _runningTimer.Reset();
                        }
                    }
                }
                catch (Exception)
                {
                    // don't trust this piece of code
                    AppDomain.CurrentDomain.FirstChanceException -= OnException;
                    // Any failure turns monitoring fully off before rethrowing; removing a handler
                    // that was never added leaves the event unchanged.
                    s_subscribed = false;
                    _runningTimer.Reset();
                    throw;
                }
            }
        }        

        /// <summary>
        /// Groups filters for one exception type, keyed by filter Id without regard to case.
        /// Writers lock the dictionary and publish a fresh array, so MatchesFilter can read
        /// _filterList without a lock.
        /// </summary>
        public class ErrorFilterSet
        {
            private Dictionary<string, ErrorFilter> _filters;
            private ErrorFilter[] _filterList;

            /// <summary>
            /// Rejects types that are not Exception or derived from it; filters go through
            /// AddFilter, so duplicate Ids collapse to the last one given.
            /// </summary>
            public ErrorFilterSet(Type exceptionType, IEnumerable<ErrorFilter> filters = null)
            {
                if (!typeof(Exception).IsAssignableFrom(exceptionType))
                    throw new Exception("The provided type must derive from System.Exception, but was: " + exceptionType.Name);

                ExceptionType = exceptionType;
                _filters = new Dictionary<string, ErrorFilter>(StringComparer.OrdinalIgnoreCase);
                _filterList = new ErrorFilter[0];
                if (filters != null)
                {
                    foreach (var f in filters)
                        AddFilter(f);
                }
            }

            public Type ExceptionType { get; private set; }

            public void AddFilter(ErrorFilter filter)
            {
                // check if it was already here
                lock (_filters)
                {
                    ErrorFilter prev;
                    // Replacing a filter with the same Id keeps the later LastAttempted of the
                    // two, so re-adding a filter cannot reset its cooldown: old attempted 09:00,
                    // new created with MinValue, the new one gets 09:00.
                    if (_filters.TryGetValue(filter.Id, out prev))
                    {
                        if (prev.LastAttempted > filter.LastAttempted)
                            filter.OnAttempted(prev.LastAttempted);
                    }
                    _filters[filter.Id] = filter;
                    // The rebuilt array replaces the reference MatchesFilter reads; its order is
                    // whatever the dictionary yields, and MatchesFilter returns the first
                    // qualifying filter in that order.
                    _filterList = _filters.Values.ToArray();
                }
            }

            public void RemoveFilter(ErrorFilter filter)
            {
                lock (_filters)
                {
                    // Removal is by Id, so any filter with the same message and stack substrings
                    // removes the stored one.
                    if (_filters.Remove(filter.Id))
                        _filterList = _filters.Values.ToArray();
                }
            }

            /// <summary>
            /// Returns the first matching filter not attempted within its MinAttemptPeriod before
            /// now. A filter that matches but is still within its period is counted and skipped,
            /// and later filters can still win.
            /// </summary>
            internal ErrorFilter MatchesFilter(Exception error, DateTime now)
            {
                // Reads the array once so a concurrent AddFilter or RemoveFilter cannot change it
                // mid-loop.
                var filters = _filterList;
                if (filters.Length == 0)
                    return null;

                foreach (var f in filters)
                {
                    if (f != null && f.Matches(error))
                    {
                        // Counted for each matching filter, so one exception can add more than
                        // one.
                        Interlocked.Increment(ref _exceptionsMatchedFilter);

                        // Strictly earlier: with a 20 hour period and now at 10:00, a filter last
                        // attempted at 13:59 the previous day qualifies but one at exactly 14:00
                        // does not. LastAttempted is not updated here; TryDiagnoseException does
                        // that only if it gets as far as launching.
                        if (f.LastAttempted < now.Subtract(f.MinAttemptPeriod))
                            return f;

                        Interlocked.Increment(ref _exceptionsSkippedMinPeriod);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Decides which exceptions of a set's type trigger a diagnosis, by case-insensitive
        /// substrings of message and stack trace, with its own cooldown and optional callbacks.
        /// </summary>
        public class ErrorFilter
        {
            public ErrorFilter(string messageSubstring, string stackSubstring, DateTime lastAttemptedTime, TimeSpan minAttemptPeriod)
            {
                // Null becomes '-', so ("timeout", null) gives "timeout|-", while ("timeout", "")
                // gives "timeout|", a different Id for a filter that matches the same exceptions.
                this.Id = (messageSubstring ?? "-") + "|" + (stackSubstring ?? "-");
                this.MessageSubstring = messageSubstring;
                this.StackSubstring = stackSubstring;
                this.LastAttempted = lastAttemptedTime;

                // Null and empty substrings both count as absent.
                this.MatchesAll = String.IsNullOrEmpty(this.MessageSubstring) && String.IsNullOrEmpty(this.StackSubstring);
                // A zero or negative period falls back to the global per-error default.
                this.MinAttemptPeriod = minAttemptPeriod > TimeSpan.Zero ? minAttemptPeriod : ErrorDebugger.MinAttemptPeriodPerError;
            }

            public ErrorFilter() : this(null, null, DateTime.MinValue, TimeSpan.Zero)
            {
                // Like a filter with no substrings, it matches every exception under the Id "-|-"
                // and takes the per-error period.
            }

            /// <summary>
            /// True if this filter matches any exception (given count)
            /// </summary>
            public bool MatchesAll { get; private set; }

            public string Id { get; private set; }
            public string MessageSubstring { get; private set; }
            public string StackSubstring { get; private set; }
            /// <summary>
            /// Unlike the constructor, the setter takes any value; zero or negative makes the
            /// filter eligible again at once, leaving only the global MinAttemptPeriod.
            /// </summary>
            public TimeSpan MinAttemptPeriod { get; set; }

            /// <summary>
            /// UTC time written by TryDiagnoseException and carried over by AddFilter; MinValue
            /// means never attempted.
            /// </summary>
            internal DateTime LastAttempted { get; set; }
            public void OnAttempted(DateTime attemptedTime) { LastAttempted = attemptedTime; }

            /// <summary>
            /// Returning false vetoes the launch and counts as skipped by filter; the callback runs
            /// under s_lock with s_diagnosing set, and if it throws, the failure path reports the
            /// exception with zero elapsed milliseconds.
            /// </summary>
            public Func<ErrorFilter, Exception, bool> OnBeforeDiagnosing { get; set; }
            /// <summary>
            /// Receives the milliseconds measured around a successful Debugger.Launch; an exception
            /// thrown here goes to the failure path, so that attempt counts as both diagnosed and
            /// failed.
            /// </summary>
            public Action<ErrorFilter, Exception, int> OnDiagnosed { get; set; }
            /// <summary>
            /// Also receives the wrapping exception; anything it throws is swallowed.
            /// </summary>
            public Action<ErrorFilter, Exception, int, Exception> OnDiagnoseFailed { get; set; }

            /// <summary>
            /// Called from ErrorDebugger
            /// </summary>            
            internal bool Matches(Exception error)
            {
                // quick path if no message checks are specified, "always match" set
                if (this.MatchesAll)
                    return true;

                // early failure - wrong message
                if (!String.IsNullOrEmpty(this.MessageSubstring))
                {
                    // A match must lie entirely within the first 256 characters of the message, so
                    // text further into a long message never matches.
                    var substrLen = error.Message.Length;
                    if (substrLen > 256)
                        substrLen = 256;

                    if (error.Message.IndexOf(this.MessageSubstring, 0, substrLen, StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                }

                // early failure - wrong stack
                if (!String.IsNullOrEmpty(this.StackSubstring))
                {
                    // Same rule for the stack trace with a 512 character window; when both
                    // substrings are set, both must be found.
                    var stack = error.StackTrace;
                    var substrLen = stack.Length;
                    if (substrLen > 512)
                        substrLen = 512;

                    if (stack.IndexOf(this.StackSubstring, 0, substrLen, StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Runs on the throwing thread for every first-chance exception, including ones that are
        /// later caught. The cheapest checks come first: the recursion guard, then the global gap,
        /// then type and filter matching.
        /// </summary>
        private static void OnException(object source, FirstChanceExceptionEventArgs args)
        {
            try
            {
                Interlocked.Increment(ref _exceptionsTotal);

                // don't recurse
                if (s_diagnosing)
                {
                    Interlocked.Increment(ref _exceptionsIgnored);
                    return;
                }

                // min time between errors would be set
                if (DateTime.UtcNow < s_lastDiagnoseAttempt.Add(MinAttemptPeriod))
                {
                    Interlocked.Increment(ref _exceptionsIgnoredMinPeriod);
                    return;
                }

                if (s_subscribed)
                {
                    var errorFilters = s_errorFilters;
                    if (errorFilters != null)
                    {
                        // A filter qualifies only if its LastAttempted time is before now minus its
                        // own MinAttemptPeriod; with the 20 hour default, now minus 20 hours.
                        var now = DateTime.UtcNow;
                        var error = args.Exception;
                        var errorType = error.GetType();

                        ErrorFilterSet filterSet = null;
                        for (int i = 0; i < errorFilters.Length; i++)
                        {
                            filterSet = errorFilters[i];
                            // Exact type equality: a set for IOException does not cover
                            // FileNotFoundException. Only the first set with the type is
                            // consulted, and the loop returns even when none of its filters
                            // qualifies.
                            if (filterSet != null && filterSet.ExceptionType.Equals(errorType))
                            {
                                Interlocked.Increment(ref _exceptionsMatchedSet);

                                var filter = filterSet.MatchesFilter(error, now);
                                if (filter != null)
                                    TryDiagnoseException(error, filter);

                                // one hit
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // Reached only when the handler runs after Configure has cleared s_subscribed.
                    Interlocked.Increment(ref _exceptionsIgnoredDisabled);
                }
            }
            catch (Exception e)
            {
                LastError = e;
                Interlocked.Increment(ref _exceptionsFailedToProcess);
            }
        }

        /// <summary>
        /// Launches a debugger for one matched exception while holding s_lock. Returns true only
        /// when Debugger.Launch succeeds; an attached debugger, a veto or any failure yields false.
        /// Failures are wrapped, stored in LastDiagnoseError and passed to OnDiagnoseFailed, and
        /// never reach OnException.
        /// </summary>
        private static bool TryDiagnoseException(Exception error, ErrorFilter exceptionFilterMatched)
        {
            // Unlocked pre-check so a throwing thread does not wait on the lock while another
            // diagnosis is running; the locked check below settles races.
            if (s_diagnosing)
                return false;

            lock (s_lock)
            {
                // been here already while we waited
                if (s_diagnosing)
                    return false;

                var stopWatch = new Stopwatch();

                try
                {
                    // Set before any callback or launch, so exceptions they raise are ignored by
                    // OnException instead of starting a nested attempt.
                    s_diagnosing = true;

                    Debug.WriteLine("Attaching debugger for error " + error);

                    var filterOverride = exceptionFilterMatched.OnBeforeDiagnosing;

                    try
                    {
                        // A debugger that is already attached sees the exception anyway; neither
                        // the filter's LastAttempted nor the global timestamp is touched.
                        if (Debugger.IsAttached)
                        {
                            // already attached
                            Interlocked.Increment(ref _exceptionsDidNotDiagnoseDebugger);
                            return false;
                        }

                        if (filterOverride != null && !(filterOverride(exceptionFilterMatched, error)))
                        {
                            Interlocked.Increment(ref _exceptionsSkippedFilter);
                            return false;
                        }

                        Interlocked.Increment(ref _exceptionsAttemptedToDiagnose);

                        stopWatch.Start();
                        // Set before Launch so that the global gap, the filter's own period and the
                        // status report reflect the attempt even if Launch fails or blocks.
                        s_lastDiagnoseAttempt = DateTime.UtcNow;
                        exceptionFilterMatched.OnAttempted(s_lastDiagnoseAttempt);

                        // The stopwatch runs from just before the timestamps are set until Launch
                        // returns, and that time is what OnDiagnosed receives.
                        if (Debugger.Launch())
                        {
                            stopWatch.Stop();
                            Interlocked.Increment(ref _exceptionsDiagnosed);
                            s_lastDiagnosed = DateTime.UtcNow;
                            if (exceptionFilterMatched.OnDiagnosed != null)
                                exceptionFilterMatched.OnDiagnosed(exceptionFilterMatched, error, (int)stopWatch.ElapsedMilliseconds);
                        }
                        else
                        {
                            stopWatch.Stop();
                            Interlocked.Increment(ref _exceptionsDidNotDiagnoseDebugger);
                            // Throwing here sends a refused launch down the same failure path:
                            // counted as failed, wrapped, stored and reported to OnDiagnoseFailed.
                            throw new Exception("Debugger could not attach");
                        }

                        return true;
                    }
                    catch (Exception e)
                    {
                        Interlocked.Increment(ref _exceptionsDiagnoseFailed);
                        s_lastDiagnoseFailed = DateTime.UtcNow;

                        // The message carries the original exception's type and message, the
                        // filter Id and the UTC time, with the caught failure kept as the inner
                        // exception.
                        throw new Exception(String.Format(
                            "Diagnosing error {0} '{1}' with filter {2} failed on {3}: {4} - {5}",
                            error.GetType().FullName, error.Message, exceptionFilterMatched.Id, DateTime.UtcNow, e.GetType().FullName, e.Message), e);
                    }
                }
                catch (Exception e)
                {
                    LastDiagnoseError = e;
                    // Elapsed time is zero when the failure came before the stopwatch started, for
                    // example from OnBeforeDiagnosing.
                    try
                    {
                        if (exceptionFilterMatched.OnDiagnoseFailed != null)
                            exceptionFilterMatched.OnDiagnoseFailed(exceptionFilterMatched, error, (int)stopWatch.ElapsedMilliseconds, e);
                    }
                    catch (Exception) { }
                }
                finally
                {
                    // Cleared on every exit, including the early returns inside the try, so
                    // exceptions are examined again after each attempt.
                    s_diagnosing = false;
                }
            }

            return false;
        }
    }
}
