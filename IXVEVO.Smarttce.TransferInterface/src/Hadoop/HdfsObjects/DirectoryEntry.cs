/*
 * Data contracts for a WebHDFS LISTSTATUS reply, nested as wrapper, then FileStatuses, then a
 * FileStatus list; HadoopClient's listing methods deserialize the wrapper and read only PathSuffix
 * and Type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IXVEVO.Smarttce.TransferInterface.Utils;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop.HdfsObjects
{
	[DataContract]
	class HdfsJsonWrapper
	{
		/// <summary>
		/// When this or its Entries is missing from the reply it stays null, and the listing
		/// methods return an empty list instead of failing.
		/// </summary>
		[DataMember(Name = "FileStatuses")]
		public FileStatuses FileStatuses { get; set; }
	}

	[DataContract]
	class FileStatuses
	{
		[DataMember(Name = "FileStatus")]
		public List<FileStatus> Entries { get; set; }
	}

	[DataContract]
	class FileStatus
	{
		[DataMember(Name = "accessTime")]
		public String AccessTime { get; set; }
		[DataMember(Name = "blockSize")]
		public String BlockSize { get; set; }
		[DataMember(Name = "group")]
		public String Group { get; set; }
		[DataMember(Name = "length")]
		public long Length { get; set; }
		[DataMember(Name = "modificationTime")]
		public String ModificationTime { get; set; }
		[DataMember(Name = "owner")]
		public String Owner { get; set; }
		[DataMember(Name = "pathSuffix")]
		public String PathSuffix { get; set; }
		[DataMember(Name = "permission")]
		public String Permission { get; set; }
		[DataMember(Name = "replication")]
		public int Replication { get; set; }
		/// <summary>
		/// Compared upper-cased: entries of type "DIRECTORY" are listed as containers, and "FILE"
		/// entries as files.
		/// </summary>
		[DataMember(Name = "type")]
		public String Type { get; set; }
	}
}
