using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Threading;
using BelriFen.ApplicationMonitoring.Diagnostics;

namespace BelriFen.ApplicationMonitoring
{
   /// <summary>
   /// The error debugger can be configured against specific System.Exceptions and allow filtering so that debounced, low volume,
   /// runs can troubleshoot and correct long term errors before they severely affect your production application.
   /// <rremarks>
   /// Notes: I named it "error debugger" so that we could ultimately add support for other agents. That said, We only
   /// support .NET on Windows at this time.
   /// </rremarks>
   /// </summary>
   public class ErrorDebugger
   {
      #region private data
      private static object s_lock = new object();
      static bool s_subscribed = false;
      /// <summary>
      /// This field is replaced as a whole array by Configure; OnException reads it without taking
      /// the lock.
      /// </summary>
      static ErrorDebugger.ErrorFilterSet[] s_errorFilters = null;

      /// <summary>
      /// Set only while s_lock is held in TryDiagnoseException, so exceptions raised during a
      /// diagnosis are counted and skipped instead of recursing.
      /// </summary>
      static bool s_diagnosing = false;
      static DateTime s_lastDiagnoseAttempt;
      static DateTime s_lastDiagnosed;
      static DateTime s_lastDiagnoseFailed;
      static long _exceptionsTotal;
      static long _exceptionsIgnored;
      static long _exceptionsIgnoredMinPeriod;
      static long _exceptionsSkippedMinPeriod;
      static long _exceptionsSkippedFilter;
      static long _exceptionsIgnoredDisabled;
      static long _exceptionsMatchedSet;
      static long _exceptionsMatchedFilter;
      static long _exceptionsAttemptedToDiagnose;
      static long _exceptionsDiagnosed;
      static long _exceptionsFailedToProcess;
      static long _exceptionsDiagnoseFailed;
      static long _exceptionsDidNotDiagnoseDebugger;
      public static Exception LastDiagnoseError { get; private set; }
      public static Exception LastError { get; private set; }
      /// <summary>
      /// Reset whenever the subscription is dropped, so RunningTimeMs covers only the current
      /// subscribed span.
      /// </summary>
      static Stopwatch _runningTimer = new Stopwatch();
      #endregion

      static ErrorDebugger()
      {
         MinAttemptPeriodPerError = TimeSpan.FromHours(20);
         MinAttemptPeriod = TimeSpan.FromHours(1);
      }

      #region public data & enums

      /// <summary>
      /// Minimum amount of time to wait before running diagnostics on the same error after a diagnosis has occurred.
      /// Note: This is in addition the the per filter settings which throttle more granularly by filter. This value is
      /// used when they are not specified.
      /// </summary>
      public static TimeSpan MinAttemptPeriodPerError { get; set; }

      /// <summary>
      /// Minimum amount of time to wait before attemping to start the debugger after a diagnostics run has completed.
      /// This is a global throttle for the class - but filters still apply.
      /// </summary>
      public static TimeSpan MinAttemptPeriod { get; set; }

      /// <summary>
      /// Counts an exception that was skipped because of a min period check.
      /// </summary>
      internal static void OnExceptionSkippedDueToMinPeriod()
      {
         Interlocked.Increment(ref _exceptionsSkippedMinPeriod);
      }


      /// <summary>
      /// current debugger status.
      /// </summary>
      [DataContract]
      public class Status
      {
         /// <summary>
         /// indicates whether this class is active - i.e.: the filters have been defined and its monitoring for
         /// errors that match them.
         /// </summary>
         [DataMember]
         public bool Enabled { get; set; }
         /// <summary>
         /// The number of milliseconds the error debugger has been running across all configurations.
         /// </summary>
         [DataMember]
         public long RunningTimeMs { get; set; }
         /// <summary>
         /// Number of exceptions seen since the last configuration.
         /// </summary>
         [DataMember]
         public long ExceptionsSeen { get; set; }
         /// <summary>
         /// Number of exceptions that matched one of the filter sets.
         /// </summary>
         [DataMember]
         public long ExceptionsMatchedSet { get; set; }
         /// <summary>
         /// Number of exceptions that matched a complete
         /// </summary>
         [DataMember]
         public long ExceptionsMatchedFilter { get; set; }
         /// <summary>
         /// Number of exceptions that failed to be processed by the error debugger - could be 
         /// a result of a complicated error filter.
         /// </summary>
         [DataMember]
         public long ExceptionsFailedToProcess { get; set; }

