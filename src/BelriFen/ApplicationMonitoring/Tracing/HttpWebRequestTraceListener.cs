/*
 * Follows outgoing HTTP requests by parsing the text of System.Net trace events and times each one
 * with a Tracker. A request is recorded when its constructor message arrives, keyed by request id.
 * Later messages name a connection or a connect stream instead, so two more dictionaries map those
 * ids back to the same RequestEntry. The entry's tracker starts at GetResponse, records times at
 * connection assignment and at the status line, and is disposed when the response stream closes or
 * an exception is traced. A thread-pool loop started by the constructor prunes stale entries until
 * Dispose sets _closing and wakes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Configuration;
using BelriFen.ApplicationMonitoring.Tracking;

namespace BelriFen.ApplicationMonitoring.Tracing
{
    /// <summary>
    /// Only the TraceEvent overloads do any work; Write and WriteLine are empty, so unstructured
    /// writes are dropped.
    /// </summary>
    public class HttpWebRequestTraceListener : TraceListener
    {
        /// <summary>
        /// Event id passed with each message written to the error source by OnError.
        /// </summary>
        public const int TraceId = 75001;
        public const string SourceName = "VelvoTro.BelriFen.Requests";
        public const string ErrorSourceName = "VelvoTro.BelriFen.Requests.Errors";

        /// <summary>
        /// Operation type given to every Tracker that a RequestEntry creates.
        /// </summary>
        public const string TrackerOperationType = "HttpWebRequest";

        private TraceSource _source;
        private TraceSource _errorSource;

        public HttpWebRequestTraceListener()
        {
            // Milliseconds: 5 * 60 * 1000 = 300000, so entries older than five minutes become
            // eligible for pruning.
            MaxRequestAge = 5 * 60 * 1000;
            // Once the request dictionary holds more than this many entries, newly created
            // requests are not recorded.
            MaxRequestsToTrack = 10000;

            // The main source accepts Information and above; the error source accepts only Error
            // and above.
            _source = new TraceSource(SourceName, SourceLevels.Information);
            _errorSource = new TraceSource(ErrorSourceName, SourceLevels.Error);
            _requestsBeingTracked = new Dictionary<int, RequestEntry>();
            _connectionsBeingTracked = new Dictionary<int, RequestEntry>();
            _connectStreamsBeingTracked = new Dictionary<int, RequestEntry>();
            _closingEvent = new ManualResetEvent(false);
            _doneEvent = new ManualResetEvent(false);
            _closing = false;

            // The pruning loop runs on a pool thread until _closing is set, and sets _doneEvent
            // when it exits so Dispose can wait for it.
            ThreadPool.QueueUserWorkItem(OnPruneRequests);
        }
    #region Configuration

        object _lock = new object();
        /// <summary>
        /// Double-checked locking lets only the first caller read the attributes. If an attribute
        /// is invalid, the exception leaves _initialized false and propagates out of TraceEvent,
        /// because this call sits before ProcessTraceEvent's try block. The current property values
        /// serve as defaults, so values set in the constructor or through the setters survive when
        /// an attribute is absent.
        /// </summary>
        void OneTimeInitialize()
        {
            if (!_initialized)
            {
                lock (_lock)
                {
                    if (!_initialized)
                    {
                        MaxRequestAge = GetConfigPropertyWithException("maxrequestage", false, MaxRequestAge);
                        MaxRequestsToTrack = GetConfigPropertyWithException("maxrequeststotrack", false, MaxRequestsToTrack);
                        _initialized = true;
                    }
                }
            }
        }

        public int MaxRequestAge { get; set; }
        public int MaxRequestsToTrack { get; set; }

        /// <summary>
        /// The shared dictionaries are guarded by locks taken on each dictionary object, and _lock
        /// guards initialization and shutdown.
        /// </summary>
        public override bool IsThreadSafe
        {
            get { return true; }
        }

        /// <summary>
        /// These are the only attribute names the listener's configuration element may carry;
        /// OneTimeInitialize reads them.
        /// </summary>
        protected override string[] GetSupportedAttributes()
        {
            return new string[] { "maxrequestage", "maxrequeststotrack" };
        }
    #endregion

    #region Tracing
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // Without arguments the format is the message itself, so braces in it are kept as they are.
            TraceEvent(eventCache, source, eventType, id, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>
        /// A null message passes on to the parser, where the Length access throws inside its try
        /// block, so the event is dropped quietly.
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            TraceEvent(eventCache, source, eventType, id, null);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            ProcessTraceEvent(eventCache, source, eventType, id, message);
        }

        public override void Write(string message)
        { }

        public override void WriteLine(string message)
        { }
    #endregion

    #region Dispose

        bool _initialized;
        volatile bool _closing;
        /// <summary>
        /// The first call sets _closing under _lock and signals _closingEvent, which ends the prune
        /// loop's wait at once. When disposing, it then waits up to 10000 ms for the loop to
        /// finish. Every call nulls the dictionaries, and later trace events return early because
        /// _closing is already true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_closing)
            {
                lock (_lock)
                {
                    if (!_closing)
                    {
                        _closing = true;
                        _closingEvent.Set();

                        if (disposing)
                        {
                            _doneEvent.WaitOne(10000);
                        }
                    }
                }
            }

            _connectStreamsBeingTracked = null;
            _connectionsBeingTracked = null;
            _requestsBeingTracked = null;

            base.Dispose(disposing);
        }
    #endregion
    
    #region Requests
        /// <summary>
        /// Declaration order matters: PruneRequests compares states with &gt;=, so reordering the
        /// members changes which map entries count as finished.
        /// </summary>
        internal enum RequestState
        {
            None,
            Started,
            ConnectionAssigned,
            ResponseReceived,
            ResponseFinished,
            Done,
        }

        /// <summary>
        /// Per-request state. System.Net events call its methods in order, and each one stores the
        /// tracker's Duration at that point.
        /// </summary>
        internal class RequestEntry
        {
            private Tracker _tracker;
            
            internal RequestEntry(int id, string url)
            {
                State = RequestState.None;
                Id = id;
                Url = url;
                // Until GetResponse starts it, a request's age counts from its creation.
                StartTime = DateTime.Now;
            }

            internal void OnStarted()
            {
                State = RequestState.Started;
                StartTime = DateTime.Now;

                string url = Url;
                try
                {
                    Uri uri = new Uri(Url);
                    url = uri.GetLeftPart(UriPartial.Path);
                }
                catch (Exception)
                {
                }

                // The tracker is named by the trimmed URL and is given System.Diagnostics and
                // System.Net as stack frame prefixes to ignore.
                _tracker = new Tracker(HttpWebRequestTraceListener.TrackerOperationType, url, Tracker.DefaultDetail, new TrackingSettings() { StackTraceIgnoreFramePrefixes = new string[] { "System.Diagnostics", "System.Net" } }, null);
                // The full URL, including the query, is kept as a property of the tracker.
                _tracker["url"] = Url;
            }

            internal void OnConnectionSet(int connectionId)
            {
                State = RequestState.ConnectionAssigned;
                ConnectionId = connectionId;

                // _tracker stays null if no GetResponse event was seen for this request; the
                // timings then remain 0.
                if (_tracker != null)
                {
                    TimeToConnection = _tracker.Duration;
                }
            }

            internal void OnResponseReceived(HttpStatusCode code)
            {
                State = RequestState.ResponseReceived;
                Status = code;

                if (_tracker != null)
                {
                    Ttfb = _tracker.Duration;
                }
            }

            internal void OnResponseFinished()
            {
                State = RequestState.ResponseFinished;

                if (_tracker != null)
                {
                    // Ttlb is the tracker's Duration when the stream closes or an error is traced.
                    // All four values are written as strings just before the tracker is disposed.
                    Ttlb = _tracker.Duration;

                    _tracker["status"] = Status.ToString();
                    _tracker["ttfb"] = Ttfb.ToString();
                    _tracker["ttlb"] = Ttlb.ToString();
                    _tracker["ttc"] = TimeToConnection.ToString();
                    _tracker.Dispose();
                }
            }

            internal void Done()
            {
                State = RequestState.Done;
            }

            internal int Id { get; private set; }
            internal DateTime StartTime { get; private set; }
            internal string Url { get; private set; }
            internal HttpStatusCode Status { get; private set; }
            internal long TimeToConnection { get; private set; }
            internal long Ttfb { get; private set; }
            internal long Ttlb { get; private set; }

            internal RequestState State { get; private set; }
            /// <summary>
            /// Zero means no connection or connect stream is assigned; the association handlers and
            /// FinalizeRequest test for 0 before removing map keys.
            /// </summary>
            internal int ConnectionId { get; set; }
            internal int ResponseConnectStreamId { get; set; }
        }

        /// <summary>
        /// _closingEvent cuts the prune loop's sleep short when closing; _doneEvent tells Dispose
        /// that the loop has ended.
        /// </summary>
        ManualResetEvent _closingEvent;
        ManualResetEvent _doneEvent;

        /// <summary>
        /// Request id, connection id and connect stream id each map to a RequestEntry, so one entry
        /// can appear in all three maps. Every access to a map locks that dictionary object itself.
        /// </summary>
        Dictionary<int, RequestEntry> _requestsBeingTracked;
        Dictionary<int, RequestEntry> _connectionsBeingTracked;
        Dictionary<int, RequestEntry> _connectStreamsBeingTracked;

        /// <summary>
        /// Each recognised message shape is matched by its prefix and trace level. Ids are cut out
        /// between fixed markers with Substring and int.Parse. Any parse failure or other exception
        /// lands in the outer catch, so a malformed event is skipped without affecting the caller.
        /// </summary>
        private void ProcessTraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string originalMessage)
        {
            if (_closing)
            {
                // Ignore trace events when shutting down
                return;
            }

            OneTimeInitialize();

            try
            {
                if (!String.Equals("System.Net", source, StringComparison.OrdinalIgnoreCase))
                {
                    // We only want to process System.Net events
                    return;
                }

                int index = 0;
                int length = originalMessage.Length;

                // The message must start with '[' and contain "] " within the first 14 positions
                // after it; messages shorter than 7 characters are skipped. Example: "[4812]
                // HttpWebRequest#..." finds "] " at index 5, so parsing starts at index 7.
                if (length < 7 || originalMessage[0] != '[' || (index = originalMessage.IndexOf("] ", 1, length > 16 ? 14 : length - 2)) <= 0)
                {
                    return;
                }

                string message = originalMessage.Substring(index + 2);

                if (eventType == TraceEventType.Verbose && message.StartsWith("HttpWebRequest#"))
                {
                    int offset = "HttpWebRequest#".Length;
                    if ((index = message.IndexOf("::HttpWebRequest(", offset)) >= 0)
                    {
                        // Later events for a request that was not recorded find no entry and are
                        // ignored.
                        if (_requestsBeingTracked.Count > MaxRequestsToTrack)
                        {
                            // Ignore messages we don't track
                            return;
                        }

                        // HttpWebRequest created
                        int requestId = int.Parse(message.Substring(offset, index - offset));
                        offset = index + "::HttpWebRequest(".Length;

                        string url = null;
                        if ((index = message.IndexOf("#", offset)) >= 0)
                        {
                            url = message.Substring(offset, index - offset);
                        }

                        RequestEntry entry = new RequestEntry(requestId, url);
                        lock (_requestsBeingTracked)
                        {
                            // The indexer replaces any earlier entry with the same id instead of
                            // throwing.
                            _requestsBeingTracked[requestId] = entry;
                        }
                    }
                    else if ((index = message.IndexOf("::GetResponse()", offset)) >= 0)
                    {
                        // Started the request
                        int requestId = int.Parse(message.Substring(offset, index - offset));

                        // No entry exists when the creation event was skipped or came before this
                        // listener was attached; the event is then ignored.
                        RequestEntry entry = null;
                        lock (_requestsBeingTracked)
                        {
                            _requestsBeingTracked.TryGetValue(requestId, out entry);
                        }
                        if (entry != null)
                        {
                            entry.OnStarted();
                        }
                    }
                }
                else if (eventType == TraceEventType.Information && message.StartsWith("Associating ", StringComparison.OrdinalIgnoreCase))
                {
                    int offset = "Associating ".Length;
                    // Requiring the match exactly at offset means "Connection#" must follow
                    // "Associating " directly.
                    if ((index = message.IndexOf("Connection#", offset)) == offset) // Ignore "AssociateConnection"
                    {
                        // Example: "Associating Connection#77 with HttpWebRequest#12345" gives
                        // connectionId 77 and requestId 12345. Any text after the request id makes
                        // int.Parse throw, and the event is dropped.
                        offset = "Associating Connection#".Length;
                        if ((index = message.IndexOf(" with HttpWebRequest#", offset)) >= 0)
                        {
                            // Associating a connection with an HttpWebRequest
                            int connectionId = int.Parse(message.Substring(offset, index - offset));
                            int requestId = int.Parse(message.Substring(index + " with HttpWebRequest#".Length));

                            RequestEntry entry = null;
                            lock (_requestsBeingTracked)
                            {
                                _requestsBeingTracked.TryGetValue(requestId, out entry);
                            }
                            if (entry != null)
                            {
                                lock (_connectionsBeingTracked)
                                {
                                    // When a request moves to another connection, its old
                                    // connection key is removed so status lines from that
                                    // connection no longer reach this entry.
                                    if (entry.ConnectionId != 0)
                                    {
                                        _connectionsBeingTracked.Remove(entry.ConnectionId);
                                    }
                                    entry.OnConnectionSet(connectionId);
                                    // The indexer lets a reused connection id point at the newest
                                    // request.
                                    _connectionsBeingTracked[connectionId] = entry;
                                }
                            }
                        }
                    }
                    else if ((index = message.IndexOf("HttpWebRequest#", offset)) == offset) // Ignore "AssociateWebRequest"
                    {
                        offset = "Associating HttpWebRequest#".Length;
                        // Example: "Associating HttpWebRequest#12345 with ConnectStream#900" links
                        // stream 900 to request 12345, replacing any earlier stream key in the
                        // same way as connections.
                        if ((index = message.IndexOf(" with ConnectStream#", offset)) >= 0)
                        {
                            // Associating HttpWebRequest with a connect stream response
                            int requestId = int.Parse(message.Substring(offset, index - offset));
                            int connectStreamId = int.Parse(message.Substring(index + " with ConnectStream#".Length));

                            RequestEntry entry = null;
                            lock (_requestsBeingTracked)
                            {
                                _requestsBeingTracked.TryGetValue(requestId, out entry);
                            }
                            if (entry != null)
                            {
                                lock (_connectStreamsBeingTracked)
                                {
                                    if (entry.ResponseConnectStreamId != 0)
                                    {
                                        _connectStreamsBeingTracked.Remove(entry.ResponseConnectStreamId);
                                    }
                                    entry.ResponseConnectStreamId = connectStreamId;
                                    _connectStreamsBeingTracked[connectStreamId] = entry;
                                }
                            }
                        }
                    }
                }
                else if (eventType == TraceEventType.Information && message.StartsWith("Connection#", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "Connection#77 ... StatusCode=200, ..." gives connection 77 and
                    // status 200. Without a space after the id, or a comma after the code, nothing
                    // is recorded.
                    int offset = "Connection#".Length;
                    if ((index = message.IndexOf(" ", offset)) >= 0)
                    {
                        int connectionId = int.Parse(message.Substring(offset, index - offset));
                        offset = index;

                        if ((index = message.IndexOf("StatusCode=", offset)) >= 0)
                        {
                            offset = index + "StatusCode=".Length;
                            if ((index = message.IndexOf(",", offset)) >= 0)
                            {
                                int statusCode = int.Parse(message.Substring(offset, index - offset));

                                RequestEntry entry = null;
                                lock (_connectionsBeingTracked)
                                {
                                    _connectionsBeingTracked.TryGetValue(connectionId, out entry);
                                }
                                if (entry != null)
                                {
                                    // Any integer is cast to HttpStatusCode, even one with no
                                    // named member; its ToString then prints the number.
                                    entry.OnResponseReceived((HttpStatusCode)statusCode);
                                }
                            }
                        }
                    }
                }
                else if (eventType == TraceEventType.Verbose && message.StartsWith("Exiting ConnectStream#"))
                {
                    // Example: "Exiting ConnectStream#900::Close()" finishes the request linked to
                    // stream 900.
                    int offset = "Exiting ConnectStream#".Length;
                    if ((index = message.IndexOf("::Close()", offset)) >= 0)
                    {
                        int connectStreamId = int.Parse(message.Substring(offset, index - offset));

                        RequestEntry entry = null;
                        lock (_connectStreamsBeingTracked)
                        {
                            _connectStreamsBeingTracked.TryGetValue(connectStreamId, out entry);
                        }
                        if (entry != null)
                        {
                            FinalizeRequest(entry);
                        }
                    }
                }
                else if (eventType == TraceEventType.Error && message.StartsWith("Exception in the HttpWebRequest#"))
                {
                    // Example: "Exception in the HttpWebRequest#12345::..." finishes request 12345
                    // with whatever timings it has so far.
                    int offset = "Exception in the HttpWebRequest#".Length;
                    if ((index = message.IndexOf("::", offset)) >= 0)
                    {
                        int requestId = int.Parse(message.Substring(offset, index - offset));

                        RequestEntry entry = null;
                        lock (_requestsBeingTracked)
                        {
                            _requestsBeingTracked.TryGetValue(requestId, out entry);
                        }

                        if (entry != null)
                        {
                            // Finalize the request since we don't know what happened after the exception
                            FinalizeRequest(entry);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The finally block removes the entry from all three maps even when OnResponseFinished
        /// throws, so a failing tracker cannot leave the entry behind. Map keys that are 0 were
        /// never added and are skipped.
        /// </summary>
        private void FinalizeRequest(RequestEntry entry)
        {
            try
            {
                entry.OnResponseFinished();
            }
            finally
            {
                lock (_requestsBeingTracked)
                {
                    entry.Done();
                    _requestsBeingTracked.Remove(entry.Id);
                }
                if (entry.ConnectionId != 0)
                {
                    lock (_connectionsBeingTracked)
                    {
                        _connectionsBeingTracked.Remove(entry.ConnectionId);
                    }
                }
                if (entry.ResponseConnectStreamId != 0)
                {
                    lock (_connectStreamsBeingTracked)
                    {
                        _connectStreamsBeingTracked.Remove(entry.ResponseConnectStreamId);
                    }
                }
            }
        }

        /// <summary>
        /// Pruning runs only above half the cap or above 200 entries. With the default cap of
        /// 10000, half is 5000, so the 200 test applies first; with a cap of 300 the threshold is
        /// 150. Waiting on _closingEvent, not sleeping, lets Dispose end the loop without delay.
        /// </summary>
        void OnPruneRequests(object state)
        {
            try
            {
                while (!_closing)
                {
                    bool needsShortWait = false;
                    try
                    {
                        if (_requestsBeingTracked.Count > MaxRequestsToTrack / 2 || _requestsBeingTracked.Count > 200)
                        {
                            needsShortWait = PruneRequests();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    
                    // A full batch means more old entries may remain, so the next pass comes after
                    // 100 ms instead of 10 s.
                    if(needsShortWait)
                    {
                        _closingEvent.WaitOne(TimeSpan.FromMilliseconds(100));
                    }
                    else
                    {
                        _closingEvent.WaitOne(TimeSpan.FromSeconds(10));
                    }
                }
            }
            catch(Exception)
            {
            }
            finally
            {
                // Set in finally so Dispose's wait returns even if the loop ended through an
                // exception.
                _doneEvent.Set();
            }
        }

        /// <summary>
        /// Returns true when it pruned a full batch of 200, which tells the loop to run again soon.
        /// </summary>
        bool PruneRequests()
        {
            bool needsShortWait = false;

            IEnumerable<RequestEntry> pruneThese;
            DateTime now = DateTime.Now;
            // With the default MaxRequestAge of 300000 ms, the cutoff is five minutes before now.
            DateTime cutoffTime = now.Subtract(TimeSpan.FromMilliseconds(MaxRequestAge));
            pruneThese = null;
            lock (_requestsBeingTracked)
            { 
                int maxPruneCount = 200;

                // The oldest entries, at most 200, are copied to a list while the lock is held.
                // They are finalized after it is released, and FinalizeRequest takes the lock
                // again for each entry.
                pruneThese = (from r in _requestsBeingTracked.Values
                              where r.StartTime < cutoffTime
                              orderby r.StartTime
                              select r).Take(maxPruneCount).ToList();
                if (pruneThese.Count() >= maxPruneCount)
                {
                    needsShortWait = true;
                }
            }

            if (pruneThese != null)
            {
                foreach (RequestEntry oldEntry in pruneThese)
                {
                    FinalizeRequest(oldEntry);
                }
            }

            lock (_connectionsBeingTracked)
            {
                // Cleanup starts when connection keys outnumber requests by more than half as many
                // again: with 100 requests, above 150 keys. It removes up to 200 keys whose entry
                // has moved to another connection or has already received its response.
                if (_connectionsBeingTracked.Count > _requestsBeingTracked.Count * 1.5)
                {
                    foreach (var kvp in (from i in _connectionsBeingTracked
                                         where i.Key != i.Value.ConnectionId || i.Value.State >= RequestState.ResponseReceived
                                         select i).Take(200).ToList())
                    {
                        _connectionsBeingTracked.Remove(kvp.Key);
                    }
                }
            }
            lock (_connectStreamsBeingTracked)
            {
                if (_connectStreamsBeingTracked.Count > _requestsBeingTracked.Count * 1.5)
                {
                    // Same cleanup for stream keys, removing those whose entry has moved to
                    // another stream or has finished its response.
                    foreach (var kvp in (from i in _connectStreamsBeingTracked
                                         where i.Key != i.Value.ResponseConnectStreamId || i.Value.State >= RequestState.ResponseFinished
                                         select i).Take(200).ToList())
                    {
                        _connectStreamsBeingTracked.Remove(kvp.Key);
                    }
                }
            }

            return needsShortWait;
        }

        void OnError(string operation, Exception error)
        {
            try
            {
                // The try/catch drops any exception thrown while writing to the error source.
                _errorSource.TraceEvent(TraceEventType.Error, TraceId, "Error in {0}: {1}", operation, error.Message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Example: "60000" returns 60000; "abc" throws ConfigurationException; an absent or empty
        /// attribute returns defaultValue, or throws when required is true. Negative numbers pass
        /// the parse and are returned as given.
        /// </summary>
        private int GetConfigPropertyWithException(string name, bool required, int defaultValue)
        {
            string str = Attributes[name];
            if (!String.IsNullOrEmpty(str))
            {
                int result = 0;
                if (!Int32.TryParse(str, out result))
                {
                    throw new ConfigurationException(String.Format("The value of the trace listener's configuration attribute '{0}' is invalid", name));
                }

                return result;
            }

            if (required)
            {
                throw new ConfigurationException(String.Format("The trace listener configuration attribute '{0}' must be specified", name));
            }

            return defaultValue;
        }
        #endregion
    }
}
