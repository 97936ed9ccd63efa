using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BelriFen.ApplicationMonitoring.Tracking;
using BelriFen.ApplicationMonitoring.Util;

namespace BelriFen.ApplicationMonitoring
{
    /// <summary>
    /// A class for tracking a section of code.
    /// </summary>
    /// <see cref="Tracker.DefaultDetail"/>
    /// <see cref="Tracker.Enable"/>
    /// <seealso cref="Monitoring.Target"/>
    public class Tracker : IDisposable
    {
        #region Private Vars

        /// <summary>
        /// One current tracker per thread; starting pushes onto it and stopping pops back to the
        /// parent, so trackers on a thread must be disposed in reverse order of creation.
        /// </summary>
        [ThreadStatic]
        private static Tracker s_currentAction;
        private Stopwatch _timer;
        private CpuStopwatch _cpuTimer;
        private bool _enabled;
        private Dictionary<string, string> _properties;

        /// <summary>
        /// Count of frames left out before _stackTrace begins; a child tracker uses it to line up
        /// its own frames with this parent's.
        /// </summary>
        private int _stackTraceFramesSkipped;
        private string[] _stackTrace;

        #endregion

        #region Constructors

        /// <summary>
        /// A static initializer so that DefaultSettings is never null when a constructor first
        /// runs, even before any configuration.
        /// </summary>
        static Tracker()
        {
            // Make sure not set to null.
            DefaultSettings = new TrackingSettings();
        }

        /// <summary>
        /// Creates and starts a new tracker.
        /// </summary>
        /// <param name="operationName">Name of operation being tracked. This becomes the operationId.</param>
        public Tracker(string operationName) : this(null, operationName)
        {
            // This constructor is intentionally left blank.
        }

        /// <summary>
        /// Creates and starts a new tracker.
        /// </summary>
        /// <param name="operationName">Name of operation being tracked. This becomes the operationId.</param>
        /// <param name="detail">Details to collect about this track call.</param>
        public Tracker(string operationName, TrackingDetail detail) : this(null, operationName, detail)
        {
            // This constructor is intentionally left blank.
        }

        /// <summary>
        /// Creates and starts a new tracker.
        /// </summary>
        /// <param name="operationName">Name of operation being tracked. This becomes the operationId.</param>
        /// <param name="operationType">The user-defined type of the operation</param>
        public Tracker(string operationType, string operationName) : this(operationType, operationName, DefaultDetail)
        {
            // This constructor is intentionally left blank.
        }

        /// <summary>
        /// Creates and starts a new tracker.
        /// </summary>
        /// <param name="operationType">The user-defined type of the operation</param>
        /// <param name="operationName">Name of operation being tracked. This becomes the operationId.</param>
        /// <param name="message">Message associated with the operation.</param>
        public Tracker(string operationType, string operationName, string message) : this(operationType, operationName, DefaultDetail, (TrackingSettings)null, message)
        {
            // This constructor is intentionally left blank.
        }

        /// <summary>
        /// Creates and starts a new tracker.
        /// </summary>
        /// <param name="operationType">The user-defined type of the operation</param>
        /// <param name="operationName">Name of operation being tracked. This becomes the operationId.</param>
        /// <param name="message">Message associated with the operation.</param>
        /// <param name="args">Args to message</param>
        public Tracker(string operationType, string operationName, string message, params object[] args) : this(operationType, operationName, DefaultDetail, message, args)
        {
            // This constructor is intentionally left blank.
        }

        /// <summary>
        /// Creates and starts a new tracker.
        /// </summary>
        /// <param name="operationType">The user-defined type of the operation</param>
        /// <param name="operationName">Name of operation being tracked. This becomes the operationId.</param>
        /// <param name="detail">Details to collect about this track call.</param>
        public Tracker(string operationType, string operationName, TrackingDetail detail) : this(operationType, operationName, detail, null)
        {
            // This constructor is intentionally left blank.
        }