         /// <summary>
         /// Number of times the debugger diagnosed an error. <remarks>should usually equal ExceptionsDiagnoseCompleted - unless 
         /// the debugger is launched as a separate top level process, or if it could not attach to the process.</remarks>
         /// </summary>
         [DataMember]
         public long ExceptionsAttemptedToDiagnose { get; set; }

         /// <summary>
         /// Number of times the debugger attempted and failed to diagnose.
         /// </summary>
         [DataMember]
         public long ExceptionsDiagnoseFailed { get; set; }
         /// <summary>
         /// Number of times the debugger diagnosed an exception occurrence.
         /// </summary>
         [DataMember]
         public long ExceptionsDiagnoseCompleted { get; set; }
         /// <summary>
         /// Most recent time the debugger was called.
         /// </summary>
         [DataMember]
         public string LastAttempted { get; set; }
         /// <summary>
         /// Most recent time the debugger completed a diagnosis.
         /// </summary>
         [DataMember]
         public string LastDiagnosed { get; set; }
         /// <summary>
         /// Most recent time the debugger failed to diagnose.
         /// </summary>
         [DataMember]
         public string LastDiagnoseFailed { get; set; }
         /// <summary>
         /// String representation of the last error encountered by ErrorDebugger while processing errors.
         /// </summary>
         [DataMember]
         public string LastError { get; set; }
         /// <summary>
         /// String representation of the last diagnose error exception.
         /// </summary>
         [DataMember]
         public string LastDiagnoseError { get; set; }
         /// <summary>
         /// number of exceptions that were ignored because the diagnostics are ongoing
         /// </summary>
         [DataMember]
         public long ExceptionsIgnored { get; set; }
         /// <summary>
         /// number of exceptions that were ignored because the time since the last diagnosis
         /// was occurring was less that the filter threshold.
         /// </summary>
         [DataMember]
         public long ExceptionsIgnoredMinPeriod { get; set; }
         /// <summary>
         /// number of exceptions that were skipped because diagnosis was skipped due to
         /// a min period check.
         /// </summary>
         [DataMember]
         public long ExceptionsSkippedDueToMinPeriod { get; set; }
         /// <summary>
         /// number of exceptions that were skipped because diagnosis was cancelled by the call back on filter.
         /// </summary>
         [DataMember]
         public long ExceptionsSkippedByFilter { get; set; }

      }
      #endregion

      /// <summary>
      /// provide a sample exception and the string filters that should be used to perform selective diagnostics when
      /// exceptions occur.
      /// </summary>
      public class ErrorFilterSet
      {
         #region private data
         /// <summary>
         /// Filters are keyed by Id without regard to case, so two filters whose substrings differ
         /// only in case replace each other.
         /// </summary>
         private Dictionary<string, ErrorDebugger.ErrorFilter> _filters;
         /// <summary>
         /// This snapshot array is rebuilt under the lock on every change, so MatchesFilter can
         /// walk it without locking.
         /// </summary>
         private ErrorDebugger.ErrorFilter[] _filterList;
         #endregion

