using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Web.Hosting;
using BelriFen.ApplicationMonitoring;
using BelriFen.ApplicationMonitoring.Automatic;
using BelriFen.ApplicationMonitoring.Diagnostics;
using VelvoTro.Sentinel.Agent.WinDbgSvc;
using Xunit;

namespace MonitoringTests
{
    public class AgentFilesTests
    {
        public class AgentProbeException : Exception
        {
            public AgentProbeException(string message) : base(message) { }
        }

        private static void Write<T>(string path, T value)
        {
            using (var file = File.Create(path))
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(file, value);
            }
        }

        [Fact]
        public void ErrorDebuggerMonitorTurnsTheSiteSettingsIntoFiltersAndRecordsAttempts()
        {
            var errors = Path.Combine(Agent.UseNewSystemDrive(), "Errors");
            var site = new WebsiteSettings(HostingEnvironment.SiteName);
            site.Errors.Add(new ErrorSettings(Guid.NewGuid(), typeof(AgentProbeException).AssemblyQualifiedName, "boom", null));
            site.Errors.Add(new ErrorSettings(Guid.NewGuid(), typeof(AgentProbeException).AssemblyQualifiedName, "other", null));
            site.Errors.Add(new ErrorSettings(Guid.NewGuid(), "NoSuchException", null, null));
            // A short name, found although some loaded assemblies have types that cannot be loaded here.
            site.Errors.Add(new ErrorSettings(Guid.NewGuid(), "HttpException", null, null));
            var settingsFile = Path.Combine(errors, BelriFenErrorDebuggerMonitor.GetSafeFileName("WebsiteSettings." + site.Name + ".bin"));
            Write(settingsFile, site);
            var statusFile = Path.Combine(errors, BelriFenErrorDebuggerMonitor.GetSafeFileName("WebsiteSettings." + site.Name + "./ROOT.status"));

            // The application id in the form IIS gives it.
            AppDomain.CurrentDomain.SetData(".appId", "/LM/W3SVC/1/ROOT");
            ErrorDebugger.MinAttemptPeriod = TimeSpan.Zero;
            var monitor = new BelriFenErrorDebuggerMonitor();
            try
            {
                monitor.Start();
                Assert.True(Agent.WaitFor(() => File.Exists(statusFile) && File.ReadAllText(statusFile).Contains("ExceptionsSeen")));
                Assert.Contains("Filter sets: 4.", File.ReadAllText(statusFile));
                Assert.True(ErrorDebugger.GetStatus().Enabled);

                ErrorDebuggerTests.Throw(new AgentProbeException("boom"));
                var attemptFile = Assert.Single(Directory.GetFiles(errors, "*.attempt"));
                var attempt = File.ReadAllText(attemptFile);
                Assert.Contains("Last attempted on", attempt);
                Assert.Contains("Last failed to diagnose", attempt);

                // The filter's period holds the next attempt back.
                var skipped = ErrorDebugger.GetStatus().ExceptionsSkippedDueToMinPeriod;
                ErrorDebuggerTests.Throw(new AgentProbeException("boom"));
                Assert.Equal(attempt, File.ReadAllText(attemptFile));
                Assert.Equal(skipped + 1, ErrorDebugger.GetStatus().ExceptionsSkippedDueToMinPeriod);

                ErrorDebuggerTests.Throw(new System.Web.HttpException("short name"));
                Assert.Single(Directory.GetFiles(errors, "*.Error.HttpException.*.attempt"));

                // Without the settings file no attempt is made.
                File.Delete(settingsFile);
                ErrorDebuggerTests.Throw(new AgentProbeException("other"));
                Assert.Equal(2, Directory.GetFiles(errors, "*.attempt").Length);
            }
            finally
            {
                monitor.Dispose();
                ErrorDebugger.MinAttemptPeriod = TimeSpan.FromHours(1);
                AppDomain.CurrentDomain.SetData(".appId", null);
            }
            Assert.False(ErrorDebugger.GetStatus().Enabled);
        }

        [Fact]
        public void IssueMonitorPublishesOnlyAFreshIssueOfTheAppPool()
        {
            var pools = Path.Combine(Agent.UseNewSystemDrive(), "AppPools");
            Environment.SetEnvironmentVariable("APP_POOL_ID", null);
            Assert.Throws<Exception>(() => IssueMonitor.Start());

            Environment.SetEnvironmentVariable("APP_POOL_ID", "TestPool");
            IssueMonitor.IssueLoadPeriod = TimeSpan.FromMilliseconds(20);
            IssueMonitor.Start();
            var issueFile = Path.Combine(pools, "TestPool.issues.bin");
            var now = DateTime.UtcNow;

            Write(issueFile, new IssueDescriptor { Name = "old-sample", CreateTime = now, SampleTime = now.AddMinutes(-2) });
            System.Threading.Thread.Sleep(300);
            var oldFile = issueFile + ".new";
            Write(oldFile, new IssueDescriptor { Name = "old-file", CreateTime = now, SampleTime = now });
            File.SetLastWriteTimeUtc(oldFile, now.AddMinutes(-2));
            File.Delete(issueFile);
            File.Move(oldFile, issueFile);
            System.Threading.Thread.Sleep(300);
            Assert.True(Monitoring.Issue == null || !Monitoring.Issue.Name.StartsWith("old-"));

            File.SetLastWriteTimeUtc(issueFile, DateTime.UtcNow);
            Assert.True(Agent.WaitFor(() => Monitoring.Issue != null && Monitoring.Issue.Name == "old-file"));
            Assert.Equal(now, Monitoring.Issue.SampleTime.ToUniversalTime(), TimeSpan.FromMilliseconds(1));
        }
    }
}
