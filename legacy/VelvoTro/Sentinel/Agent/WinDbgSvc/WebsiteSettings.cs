/*
 * Defines the JSON data contracts for per-site error capture settings: a site name plus a list of
 * entries, each giving an exception type, message and stack fragments, the last attempt time and a
 * minimum period between attempts. Serialize and Deserialize convert a list of sites to and from a
 * JSON string. The error debugger monitor reads one WebsiteSettings from its settings file and
 * builds a filter from each entry whose type resolves. Clone and Equals let callers copy settings
 * and compare them by value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace VelvoTro.Sentinel.Agent.WinDbgSvc
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class ErrorSettings
    {
        public ErrorSettings() { }

        /// <summary>
        /// LastAttemptedTime is left null and MinAttemptPeriodMs is left 0.
        /// </summary>
        public ErrorSettings(Guid id, string type, string messageFragment, string stackFragment)
        {
            Id = id;
            Type = type;
            ExceptionMessageFragment = messageFragment;
            StackTraceFragment = stackFragment;
        }

        [System.Runtime.Serialization.DataMember]
        public Guid Id { get; set; }
        /// <summary>
        /// Either a full type name or the short name of an Exception-derived type; the monitor
        /// matches short names ignoring case.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Type { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ExceptionMessageFragment { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string StackTraceFragment { get; set; }
        /// <summary>
        /// Null means never attempted; the monitor substitutes DateTime.MinValue in UTC.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public DateTime? LastAttemptedTime { get; set; }
        /// <summary>
        /// Zero or negative makes the monitor fall back to its per-error default period, e.g. 0
        /// gives TimeSpan.Zero, which fails the "&gt; Zero" test.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int MinAttemptPeriodMs { get; set; }

        /// <summary>
        /// Equality ignores LastAttemptedTime, so two entries differing only in last attempt
        /// compare equal. GetHashCode follows Equals through the Id.
        /// </summary>
        public override bool Equals(object obj)
        {
            var es = obj as ErrorSettings;
            if (es != null)
            {
                // Static String.Equals is ordinal and case-sensitive, and two nulls compare equal.
                return
                    es.Id == this.Id
                    &&
                    String.Equals(es.Type, this.Type)
                    &&
                    String.Equals(es.ExceptionMessageFragment, this.ExceptionMessageFragment)
                    &&
                    String.Equals(es.StackTraceFragment, this.StackTraceFragment)
                    &&
                    es.MinAttemptPeriodMs == this.MinAttemptPeriodMs
                    ;
            }
            // For non-ErrorSettings objects this falls back to reference equality.
            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            // Consistent with Equals, since equal entries always share an Id.
            return this.Id.GetHashCode();
        }
        internal ErrorSettings Clone()
        {
            // Shallow copy; all members are strings or value types, so the clone shares nothing
            // mutable.
            var es = (ErrorSettings)MemberwiseClone();
            return es;
        }
    }

    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class WebsiteSettings
    {
        public WebsiteSettings()
        {
            Errors = new List<ErrorSettings>();
        }

        public WebsiteSettings(string name)
        {
            Name = name;
            Errors = new List<ErrorSettings>();
        }

        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }

        [System.Runtime.Serialization.DataMember]
        public List<ErrorSettings> Errors { get; set; }

        /// <summary>
        /// Returns null for a null or empty list, never "[]".
        /// </summary>
        public static string Serialize(List<WebsiteSettings> settings)
        {
            if (settings != null && settings.Count > 0)
            {
                using (var memoryStream = new MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<WebsiteSettings>));
                    serializer.WriteObject(memoryStream, settings);
                    // Rewinding is needed because WriteObject leaves the position at the end,
                    // where ReadToEnd would return an empty string.
                    memoryStream.Position = 0;
                    // The serializer writes UTF-8 by default, which is also what StreamReader
                    // assumes here.
                    return new StreamReader(memoryStream).ReadToEnd();
                }
            }
            return null;
        }

        public static List<WebsiteSettings> Deserialize(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                // Decodes as UTF-16, matching Encoding.Unicode bytes; DataContractJsonSerializer
                // detects this encoding.
                using (var memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(data)))
                {
                    return (List<WebsiteSettings>)new DataContractJsonSerializer(typeof(List<WebsiteSettings>)).ReadObject(memoryStream);
                }
            }
            return null;
        }

        public WebsiteSettings Clone()
        {
            var ws = (WebsiteSettings)this.MemberwiseClone();
            // Errors are cloned entry by entry so editing the clone's list does not affect the
            // original.
            ws.Errors = this.Errors != null ? this.Errors.Select(e=>e.Clone()).ToList() : null;
            return ws;
        }

        public override bool Equals(object obj)
        {
            var ws = obj as WebsiteSettings;
            // Two null names count as equal here.
            if (ws != null && String.Equals(this.Name, ws.Name))
            {
                if (
                    (this.Errors == null && ws.Errors == null)
                     ||
                     (this.Errors != null && ws.Errors != null && this.Errors.SequenceEqual(ws.Errors))
                   )
                {
                    return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashing only the name keeps equal objects' hashes equal; a null name hashes to 0.
            return this.Name != null ? this.Name.GetHashCode() : 0;
        }
    }
}