         /// <summary>
         /// Creates an error filter set bound to the specifc exceptionType provided. As long as the exceptionType
         /// given is or derives from System.Exception, this class will attempt to diagnose it when it is 
         /// seen to happen.
         /// <remarks>Filters can be added during the constructor, or at any time as appropriate.</remarks>
         /// </summary>
         /// <param name="exceptionType">The exception type to be filtered and intercepted. This type must be derived
         /// from System.Exception. New exceptions of this type are seen.</param>
         /// <param name="filters">optional initial filter settings to use to capture specific exceptions that resemble
         /// an error condition.</param>
         public ErrorFilterSet(Type exceptionType, IEnumerable<ErrorDebugger.ErrorFilter> filters = null)
         {
            if (!typeof(System.Exception).IsAssignableFrom(exceptionType)) { throw new System.Exception("The provided type must derive from System.Exception, but was: " + exceptionType.Name); }
            ExceptionType = exceptionType;
            _filters = new Dictionary<string, ErrorDebugger.ErrorFilter>(StringComparer.OrdinalIgnoreCase);
            _filterList = new ErrorFilter[0];
            if (filters != null)
            {
               foreach (var f in filters)
               {
                  AddFilter(f);
               }
            }

         }
         /// <summary>
         /// Gets the exception type for which the filter/correct code will be applied.
         /// </summary>
         /// <value>
         /// The type of the exception.
         /// </value>
         public Type ExceptionType { get; private set; }

         /// <summary>
         /// Adds a filter to the exception type set.
         /// </summary>
         /// <param name="filter">The filter.</param>
         public void AddFilter(ErrorDebugger.ErrorFilter filter)
         {
            lock (_filters)
            {
               ErrorDebugger.ErrorFilter r = null;
               // When a filter replaces one with the same Id, the later LastAttempted is kept, so
               // re-adding a filter cannot clear its throttle.
               if (_filters.TryGetValue(filter.Id, out r) && r.LastAttempted > filter.LastAttempted)
               {
                  filter.OnAttempted(r.LastAttempted);
               }
               _filters[filter.Id] = filter;
               _filterList = _filters.Values.ToArray();
            }
         }

         /// <summary>
         /// Removes the filter.
         /// </summary>
         /// <param name="filter">The filter.</param>
         public void RemoveFilter(ErrorDebugger.ErrorFilter filter)
         {
            lock (_filters)
            {
               if (_filters.Remove(filter.Id))
               {
                  _filterList = _filters.Values.ToArray();
               }
            }
         }
         #region internal methods
         /// <summary>
         /// internal method to attempt matching the filter set for an exception.
         /// </summary>
         /// <param name="error">The error Exception being handled by the filter.</param>
         /// <param name="now">The current time, from which each filter's MinAttemptPeriod is counted back</param>
         /// <returns></returns>
         internal ErrorDebugger.ErrorFilter MatchesFilter(Exception error, DateTime now)
         {
            // The snapshot is read once, so a filter added or removed during the loop does not
            // affect this pass.
            ErrorDebugger.ErrorFilter[] lst = this._filterList;
            if (lst.Length == 0) return null;
            for (int i = 0; i < lst.Length; i++)
            {
               var filter = lst[i];
               if (filter != null && filter.Matches(error))
               {
                  Interlocked.Increment(ref _exceptionsMatchedFilter);
                  // The filter's own MinAttemptPeriod, MinAttemptPeriodPerError unless it was given
                  // one. With 20 hours, a filter last tried at 09:00 UTC matches again only after
                  // 05:00 UTC the next day.
                  if (filter.LastAttempted < now.Subtract(filter.MinAttemptPeriod))
                  {
                     return filter;
                  }

                  // A filter that matches but is still in its quiet period does not end the loop,
                  // so a later filter in the list may still be chosen.
                  Interlocked.Increment(ref ErrorDebugger._exceptionsSkippedMinPeriod);
               }
            }
            return null;
         }
         #endregion
      }




