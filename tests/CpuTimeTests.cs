using System;
using System.Diagnostics;
using BelriFen.ApplicationMonitoring;
using BelriFen.ApplicationMonitoring.Tracking;
using BelriFen.ApplicationMonitoring.Util;
using Xunit;

namespace MonitoringTests
{
    public class CpuTimeTests
    {
        private static void Spin(int milliseconds)
        {
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < milliseconds)
            {
            }
        }

        [Fact]
        public void CpuTimeDetailMeasuresTheThreadsCpuTime()
        {
            using (var tracker = new Tracker("cpu", TrackingDetail.CpuTime))
            using (var plain = new Tracker("plain"))
            {
                Spin(30);
                Assert.True(tracker.CpuDuration > 0);
                Assert.Null(plain.CpuDuration);
            }
        }

        [Fact]
        public void CpuStopwatchStopsAndRefusesReadsBeforeStart()
        {
            var stopwatch = new CpuStopwatch();
            Assert.Throws<InvalidOperationException>(() => stopwatch.ElapsedCpuCycles);
            Assert.Throws<InvalidOperationException>(() => stopwatch.Stop());

            stopwatch.Start();
            Spin(20);
            var running = stopwatch.ElapsedCpuCycles;
            Spin(20);
            stopwatch.Stop();
            var stopped = stopwatch.ElapsedCpuCycles;
            Spin(20);
            Assert.True(stopped > running);
            Assert.Equal(stopped, stopwatch.ElapsedCpuCycles);

            // Started again without Reset, it runs from the new start.
            stopwatch.Start();
            Assert.InRange(stopwatch.ElapsedCpuCycles, 0UL, stopped);

            stopwatch.Reset();
            Assert.Throws<InvalidOperationException>(() => stopwatch.ElapsedCpuCycles);
        }
    }
}
