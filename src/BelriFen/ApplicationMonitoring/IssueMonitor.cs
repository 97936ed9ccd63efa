/*
 * Keeps a descriptor for the current application pool up to date by polling a file on a background
 * thread. Start reads the pool name from APP_POOL_ID, expands the directory path and starts a
 * thread that calls LoadBelriFenIssueInformation every 100 ms. That method runs at most once per
 * IssueLoadPeriod. When '<pool>.issues.bin' is non-empty, was written within 60 seconds and holds
 * a JSON descriptor whose SampleTime is also within 60 seconds, it stores the descriptor in
 * Monitoring.Issue. A failed load is kept in LastError and polling goes on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using BelriFen.ApplicationMonitoring.Diagnostics;

namespace BelriFen.ApplicationMonitoring
{
    public class IssueMonitor
    {
        public const string BelriFenIssueDirectoryName = @"%SYSTEMDRIVE%\VelvoTro\SentinelAgent\Temp\AppPools";

        private static object s_lock = new object();
        /// <summary>
        /// Guards against a second polling thread; Start checks it before and again after taking
        /// s_lock.
        /// </summary>
        private static bool s_inited = false;

        public static Exception LastError { get; private set; }

        private static DateTime s_lastLoadAttempt = DateTime.MinValue;
        /// <summary>
        /// Set from DateTime.Now, local time, by the polling loop, unlike the UTC times the load
        /// method compares against.
        /// </summary>
        private static DateTime s_lastLoaded = DateTime.MinValue;
        private static DateTime s_lastLoadFailed = DateTime.MinValue;

        private static long _loadAttemptsTotal = 0;
        private static long _loadAttemptsSucceeded = 0;

        /// <summary>
        /// Read on every loop pass, so a new value applies at the next check without restarting the
        /// thread.
        /// </summary>
        public static TimeSpan IssueLoadPeriod { get; set; }

        private static Stopwatch s_belrifenIssueLoadTimer;
        private static string s_applicationPoolName;
        private static string s_appPoolDirectoryName;

        static IssueMonitor()
        {
            IssueLoadPeriod = TimeSpan.FromSeconds(30);
        }

        public static void Start()
        {
            if (!s_inited)
            {
                lock (s_lock)
                {
                    if (!s_inited)
                    {
                        // Only the process-level variable is read; without it Start throws before
                        // anything starts, leaving s_inited false so a later call can try again.
                        string appPoolName = Environment.GetEnvironmentVariable("APP_POOL_ID", EnvironmentVariableTarget.Process);
                        if (!String.IsNullOrEmpty(appPoolName))
                        {
                            s_applicationPoolName = appPoolName;
                        }
                        else
                        {
                            throw new Exception("Unable to determine application pool id");
                        }

                        // Retrieving the SentinelAgent/Temp path
                        s_appPoolDirectoryName = Environment.ExpandEnvironmentVariables(BelriFenIssueDirectoryName);

                        // Restarted after each read, so the first read comes one IssueLoadPeriod
                        // after Start, not immediately.
                        s_belrifenIssueLoadTimer = new Stopwatch();
                        s_belrifenIssueLoadTimer.Start();

                        bool loopStarted = false;
                        try
                        {
                            // The loop wakes every 100 ms, but LoadBelriFenIssueInformation
                            // returns early until IssueLoadPeriod has elapsed, so the file is read
                            // at most once per 30 seconds by default.
                            Thread th = new Thread(() =>
                            {
                                RuntimeHelpers.PrepareConstrainedRegions();

                                // backgroud polling
                                try
                                {
                                    while (true)
                                    {
                                        try
                                        {
                                            if(LoadBelriFenIssueInformation())
                                            {
                                                s_lastLoaded = DateTime.Now;
                                                _loadAttemptsSucceeded++;
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // The stopwatch was restarted before the file was
                                            // touched, so the next try after a failure also waits
                                            // a full period.
                                            LastError = e;
                                            s_lastLoadFailed = DateTime.Now;
                                        }
                                        _loadAttemptsTotal++;

                                        Thread.Sleep(100);
                                    }
                                }
                                finally
                                {
                                    // If the loop ever ends, this lets a later Start create a new
                                    // thread.
                                    s_inited = false;
                                }
                            }, 1048576);

                            // A background thread, so that polling never keeps the process alive.
                            th.IsBackground = true;
                            th.Start();
                            loopStarted = true;
                        }
                        finally
                        {
                            // If creating or starting the thread throws, the flag is cleared and
                            // the exception propagates out of Start.
                            if (!loopStarted)
                                s_inited = false;
                        }

                        s_inited = true;
                    }
                }
            }
        }

        private static bool LoadBelriFenIssueInformation()
        {
            // With the 30 second default, the calls every 100 ms return false until 30 seconds
            // have passed since the last restart.
            if (s_belrifenIssueLoadTimer.ElapsedMilliseconds < IssueLoadPeriod.TotalMilliseconds)
            {
                return false;
            }
            // Restarted before any file access, so a missing, stale or unreadable file also waits
            // a full period.
            s_belrifenIssueLoadTimer.Reset();
            s_belrifenIssueLoadTimer.Start();

            // For a pool named Shop the path is the expanded directory plus 'Shop.issues.bin'.
            var issuesPath = Path.Combine(s_appPoolDirectoryName, string.Format("{0}.issues.bin", s_applicationPoolName));
            var fi = new FileInfo(issuesPath);
            // Two freshness checks follow: the file's write time and the descriptor's own
            // SampleTime must both be within 60 seconds; if either fails, Monitoring.Issue keeps
            // its previous value and false is returned.
            if (fi.Exists && fi.Length > 0)
            {
                // load only if it was written recently (within in last 1 min)
                if (fi.LastWriteTimeUtc >= DateTime.UtcNow.AddSeconds(-60))
                {
                    // Sharing ReadWrite and Delete lets another process keep writing, replacing or
                    // deleting the file while it is read.
                    using (Stream issueFileStream = new FileStream(issuesPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(IssueDescriptor));
                        var loadedDescriptor = (IssueDescriptor)serializer.ReadObject(issueFileStream);

                        // BelriFen Agent updated last issue in last 60 secs.
                        if (loadedDescriptor.SampleTime >= DateTime.UtcNow.AddSeconds(-60))
                        {
                            Monitoring.Issue = loadedDescriptor;
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
