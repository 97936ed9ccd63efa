using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MonitoringTests
{
    public class ExampleHostTests
    {
        [Fact]
        public void ExampleHostStartsTheLibraryWhichCapturesTheRequests()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "BelriFen.ApplicationMonitoring.csproj")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            var systemDrive = Path.Combine(Path.GetTempPath(), "example-host-" + Guid.NewGuid().ToString("N"));
            var errors = Directory.CreateDirectory(Path.Combine(systemDrive, "VelvoTro", "SentinelAgent", "Temp", "Errors")).FullName;

            var start = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(root, "example", "Site", "bin", "Host.exe") + "\" /Home/Index /Home/Fail /Home/Api")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["SYSTEMDRIVE"] = systemDrive;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            string output;
            using (var host = Process.Start(start))
            {
                var reading = host.StandardOutput.ReadToEndAsync();
                // The host returns from Main: no thread of the library keeps its process alive.
                var exited = host.WaitForExit(60000);
                if (!exited)
                {
                    host.Kill();
                }
                Assert.True(exited);
                output = reading.Result;
            }

            Assert.Contains("<h1>Hello from the example site</h1>", output);
            Assert.Contains("MVC ExampleSite.Controllers.HomeController.Index", output);
            Assert.Contains("LS_ERROR_TYPE=InvalidOperationException", output);
            Assert.Contains("System.Web: (LS:_sid=", output);
            Assert.Contains("_ecn=InvalidOperationException&#32;thrown&#32;by&#32;ExampleSite.Controllers.HomeController.Fail", output);
            Assert.Contains("LS_UID=user-42", output);
            Assert.Contains("LS_HIGHCPU_OP=ExampleSite.Controllers.HomeController.Api->Api section", output);
            Assert.DoesNotContain("Monitoring.Error", output);
            Assert.NotEmpty(Directory.GetFiles(errors, "WebsiteSettings.*.status"));
        }
    }
}
