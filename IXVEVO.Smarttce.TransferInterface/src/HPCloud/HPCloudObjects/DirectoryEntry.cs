/*
 * Data contract for one object in a container's JSON listing; HpCloudClient.ListFiles deserializes
 * a list of these and keeps only each Name.
 */
using System;
using System.Runtime.Serialization;

namespace IXVEVO.Smarttce.TransferInterface.HPCloud.HPCloudObjects
{
	[DataContract(Name = "fileentry")]
	class DirectoryEntry
	{
		[DataMember(Name = "name")]
		public String Name { get; set; }
		[DataMember(Name = "hash")]
		public String Hash { get; set; }
		[DataMember(Name = "bytes")]
		public long Bytes { get; set; }
		[DataMember(Name = "last_modified")]
		public String LastModified { get; set; }
	}
}
