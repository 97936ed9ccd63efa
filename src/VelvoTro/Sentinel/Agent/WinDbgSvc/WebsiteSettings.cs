/*
 * Holds a named website with its list of ErrorSettings and converts whole lists of them to and
 * from JSON with DataContractJsonSerializer. Clone copies each ErrorSettings, and Equals compares
 * Name and the error list in order.
 */
namespace VelvoTro.Sentinel.Agent.WinDbgSvc
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    [Serializable]
    [DataContract]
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

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Can be null after deserialization, because data contract serializers do not run
        /// constructors. Clone and Equals allow for this.
        /// </summary>
        [DataMember]
        public List<ErrorSettings> Errors { get; set; }

        public static string Serialize(List<WebsiteSettings> settings)
        {
            // A null or empty list gives null, which Deserialize turns back into null. So an empty
            // list does not round-trip as an empty list.
            if (settings == null || settings.Count <= 0)
                return null;

            using (var memoryStream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<WebsiteSettings>)).WriteObject(memoryStream, settings);
                // Rewinds so the reader starts at the beginning of the JSON just written.
                memoryStream.Position = 0;
                return new StreamReader(memoryStream).ReadToEnd();
            }
        }

        public static List<WebsiteSettings> Deserialize(string data)
        {
            if (string.IsNullOrEmpty(data))
                return null;

            // The string is handed to the reader as UTF-16 bytes.
            using (var memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(data)))
            {
                return (List<WebsiteSettings>)new DataContractJsonSerializer(typeof(List<WebsiteSettings>)).ReadObject(memoryStream);
            }
        }

        public WebsiteSettings Clone()
        {
            var clone = (WebsiteSettings)this.MemberwiseClone();

            // The clone gets its own list of copied entries, so changing it leaves this instance
            // untouched. A null list stays null.
            clone.Errors = Errors != null ? Errors.Select(e => e.Clone()).ToList() : null;
            return clone;
        }

        public override bool Equals(object obj)
        {
            var other = obj as WebsiteSettings;
            if (other == null)
                return false;

            // Errors are compared in order using ErrorSettings.Equals, so different
            // LastAttemptedTime values do not make two websites unequal.
            return string.Equals(this.Name, other.Name)
                && ( (Errors == null && other.Errors == null) || (Errors != null && other.Errors != null && Errors.SequenceEqual(other.Errors)) );
        }

        public override int GetHashCode()
        {
            // Uses Name only, which equal instances always share.
            return Name != null ? Name.GetHashCode() : 0;
        }
    }
}
