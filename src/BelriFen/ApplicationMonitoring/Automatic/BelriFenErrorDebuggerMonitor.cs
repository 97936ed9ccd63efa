/*
 * Watches a per-site JSON settings file and turns its entries into exception filter sets for
 * ErrorDebugger. Start queues OnMonitorErrorSettings on the thread pool. On each pass it reloads
 * the file only when the file's write time has moved past the last read, applies the filters, and
 * writes a per-application status file. The pass repeats every 30 seconds, or every 60 after a
 * failure. Each filter calls back into this class before and after a diagnosis, and the attempt
 * files those callbacks keep in the same directory limit how often one filter may fire. Dispose
 * sets the stop event, waits up to five seconds for the loop to report it has exited, then clears
 * the configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using VelvoTro.Sentinel.Agent.WinDbgSvc;

namespace BelriFen.ApplicationMonitoring.Automatic
{
    internal class BelriFenErrorDebuggerMonitor : IDisposable
    {
        /// <summary>
        /// Expanded once in the constructor; the settings, status and attempt files all live in
        /// this one directory.
        /// </summary>
        public const string WebsiteErrorSettingsDirectory = @"%SYSTEMDRIVE%\VelvoTro\SentinelAgent\Temp\Errors";
        private string _websiteErrorSettingsDirectory;

        /// <summary>
        /// Set only after the work item was queued, so Start's finally disposes the monitor when
        /// queuing throws.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set by Dispose; it both ends the loop's sleep and makes the loop exit.
        /// </summary>
        private ManualResetEvent _stopEvent;
        /// <summary>
        /// Set by the loop's finally when it exits, so Dispose can wait for it.
        /// </summary>
        private ManualResetEvent _stoppedEvent;

        /// <summary>
        /// The settings last applied, or null when none are applied; LoadSettingsIfChanged reads it
        /// to notice that the settings file was deleted.
        /// </summary>
        private WebsiteSettings _settings;
        /// <summary>
        /// Write time of the settings file at its last successful read; null forces a read on the
        /// next pass and is restored after any load failure so a broken file is retried.
        /// </summary>
        private DateTime? _lastSettingsReadTimeUtc = null;
        private string _siteName;
        private string _applicationVirtualPath;

        internal BelriFenErrorDebuggerMonitor()
        {
            _websiteErrorSettingsDirectory = Environment.ExpandEnvironmentVariables(WebsiteErrorSettingsDirectory);
            _stopEvent = new ManualResetEvent(false);
            _stoppedEvent = new ManualResetEvent(false);
            _siteName = HostingEnvironment.SiteName;
            WriteStatusToDisk = true;
            // Throws ArgumentException when the ApplicationID is not an IIS metabase path, so the
            // monitor cannot be built outside IIS.
            _applicationVirtualPath = GetApplicationVirtualPath(HostingEnvironment.ApplicationID);
        }

        /// <summary>
        /// Holds the most recent load or apply failure; a later successful pass does not clear it.
        /// </summary>
        public Exception LastError { get; private set; }
        public bool WriteStatusToDisk { get; set; }

        public void Start()
        {
            try
            {
                // The queued work item loops until _stopEvent is set.
                System.Threading.ThreadPool.QueueUserWorkItem(this.OnMonitorErrorSettings);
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
                    // Bounded at 5000 ms, so Dispose returns and clears the configuration even if
                    // a pass is still running.
                    _stoppedEvent.WaitOne(5000);
                }
                finally
                {
                    ErrorDebugger.Configure(null);
                }
            }
        }

        internal void OnMonitorErrorSettings(object state)
        {
            try
            {
                while (true)
                {
                    Exception error = null;
                    // When the directory is missing nothing is loaded or cleared and no status
                    // file is written; the loop just sleeps again.
                    if (Directory.Exists(_websiteErrorSettingsDirectory))
                    {
                        try
                        {
                            bool changed = false;
                            // changed with a null result means the file disappeared while settings
                            // were applied, and GetFilterConfiguration(null) then yields null.
                            WebsiteSettings settings = LoadSettingsIfChanged(out changed);
                            if (changed)
                            {
                                ErrorDebugger.Configure(GetFilterConfiguration(settings));
                                _settings = settings;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Setting error here drives both the clearing in the finally below and
                            // the longer 60 s sleep.
                            LastError = error = ex;
                            _lastSettingsReadTimeUtc = null;
                            Monitoring.OnError("BelriFenErrorDebuggerMonitor.OnMonitorErrorSettings: failed to load error debugger settings", ex);                            
                        }
                        finally
                        {
                            try
                            {
                                // Any failure drops every filter rather than keeping a possibly
                                // half-applied set.
                                if (error != null)
                                {
                                    ErrorDebugger.Configure(null);
                                    _settings = null;
                                }
                            }
                            finally
                            {
                                try
                                {
                                    // Status errors are swallowed so a failed status write cannot
                                    // end the monitoring loop.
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
                    // WaitOne returns true only when the stop event is set; a timeout starts
                    // another pass.
                    if (this._stopEvent.WaitOne(error != null ? 60000 : 30000))
                    {
                        break;
                    }
                }
            }
            finally
            {
                _stoppedEvent.Set();
            }
        }

        /// <summary>
        /// Writes a text header and then the JSON status into the same stream; the StreamWriter is
        /// flushed first so the header precedes the JSON. For site "Default" and path "/ROOT" the
        /// file is "WebsiteSettings.Default._ROOT.status", since '/' is not allowed in a file name.
        /// FileMode.Create truncates it on each pass.
        /// </summary>
        private void WriteStatusFile(object statusObj)
        {
            var settingsFileName = GetSettingsFileName();
            using (FileStream fileStream = new FileStream(Path.Combine(
                _websiteErrorSettingsDirectory, GetSafeFileName(string.Format("WebsiteSettings.{0}.{1}.status", _siteName, _applicationVirtualPath))),
                FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            using (StreamWriter sw = new StreamWriter(fileStream))
            {
                // The filter-set figure counts settings entries, including any whose type could
                // not be resolved.
                sw.WriteLine("Site name: {0}\r\nApplicationId:{1}\r\nSettings file: {2}\r\nFilter sets: {3}.",
                    _siteName, _applicationVirtualPath, settingsFileName, _settings != null && _settings.Errors != null ? _settings.Errors.Count : 0);
                sw.Flush();
                new DataContractJsonSerializer(typeof(ErrorDebugger.Status)).WriteObject(fileStream, statusObj);
                fileStream.Flush();
            }
        }

        private string GetSettingsFileName()
        {
            // One settings file per site, read by every application of that site, while status
            // files are per application.
            return Path.Combine(_websiteErrorSettingsDirectory, GetSafeFileName(string.Format("WebsiteSettings.{0}.bin", _siteName)));
        }

        /// <summary>
        /// Returns new settings with changed true, null with changed true when the file vanished
        /// while settings were applied, or null with changed false when there is nothing new.
        /// </summary>
        private WebsiteSettings LoadSettingsIfChanged(out bool changed)
        {
            changed = false;

            var settingsFileName = GetSettingsFileName();
            var settingsFileInfo = new FileInfo(settingsFileName);
            if (settingsFileInfo.Exists)
            {
                // A file whose write time is not later than the last read is not reread.
                if (_lastSettingsReadTimeUtc == null || settingsFileInfo.LastWriteTimeUtc > _lastSettingsReadTimeUtc)
                {
                    using (var settingsFile = new FileStream(settingsFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        WebsiteSettings settings = (WebsiteSettings)new DataContractJsonSerializer(typeof(WebsiteSettings)).ReadObject(settingsFile);
                        // The time recorded is the one FileInfo captured before the file was
                        // opened, not a fresh read.
                        _lastSettingsReadTimeUtc = settingsFileInfo.LastWriteTimeUtc;
                        changed = true;
                        return settings;
                    }
                }
            }
            else
            {
                if (_settings != null)
                {
                    changed = true; // existing configuration configured.
                }
            }
            return null;
        }

        /// <summary>
        /// Groups entries by resolved exception type, so several entries for one type become
        /// filters in a single set. An entry that fails to resolve is logged and skipped while the
        /// rest still load. Returns null when nothing resolves.
        /// </summary>
        private List<ErrorDebugger.ErrorFilterSet> GetFilterConfiguration(WebsiteSettings settings)
        {
            if (settings != null && settings.Errors != null && settings.Errors.Count > 0)
            {
                var exceptionFilters = new Dictionary<Type, ErrorDebugger.ErrorFilterSet>();
                List<ErrorDebugger.ErrorFilterSet> config = null;
                foreach (var es in settings.Errors)
                {
                    try
                    {
                        // throwOnError is false, so an unknown name yields null and falls through
                        // to the name search below.
                        var type = Type.GetType(es.Type, false);
                        if (type == null)
                        {
                            // The fallback compares simple names case-insensitively and keeps only
                            // Exception types; when several loaded assemblies define the name, the
                            // first in GetAssemblies order wins.
                            var baseExceptionType = typeof(Exception);
                            // An assembly some of whose types cannot be loaded still offers the others,
                            // and only a type with the name asked for is loaded further.
                            type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(x =>
                            {
                                try
                                {
                                    return x.GetTypes();
                                }
                                catch (ReflectionTypeLoadException e)
                                {
                                    return e.Types;
                                }
                            }).FirstOrDefault(x => x != null && string.Equals(x.Name, es.Type, StringComparison.OrdinalIgnoreCase) && baseExceptionType.IsAssignableFrom(x));
                        }
                        if (type != null)
                        {
                            ErrorDebugger.ErrorFilterSet exceptionFilter = null;
                            if (!exceptionFilters.TryGetValue(type, out exceptionFilter))
                            {
                                exceptionFilter = new ErrorDebugger.ErrorFilterSet(type, null);
                                exceptionFilters.Add(type, exceptionFilter);
                            }
                            // A missing LastAttemptedTime becomes UTC MinValue, so the filter
                            // counts as never attempted; a MinAttemptPeriodMs of 0 later falls
                            // back to ErrorDebugger.MinAttemptPeriodPerError.
                            var filter = new ErrorDebugger.ErrorFilter(es.ExceptionMessageFragment, es.StackTraceFragment, es.LastAttemptedTime ?? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc), TimeSpan.FromMilliseconds(es.MinAttemptPeriodMs));
                            filter.OnBeforeDiagnosing = CheckAndWriteDiagnosticAttemptFile;
                            filter.OnDiagnosed = DiagnoseAttemptCompleted;
                            filter.OnDiagnoseFailed = DiagnoseAttemptFailed;
                            exceptionFilter.AddFilter(filter);
                        }
                        else
                        {
                            // Thrown only to reach the catch below, which logs the entry's details
                            // and moves on to the next entry.
                            throw new Exception("Could not resolve the exception type for: " + es.Type);
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.OnError(String.Format("BelriFenErrorDebuggerMonitor.OnMonitorErrorSettings:GetFilterConfiguration: failed to load error debugger settings for exception type:{0}, message:{1}, stack:{2}", es.Type, es.ExceptionMessageFragment, es.StackTraceFragment), ex);
                    }
                }
                if (exceptionFilters.Count > 0)
                {
                    config = exceptionFilters.Values.ToList();
                }
                return config;
            }
            return null;
        }

        /// <summary>
        /// Gate before each diagnosis. It refuses when the settings file has been removed, even
        /// before the next poll notices. It also refuses when the attempt file was written within
        /// the minimum period. Example: with a 10-minute period and an attempt written 4 minutes
        /// ago, the attempt is skipped and LastAttempted is raised to the file's time. Otherwise it
        /// appends a line, which moves the file's write time, and allows the attempt.
        /// </summary>
        private bool CheckAndWriteDiagnosticAttemptFile(ErrorDebugger.ErrorFilter errorFilter, Exception error)
        {
            if (!File.Exists(GetSettingsFileName()))
            {
                return false;
            }
            var attemptFileName = GetErrorFilterAttemptFileName(errorFilter, error);
            var attemptFileInfo = new FileInfo(attemptFileName);
            if (attemptFileInfo.Exists)
            {
                DateTime writeTimeUtc = attemptFileInfo.LastWriteTimeUtc;
                DateTime now = DateTime.UtcNow;
                if (writeTimeUtc > now.Subtract(errorFilter.MinAttemptPeriod > TimeSpan.Zero ? errorFilter.MinAttemptPeriod : ErrorDebugger.MinAttemptPeriodPerError))
                {
                    // Brings the in-memory LastAttempted up to the time on disk so it does not lag
                    // behind recorded attempts.
                    if (errorFilter.LastAttempted < attemptFileInfo.LastWriteTimeUtc)
                    {
                        errorFilter.LastAttempted = attemptFileInfo.LastWriteTimeUtc;
                    }

                    ErrorDebugger.OnExceptionSkippedDueToMinPeriod();
                    return false;
                }
            }

            // The append itself updates the write time that the next check compares against.
            AppendFile(attemptFileName, string.Format("Last attempted on {0}", DateTime.Now));

            return true;
        }

        private string GetErrorFilterAttemptFileName(ErrorDebugger.ErrorFilter errorFilter, Exception error)
        {
            // Keyed by site, the thrown exception's runtime type name and the hashed filter Id, so
            // one filter matching two exception subtypes keeps two separate throttles.
            return Path.Combine(_websiteErrorSettingsDirectory, GetSafeFileName(String.Format("Website.{0}.Error.{1}.{2}.attempt", _siteName, error.GetType().Name, Monitoring.GetHashedGuid(true, errorFilter.Id))));
        }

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

        private void AppendFile(string fileName, string contents)
        {
             // Append mode creates the file when missing; every line is prefixed with the local
             // time.
             using (FileStream fileStream = new FileStream(fileName,
                FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            using (StreamWriter sw = new StreamWriter(fileStream))
            {
                sw.WriteLine(DateTime.Now.ToString() + ": " + contents);
                sw.Flush();
            }
        }

        /// <summary>
        /// Returns the numeric site segment, e.g. "/LM/W3SVC/2/ROOT/app" gives 2; a non-numeric
        /// segment makes long.Parse throw FormatException.
        /// </summary>
        private long GetSiteIdFromApplicationId(string applicationID)
        {
            if (String.IsNullOrEmpty(applicationID))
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
            throw new ArgumentException("The HostingEnvironment.ApplicationId was in an invalid format: " + applicationID);
        }

        /// <summary>
        /// Returns everything from the slash after the site id, e.g. "/LM/W3SVC/2/ROOT/app" gives
        /// "/ROOT/app"; a path with no slash after the id throws.
        /// </summary>
        private string GetApplicationVirtualPath(string applicationID)
        {
            if (String.IsNullOrEmpty(applicationID))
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
            throw new ArgumentException("The HostingEnvironment.ApplicationId was in an invalid format: " + applicationID);
        }

        /// <summary>
        /// Replaces each character not allowed in a file name with '_', including '/' and '\'.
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
