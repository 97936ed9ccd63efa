/*
 * Starts one sampler thread per process, guarded by a named mutex built from the process name and
 * id. Once a second it writes thread-pool limits, busy thread counts and two latency probes into
 * performance counters. Finalizer delay is timed from creating an object with a finalizer until
 * that finalizer runs, and thread-pool delay from queuing a work item until it executes. Both
 * probes share s_lightweightLock with the sampler. Under ASP.NET hosting, StopMonitoringObject
 * sets the stopping event to end the loop, and the thread's finally resets s_inited so
 * BeginMonitoringPerformance can start again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Hosting;

namespace BelriFen.ApplicationMonitoring
{
	/// <summary>
	/// Runs one background sampler per process, which publishes thread-pool and finalizer figures
	/// every second as performance counters of the "BelriFen Process" category.
	/// </summary>
	public static class PerformanceMonitoring
	{
		/// <summary>
		/// Each instance is created and dropped at once. Its finalizer passes the time since
		/// construction to FinalizerFinished, which resets the shared timer so the next iteration
		/// creates a new probe.
		/// </summary>
		internal class FinalizerDetector
		{
			private Stopwatch _timer;

			public FinalizerDetector()
			{
				Interlocked.Increment(ref s_finalizersCreated);
				this._timer = new Stopwatch();
				this._timer.Start();
			}

			~FinalizerDetector()
			{
				Interlocked.Increment(ref s_finalizersDestroyed);
				try
				{
					this._timer.Stop();
				}
				finally
				{
					FinalizerFinished(this._timer.ElapsedMilliseconds);
				}
			}
		}

		/// <summary>
		/// On hosting shutdown, Stop signals the sampling loop to exit and unregisters this object.
		/// </summary>
		internal class StopMonitoringObject : IRegisteredObject
		{
			public void Stop(bool immediate)
			{
				ManualResetEvent stoppingEvent = s_stoppingEvent;
				if (stoppingEvent != null)
				{
					stoppingEvent.Set();
				}
				HostingEnvironment.UnregisterObject(this);
			}
		}

		public static string InstanceName { get; set; }

		private const string PerfCounterCategoryName = "BelriFen Process";
		/// <summary>
		/// Each name becomes one counter of the category under InstanceName when
		/// InitializePerformanceCounters runs.
		/// </summary>
		private static readonly string[] s_counterNames = new string[]
		{
			"Transactions",
			"Transactions/sec",
			"Work product",
			"Work product/sec",
			"Min worker threads",
			"Max worker threads",
			"Active worker threads",
			"Min io threads",
			"Max io threads",
			"Active io threads",
			"Thread pool delay",
			"Finalizer delay"
		};
		/// <summary>
		/// Checked without the lock as a fast path, then rechecked under s_initLock.
		/// </summary>
		private static bool s_inited;
		private static object s_initLock = new object();
		private static object s_lightweightLock = new object();
		private static Mutex s_mutex;
		private static Thread s_monitoringThread;
		private static ManualResetEvent s_stoppingEvent;
		private static Stopwatch s_finalizerTimer = new Stopwatch();
		private static long s_lastFinalizerDelayMs;
		private static long s_finalizersCreated;
		private static long s_finalizersDestroyed;
		private static Stopwatch s_threadPoolTimer = new Stopwatch();
		private static long s_lastThreadPoolDelayMs;
		private static long s_threadCallbacksCreated;
		private static long s_threadCallbacksMade;
		private static long s_threadCallbacksFinished;
		private static Stopwatch s_instanceCheckTimer = new Stopwatch();
		/// <summary>
		/// False until the first iteration, which forces a GC.Collect.
		/// </summary>
		private static bool s_initialGcCollectPerformed;
		private static Stopwatch s_gcCollectTimer = new Stopwatch();
		public static int Iterations { get; private set; }
		public static int IterationsFailed { get; private set; }
		public static DateTime LastErrorTime { get; private set; }
		public static Exception LastError { get; private set; }

		private static Dictionary<string, PerformanceCounter> s_counters;

		public static void BeginMonitoringPerformance()
		{
			if (s_inited)
			{
				return;
			}
			lock (s_initLock)
			{
				if (!s_inited)
				{
					Process currentProcess = Process.GetCurrentProcess();
					// The mutex name includes the process id, so AppDomains in the same process
					// compete for one sampler.
					string mutexName = "BelriFen.ApplicationMonitoring.PerformanceMonitoring:" + currentProcess.ProcessName + ":" + currentProcess.Id;
					InstanceName = string.Format("{0}_{1}", CleanInstanceName(currentProcess.ProcessName), currentProcess.Id);
					bool ok = false;
					try
					{
						// Set before the thread starts, so concurrent callers return early.
						s_inited = true;
						// The thread gets a 1 MB maximum stack size. It tries up to 100 times, 100
						// ms apart (about 10 s), to own the mutex; if it never does, it exits
						// without sampling.
						Thread thread = new Thread(() =>
						{
							bool ownsMutex = false;
							RuntimeHelpers.PrepareConstrainedRegions();
							try
							{
								for (int i = 0; i < 100; i++)
								{
									// ownsMutex reports whether this call acquired the mutex; a
									// non-owning handle is closed before the retry.
									s_mutex = new Mutex(true, mutexName, out ownsMutex);
									if (ownsMutex)
									{
										break;
									}
									s_mutex.Close();
									Thread.Sleep(100);
								}
								if (ownsMutex)
								{
									Initialize();
									OnMonitorPerformance();
								}
							}
							finally
							{
								try
								{
									if (ownsMutex && s_mutex != null)
									{
										try
										{
											s_mutex.ReleaseMutex();
										}
										finally
										{
											s_mutex.Close();
										}
									}
								}
								finally
								{
									// Reset after stop or failure, so a later
									// BeginMonitoringPerformance can start a new sampler.
									s_mutex = null;
									s_inited = false;
									s_monitoringThread = null;
								}
							}
						}, 1048576);
						// A background thread, so that the sampler never keeps the process alive.
						thread.IsBackground = true;
						thread.Start();
						ok = true;
					}
					finally
					{
						// If creating or starting the thread threw, the state is reset so the next
						// call retries.
						if (!ok)
						{
							s_mutex = null;
							s_inited = false;
							s_monitoringThread = null;
						}
					}
				}
			}
		}

		private static void Initialize()
		{
			s_lastFinalizerDelayMs = 0L;
			s_lastThreadPoolDelayMs = 0L;
			// The event is created before registration, so Stop finds an event to set;
			// registration happens only when hosted.
			s_stoppingEvent = new ManualResetEvent(false);
			if (HostingEnvironment.IsHosted)
			{
				HostingEnvironment.RegisterObject(new StopMonitoringObject());
			}
			InitializePerformanceCounters();
		}

		private static void OnMonitorPerformance()
		{
			// WaitOne(1000) waits up to one second and returns true once the stopping event is
			// set, which ends the loop.
			do
			{
				// Failed iterations are counted too; the error is kept in LastError and the loop
				// continues.
				Iterations++;
				try
				{
					OnMonitorPerformanceIteration();
				}
				catch (Exception err)
				{
					IterationsFailed++;
					LastError = err;
					LastErrorTime = DateTime.Now;
				}
			}
			while (!s_stoppingEvent.WaitOne(1000));
		}

		private static void OnMonitorPerformanceIteration()
		{
			// Forces a collection on the first iteration, then once every five minutes.
			PerformGCCollectIfNeeded(!s_initialGcCollectPerformed);
			MeasureFinalizerDelayNotThreadSafe();
			MeasureThreadPoolDelayNotThreadSafe();
			int minWorkerThreads;
			int minIoThreads;
			ThreadPool.GetMinThreads(out minWorkerThreads, out minIoThreads);
			int maxWorkerThreads;
			int maxIoThreads;
			ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxIoThreads);
			int availableWorkerThreads;
			int availableIoThreads;
			ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableIoThreads);
			// Busy threads are max minus available, clamped at 0; for example, max 1000 and
			// available 990 give 10.
			int busyWorkerThreads = Math.Max(0, maxWorkerThreads - availableWorkerThreads);
			int busyIoThreads = Math.Max(0, maxIoThreads - availableIoThreads);
			// The reported delay is the larger of the last finished probe and the time a pending
			// probe has waited. For example, a last delay of 5 ms and a pending probe at 3000 ms
			// report 3000, so a stalled finalizer shows a growing value.
			long finalizerDelayMs = s_lastFinalizerDelayMs;
			long finalizerCurrentDelay = s_finalizerTimer.ElapsedMilliseconds;
			if (finalizerCurrentDelay > finalizerDelayMs)
			{
				finalizerDelayMs = finalizerCurrentDelay;
			}
			long workItemDelayMs = s_lastThreadPoolDelayMs;
			long threadPoolCurrentDelay = s_threadPoolTimer.ElapsedMilliseconds;
			if (threadPoolCurrentDelay > workItemDelayMs)
			{
				workItemDelayMs = threadPoolCurrentDelay;
			}
			// Runs before the updates so that a missing instance is recreated first.
			TryMakeSureInstancePublished();
			UpdateCounter("Min worker threads", minWorkerThreads);
			UpdateCounter("Min io threads", minIoThreads);
			UpdateCounter("Max worker threads", maxWorkerThreads);
			UpdateCounter("Max io threads", maxIoThreads);
			UpdateCounter("Active worker threads", busyWorkerThreads);
			UpdateCounter("Active io threads", busyIoThreads);
			UpdateCounter("Thread pool delay", workItemDelayMs);
			UpdateCounter("Finalizer delay", finalizerDelayMs);
		}

		private static void PerformGCCollectIfNeeded(bool force)
		{
			// The timer starts stopped with 0 elapsed, so the first collection relies on force.
			if (s_gcCollectTimer.ElapsedMilliseconds > 300000L || force)
			{
				GC.Collect();
				s_initialGcCollectPerformed = true;
				s_gcCollectTimer.Reset();
				s_gcCollectTimer.Start();
			}
		}

		private static void TryMakeSureInstancePublished(bool force = false)
		{
			// Runs at most once a minute. A failed check counts as a missing instance, errors from
			// recreation are swallowed, and the timer restarts either way.
			if (s_instanceCheckTimer.ElapsedMilliseconds > 60000L || force)
			{
				bool recreate = false;
				try
				{
					try
					{
						if (!PerformanceCounterCategory.InstanceExists(InstanceName, PerfCounterCategoryName))
						{
							recreate = true;
						}
					}
					catch (Exception)
					{
						recreate = true;
					}
					if (recreate)
					{
						InitializePerformanceCounters();
					}
				}
				catch (Exception)
				{
				}
				s_instanceCheckTimer.Reset();
				s_instanceCheckTimer.Start();
			}
		}

		private static void InitializePerformanceCounters()
		{
			// Old counters are disposed before the dictionary is replaced.
			if (s_counters != null)
			{
				foreach (PerformanceCounter counter in s_counters.Values)
				{
					counter.Dispose();
				}
			}
			s_counters = new Dictionary<string, PerformanceCounter>();
			foreach (string counterName in s_counterNames)
			{
				AddCounter(counterName);
			}
			s_instanceCheckTimer.Reset();
			s_instanceCheckTimer.Start();
		}

		/// <summary>
		/// Returns null for an unknown name, which UpdateCounter skips.
		/// </summary>
		private static PerformanceCounter GetCounter(string name)
		{
			PerformanceCounter result = null;
			if (s_counters.TryGetValue(name, out result))
			{
				return result;
			}
			return null;
		}

		private static void UpdateCounter(string name, long value)
		{
			PerformanceCounter counter = GetCounter(name);
			if (counter != null)
			{
				counter.RawValue = value;
			}
		}

		/// <summary>
		/// Each counter is writable and its instance lives only as long as the process.
		/// </summary>
		private static void AddCounter(string name)
		{
			PerformanceCounter newCounter = new PerformanceCounter
			{
				CategoryName = PerfCounterCategoryName,
				CounterName = name,
				InstanceName = PerformanceMonitoring.InstanceName,
				ReadOnly = false,
				InstanceLifetime = PerformanceCounterInstanceLifetime.Process
			};
			s_counters.Add(name, newCounter);
		}

		private static string CleanInstanceName(string name)
		{
			// Replaces characters that are not allowed in instance names; for example, "app(1)#2"
			// becomes "app-1--2".
			return name.Replace('/', '-').Replace('\\', '-').Replace('(', '-').Replace(')', '-').Replace('#', '-');
		}

		/// <summary>
		/// A running timer means a probe is pending, and its wait so far raises the last delay.
		/// Otherwise the timer starts and a new unreferenced probe is created, whose finalizer can
		/// run after a collection.
		/// </summary>
		private static void MeasureFinalizerDelayNotThreadSafe()
		{
			bool createFinalizerDetect = false;
			lock (s_lightweightLock)
			{
				if (s_finalizerTimer.IsRunning)
				{
					long currentDelay = s_finalizerTimer.ElapsedMilliseconds;
					if (currentDelay > s_lastFinalizerDelayMs)
					{
						s_lastFinalizerDelayMs = currentDelay;
					}
				}
				else
				{
					createFinalizerDetect = true;
				}
			}
			if (createFinalizerDetect)
			{
				s_finalizerTimer.Start();
				new FinalizerDetector();
			}
		}

		/// <summary>
		/// Called from the finalizer; Reset stops and zeroes the timer, which lets the next sample
		/// start a new probe.
		/// </summary>
		private static void FinalizerFinished(long elapsedMilliseconds)
		{
			lock (s_lightweightLock)
			{
				s_finalizerTimer.Reset();
				s_lastFinalizerDelayMs = elapsedMilliseconds;
			}
		}

		/// <summary>
		/// Same scheme as the finalizer probe: a running timer means a queued work item has not run
		/// yet; otherwise one is queued.
		/// </summary>
		private static void MeasureThreadPoolDelayNotThreadSafe()
		{
			bool queue = false;
			lock (s_lightweightLock)
			{
				if (s_threadPoolTimer.IsRunning)
				{
					long currentDelay = s_threadPoolTimer.ElapsedMilliseconds;
					if (currentDelay > s_lastThreadPoolDelayMs)
					{
						s_lastThreadPoolDelayMs = currentDelay;
					}
				}
				else
				{
					queue = true;
				}
			}
			if (queue)
			{
				s_threadPoolTimer.Start();
				Interlocked.Increment(ref s_threadCallbacksCreated);
				ThreadPool.QueueUserWorkItem(new WaitCallback(OnThreadPoolWorkitemFinished));
			}
		}

		/// <summary>
		/// Runs on a pool thread; the elapsed time at this point is the queue delay, and Reset lets
		/// the next iteration queue another item.
		/// </summary>
		private static void OnThreadPoolWorkitemFinished(object state)
		{
			lock (s_lightweightLock)
			{
				Interlocked.Increment(ref s_threadCallbacksMade);
				s_threadPoolTimer.Stop();
				s_lastThreadPoolDelayMs = s_threadPoolTimer.ElapsedMilliseconds;
				s_threadPoolTimer.Reset();
				Interlocked.Increment(ref s_threadCallbacksFinished);
			}
		}
	}
}
