/*
 * Data-contract record of one manifest file: its path, hash and size.
 */
using System.Runtime.Serialization;

namespace AlnoRo.Models
{
    [DataContract]
    public class FileManifestEntry
    {
        [DataMember]
        public string FilePath { get; set; }
        [DataMember]
        public string Hash { get; set; }
        [DataMember]
        public long Size { get; set; }
    }
}
