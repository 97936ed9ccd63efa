/*
 * Wraps a System.Web IisTraceListener in a TraceListener subclass. Each overridden member passes
 * its arguments unchanged to one inner instance, which is built in the constructor.
 */
using System;
using System.Diagnostics;
using System.Web;

namespace BelriFen.ApplicationMonitoring.Util
{
    /// <summary>
    /// Reports itself thread-safe so the trace system does not add its own lock around calls; every
    /// call is handed to the wrapped IIS listener.
    /// </summary>
    internal class ThreadSafeIisTraceListener : TraceListener
    {
        /// <summary>
        /// This is set once in the constructor and never replaced. Settings such as Filter or
        /// TraceOutputOptions that are applied to the wrapper do not reach it; only Name is passed
        /// through.
        /// </summary>
        private IisTraceListener _inner;

        internal ThreadSafeIisTraceListener()
        {
            _inner = new IisTraceListener();            
        }

        /// <summary>
        /// This overrides the base TraceListener value, which is false. The inner listener's own
        /// IsThreadSafe is not consulted.
        /// </summary>
        public override bool IsThreadSafe
        {
            get { return true; }
        }

        public override void Close()
        {
            _inner.Close();
        }

        public override void Fail(string message)
        {
            _inner.Fail(message);
        }

        public override void Fail(string message, string detailMessage)
        {
            _inner.Fail(message, detailMessage);
        }

        public override void Flush()
        {
            _inner.Flush();
        }

        /// <summary>
        /// Because the call goes straight to the inner listener, the base class's filter check
        /// happens only there, and this file never sets a Filter on the inner listener.
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            _inner.TraceData(eventCache, source, eventType, id, data);
        }

        /// <summary>
        /// The params array is passed on as the same array, so the inner listener sees the original
        /// elements rather than one wrapped object.
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            _inner.TraceData(eventCache, source, eventType, id, data);
        }

        /// <summary>
        /// Reads and writes go to the inner listener, so the wrapper's own base Name field stays at
        /// its initial value.
        /// </summary>
        public override string Name
        {
            get
            {
                return _inner.Name;
            }
            set
            {
                _inner.Name = value;
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            _inner.TraceEvent(eventCache, source, eventType, id);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            _inner.TraceEvent(eventCache, source, eventType, id, format, args);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            _inner.TraceEvent(eventCache, source, eventType, id, message);
        }

        public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId)
        {
            _inner.TraceTransfer(eventCache, source, id, message, relatedActivityId);
        }

        public override void Write(object o)
        {
            _inner.Write(o);
        }

        public override void Write(object o, string category)
        {
            _inner.Write(o, category);
        }

        public override void Write(string message, string category)
        {
            _inner.Write(message, category);
        }

        public override void WriteLine(object o)
        {
            _inner.WriteLine(o);
        }

        public override void WriteLine(object o, string category)
        {
            _inner.WriteLine(o, category);
        }

        public override void WriteLine(string message, string category)
        {
            _inner.WriteLine(message, category);
        }

        public override void Write(string message)
        {
            _inner.Write(message);
        }

        public override void WriteLine(string message)
        {
            _inner.WriteLine(message);
        }
    }
}
