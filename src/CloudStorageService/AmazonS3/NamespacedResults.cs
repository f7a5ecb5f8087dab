/*
 * Declares the XML reply shapes read with XmlSerializer in the S3 document namespace. The twins
 * add only a namespaced root to their base types. The list, delete-marker and versioning types map
 * elements to public fields, and repeated elements become arrays.
 */
using System.Xml.Serialization;

namespace CloudStorageService.AmazonS3
{
    /// <summary>
    /// The namespaced twins of the *WithoutNamespace replies; each derives from its twin, so
    /// either serializer's result casts to the twin.
    /// </summary>
    [XmlRoot(ElementName = "ListAllMyBucketsResult", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/", IsNullable = false)]
    public class BucketList : BucketListWithoutNamespace
    {
    }

    [XmlRoot(ElementName = "CopyObjectResult", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/", IsNullable = false)]
    public class CopyItem : CopyItemWithoutNamespace
    {
    }

    [XmlRoot(ElementName = "LocationConstraint", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/", IsNullable = false)]
    public class Location : LocationWithoutNamespace
    {
    }

    /// <summary>
    /// Every key under a prefix, with no delimiter.
    /// </summary>
    [XmlRoot(ElementName = "ListBucketResult", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/", IsNullable = false)]
    public class ListAll
    {
        /// <summary>
        /// Holds one entry per Contents element of the reply.
        /// </summary>
        [XmlElement("Contents")]
        public File[] contents;
    }

    [XmlRoot(ElementName = "ListVersionsResult", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/", IsNullable = false)]
    public class ListDeleteMarkers
    {
        /// <summary>
        /// Only DeleteMarker elements of the versions listing are read; other entries in that reply
        /// are skipped.
        /// </summary>
        [XmlElement("DeleteMarker")]
        public DeleteMarker[] deleteMarkers;
    }

    public class DeleteMarker
    {
        [XmlElement("Key")]
        public string key;
        [XmlElement("VersionId")]
        public string versionId;
        /// <summary>
        /// Filled from the element's true or false text.
        /// </summary>
        [XmlElement("IsLatest")]
        public bool isLatest;
    }

    [XmlRoot(ElementName = "VersioningConfiguration", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/", IsNullable = false)]
    public class BucketVersion
    {
        /// <summary>
        /// Holds the Status text as sent; it stays null when the reply has no Status element.
        /// </summary>
        [XmlElement("Status")]
        public string status;
    }
}
