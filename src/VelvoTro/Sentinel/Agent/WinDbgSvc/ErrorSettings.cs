/*
 * A serializable description of an error to watch for on a website, matched by type, message
 * fragment and stack trace fragment. It also carries an Id and two fields for spacing out repeated
 * attempts. Equality covers the descriptive fields and MinAttemptPeriodMs, but not
 * LastAttemptedTime.
 */
namespace VelvoTro.Sentinel.Agent.WinDbgSvc
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [Serializable]
    [DataContract]
    public class ErrorSettings
    {
        public ErrorSettings()
        {
        }

        /// <summary>
        /// LastAttemptedTime starts null and MinAttemptPeriodMs starts at zero.
        /// </summary>
        public ErrorSettings(Guid id, string type, string messageFragment, string stackFragment)
        {
            Id = id;
            Type = type;
            ExceptionMessageFragment = messageFragment;
            StackTraceFragment = stackFragment;
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string ExceptionMessageFragment { get; set; }

        [DataMember]
        public string StackTraceFragment { get; set; }
        
        [DataMember]
        public DateTime? LastAttemptedTime { get; set; }
        
        [DataMember]
        public int MinAttemptPeriodMs { get; set; }

        /// <summary>
        /// Two settings that differ only in LastAttemptedTime compare equal. An argument that is
        /// not an ErrorSettings falls back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var e = obj as ErrorSettings;
            if (e != null)
                return e.Id == Id 
                    && string.Equals(e.Type, Type)
                    && string.Equals(e.ExceptionMessageFragment, ExceptionMessageFragment)
                    && string.Equals(e.StackTraceFragment, StackTraceFragment)
                    && e.MinAttemptPeriodMs == MinAttemptPeriodMs;
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// Settings that compare equal share their Id, and so their hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// A shallow copy is enough for independence, because every field is a string or a value
        /// type.
        /// </summary>
        internal ErrorSettings Clone()
        {
            return (ErrorSettings)MemberwiseClone();
        }
    }
}
