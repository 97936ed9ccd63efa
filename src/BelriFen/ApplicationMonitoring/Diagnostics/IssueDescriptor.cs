using System;
using System.Runtime.Serialization;

namespace BelriFen.ApplicationMonitoring.Diagnostics
{
    /// <summary>
    /// A health issue of the application pool, as the agent writes it to its issues file (JSON).
    /// </summary>
    [DataContract]
    public class IssueDescriptor
    {
        /// <summary>
        /// The issue code, logged as LS_ISSUE_CODE.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// When the issue began (UTC).
        /// </summary>
        [DataMember]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// When the agent last saw the issue (UTC).
        /// </summary>
        [DataMember]
        public DateTime SampleTime { get; set; }
    }
}
