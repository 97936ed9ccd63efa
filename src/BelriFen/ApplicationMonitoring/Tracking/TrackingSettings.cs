namespace BelriFen.ApplicationMonitoring.Tracking
{
    /// <summary>
    /// Settings for the stack a tracker captures. The defaults are what a tracker assumes without settings.
    /// </summary>
    public class TrackingSettings
    {
        public TrackingSettings()
        {
            SkipSystemFrames = true;
            MaxStackFramesToLog = 10;
        }

        /// <summary>
        /// Leaves out Microsoft.* and System.* frames at the root of a differential stack.
        /// </summary>
        public bool SkipSystemFrames { get; set; }

        /// <summary>
        /// The most frames kept in a stack.
        /// </summary>
        public int MaxStackFramesToLog { get; set; }

        /// <summary>
        /// Frames whose type (or type and method) name starts with one of these are not taken as the caller.
        /// </summary>
        public string[] StackTraceIgnoreFramePrefixes { get; set; }
    }
}
