using System;

namespace BelriFen.ApplicationMonitoring.Tracking
{
    /// <summary>
    /// Event data of Tracker.Started and Tracker.Stopped.
    /// </summary>
    public class TrackerEventArgs : EventArgs
    {
        public TrackerEventArgs(Tracker operation)
        {
            this.Operation = operation;
        }

        /// <summary>
        /// The tracker that started or stopped.
        /// </summary>
        public Tracker Operation { get; private set; }
    }
}
