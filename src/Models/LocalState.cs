/*
 * Serializable local snapshot for updating: the manifest's last-modified value, plus a cached
 * hash, size and write time for each file, keyed by path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AlnoRo.Models
{
    [DataContract]
    public class LocalFileCache
    {
        [DataMember]
        public string Hash { get; set; }
        [DataMember]
        public long Size { get; set; }
        [DataMember]
        public long LastWriteTime { get; set; }
    }

    [DataContract]
    public class LocalState
    {
        [DataMember]
        public string ManifestLastModified { get; set; }
        
        /// <summary>
        /// Keys compare ordinally ignoring case, so paths that differ only in letter case share one
        /// entry.
        /// </summary>
        [DataMember]
        public Dictionary<string, LocalFileCache> Files { get; set; } = new Dictionary<string, LocalFileCache>(StringComparer.OrdinalIgnoreCase);
    }
}
