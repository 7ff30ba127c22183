/*
 * Data contracts for the version-check exchange. UnifiedVersionRequest is what the client sends,
 * with fixed os and typ defaults. UnifiedVersionResponse is read from the reply. A separate
 * IOException subtype reports clock skew.
 */
using System.IO;
using System.Runtime.Serialization;

namespace PrilaVia
{
    internal sealed class UnifiedClockSkewException : IOException
    {
        internal UnifiedClockSkewException(string message) : base(message)
        {
        }
    }

    [DataContract]
    internal sealed class UnifiedVersionRequest
    {
        [DataMember] public string os_version;
        [DataMember] public string arch;
        [DataMember] public int[] device_id;
        [DataMember] public string current_version;
        [DataMember] public string os = "windows";
        [DataMember] public string typ = "dorsandesk-client";
    }

    [DataContract]
    internal sealed class UnifiedVersionResponse
    {
        /// <summary>
        /// Has no DataMember attribute, so the serializer neither reads nor writes it; code sets it
        /// after parsing.
        /// </summary>
        internal bool FromSite;

        /// <summary>
        /// IsRequired makes deserialization throw when the reply omits version, and likewise url
        /// below.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string version { get; set; }

        [DataMember(IsRequired = true)]
        public string url { get; set; }

        [DataMember]
        public bool is_force { get; set; }

        [DataMember]
        public long server_time_unix { get; set; }

        [DataMember]
        public string server_time { get; set; }
    }
}
