/*
 * XML results for multipart upload in the S3 document namespace. The initiate result supplies the
 * UploadId that later part requests use. The list-parts result gives each uploaded part's number,
 * ETag and size, plus a marker for the next page when the list is truncated.
 */
using System;
using System.Xml.Serialization;
namespace CloudStorageService.AmazonS3
{
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://s3.amazonaws.com/doc/2006-03-01/")]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "InitiateMultipartUploadResult", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/", IsNullable = false)]
    public class InitiateMultipartUploadResult
    {
        #region Properties
        [XmlElement("UploadId")]
        public string UploadId;
        #endregion
    }

    [XmlRootAttribute(ElementName="ListPartsResult", IsNullable=false, Namespace= "http://s3.amazonaws.com/doc/2006-03-01/")]
    public class ListPartsResult
    {
        #region  Properties
        /// <summary>
        /// Nullable, so an absent element stays null instead of becoming zero.
        /// </summary>
        [XmlElement("NextPartNumberMarker", IsNullable = true)]
        public Nullable<int> NextPartNumberMarker;

        [XmlElement("IsTruncated", IsNullable = true)]
        public Nullable<bool> IsTruncated;

        [XmlElement("Part", IsNullable = true)]
        public ListPartsResultPart[] Parts;
        #endregion
    }
    
    public class ListPartsResultPart
    {
        #region Properties
        [XmlElement("PartNumber")]
        public int PartNumber;

        [XmlElement("ETag")]
        public string ETag;

        [XmlElement("Size")]
        public int Size;
        #endregion
    }
}
