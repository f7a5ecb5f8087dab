/*
 * Reads a LocationConstraint element with no namespace, and XmlText takes its inner text as the
 * region string.
 */
using System.Reflection;
using System.Xml.Serialization;

namespace CloudStorageService.AmazonS3
{
	[Obfuscation(Exclude=true, ApplyToMembers = true)]
	[System.Xml.Serialization.XmlRootAttribute(ElementName = "LocationConstraint", IsNullable = false)]
	public class LocationWithoutNamespace
	{
		#region Properties
		[XmlText]
		public string region;
		#endregion
	}
}
