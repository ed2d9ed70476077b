using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop.HdfsObjects
{
    /// <summary>
    /// Data contract matching the "FileStatus" array in the HDFS JSON listing.
    /// </summary>
    [DataContract]
    internal class FileStatuses
    {
        [DataMember(Name = "FileStatus")]
        public List<FileStatus> Entries { get; set; }
    }
}