        /// <summary>
        /// Creates and starts a new tracker.
        /// </summary>
        /// <param name="operationType">The user-defined type of the operation</param>
        /// <param name="operationName">Name of operation being tracked. This becomes the operationId.</param>
        /// <param name="detail">Details to collect about this track call.</param>
        /// <param name="message">Message associated with the operation.</param>
        /// <param name="args">Args to message</param>
        public Tracker(string operationType, string operationName, TrackingDetail detail, string message, params object[] args) : this(operationType, operationName, detail, (TrackingSettings)null, message == null ? null : string.Format(message, args))
        {
            // This constructor is intentionally left blank.
        }

        /// <summary>
        /// Creates and starts a new tracker.
        /// </summary>
        /// <param name="operationType">The user-defined type of the operation</param>
        /// <param name="operationName">Name of operation being tracked. This becomes the operationId.</param>
        /// <param name="detail">Details to collect about this track call.</param>
        /// <param name="settings">Additional settings</param>
        /// <param name="message">Message</param>
        public Tracker(string operationType, string operationName, TrackingDetail detail, TrackingSettings settings, string message)
        {
            this.OperationType = operationType;
            // An empty or null name is stored as "<noname>", so Name is never null or empty.
            this.Name = !String.IsNullOrEmpty(operationName) ? operationName : "<noname>";
            this.Detail = detail;
            this.OperationId = Guid.NewGuid();
            _timer = new Stopwatch();
            this.Message = message;
            // Start runs inside the constructor, so timing begins on creation; settings passed as
            // null fall back to DefaultSettings.
            Start(settings ?? DefaultSettings);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// User-defined type of the operation being tracked.
        /// </summary>
        public string OperationType { get; private set; }

        /// <summary>
        /// Name of operation being tracked.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Message associated with the operation.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Tracking id of this operation.
        /// </summary>
        public Guid OperationId { get; private set; }

        /// <summary>
        /// Date/time this operation started
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Date/time this operation ended
        /// </summary>
        public DateTime? EndTime { get; private set; }

        /// <summary>
        /// Duration of the operation.
        /// </summary>
        public long Duration
        {
            // Keeps growing until Stop; once the tracker is disposed it stays fixed.
            get { return _timer.ElapsedMilliseconds; }
        }

        /// <summary>
        /// CPU Time of the operation.
        /// </summary>
        public ulong? CpuDuration
        {
            get
            {
                // Null unless the tracker was started with TrackingDetail.CpuTime.
                if (_cpuTimer != null)
                {
                    return _cpuTimer.ElapsedCpuCycles;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the stack trace where this track method was called.
        /// </summary>
        public string StackTrace
        {
            get { return FormatStackTrace(); }
        }

        /// <summary>
        /// Potential exception to track when reporting on this operation.
        /// </summary>
        public Exception Error { get; private set; }

        /// <summary>
        /// gets or sets a property value.
        /// </summary>
        /// <param name="name">Name of the property</param>
        /// <returns>The value of the property, or null if not a value exists.</returns>
        public string this[string name]
        {
            get
            {
                // Reading a property never allocates the dictionary; a missing dictionary or key
                // both give null.
                if (_properties == null)
                {
                    return null;
                }
                string value = null;
                if (_properties.TryGetValue(name, out value))
                {
                    return value;
                }
                return null;
            }
            set
            {
                if (_properties == null)
                {
                    // Setting a null value before any property exists does nothing, which avoids
                    // allocating just to store null.
                    if (value != null)
                    {
                        // Property names are compared case-insensitively, so "Key" and "key" are
                        // the same property.
                        _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    else
                    {
                        return;
                    }
                }
                _properties[name] = value;
            }
        }

        /// <summary>
        /// Gets the collection of custom properties. 
        /// </summary>
        public Dictionary<string, string> Properties
        {
            get
            {
                if (_properties == null)
                {
                    _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                return _properties;
            }
        }

        /// <summary>
        /// Parent of this tracker.
        /// </summary>
        public Tracker Parent { get; private set; }
        
        /// <summary>
        /// The desired level of detail for this tracker.
        /// </summary>
        public TrackingDetail Detail { get; private set; }

        /// <summary>
        /// Enable events published when a tracker is started or stopped executing.
        /// </summary>
        public static bool Enable { get; set; }

        /// <summary>
        /// Default trackinng detail used when starting a new tracker.
        /// </summary>
        public static TrackingDetail DefaultDetail { get; set; }

        /// <summary>
        /// Default settings used when starting a new tracker.
        /// </summary>
        public static TrackingSettings DefaultSettings { get; set; }

        /// <summary>
        /// For internal use.
        /// </summary>
        public static Tracker Current
        {
            get { return s_currentAction; }
        }

        /// <summary>
        /// Event that is called when a tracker is started.
        /// </summary>
        /// <see cref="Tracker.Enable"/>
        public static event EventHandler<TrackerEventArgs> Started;

        /// <summary>
        /// Event that is called when a tracker is stopped.
        /// </summary>
        /// <see cref="Tracker.Enable"/>
        public static event EventHandler<TrackerEventArgs> Stopped;

        /// <summary>
        /// Track this operation. This helper wraps the code in a try catch. If an exception 
        /// is caught it is stored in the Error property before the exception is rethrown.
        /// </summary>
        /// <param name="a">Code to execute.</param>
        public void Track(Action a)
        {
            try
            {
                // Error is cleared first so that a tracker reused for a second call reports only
                // that call's failure.
                this.Error = null;
                a();
            }
            catch (Exception ex)
            {
                this.Error = ex;
                throw;
            }
        }

        /// <summary>
        /// Track this operation. This helper wraps the code in a try catch. If an exception 
        /// is caught it is stored in the Error property before the exception is rethrown.
        /// </summary>
        /// <param name="f">Function to execute</param>
        /// <typeparam name="T">Return type of the fucntion</typeparam>
        /// <returns>The result of the function.</returns>
        public T Track<T>(Func<T> f)
        {
            try
            {
                this.Error = null;
                return f();
            }
            catch (Exception ex)
            {
                this.Error = ex;
                throw;
            }
        }

        #endregion

        #region Private Methods
        private void Start(TrackingSettings settings)
        {
            // StartTime is only set here, so this guard makes Start run at most once per tracker.
            if (this.StartTime == default(DateTime))
            {
                this.StartTime = DateTime.Now;
                if (s_currentAction != null)
                {
                    // The tracker already current on this thread becomes the parent, which is what
                    // lets Stop restore it.
                    this.Parent = s_currentAction;
                }
                s_currentAction = this;
                _timer.Start();
                if ((this.Detail & TrackingDetail.CpuTime) == TrackingDetail.CpuTime)
                {
                    _cpuTimer = new CpuStopwatch();
                    _cpuTimer.Start();
                }
                
                if ((this.Detail & TrackingDetail.Method) == TrackingDetail.Method)
                {
                    CaptureStackTrace(settings);
                }

                if (Enable)
                {
                    // Enable is sampled at start, so Stopped fires only for trackers that were
                    // started while Enable was true, even if Enable changes in between.
                    _enabled = true;
                    if (Started != null)
                    {
                        // Each handler is invoked on its own so that one that throws cannot stop
                        // later handlers or the tracked operation.
                        foreach (EventHandler<TrackerEventArgs> d in Started.GetInvocationList())
                        {
                            try
                            {
                                d(this, new TrackerEventArgs(this));
                            }
                            catch (Exception ex)
                            {
                                // obviously something random is broken. We don't want the entire operation to fail because 
                                // of a flawed target. So log, through LogError, and swallow the error.
                                Monitoring.OnError("Tracker.Start", ex, "OperationName: " + this.Name);
                            }
                        }
                    }
                }
            }
        }

        void Stop()
        {
            // Runs once only: a second Dispose, or one on a tracker that never started, does
            // nothing.
            if (this.StartTime != default(DateTime) && this.EndTime == null)
            {
                this.EndTime = DateTime.Now;
                // This pops back to the parent; disposing out of nesting order leaves the thread's
                // current tracker pointing at the wrong entry.
                s_currentAction = this.Parent;
                if (_timer != null)
                {
                    _timer.Stop();
                }
                if (_cpuTimer != null)
                {
                    _cpuTimer.Stop();
                }
                if (_enabled && Stopped != null)
                {
                    foreach (EventHandler<TrackerEventArgs> d in Stopped.GetInvocationList())
                    {
                        try
                        {
                            d(this, new TrackerEventArgs(this));
                        }
                        catch (Exception ex)
                        {
                            // obviously something random is broken. We don't want the entire operation to fail because 
                            // of a flawed target. So log, through LogError, and swallow the error.
                            Monitoring.OnError("Tracker.Stop", ex, "OperationName: " + this.Name);
                        }
                    }
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Stops this tracker and releases it's resources.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Stop();
            }
            catch (Exception ex)
            {
                // Dispose never throws, so a using block cannot hide the exception of the code it
                // wraps.
                Monitoring.OnError("Tracker.Dispose", ex, "OperationName: " + this.Name);
            }

        }

        #endregion

        #region Public API

        /// <summary>
        /// Mark this tracking operation as failed.
        /// </summary>
        /// <param name="exception">Exception that describes the failure.</param>
        public void Failed(Exception exception)
        {
            // The first failure reported wins; later calls do not overwrite it.
            if (this.Error == null)
            {
                this.Error = exception;
            }
        }

        #endregion

        #region Helper Methods

        private void CaptureStackTrace(TrackingSettings settings)
        {
            // Without settings, at most 10 frames are kept.
            int maxFrames = settings != null ? settings.MaxStackFramesToLog : 10;
            try
            {
                string[] ignorePrefixes = null;
                if (settings != null && settings.StackTraceIgnoreFramePrefixes != null && settings.StackTraceIgnoreFramePrefixes.Length > 0)
                {
                    ignorePrefixes = settings.StackTraceIgnoreFramePrefixes;
                }

                if ((this.Detail & TrackingDetail.DifferentialStack) == TrackingDetail.DifferentialStack)
                {
                    // Creates a stack trace for the current thread.
                    System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);

                    List<System.Diagnostics.StackFrame> frames = new List<System.Diagnostics.StackFrame>(8);

                    int framesSkipped = 0;
                    string[] parentStackTrace = null;
                    
                    // Unless FullStack is requested, frames the parent already recorded are left
                    // out and only the part of the stack below the parent is kept.
                    if ((this.Detail & TrackingDetail.FullStack) != TrackingDetail.FullStack && this.Parent != null)
                    {
                        framesSkipped = this.Parent._stackTraceFramesSkipped;
                        parentStackTrace = this.Parent._stackTrace;
                    }

                    System.Diagnostics.StackFrame lastFrame = null;
                    bool captureAllFrames = true;
                    bool skipSystemFrames = settings != null ? settings.SkipSystemFrames : true;

                    int frameSkipCount = 0;

                    // Frames are walked from the outermost caller inwards; index i counts from the
                    // root of the thread's stack.
                    for (int i = 0; i < st.FrameCount; i++)
                    {
                        System.Diagnostics.StackFrame sf = st.GetFrame(st.FrameCount - i - 1);

                        if (sf == null)
                        {
                            // This shouldn't happen
                            break;
                        }

                        System.Diagnostics.StackFrame captureFrame = sf;

                        Type declaringType = sf.GetMethod().DeclaringType;
                        string declaringNamespace = declaringType != null ? declaringType.Namespace ?? string.Empty : string.Empty;

                        if (captureAllFrames)
                        {
                            // While capturing all frames, skip any framework frames or frames that exist in the base or parent

                            // Figure out if this frame will be in the parent stack trace
                            string parentFrame = null;
                            if (parentStackTrace != null)
                            {
                                // Frames the parent skipped are skipped here too, so that i minus
                                // framesSkipped indexes the parent's array. For example, with 3
                                // skipped, frame i = 5 is compared with parent entry 2.
                                if (i < framesSkipped)
                                {
                                    captureFrame = null;
                                }
                                else if (parentStackTrace.Length + framesSkipped > i)
                                {
                                    parentFrame = parentStackTrace[i - framesSkipped];
                                }
                                else
                                {
                                    // Past the end of the parent's frames, stop comparing with the
                                    // parent for the rest of the walk.
                                    parentStackTrace = null;
                                }
                            }

                            // The parent's entry is a formatted frame beginning with the type's
                            // full name, so a namespace prefix match counts as the same place.
                            if (parentFrame != null && parentFrame.StartsWith(declaringNamespace))
                            {
                                captureFrame = null;
                            }
                            else if (skipSystemFrames && IsSystemFrame(declaringNamespace))
                            {
                                captureFrame = null;
                            }
                        }

                        if (captureFrame != null)
                        {
                            // When we hit the highest application frame go back one frame
                            if (captureAllFrames && lastFrame != null)
                            {
                                frames.Add(lastFrame);
                                frameSkipCount--;
                            }

                            // Frames from this library end the capture, which keeps the tracker's
                            // own constructor and Start out of the trace.
                            if (declaringNamespace.StartsWith("BelriFen.ApplicationMonitoring", StringComparison.OrdinalIgnoreCase))
                            {
                                // Stop at the first BelriFen frame outside of known non-app service/util classes
                                break;
                            }
                            if (ignorePrefixes != null)
                            {
                                bool doBreak = false;
                                foreach (string f in ignorePrefixes)
                                {
                                    if (declaringNamespace.StartsWith(f, StringComparison.OrdinalIgnoreCase))
                                    {
                                        doBreak = true;
                                        break;
                                    }
                                }
                                if (doBreak)
                                {
                                    break;
                                }
                            }

                            // Only log the number of frames requested
                            if (st.FrameCount - i <= maxFrames)
                            {
                                frames.Add(captureFrame);
                                // After the first kept frame, frames are no longer filtered
                                // against the parent or as system frames.
                                captureAllFrames = false;
                            }
                        }
                        else
                        {
                            frameSkipCount++;
                        }
                        lastFrame = sf;
                    }

                    string[] finalStackFrames = new string[frames.Count];
                    for (int i = 0; i < frames.Count; i++)
                    {
                        finalStackFrames[i] = FormatFrame(frames[i]);
                    }

                    _stackTrace = finalStackFrames;
                    _stackTraceFramesSkipped = frameSkipCount;
                }
                else if ((this.Detail & TrackingDetail.PartialStack) == TrackingDetail.PartialStack)
                {
                    // just push the first frame. The caller and up to 10 levels
                    int idxFrame = 1;
                    List<System.Diagnostics.StackFrame> callStack = new List<System.Diagnostics.StackFrame>();
                    while (true)
                    {
                        // At most 10 stack depths are inspected, and no more than maxFrames frames
                        // are kept.
                        if (idxFrame > 10 || callStack.Count >= maxFrames)
                        {
                            break;
                        }

                        // A frame without file information is used for the cheap filtering checks;
                        // line information is fetched only for frames that are kept.
                        System.Diagnostics.StackFrame currentFrame = new System.Diagnostics.StackFrame(idxFrame, false);
                        if (currentFrame == null)
                        {
                            break;
                        }
                        System.Reflection.MethodBase method = currentFrame.GetMethod();
                        if (method == null || method.DeclaringType == null)
                        {
                            break;
                        }
                        // Here the name being tested includes the method name, so ignore prefixes
                        // may name a single method.
                        string typeAndMethodName = method.DeclaringType.FullName + "." + method.Name;


                        if (typeAndMethodName.StartsWith("BelriFen.ApplicationMonitoring", StringComparison.OrdinalIgnoreCase))
                        {
                            idxFrame++;
                            continue;
                        }

                        if (ignorePrefixes != null)
                        {
                            bool ignoreFrame = false;
                            foreach (string f in ignorePrefixes)
                            {
                                if (typeAndMethodName.StartsWith(f, StringComparison.OrdinalIgnoreCase))
                                {
                                    ignoreFrame = true;
                                    break;
                                }
                            }

                            if (ignoreFrame)
                            {
                                idxFrame++;
                                continue;
                            }
                        }

                        callStack.Add(new System.Diagnostics.StackFrame(idxFrame, true));

                        idxFrame = idxFrame + 1;
                    }

                    if (callStack.Count > 0)
                    {
                        string[] finalStackFrames = new string[callStack.Count];
                        for (int i = 0; i < callStack.Count; i++)
                        {
                            finalStackFrames[i] = FormatFrame(callStack[i]);
                        }

                        _stackTrace = finalStackFrames;
                        _stackTraceFramesSkipped = 0;
                    }
                }
                else if ((this.Detail & TrackingDetail.Method) == TrackingDetail.Method)
                {
                    int idxFrame = 1;
                    System.Diagnostics.StackFrame currentFrame = null;
                    bool frameFound = false;
                    while (true)
                    {
                        // Only the first 10 callers are searched; if all belong to this library or
                        // are ignored, no stack trace is recorded.
                        if (idxFrame > 10)
                        {
                            break;
                        }

                        currentFrame = new System.Diagnostics.StackFrame(idxFrame, false);
                        if (currentFrame == null)
                        {
                            break;
                        }
                        System.Reflection.MethodBase method = currentFrame.GetMethod();
                        if (method == null || method.DeclaringType == null)
                        {
                            break;
                        }
                        string declaringTypeName = method.DeclaringType.FullName;

                        if (declaringTypeName.StartsWith("BelriFen.ApplicationMonitoring", StringComparison.OrdinalIgnoreCase))
                        {
                            idxFrame++;
                            continue;
                        }

                        if (ignorePrefixes == null)
                        {
                            frameFound = true;
                            break;
                        }
                        else
                        {
                            bool ignoreFrame = false;
                            foreach (string f in ignorePrefixes)
                            {
                                if (declaringTypeName.StartsWith(f, StringComparison.OrdinalIgnoreCase))
                                {
                                    ignoreFrame = true;
                                    break;
                                }
                            }

                            if (!ignoreFrame)
                            {
                                frameFound = true;
                                break;
                            }

                            idxFrame++;
                        }
                    }

                    currentFrame = frameFound ? new System.Diagnostics.StackFrame(idxFrame, true) : null;

                    if (currentFrame != null)
                    {
                        _stackTrace = new string[] { FormatFrame(currentFrame) };
                        _stackTraceFramesSkipped = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while capturing leaves no stack trace rather than a partial one, and
                // the tracker keeps running.
                _stackTrace = null;
                _stackTraceFramesSkipped = 0;
                Monitoring.OnError("Tracker.CaptureStackTrace", ex);
            }
        }

        private string FormatFrame(System.Diagnostics.StackFrame frame)
        {
            System.Reflection.MethodBase method = frame.GetMethod();
            string sourceFile = frame.GetFileName();
            int sourceLine = frame.GetFileLineNumber();

            // Gives "Namespace.Type.Method()" plus " at file:line" only when there is a file and a
            // positive line number.
            return string.Format("{0}{1}(){2}",method.DeclaringType == null ? null : method.DeclaringType.FullName + ".", method.Name, sourceFile == null || sourceLine <= 0 ? null : " at " + sourceFile + ":" + sourceLine);
        }

        private string FormatStackTrace()
        {
            if (_stackTrace == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            if (_stackTraceFramesSkipped > 0)
            {
                // When the counts match the parent's, the skipped frames are taken to be the ones
                // the parent holds; otherwise they are reported as system frames.
                if (this.Parent != null && this.Parent._stackTraceFramesSkipped == _stackTraceFramesSkipped)
                {
                    sb.AppendLine("(" + _stackTraceFramesSkipped + " parent frames skipped)");
                }
                else
                {
                    sb.AppendLine("(" + _stackTraceFramesSkipped + " system frames skipped)");
                }
            }
            foreach (string p in _stackTrace)
            {
                sb.AppendLine(p);
            }
            return sb.ToString();
        }

        private bool IsSystemFrame(string classOrNamespace)
        {
            if (String.IsNullOrEmpty(classOrNamespace)) return false;

            // Only a namespace that begins with "Microsoft." or "System." counts; a bare "System"
            // namespace does not match.
            if (classOrNamespace.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) ||
                classOrNamespace.StartsWith("System.", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }


            return false;
        }

        #endregion
    }
}
