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
		/// Each instance is left unreferenced at creation. Its finalizer reports how long it waited
		/// for the GC and the finalizer thread, which makes that time the finalizer delay.
		/// </summary>
		internal class FinalizerDetector
		{
			private System.Diagnostics.Stopwatch _timer;

			public FinalizerDetector()
			{
				System.Threading.Interlocked.Increment(ref PerformanceMonitoring.s_finalizersCreated);
				this._timer = new System.Diagnostics.Stopwatch();
				this._timer.Start();
			}

			~FinalizerDetector()
			{
				System.Threading.Interlocked.Increment(ref PerformanceMonitoring.s_finalizersDestroyed);
				try
				{
					this._timer.Stop();
				}
				finally
				{
					PerformanceMonitoring.FinalizerFinished(this._timer.ElapsedMilliseconds);
				}
			}
		}

		/// <summary>
		/// Registered with the hosting environment so that AppDomain shutdown signals the sampling
		/// loop to exit.
		/// </summary>
		internal class StopMonitoringObject : IRegisteredObject
		{
			public void Stop(bool immediate)
			{
				System.Threading.ManualResetEvent stoppingEvent = PerformanceMonitoring.s_stoppingEvent;
				if (stoppingEvent != null)
				{
					stoppingEvent.Set();
				}
				HostingEnvironment.UnregisterObject(this);
			}
		}

		public static string InstanceName { get; set; }

		private const string PerfCounterCategoryName = "BelriFen Process";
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
		private static bool s_initialGcCollectPerformed;
		private static Stopwatch s_gcCollectTimer = new Stopwatch();
		public static int Iterations { get; private set; }
		public static int IterationsFailed { get; private set; }
		public static DateTime LastErrorTime { get; private set; }
		public static Exception LastError { get; private set; }

		private static Dictionary<string, PerformanceCounter> s_counters;

		public static void BeginMonitoringPerformance()
		{
			// Unlocked fast path. The flag is re-checked under s_initLock before a thread is
			// started.
			if (PerformanceMonitoring.s_inited)
			{
				return;
			}
			object lockFlag = PerformanceMonitoring.s_initLock;
			Monitor.Enter(lockFlag);
			try
			{
				if (!PerformanceMonitoring.s_inited)
				{
					Process currentProcess = Process.GetCurrentProcess();
					string mutexName = "BelriFen.ApplicationMonitoring.PerformanceMonitoring:" + currentProcess.ProcessName + ":" + currentProcess.Id;
					PerformanceMonitoring.InstanceName = string.Format("{0}_{1}", PerformanceMonitoring.CleanInstanceName(currentProcess.ProcessName), currentProcess.Id);
					bool ok = false;
					try
					{
						// Set before the thread starts so concurrent callers return at once. The
						// thread clears it on exit, which allows monitoring to be restarted later.
						PerformanceMonitoring.s_inited = true;
						Thread thread = new Thread(() =>
						{
							bool ownsMutex = false;
							RuntimeHelpers.PrepareConstrainedRegions();
							try
							{
								// The process-wide named mutex lets only one AppDomain in the
								// process publish counters. Another domain tries for about 10
								// seconds (100 tries of 100 ms), then its thread exits without
								// monitoring.
								for (int i = 0; i < 100; i++)
								{
									PerformanceMonitoring.s_mutex = new Mutex(true, mutexName, out ownsMutex);
									if (ownsMutex)
									{
										break;
									}
									PerformanceMonitoring.s_mutex.Close();
									Thread.Sleep(100);
								}
								if (ownsMutex)
								{
									PerformanceMonitoring.Initialize();
									PerformanceMonitoring.OnMonitorPerformance();
								}
							}
							finally
							{
								try
								{
									if (ownsMutex && PerformanceMonitoring.s_mutex != null)
									{
										try
										{
											PerformanceMonitoring.s_mutex.ReleaseMutex();
										}
										finally
										{
											PerformanceMonitoring.s_mutex.Close();
										}
									}
								}
								finally
								{
									PerformanceMonitoring.s_mutex = null;
									PerformanceMonitoring.s_inited = false;
									PerformanceMonitoring.s_monitoringThread = null;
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
						if (!ok)
						{
							PerformanceMonitoring.s_mutex = null;
							PerformanceMonitoring.s_inited = false;
							PerformanceMonitoring.s_monitoringThread = null;
						}
					}
				}
			}
			finally
			{
				Monitor.Exit(lockFlag);
			}
		}

		private static void Initialize()
		{
			PerformanceMonitoring.s_lastFinalizerDelayMs = 0L;
			PerformanceMonitoring.s_lastThreadPoolDelayMs = 0L;
			PerformanceMonitoring.s_stoppingEvent = new ManualResetEvent(false);
			if (HostingEnvironment.IsHosted)
			{
				HostingEnvironment.RegisterObject(new PerformanceMonitoring.StopMonitoringObject());
			}
			PerformanceMonitoring.InitializePerformanceCounters();
		}

		private static void OnMonitorPerformance()
		{
			do
			{
				PerformanceMonitoring.Iterations++;
				try
				{
					PerformanceMonitoring.OnMonitorPerformanceIteration();
				}
				catch (Exception err)
				{
					PerformanceMonitoring.IterationsFailed++;
					PerformanceMonitoring.LastError = err;
					PerformanceMonitoring.LastErrorTime = DateTime.Now;
				}
			}
			while (!PerformanceMonitoring.s_stoppingEvent.WaitOne(1000));
		}

		private static void OnMonitorPerformanceIteration()
		{
			// Forces one collection on the first iteration, then at most one every 5 minutes.
			PerformanceMonitoring.PerformGCCollectIfNeeded(!PerformanceMonitoring.s_initialGcCollectPerformed);
			PerformanceMonitoring.MeasureFinalizerDelayNotThreadSafe();
			PerformanceMonitoring.MeasureThreadPoolDelayNotThreadSafe();
			int minWorkerThreads;
			int minIoThreads;
			ThreadPool.GetMinThreads(out minWorkerThreads, out minIoThreads);
			int maxWorkerThreads;
			int maxIoThreads;
			ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxIoThreads);
			int availableWorkerThreads;
			int availableIoThreads;
			ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableIoThreads);
			// Busy threads are max minus available, clamped at zero.
			int busyWorkerThreads = Math.Max(0, maxWorkerThreads - availableWorkerThreads);
			int busyIoThreads = Math.Max(0, maxIoThreads - availableIoThreads);
			long finalizerDelayMs = PerformanceMonitoring.s_lastFinalizerDelayMs;
			long finalizerCurrentDelay = PerformanceMonitoring.s_finalizerTimer.ElapsedMilliseconds;
			// A finalizer still pending is reported with its running wait when that exceeds the
			// last completed delay. The thread-pool delay below follows the same rule.
			if (finalizerCurrentDelay > finalizerDelayMs)
			{
				finalizerDelayMs = finalizerCurrentDelay;
			}
			long workItemDelayMs = PerformanceMonitoring.s_lastThreadPoolDelayMs;
			long threadPoolCurrentDelay = PerformanceMonitoring.s_threadPoolTimer.ElapsedMilliseconds;
			if (threadPoolCurrentDelay > workItemDelayMs)
			{
				workItemDelayMs = threadPoolCurrentDelay;
			}
			PerformanceMonitoring.TryMakeSureInstancePublished();
			PerformanceMonitoring.UpdateCounter("Min worker threads", (long)minWorkerThreads);
			PerformanceMonitoring.UpdateCounter("Min io threads", (long)minIoThreads);
			PerformanceMonitoring.UpdateCounter("Max worker threads", (long)maxWorkerThreads);
			PerformanceMonitoring.UpdateCounter("Max io threads", (long)maxIoThreads);
			PerformanceMonitoring.UpdateCounter("Active worker threads", (long)busyWorkerThreads);
			PerformanceMonitoring.UpdateCounter("Active io threads", (long)busyIoThreads);
			PerformanceMonitoring.UpdateCounter("Thread pool delay", workItemDelayMs);
			PerformanceMonitoring.UpdateCounter("Finalizer delay", finalizerDelayMs);
		}

		private static void PerformGCCollectIfNeeded(bool force)
		{
			if (PerformanceMonitoring.s_gcCollectTimer.ElapsedMilliseconds > 300000L | force)
			{
				GC.Collect();
				PerformanceMonitoring.s_initialGcCollectPerformed = true;
				PerformanceMonitoring.s_gcCollectTimer.Reset();
				PerformanceMonitoring.s_gcCollectTimer.Start();
			}
		}

		/// <summary>
		/// Re-creates the counters when the instance is missing or the check throws, at most once a
		/// minute.
		/// </summary>
		private static void TryMakeSureInstancePublished(bool force = false)
		{
			if (PerformanceMonitoring.s_instanceCheckTimer.ElapsedMilliseconds > 60000L | force)
			{
				bool exists = false;
				try
				{
					try
					{
						// The flag is true when the instance does not exist, despite its name.
						if (!PerformanceCounterCategory.InstanceExists(PerformanceMonitoring.InstanceName, "BelriFen Process"))
						{
							exists = true;
						}
					}
					catch (Exception)
					{
						exists = true;
					}
					if (exists)
					{
						PerformanceMonitoring.InitializePerformanceCounters();
					}
				}
				catch (Exception)
				{
				}
				PerformanceMonitoring.s_instanceCheckTimer.Reset();
				PerformanceMonitoring.s_instanceCheckTimer.Start();
			}
		}

		private static void InitializePerformanceCounters()
		{
			if (PerformanceMonitoring.s_counters != null)
			{
				foreach (PerformanceCounter counter in PerformanceMonitoring.s_counters.Values)
				{
					counter.Dispose();
				}
			}
			PerformanceMonitoring.s_counters = new Dictionary<string, PerformanceCounter>();
			string[] array = PerformanceMonitoring.s_counterNames;
			for (int i = 0; i < array.Length; i++)
			{
				string counterName = array[i];
				PerformanceMonitoring.AddCounter(counterName);
			}
			PerformanceMonitoring.s_instanceCheckTimer.Reset();
			PerformanceMonitoring.s_instanceCheckTimer.Start();
		}

		private static PerformanceCounter GetCounter(string name)
		{
			PerformanceCounter result = null;
			if (PerformanceMonitoring.s_counters.TryGetValue(name, out result))
			{
				return result;
			}
			return null;
		}

		private static void UpdateCounter(string name, long value)
		{
			PerformanceCounter counter = PerformanceMonitoring.GetCounter(name);
			if (counter != null)
			{
				counter.RawValue = value;
			}
		}

		private static void AddCounter(string name)
		{
			PerformanceCounter newCounter = new PerformanceCounter
			{
				CategoryName = "BelriFen Process",
				CounterName = name,
				InstanceName = PerformanceMonitoring.InstanceName,
				ReadOnly = false,
				InstanceLifetime = PerformanceCounterInstanceLifetime.Process
			};
			PerformanceMonitoring.s_counters.Add(name, newCounter);
		}

		private static string CleanInstanceName(string name)
		{
			return name.Replace('/', '-').Replace('\\', '-').Replace('(', '-').Replace(')', '-').Replace('#', '-');
		}

		private static void MeasureFinalizerDelayNotThreadSafe()
		{
			bool createFinalizerDetect = false;
			object lockFlag = PerformanceMonitoring.s_lightweightLock;
			Monitor.Enter(lockFlag);
			try
			{
				// Only one detector is outstanding at a time, because the running timer marks that
				// one is pending.
				if (PerformanceMonitoring.s_finalizerTimer.IsRunning)
				{
					long currentDelay = PerformanceMonitoring.s_finalizerTimer.ElapsedMilliseconds;
					if (currentDelay > PerformanceMonitoring.s_lastFinalizerDelayMs)
					{
						PerformanceMonitoring.s_lastFinalizerDelayMs = currentDelay;
					}
				}
				else
				{
					createFinalizerDetect = true;
				}
			}
			finally
			{
				Monitor.Exit(lockFlag);
			}
			if (createFinalizerDetect)
			{
				// Started outside the lock, so the finalizer's Reset can race this Start.
				PerformanceMonitoring.s_finalizerTimer.Start();
				new PerformanceMonitoring.FinalizerDetector();
			}
		}

		private static void FinalizerFinished(long elapsedMilliseconds)
		{
			object lockFlag = PerformanceMonitoring.s_lightweightLock;
			Monitor.Enter(lockFlag);
			try
			{
				// Reset stops the timer, which lets the next iteration create a new detector.
				PerformanceMonitoring.s_finalizerTimer.Reset();
				PerformanceMonitoring.s_lastFinalizerDelayMs = elapsedMilliseconds;
			}
			finally
			{
				Monitor.Exit(lockFlag);
			}
		}

		private static void MeasureThreadPoolDelayNotThreadSafe()
		{
			bool queue = false;
			object lockFlag = PerformanceMonitoring.s_lightweightLock;
			Monitor.Enter(lockFlag);
			try
			{
				if (PerformanceMonitoring.s_threadPoolTimer.IsRunning)
				{
					long currentDelay = PerformanceMonitoring.s_threadPoolTimer.ElapsedMilliseconds;
					if (currentDelay > PerformanceMonitoring.s_lastThreadPoolDelayMs)
					{
						PerformanceMonitoring.s_lastThreadPoolDelayMs = currentDelay;
					}
				}
				else
				{
					queue = true;
				}
			}
			finally
			{
				Monitor.Exit(lockFlag);
			}
			if (queue)
			{
				// A new probe work item is queued only when none is pending. Its queue wait
				// becomes the thread-pool delay.
				PerformanceMonitoring.s_threadPoolTimer.Start();
				Interlocked.Increment(ref PerformanceMonitoring.s_threadCallbacksCreated);
				ThreadPool.QueueUserWorkItem(new WaitCallback(PerformanceMonitoring.OnThreadPoolWorkitemFinished));
			}
		}

		private static void OnThreadPoolWorkitemFinished(object state)
		{
			object lockFlag = PerformanceMonitoring.s_lightweightLock;
			Monitor.Enter(lockFlag);
			try
			{
				Interlocked.Increment(ref PerformanceMonitoring.s_threadCallbacksMade);
				PerformanceMonitoring.s_threadPoolTimer.Stop();
				PerformanceMonitoring.s_lastThreadPoolDelayMs = PerformanceMonitoring.s_threadPoolTimer.ElapsedMilliseconds;
				PerformanceMonitoring.s_threadPoolTimer.Reset();
				Interlocked.Increment(ref PerformanceMonitoring.s_threadCallbacksFinished);
			}
			finally
			{
				Monitor.Exit(lockFlag);
			}
		}
	}
}
