using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Threading;

namespace BelriFen.ApplicationMonitoring
{
   /// <summary>
   /// Interface to BelriFen issue injection.
   /// </summary>
   public class IssueMonitor
   {
      /// <summary>
      /// The path where BelriFen looks for injected issue configuration information.
      /// </summary>
      public const string BelriFenIssueDirectoryName = @"%SYSTEMDRIVE%\VelvoTro\SentinelAgent\Temp\AppPools";
      private static object s_lock = new object();
      private static bool s_inited;
      private static DateTime s_lastLoadAttempt;
      private static DateTime s_lastLoaded;
      private static DateTime s_lastLoadFailed;
      private static long _loadAttemptsTotal;
      private static long _loadAttemptsSucceeded;

      private static Stopwatch s_belrifenIssueLoadTimer;
      private static string s_applicationPoolName;
      private static string s_appPoolDirectoryName;

      /// <summary>
      /// Gets the last error encountered while discovering or reading issue injection configuration data.
      /// </summary>
      public static Exception LastError { get; private set; }

      static IssueMonitor()
      {
         IssueLoadPeriod = TimeSpan.FromSeconds(30);
      }

      /// <summary>
      /// Gets or sets the minimum period to wait between successful loads of BelriFen issue configuration 
      /// information. The default period is 30 seconds.
      /// </summary>
      public static TimeSpan IssueLoadPeriod { get; set; }

      /// <summary>
      /// Starts the background issue loader for the application pool using
      /// the default <see cref="IssueLoadPeriod"/>.
      /// </summary>
      public static void Start()
      {
         // The unlocked check is a fast path; the second check under s_lock keeps two concurrent
         // callers from starting two loader threads.
         if (!s_inited)
         {
            lock (s_lock)
            {
               if (!s_inited)
               {
                  string app_pool_name = System.Environment.GetEnvironmentVariable("APP_POOL_ID", System.EnvironmentVariableTarget.Process);
                  if (!string.IsNullOrEmpty(app_pool_name))
                  {
                     s_applicationPoolName = app_pool_name;
                  }
                  else
                  {
                     // Without APP_POOL_ID there is no file name to read, so Start fails and
                     // s_inited stays false, letting a later call try again.
                     throw new Exception("Unable to determine application pool id");
                  }

                  s_appPoolDirectoryName = System.Environment.ExpandEnvironmentVariables(BelriFenIssueDirectoryName);

                  s_belrifenIssueLoadTimer = new Stopwatch();
                  s_belrifenIssueLoadTimer.Start();

                  bool loopStarted = false;
                  try
                  {
                     // The loop never exits normally, so the thread runs for the life of the
                     // process and this method returns at once.
                     Thread th = new Thread(() =>
                     {
                        // The finally below resets s_inited if the loop ever unwinds, so a later
                        // Start call can launch a new loader.
                        RuntimeHelpers.PrepareConstrainedRegions();
                        try
                        {
                           while (true)
                           {
                              try
                              {
                                 // This is polled every 100 ms, but LoadBelriFenIssueInformation
                                 // returns false at once until IssueLoadPeriod has elapsed, so
                                 // disk reads happen about every 30 seconds by default.
                                 if (IssueMonitor.LoadBelriFenIssueInformation())
                                 {
                                    s_lastLoaded = DateTime.Now;
                                    _loadAttemptsSucceeded++;
                                 }
                              }
                              catch (Exception exc)
                              {
                                 // Any read or parse failure is recorded and the loop keeps going;
                                 // a corrupt file never stops the polling.
                                 LastError = exc;
                                 s_lastLoadFailed = DateTime.Now;
                              }
                              // This counts every 100 ms pass, including throttled ones, so it
                              // grows about 10 per second and is far larger than
                              // _loadAttemptsSucceeded.
                              _loadAttemptsTotal++;
                              System.Threading.Thread.Sleep(100);
                           }
                        }
                        finally
                        {
                           s_inited = false;
                        }

                     },
                        /* 1Mb stack to allow for deep method calling */ 1024 * 1024);

                     // A background thread, so that polling never keeps the process alive.
                     th.IsBackground = true;
                     th.Start();
                     loopStarted = true;
                  }
                  finally
                  {
                     // If the thread could not be created or started, s_inited stays false so
                     // Start can be retried; the exception still propagates.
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
         // With the default period, a file is read at most once every 30 seconds.
         if (s_belrifenIssueLoadTimer.ElapsedMilliseconds < IssueLoadPeriod.TotalMilliseconds)
         {
            return false;
         }
         // reset the load throttle
         s_belrifenIssueLoadTimer.Reset();
         s_belrifenIssueLoadTimer.Start();

         string issueInformationFilePath = Path.Combine(s_appPoolDirectoryName, string.Format("{0}.issues.bin", s_applicationPoolName));
         FileInfo issueInformationFileInfo = new FileInfo(issueInformationFilePath);
         // A file not written in the last 60 seconds is ignored, and so is an empty one, so a
         // stopped agent never leaves old settings in force.
         if (!issueInformationFileInfo.Exists
               || issueInformationFileInfo.Length < 1
               || issueInformationFileInfo.LastWriteTimeUtc < DateTime.UtcNow.AddSeconds(-60))
            return false;

         // The share flags let the agent rewrite or delete the file while it is being read.
         using (var issuesDefFile = new FileStream(issueInformationFilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.SequentialScan))
         {
            var issueDescriptor = (Diagnostics.IssueDescriptor)new DataContractJsonSerializer(typeof(Diagnostics.IssueDescriptor)).ReadObject(issuesDefFile);
            // SampleTime is compared against UtcNow, so the writer must use UTC; a sample older
            // than 60 seconds is dropped even if the file itself is new.
            if (issueDescriptor.SampleTime < DateTime.UtcNow.AddSeconds(-60))
               return false;

            Monitoring.Issue = issueDescriptor;
         }
         return true;
      }
   }
}
