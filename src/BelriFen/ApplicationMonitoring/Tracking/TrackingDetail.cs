using System;

namespace BelriFen.ApplicationMonitoring.Tracking
{
    /// <summary>
    /// The details a tracker collects. Each stack mode includes Method, because a tracker captures
    /// a stack only when Method is set; FullStack is a DifferentialStack that keeps the parent's frames.
    /// </summary>
    [Flags]
    public enum TrackingDetail
    {
        /// <summary>
        /// Timing only.
        /// </summary>
        Default = 0,
        /// <summary>
        /// The calling method.
        /// </summary>
        Method = 1,
        /// <summary>
        /// The caller and up to ten levels above it.
        /// </summary>
        PartialStack = 2 | Method,
        /// <summary>
        /// The stack below the parent tracker's frames.
        /// </summary>
        DifferentialStack = 4 | Method,
        /// <summary>
        /// The whole stack, parent frames included.
        /// </summary>
        FullStack = 8 | DifferentialStack,
        /// <summary>
        /// The CPU time of the tracked thread.
        /// </summary>
        CpuTime = 16,
        /// <summary>
        /// Operating system information.
        /// </summary>
        OSInfo = 32
    }
}
