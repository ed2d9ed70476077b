/*
 * Data contract for one container in the account's JSON listing; HpCloudClient.ListContainers
 * deserializes a list of these and returns their names.
 */
using System;
using System.Runtime.Serialization;

namespace IXVEVO.Smarttce.TransferInterface.HPCloud.HPCloudObjects
{
	[DataContract(Name = "directory")]
	class DirectoryListing
	{
		[DataMember(Name = "name")]
		public String Name { get; set; }
		[DataMember(Name = "count")]
		public long Count { get; set; }
		[DataMember(Name = "bytes")]
		public long Bytes { get; set; }
	}
}
