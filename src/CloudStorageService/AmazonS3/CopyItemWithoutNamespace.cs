/*
 * Maps a CopyObjectResult root with no namespace, so XmlSerializer fills the last-modified time
 * and ETag, both kept as raw strings.
 */
using System;
using CloudStorageService;
using System.Reflection;
using System.Xml.Serialization;

namespace CloudStorageService.AmazonS3
{
	[Obfuscation(Exclude=true, ApplyToMembers = true)]
	[System.Xml.Serialization.XmlRootAttribute(ElementName = "CopyObjectResult", IsNullable = false)]
	public class CopyItemWithoutNamespace
	{
		#region Properties
		[XmlElement("LastModified")]
		public String modifiedTime;
		[XmlElement("ETag")]
		public String eTag;
		#endregion
	}
}
