using System.Runtime.Serialization;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop.HdfsObjects
{
    /// <summary>
    /// Root object of the HDFS listing JSON, holding the "FileStatuses" member.
    /// </summary>
    [DataContract]
    internal class HdfsJsonWrapper
    {
        [DataMember(Name = "FileStatuses")]
        public FileStatuses FileStatuses { get; set; }
    }
}
