/*
 * Watches a per-site settings folder on a thread-pool loop and, when the site's settings file
 * appears, changes or disappears, turns its error entries into filter sets for
 * ErrorDebugger.Configure. Each pass also writes ErrorDebugger's status to a per-application
 * status file while WriteStatusToDisk is on. The filters call back into this class before and
 * after each diagnosis, and those callbacks keep per-error attempt files in the same folder whose
 * write times limit how often an error is diagnosed. Start queues the loop; Dispose signals it
 * through the stop event, waits up to five seconds on the stopped event, then clears the
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Xml.Serialization;
using VelvoTro.Sentinel.Agent.WinDbgSvc;

namespace BelriFen.ApplicationMonitoring.Automatic
{
    internal class BelriFenErrorDebuggerMonitor : IDisposable
    {
        /// <summary>
        /// Environment variables in this path are expanded once, in the constructor, and every file
        /// name below is combined with the expanded form.
        /// </summary>
        public const string WebsiteErrorSettingsDirectory = @"%SYSTEMDRIVE%\VelvoTro\SentinelAgent\Temp\Errors";
        private string _websiteErrorSettingsDirectory;
        private bool _started = false;
        private ManualResetEvent _stopEvent;
        private ManualResetEvent _stoppedEvent;
        /// <summary>
        /// The settings last applied, or null when none are; a non-null value is what lets a
        /// deleted settings file count as a change.
        /// </summary>
        private WebsiteSettings _settings;
        /// <summary>
        /// UTC write time of the settings file when it was last parsed; null makes the next pass
        /// reread the file, which is how a failed load gets retried.
        /// </summary>
        private DateTime? _lastSettingsReadTimeUtc;
        private string _siteName;
        private string _applicationVirtualPath;

        /// <summary>
        /// Reads the IIS hosting environment, so construction throws ArgumentException when the
        /// application id is not of the "/LM/W3SVC/&lt;id&gt;/..." form.
        /// </summary>
        internal BelriFenErrorDebuggerMonitor()
        {
            _websiteErrorSettingsDirectory = Environment.ExpandEnvironmentVariables(WebsiteErrorSettingsDirectory);
            _stopEvent = new ManualResetEvent(false);
            _stoppedEvent = new ManualResetEvent(false);
            _siteName = System.Web.Hosting.HostingEnvironment.SiteName;
            WriteStatusToDisk = true;
            _applicationVirtualPath = GetApplicationVirtualPath(System.Web.Hosting.HostingEnvironment.ApplicationID);
        }

        public Exception LastError { get; private set; }

        public bool WriteStatusToDisk { get; set; }

        public void Start()
        {
            try
            {
                // _started is set only after queueing succeeds, so if QueueUserWorkItem throws,
                // the finally disposes the half-started monitor.
                ThreadPool.QueueUserWorkItem(OnMonitorErrorSettings);
                _started = true;
            }
            finally
            {
                if (!_started)
                {
                    Dispose();
                }
            }
        }

        public void Dispose()
        {
            try
            {
                _stopEvent.Set();
            }
            finally
            {
                try
                {
                    // Waits at most five seconds; if a pass is still running, Dispose goes on and
                    // clears the configuration anyway.
                    _stoppedEvent.WaitOne(5000);
                }
                finally
                {
                    // Removing the filter sets stops errors being diagnosed once the monitor is
                    // gone.
                    ErrorDebugger.Configure(null);
                }
            }
        }

        internal void OnMonitorErrorSettings(object state)
        {
            try
            {
                Exception errEx;
                // Each pass waits 30 seconds after success or 60 seconds after a failed load, and
                // the wait ends early when Dispose sets the stop event.
                do
                {
                    errEx = null;
                    // With the folder missing, a pass does nothing, not even the status write, and
                    // the loop just waits again.
                    if (Directory.Exists(_websiteErrorSettingsDirectory))
                    {
                        try
                        {
                            bool changed = false;
                            // changed is true for a newly read file and also for a file that
                            // vanished after settings were applied; in the second case settings is
                            // null, so Configure(null) removes the filters.
                            var settings = LoadSettingsIfChanged(out changed);
                            if (changed)
                            {
                                ErrorDebugger.Configure(GetFilterConfiguration(settings));
                                _settings = settings;
                            }
                        }
                        catch (Exception exception)
                        {
                            LastError = errEx = exception;
                            // Clearing the read time makes the next pass reread the file even if
                            // its write time has not moved.
                            _lastSettingsReadTimeUtc = null;
                            Monitoring.OnError("BelriFenErrorDebuggerMonitor.OnMonitorErrorSettings: failed to load error debugger settings", exception);
                        }
                        finally
                        {
                            try
                            {
                                if (errEx != null)
                                {
                                    // Remove config if configuration failed. Otherwise we will be base lining errors too early.
                                    ErrorDebugger.Configure(null);
                                    _settings = null;
                                }
                            }
                            finally
                            {
                                // Status errors are swallowed so a failed status write never ends
                                // the loop.
                                try
                                {
                                    var status = ErrorDebugger.GetStatus();
                                    if (WriteStatusToDisk)
                                    {
                                        WriteStatusFile(status);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                } while (!_stopEvent.WaitOne(errEx == null ? 30000 : 60000));
            }
            finally
            {
                // Set even when the loop throws, so Dispose's wait is released.
                _stoppedEvent.Set();
            }
        }

        /// <summary>
        /// Overwrites a per-site, per-application status file with a short text header followed by
        /// the status as JSON on the same stream. For site "MySite" and path "/ROOT" the name
        /// becomes "WebsiteSettings.MySite._ROOT.status", because '/' is not allowed in file names.
        /// </summary>
        private void WriteStatusFile(object statusObj)
        {
            var settingsFile = GetSettingsFileName();
            using (var fileStream = new FileStream(Path.Combine(_websiteErrorSettingsDirectory,GetSafeFileName(String.Format("WebsiteSettings.{0}.{1}.status", _siteName,_applicationVirtualPath))), FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                using (var statusWriter = new StreamWriter(fileStream))
                {
                    statusWriter.WriteLine("Site name: {0}\r\nApplicationId:{1}\r\nSettings file: {2}\r\nFilter sets: {3}.",_siteName,_applicationVirtualPath,settingsFile, _settings !=null && _settings.Errors !=null? _settings.Errors.Count:0);
                    // The writer's buffer is flushed before the serializer writes straight to the
                    // underlying stream, so the header lands ahead of the JSON.
                    statusWriter.Flush();
                    var serializer = new DataContractJsonSerializer(typeof(ErrorDebugger.Status));
                    serializer.WriteObject(fileStream, statusObj);
                    fileStream.Flush();
                }
            }
        }

        private string GetSettingsFileName()
        {
            // The name depends only on the site name, so all applications of one site read the
            // same settings file, while status files are kept per application.
            return Path.Combine(_websiteErrorSettingsDirectory, GetSafeFileName(String.Format("WebsiteSettings.{0}.bin", _siteName)));
        }

        /// <summary>
        /// Returns parsed settings with changed true when the file exists and is newer than the
        /// last read, or was never read; null with changed false when it is unchanged; null with
        /// changed true when it is gone but settings had been applied.
        /// </summary>
        private WebsiteSettings LoadSettingsIfChanged(out bool changed)
        {
            changed = false;
            var settingsFile = GetSettingsFileName();
            var fileInfo = new FileInfo(settingsFile);
            if (fileInfo.Exists)
            {
                if (_lastSettingsReadTimeUtc != null)
                {
                    var writeTime = fileInfo.LastWriteTimeUtc;
                    // An equal or older write time counts as unchanged.
                    if (!(writeTime > _lastSettingsReadTimeUtc))
                    {
                        // not that file has not changed
                        return null;
                    }
                }
                using (var settingsStream = new FileStream(settingsFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    var s = (WebsiteSettings)new DataContractJsonSerializer(typeof(WebsiteSettings)).ReadObject(settingsStream);
                    // The read time is recorded only after a successful parse; a parse exception
                    // goes up to the loop, which clears it.
                    _lastSettingsReadTimeUtc = fileInfo.LastWriteTimeUtc;
                    changed = true;
                    return s;
                }
            }
            if(_settings != null)
            {
                // used to have settings; now gone
                changed = true;
            }
            return null;
        }

        /// <summary>
        /// Groups the entries into one filter set per resolved exception type, each holding one
        /// filter per entry; entries whose type cannot be resolved are logged and skipped. Returns
        /// null when there are no entries or none resolved, which the caller passes on to Configure
        /// unchanged.
        /// </summary>
        private List<ErrorDebugger.ErrorFilterSet> GetFilterConfiguration(WebsiteSettings settings)
        {
            if (settings != null && settings.Errors != null && settings.Errors.Count > 0)
            {
                var filterSet = new Dictionary<Type, ErrorDebugger.ErrorFilterSet>();
                List<ErrorDebugger.ErrorFilterSet> configuration = null;

                foreach (var es in settings.Errors)
                {
                    try
                    {
                        // Type.GetType handles assembly-qualified and full names and, with false,
                        // returns null instead of throwing when nothing matches.
                        Type exceptionType = Type.GetType(es.Type, false);

                        if (exceptionType == null)
                        {
                            // Fallback matches the simple name case-insensitively, e.g.
                            // "sqlexception", across every loaded assembly and takes the first
                            // Exception-derived type found, so a name shared by several assemblies
                            // resolves to whichever is enumerated first.
                            var baseExceptionType = typeof(Exception);

                            // An assembly some of whose types cannot be loaded still offers the others,
                            // and only a type with the name asked for is loaded further.
                            exceptionType = AppDomain.CurrentDomain
                                                .GetAssemblies()
                                                .SelectMany(x =>
                                                {
                                                    try
                                                    {
                                                        return x.GetTypes();
                                                    }
                                                    catch (ReflectionTypeLoadException e)
                                                    {
                                                        // e.Types holds null for each type that failed to
                                                        // load; the null check below drops them.
                                                        return e.Types;
                                                    }
                                                })
                                                .FirstOrDefault(x =>
                                                                    x != null
                                                                    &&
                                                                    String.Equals(x.Name, es.Type, StringComparison.OrdinalIgnoreCase)
                                                                    &&
                                                                    baseExceptionType.IsAssignableFrom(x));
                        }

                        if (exceptionType != null)
                        {
                            ErrorDebugger.ErrorFilterSet exceptionFilterSet = null;
                            // Several entries for the same type share one filter set.
                            if (!filterSet.TryGetValue(exceptionType, out exceptionFilterSet))
                            {
                                exceptionFilterSet = new ErrorDebugger.ErrorFilterSet(exceptionType, null);
                                filterSet.Add(exceptionType, exceptionFilterSet);
                            }
                            // A MinAttemptPeriodMs of 0 gives TimeSpan.Zero, which
                            // CheckAndWriteDiagnosticAttemptFile replaces with
                            // ErrorDebugger.MinAttemptPeriodPerError.
                            var errorFilter = new ErrorDebugger.ErrorFilter(
                                es.ExceptionMessageFragment,
                                es.StackTraceFragment,
                                es.LastAttemptedTime ?? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc), // if never initialized, set to min value.
                                TimeSpan.FromMilliseconds(es.MinAttemptPeriodMs))
                                                {
                                                    OnBeforeDiagnosing = CheckAndWriteDiagnosticAttemptFile,
                                                    OnDiagnosed = DiagnoseAttemptCompleted,
                                                    OnDiagnoseFailed = DiagnoseAttemptFailed
                                                };
                            exceptionFilterSet.AddFilter(errorFilter);
                        }
                        else
                        {
                            // Thrown only to reach the catch below, so an unresolved type is
                            // logged like any other failure and the loop moves to the next entry.
                            throw new Exception("Could not resolve the exception type for: " + es.Type);
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.OnError(
                            String.Format("BelriFenErrorDebuggerMonitor.OnMonitorErrorSettings:GetFilterConfiguration: failed to load error debugger settings for exception type:{0}, message:{1}, stack:{2}", es.Type, es.ExceptionMessageFragment, es.StackTraceFragment),
                            ex);
                    }
                }
                if (filterSet.Count > 0)
                {
                    configuration = filterSet.Values.ToList();
                }
                return configuration;
            }
            return null;
        }

        /// <summary>
        /// Runs before a diagnosis and returning false vetoes it: it refuses when the settings file
        /// is gone and otherwise throttles by the attempt file's write time, then appends a line so
        /// that write time becomes now.
        /// </summary>
        private bool CheckAndWriteDiagnosticAttemptFile(ErrorDebugger.ErrorFilter errorFilter, Exception error)
        {
            if(!System.IO.File.Exists(GetSettingsFileName()))
            {
                // do not diagnose if we cannot write the attempt file (thus completion or failure).
                return false;
            }


            var attemptFileName = GetErrorFilterAttemptFileName(errorFilter, error);

            var fileInfo = new FileInfo(attemptFileName);
            if (fileInfo.Exists)
            {
                var lastAttemptTimeUtc = fileInfo.LastWriteTimeUtc;
                var now = DateTime.UtcNow;

                // With a 10-minute period and the attempt file written 4 minutes ago, its time is
                // later than now minus 10 minutes, so the attempt is skipped; at 11 minutes it
                // goes ahead.
                if (lastAttemptTimeUtc > // or less recent than minimum time period from last attempt
                    (now.Subtract(errorFilter.MinAttemptPeriod > TimeSpan.Zero ? errorFilter.MinAttemptPeriod : ErrorDebugger.MinAttemptPeriodPerError)))
                {
                    // skip but start tracking last attempts just in case the attempt file does this or errorFilter becomes outdated due to settings change/restart (we will use the most recent time).
                    if (errorFilter.LastAttempted < fileInfo.LastWriteTimeUtc)
                    {
                        errorFilter.LastAttempted = fileInfo.LastWriteTimeUtc;
                    }

                    ErrorDebugger.OnExceptionSkippedDueToMinPeriod();
                    return false;
                }
            }

            AppendFile(attemptFileName, String.Format("Last attempted on {0}", DateTime.Now));
            return true;
        }

        /// <summary>
        /// Combines site, the thrown exception's runtime type name and a hash of the filter id, so
        /// each filter and exception type pair has its own throttle file; a subclass thrown under a
        /// base-type filter gets a separate file.
        /// </summary>
        private string GetErrorFilterAttemptFileName(ErrorDebugger.ErrorFilter errorFilter, Exception error)
        {
            return Path.Combine(
                                                        _websiteErrorSettingsDirectory,
                                                        GetSafeFileName(
                                                            String.Format(
                                                                          "Website.{0}.Error.{1}.{2}.attempt",
                                                                          _siteName, 
                                                                          error.GetType().Name,
                                                                          Monitoring.GetHashedGuid(true, errorFilter.Id))));
        }

        /// <summary>
        /// Completion and failure append to the same attempt file, moving its write time to the end
        /// of the diagnosis, so the next allowed attempt is measured from then.
        /// </summary>
        private void DiagnoseAttemptCompleted(ErrorDebugger.ErrorFilter errorFilter, Exception error, int timeTakenMs)
        {
            var attemptFileName = GetErrorFilterAttemptFileName(errorFilter, error);
            AppendFile(attemptFileName, String.Format("Last completed on {0}, debug time {1}ms.\r\nDiagnosed exception:\r\n{2}.\r\n----------------\r\n", DateTime.Now, timeTakenMs, error));
        }

        private void DiagnoseAttemptFailed(ErrorDebugger.ErrorFilter errorFilter, Exception error, int timeTakenMs, Exception diagnoseError)
        {
            var attemptFileName = GetErrorFilterAttemptFileName(errorFilter, error);
            AppendFile(attemptFileName, String.Format("Last failed to diagnose on {0}, debug time {1}ms, diagnostic error: {2}. \r\nTried to diagnose exception:\r\n{3}.\r\n----------------\r\n", DateTime.Now, timeTakenMs, diagnoseError, error));
        }

        /// <summary>
        /// FileMode.Append creates the file when missing, and the sharing flags let others read,
        /// write or delete it while open; each line starts with the local time.
        /// </summary>
        private void AppendFile(string fileName, string contents)
        {
            using (var fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                using (var statusWriter = new StreamWriter(fileStream))
                {
                    statusWriter.WriteLine(DateTime.Now.ToString() + ": " + contents);
                    statusWriter.Flush();
                }
            }
        }

        private long GetSiteIdFromApplicationId(string applicationID)
        {
            if (string.IsNullOrEmpty(applicationID))
            {
                throw new ArgumentException("ApplicationId null or empty, is this application hosted on IIS?");
            }

            if (applicationID.StartsWith("/LM/W3SVC/"))
            {
                int index = applicationID.IndexOf('/', "/LM/W3SVC/".Length);
                if (index > 0)
                {
                    return long.Parse(applicationID.Substring("/LM/W3SVC/".Length, index - "/LM/W3SVC/".Length));
                }
                throw new ArgumentException("The HostingEnvironment.ApplicationId was in an invalid format: " + applicationID);
            }
            else
            {
                throw new ArgumentException("The HostingEnvironment.ApplicationId was in an invalid format: " + applicationID);
            }
        }

        /// <summary>
        /// Returns everything from the slash after the site id, e.g. "/LM/W3SVC/2/ROOT" gives
        /// "/ROOT"; a null, empty or otherwise shaped id throws ArgumentException.
        /// </summary>
        private string GetApplicationVirtualPath(string applicationID)
        {
            if (string.IsNullOrEmpty(applicationID))
            {
                throw new ArgumentException("ApplicationId null or empty, is this application hosted on IIS?");
            }

            if (applicationID.StartsWith("/LM/W3SVC/"))
            {
                int index = applicationID.IndexOf('/', "/LM/W3SVC/".Length);
                if (index > 0)
                {
                    return applicationID.Substring(index);
                }
                throw new ArgumentException("The HostingEnvironment.ApplicationId was in an invalid format: " + applicationID);
            }
            else
            {
                throw new ArgumentException("The HostingEnvironment.ApplicationId was in an invalid format: " + applicationID);
            }
        }

        /// <summary>
        /// Each character invalid in a file name becomes '_', so "/ROOT" becomes "_ROOT"; distinct
        /// inputs can therefore map to the same name.
        /// </summary>
        public static string GetSafeFileName(string str)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                str = str.Replace(c, '_');
            }
            return str;
        }

    }
}