      /// <summary>
      /// Establishes a specific filter that will call upon BelriFen's management point to allow it to start
      /// a system debugger, i.e.: User Process Dump, or mini-dump, or equivalent eventing, and allow it to
      /// peruse the state of the faulted system before it is reset by .NET.
      /// <remarks>
      /// <h4>Notes:</h4>
      ///     <list type="bullet">
      ///         <item>Per error debouncing - When attempting to establish debugging, the amount of time between
      ///         the last attempt is given a minimum threshold by which to retry an error. By default that minimum
      ///         time is 20 hours.</item>
      ///         <item>Per type filtering - When attempting to establish debugging, the amount of time between
      ///         the last attempt is given a minimum threshold by which to retry based on the type of error. By 
      ///         default that minimum time is 1 hour. This threshold is checked and handled globally even prior to 
      ///         checking specific errors per debouncing above.</item>
      ///         <item>Configuration Is dynamic - this call is not purely one time - but rather representative of the
      ///         current settings that you want this system to operate against.</item>
      ///         <item>You can disable this class completely by calling Configure() with a null value.</item>
      ///     </list>
      /// </remarks>
      /// </summary>
      /// <param name="errors">a list of Error filter objects which are bound to a specific type of exception
      /// have some/all string filters and share a common set of callbacks.
      ///</param>
      public static void Configure(List<ErrorDebugger.ErrorFilterSet> errors)
      {
         lock (s_lock)
         {
            try
            {
               // The list is copied, so later edits by the caller do not change the active
               // filters.
               ErrorDebugger.ErrorFilterSet[] filters = errors != null ? errors.ToArray() : null;
               s_errorFilters = filters;

               // A null or empty list unsubscribes, turning off all exception monitoring.
               if (filters != null && filters.Length != 0)
               {
                  if (!s_subscribed)
                  {
                     AppDomain.CurrentDomain.FirstChanceException += OnException;
                     s_subscribed = true;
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
               // On any failure the handler is removed and the state is reset before rethrowing,
               // so no half-configured subscription stays active.
               AppDomain.CurrentDomain.FirstChanceException -= OnException;
               s_subscribed = false;
               _runningTimer.Reset();
               throw;
            }
         }

      }

      /// <summary>
      /// Gets a debugger status report
      /// </summary>
      /// <returns>A Status instance</returns>
      /// <remarks>
      /// This call should work at any time, but for an inactive debugger, it will report with very little
      /// other than what was being driven during the last call to Configure method.
      /// </remarks>
      public static Status GetStatus()
      {
         return new Status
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
            LastError = ErrorDebugger.LastError != null ? ErrorDebugger.LastError.ToString() : null,
            LastDiagnoseError = ErrorDebugger.LastDiagnoseError != null ? ErrorDebugger.LastDiagnoseError.ToString() : null
         };
      }



      /// <summary>
      /// in-band handler to all errors raised by running code. (Note, asynchronous methods are not handled)
      /// </summary>
      /// <param name="source"></param>
      /// <param name="args"></param>
      static void OnException(object source, FirstChanceExceptionEventArgs args)
      {
         // This runs on every first-chance exception in the AppDomain, so it must never throw;
         // everything is caught below.
         try
         {
            Interlocked.Increment(ref _exceptionsTotal); // used for basic monitoring of the debugger only
            if (s_diagnosing) // avoid recursion or nested exceptions while diagnosing
            {
               Interlocked.Increment(ref _exceptionsIgnored);
               return;
            }

            // This is the global throttle. With the one-hour default, an attempt at 10:00 UTC
            // blocks all diagnosis until 11:00 UTC, whatever the filter.
            if (DateTime.UtcNow < (s_lastDiagnoseAttempt.Add(MinAttemptPeriod)))
            {
               Interlocked.Increment(ref _exceptionsIgnoredMinPeriod);
               return;
            }

            if (s_subscribed)
            {

               if (s_errorFilters != null)
               {
                  var now = DateTime.UtcNow;

                  Exception error = args.Exception;
                  Type exceptionType = error.GetType();
                  ErrorFilterSet exceptionFilters = null;
                  for (int i = 0; i < s_errorFilters.Length; i++)
                  {
                     exceptionFilters = s_errorFilters[i];
                     // The type must match exactly, so a derived exception does not match a set
                     // bound to its base type.
                     if (exceptionFilters != null && exceptionFilters.ExceptionType.Equals(exceptionType))
                     {
                        Interlocked.Increment(ref _exceptionsMatchedSet);
                        var filter = exceptionFilters.MatchesFilter(error, now);
                        if (filter != null)
                        {
                           TryDiagnoseException(error, filter);
                        }

                        // Only the first set with a matching type is checked; later sets for the
                        // same type are never reached.
                        return;
                     }

                  }

               }

            }
            else
            {
               Interlocked.Increment(ref ErrorDebugger._exceptionsIgnoredDisabled);
            }



         }
         catch (Exception ex)
         {
            LastError = ex;
            Interlocked.Increment(ref ErrorDebugger._exceptionsFailedToProcess);
         }

      }




      /// <summary>
      /// Attempts to diagnose an exception by matching it with diagnostic exception filters.
      /// </summary>
      /// <param name="error">The Exception to be diagnosed</param>
      /// <param name="exceptionFilterMatched">An error filters which has the exception type derived from
      /// error that matches the error snippet values given</param>
      /// <returns></returns>
      private static bool TryDiagnoseException(Exception error, ErrorFilter exceptionFilterMatched)
      {
         // This unlocked check lets the common case avoid s_lock; the check repeated inside the
         // lock is the one that counts.
         if (s_diagnosing) return false;  // avoid recursion or nested exceptions while diagnosing.

         lock (s_lock)
         {
            if (s_diagnosing) return false; // in our lock we need to avoid any recursion and multi-thread races to diagnose
            var sw = new Stopwatch();
            try
            {
               s_diagnosing = true;

               try
               {
                  // With a debugger already attached, nothing is launched.
                  if (Debugger.IsAttached)
                  {
                     Interlocked.Increment(ref _exceptionsDidNotDiagnoseDebugger);
                     return false;
                  }

                  if (exceptionFilterMatched.OnBeforeDiagnosing != null)
                  {
                     // Returning false from this callback cancels the attempt without setting
                     // s_lastDiagnoseAttempt, so the global throttle does not start.
                     if (!exceptionFilterMatched.OnBeforeDiagnosing(exceptionFilterMatched, error))
                     {
                        Interlocked.Increment(ref ErrorDebugger._exceptionsSkippedFilter);
                        return false;
                     }
                  }

                  Interlocked.Increment(ref ErrorDebugger._exceptionsAttemptedToDiagnose);
                  sw.Start();
                  // The attempt time is set before the launch, so the global throttle and the
                  // filter's own throttle apply even if the launch fails.
                  s_lastDiagnoseAttempt = DateTime.UtcNow;
                  exceptionFilterMatched.OnAttempted(s_lastDiagnoseAttempt);

                  // Debugger.Launch blocks this thread while the debugger prompt or attach is in
                  // progress; the elapsed time is reported to OnDiagnosed.
                  if (Debugger.Launch())
                  {
                     sw.Stop();
                     Interlocked.Increment(ref ErrorDebugger._exceptionsDiagnosed);
                     s_lastDiagnosed = DateTime.UtcNow;

                     if (exceptionFilterMatched.OnDiagnosed != null)
                     {
                        exceptionFilterMatched.OnDiagnosed(exceptionFilterMatched, error, (int)sw.ElapsedMilliseconds);
                     }
                  }
                  else
                  {
                     sw.Stop();
                     Interlocked.Increment(ref ErrorDebugger._exceptionsDidNotDiagnoseDebugger);
                     // A failed launch is turned into an exception so that it goes through the
                     // same failure path and OnDiagnoseFailed.
                     throw new Exception("Debugger could not attach");
                  }

                  return true;
               }
               catch (Exception ex)
               {
                  Interlocked.Increment(ref ErrorDebugger._exceptionsDiagnoseFailed);
                  s_lastDiagnoseFailed = DateTime.UtcNow;

                  // The failure is wrapped with the error type, message and filter Id, then caught
                  // by the outer handler; it never reaches the code that raised the original
                  // exception.
                  throw new Exception(string.Format("Diagnosing error {0} '{1}' with filter {2} failed on {3}: {4} - {5}",
                     error.GetType().FullName,
                     error.Message,
                     exceptionFilterMatched.Id,
                     DateTime.UtcNow,
                     ex.GetType().FullName,
                     ex.Message), ex);
               }
            }
            catch (Exception ex)
            {
               LastDiagnoseError = ex;
               // Exceptions thrown by the OnDiagnoseFailed callback are discarded so that they
               // cannot escape into the monitored code.
               try
               {
                  if (exceptionFilterMatched.OnDiagnoseFailed != null)
                  {
                     exceptionFilterMatched.OnDiagnoseFailed(exceptionFilterMatched, error, (int)sw.ElapsedMilliseconds, ex);
                  }
               }
               catch (Exception)
               {

               }
            }
            finally
            {
               // Always cleared, even after an early return or a failure, so later exceptions can
               // be diagnosed again.
               s_diagnosing = false;
            }

         }

         return false;
      }




      /// <summary>
      /// Provides a filter for which errors should be inspected to initiate a BelriFen diagnostic on this instance
      /// of the service application.
      /// </summary>
      public class ErrorFilter
      {
         /// <summary>
         /// Creates an error filter initialized with the given parameters
         /// </summary>
         /// <param name="messageSubstring">An optional message substring to search for, at the start of the declared message</param>
         /// <param name="stackSubstring">An optional portion of the stack to search for (matching is done against the first 512 chars in the stack)</param>
         /// <param name="lastAttemptedTime">A timestamp of when this exception filter last ran.</param>
         /// <param name="minAttemptPeriod">The minimum amount of time to wait prior to running diagnostics on the same error after a diagnosis has occurred.</param>
         public ErrorFilter(string messageSubstring, string stackSubstring, DateTime lastAttemptedTime, TimeSpan minAttemptPeriod)
         {
            // A null substring becomes "-", so a null and an actual "-" substring give the same Id
            // and replace each other in a set.
            Id = (messageSubstring ?? "-") + "|" + (stackSubstring ?? "-");
            MessageSubstring = messageSubstring;
            StackSubstring = stackSubstring;
            LastAttempted = lastAttemptedTime;
            MatchesAll = (string.IsNullOrEmpty(MessageSubstring) && string.IsNullOrEmpty(StackSubstring));
            // A zero or negative period falls back to MinAttemptPeriodPerError, read when the
            // filter is created, so a later change to that default does not affect filters already
            // built.
            MinAttemptPeriod = minAttemptPeriod > System.TimeSpan.Zero ? minAttemptPeriod : ErrorDebugger.MinAttemptPeriodPerError;
         }
         /// <summary>
         /// Creates an empty error filter.
         /// </summary>
         public ErrorFilter() : this(null, null, DateTime.MinValue, TimeSpan.Zero)
         {
            // Like a filter with no substrings, it matches every exception under the Id "-|-"
            // and takes the per-error period.
         }

         /// <summary>
         /// Indicates whether the filter matches everything.
         /// </summary>
         /// <value>
         /// <c>true</c> if [matches all]; otherwise, <c>false</c>.
         /// </value>
         public bool MatchesAll { get; private set; }

         /// <summary>
         /// Gets the id composed of the concatenation of the message and stack string filters.
         /// </summary>
         /// <value>
         /// The id.
         /// </value>
         public string Id { get; private set; }

         /// <summary>
         /// Gets the exception message substring.
         /// </summary>
         /// <value>
         /// The message substring.
         /// </value>
         public string MessageSubstring { get; private set; }

         /// <summary>
         /// Gets the exception stack string.
         /// </summary>
         /// <value>
         /// The stack substring.
         /// </value>
         public string StackSubstring { get; private set; }

         /// <summary>
         /// Gets or sets the minimum amount of time to wait prior to running diagnostics on the same error after a diagnosis has occurred.
         /// </summary>
         /// <value>
         /// The minimum period of time to wait before the same diagnosis attempt can be retried.
         /// </value>
         public TimeSpan MinAttemptPeriod { get; set; }

         /// <summary>
         /// Last time an attempt to diagnose was called by this filter.
         /// </summary>
         /// <value>
         /// The last attempted.
         /// </value>
         internal DateTime LastAttempted { get; set; }
         /// <summary>
         /// Callback method for when the filter is either created pre-used, we can use this to initialize the last time
         /// it was attempted to persist the diagnosis last execute timestamp - so we are not starting from scratch after
         /// a restart.
         /// </summary>
         /// <param name="attemptedTime">The attempted time.</param>
         public void OnAttempted(DateTime attemptedTime)
         {
            this.LastAttempted = attemptedTime;
         }

         /// <summary>
         /// A callback method invoked when a call to exception filter is about to be diagnosed.
         /// <remarks>You can use this to determine if you actually want a diagnosis to occur. Implementors
         /// can return true indicating it is ok to proceed to diagnosis, or false if the diagnose should be skipped.
         /// You can use this to conditionally allow diagnosing to continue on an hourly basis - or weekly, or really instantly.
         /// The choices are really yours as the application owner
         /// </remarks>
         /// </summary>
         /// <param name="filter">The filter that matched the error being diagnosed.</param>
         /// <param name="error">The error being diagnosed.</param>
         /// <returns>returns a boolean indicator when true, allow the diagnosing to proceed otherwise diagnosing will be cancelled</returns>
         public Func<ErrorDebugger.ErrorFilter, Exception, bool> OnBeforeDiagnosing { get; set; }
         /// <summary>
         /// A callback method invoked when an exception filter completes successfully diagnosing an error condition.
         /// <remarks>Possible good place to log that an error was diagnosed and where</remarks>
         /// </summary>
         /// <param name="filter">The filter that matched the error being diagnosed.</param>
         /// <param name="error">The exception that was diagnosed.</param>
         /// <param name="elapsedMs">The amount of time in milliseconds that the debugger ran while waiting to be diagnosed.</param>
         public Action<ErrorDebugger.ErrorFilter, Exception, int> OnDiagnosed { get; set; }
         /// <summary>
         /// A callback method invoked when an exception filter errors diagnosing an error condition.
         /// <remarks>Possible good place to log that an error was an error occured with the filter. Note, a successfull
         /// diagnosis resulting big launch is not an error/fail as far as .NET or BelriFen are concerned.. There are
         /// however other items that are like: debugger not starting for some reason. (Which is probably never/ever).
         /// </remarks>
         /// </summary>
         /// <param name="filter">The filter that matched the error being diagnosed.</param>
         /// <param name="error">The exception that was being diagnosed.</param>
         /// <param name="elapsedMs">The amount of time in milliseconds elapsed before the filter's diagnose attempt failed.</param>
         /// <param name="errorDiagnosing">The exception that was caught and treated as a diagnose process failed Exception.</param>
         public Action<ErrorDebugger.ErrorFilter, Exception, int, Exception> OnDiagnoseFailed { get; set; }

         /// <summary>
         /// Determines whether the specified error will be captured by the string filters or accepted outright (everything in the matching
         /// error type).
         /// </summary>
         /// <param name="error">The error.</param>
         /// <returns></returns>
         internal bool Matches(Exception error)
         {
            if (MatchesAll) return true; // audit intercept - this one matches me.

            // see if any of the filters match a small snippet of each critical log error.
            if (!string.IsNullOrEmpty(MessageSubstring))
            {
               int len = error.Message.Length;

               // Only the first 256 characters of the message are searched. For a 1000-character
               // message, text starting at position 300 is never matched.
               if (len > 256) len = 256; // limit the substring amount to search to an arbitrary 256 characters

               if (error.Message.IndexOf(MessageSubstring, 0, len, StringComparison.OrdinalIgnoreCase) < 0) { return false; } // filter not satisfiedd

            }

            if (!string.IsNullOrEmpty(StackSubstring))
            {
               // StackTrace is read from the exception, and at first-chance time it holds only the
               // frames unwound so far.
               string stackTrace = error.StackTrace;

               int len = stackTrace.Length;

               if (len > 512) len = 512; // limit the substring amount to search to an arbitrary 512 characters

               if (stackTrace.IndexOf(StackSubstring, 0, len, StringComparison.OrdinalIgnoreCase) < 0) { return false; } // filter not satisfiedd

            }

            // nothing failed, these filters match - this component should be diagnosed
            return true;

         }



      }




   }
}
