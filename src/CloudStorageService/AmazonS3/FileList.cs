/*
 * Maps a ListBucketResult response in the S3 document namespace. Folder-like common prefixes and
 * object entries arrive as repeated elements. A truncated listing carries a continuation token for
 * the next request.
 */
using System.Xml.Serialization;

namespace CloudStorageService.AmazonS3
{
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://s3.amazonaws.com/doc/2006-03-01/")]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "ListBucketResult", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/", IsNullable = false)]

    public class FileList
    {
        #region Properties
        [XmlElement("Name")]
        public string bucketName;
        [XmlElement("Prefix")]
        public string path;
        [XmlElement("MaxKeys")]
        public string maxkeys;
        /// <summary>
        /// Kept as text, so callers compare the string rather than a bool.
        /// </summary>
        [XmlElement("IsTruncated")]
        public string isTruncated;
        /// <summary>
        /// Each repeated CommonPrefixes element becomes one entry that holds a single prefix.
        /// </summary>
        [XmlElement("CommonPrefixes")]
        public CommonPrefixes[] CommonPrefixes;
        [XmlElement("Contents")]
        public File[] file;
        /// <summary>
        /// Absent unless the listing is truncated; sending it back fetches the next page.
        /// </summary>
        [XmlElement("NextContinuationToken")]
        public string nextContinuationToken;
        #endregion
    }

    public class CommonPrefixes
    {
        #region Properties
        [XmlElement("Prefix")]
        public string folderPath;
        #endregion
    }
}
