/*
 * Stores ErrorInfo records keyed by request id under one numeric timestamp, and serializes every
 * read and write by locking the dictionary itself.
 */
using System;
using System.Collections.Generic;

namespace BelriFen.ApplicationMonitoring.Util
{
    internal class ErrorBucket
    {
        private Dictionary<Guid, ErrorInfo> _errors;

        public ErrorBucket(long timestamp)
        {
            this.Timestamp = timestamp;
            _errors = new Dictionary<Guid, ErrorInfo>(256);
        }

        public long Timestamp { get; private set; }

        public ErrorInfo GetErrorInfo(Guid requestId)
        {
            ErrorInfo error = null;
            lock (_errors)
            {
                // An unknown id leaves error as null, so the caller gets null and no exception.
                _errors.TryGetValue(requestId, out error);
            }
            return error;
        }

        public void SetErrorInfo(Guid requestId, ErrorInfo error)
        {
            lock (_errors)
            {
                // Setting an existing id replaces its earlier record.
                _errors[requestId] = error;
            }
        }
    }
}
