using BelriFen.ApplicationMonitoring;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BelriFen.ApplicationMonitoring.Util
{
    /// <summary>
    /// Measures CPU cycles of the thread that created it. The handle from GetCurrentThread refers
    /// to whichever thread is calling, so Start, Stop and reads need to happen on that same thread.
    /// </summary>
    public class CpuStopwatch
    {
        private IntPtr _threadHandle;
        private ulong? _startingThreadCycles;
        private ulong? _endingThreadCycles;

        /// <summary>
        /// Creates a new CpuStopwatch
        /// </summary>
        public CpuStopwatch()
        {
            _threadHandle = Interop.GetCurrentThread();
        }

        /// <summary>
        /// Gets the elapsed CPU cycles of a thread.
        /// </summary>
        public ulong ElapsedCpuCycles
        {
            get
            {
                if (_startingThreadCycles.HasValue)
                {
                    ulong currCycles = 0;

                    if (_endingThreadCycles.HasValue)
                    {
                        currCycles = _endingThreadCycles.Value;
                    }
                    else
                    {
                        currCycles = GetCurrentThreadCpuCycles();
                    }

                    // Under the rule above this should not happen; it refuses instead of letting
                    // the unsigned subtraction wrap around to a huge value.
                    if (currCycles < _startingThreadCycles.Value)
                    {
                        throw new ArithmeticException("Current cycles cannot be less than starting cycles");
                    }

                    return currCycles - _startingThreadCycles.Value;
                }
                else
                {
                    throw new InvalidOperationException("Not started");
                }
            }
        }

        /// <summary>
        /// Records a starting timestamp. A stopwatch started again runs from this point until the next Stop.
        /// </summary>
        public void Start()
        {
            _endingThreadCycles = null;
            _startingThreadCycles = GetCurrentThreadCpuCycles();
        }

        /// <summary>
        /// Records an ending timestamp. After this call, ElapsedCpuCycles is measured up to this point.
        /// </summary>
        public void Stop()
        {
            if (!_startingThreadCycles.HasValue)
            {
                throw new InvalidOperationException("Not started");
            }

            // Calling Stop again moves the end point forward; it does not fail.
            _endingThreadCycles = GetCurrentThreadCpuCycles();
        }

        /// <summary>
        /// Resets the starting and stopping timestamps.
        /// </summary>
        public void Reset()
        {
            _startingThreadCycles = null;
            _endingThreadCycles = null;
        }

        private ulong GetCurrentThreadCpuCycles()
        {
            ulong cycleTime = 0;

            if (!Interop.QueryThreadCycleTime(_threadHandle, out cycleTime))
            {
                ThrowLastError("QueryThreadCycleTime");
            }

            return cycleTime;
        }

        private void ThrowLastError(string function)
        {
            // This must be read straight after the failed call, before anything else can overwrite
            // the thread's last error.
            int hr = Marshal.GetLastWin32Error();

            throw new Win32Exception(string.Format("The call to {0} failed with last error 0x{1:x8}", function, hr));
        }
    }
}
