/*
 * Checks that the performance sampler writes the process's thread-pool limits into the "BelriFen
 * Process" counters, under an instance name that ends with the process id.
 */
using System.Diagnostics;
using System.Threading;
using BelriFen.ApplicationMonitoring;
using Xunit;

namespace MonitoringTests
{
    public class PerformanceMonitoringTests
    {
        [Fact]
        public void SamplerPublishesTheThreadPoolFiguresOfTheProcess()
        {
            Agent.EnsureCounterCategory();
            PerformanceMonitoring.BeginMonitoringPerformance();
            var iterations = PerformanceMonitoring.Iterations;
            // Waiting for two more iterations, up to 5 seconds, makes sure at least one full
            // sample finished after the start.
            Assert.True(Agent.WaitFor(() => PerformanceMonitoring.Iterations >= iterations + 2, 5000));

            int maxWorkerThreads, maxIoThreads;
            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxIoThreads);
            Assert.EndsWith("_" + Process.GetCurrentProcess().Id, PerformanceMonitoring.InstanceName);
            // The final true opens the counter read-only, so the test reads the sampler's values
            // without writing them.
            Assert.Equal(maxWorkerThreads, new PerformanceCounter("BelriFen Process", "Max worker threads", PerformanceMonitoring.InstanceName, true).RawValue);
            Assert.Equal(maxIoThreads, new PerformanceCounter("BelriFen Process", "Max io threads", PerformanceMonitoring.InstanceName, true).RawValue);
            Assert.Equal(0, PerformanceMonitoring.IterationsFailed);
        }
    }
}
