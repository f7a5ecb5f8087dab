/*
 * XML shapes for a bucket-listing response whose root is ListAllMyBucketsResult with no namespace,
 * as XmlSerializer reads it. The root holds the account owner and a Buckets wrapper, and that
 * wrapper holds the Bucket entries.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;
namespace CloudStorageService.AmazonS3
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "ListAllMyBucketsResult", IsNullable = false)]
    public class BucketListWithoutNamespace
    {
        #region Properties
        [XmlElement("Owner")]
        public Owner owner;
        [System.Xml.Serialization.XmlElement("Buckets")]
        public Buckets buckets;
        #endregion
    }

    public class Owner
    {
        #region  Properties
        [XmlElement("ID")]
        public String Id;
        [System.Xml.Serialization.XmlElement("DisplayName")]
        public string name;
        #endregion
    }

    
    public class Buckets
    {
        #region Properties
        /// <summary>
        /// XmlElement on the array turns each repeated Bucket child into one entry, with no extra
        /// wrapping element.
        /// </summary>
        [XmlElement("Bucket")]
        public Bucket[] bucket;
        #endregion
    }

    public class Bucket
    {
        #region Properties
        [XmlElement("Name")]
        public string bucketName;
        /// <summary>
        /// Kept as the raw element text, so no date parsing happens here.
        /// </summary>
        [XmlElement("CreationDate")]
        public string createDate;
        #endregion
    }

}
