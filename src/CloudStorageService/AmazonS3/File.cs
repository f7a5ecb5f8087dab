/*
 * One object entry from a listing, as XmlSerializer reads it: key, last-modified text, ETag, size,
 * owner and storage class.
 */
using System.Xml.Serialization;
namespace CloudStorageService.AmazonS3
{
    public class File
    {
        #region Properties
        [XmlElement("Key")]
        public string filePath;
        [XmlElement("LastModified")]
        public string modifiedtime;
        [XmlElement("ETag")]
        public string Etag;
        /// <summary>
        /// A long holds sizes above int's 2,147,483,647 limit.
        /// </summary>
        [XmlElement("Size")]
        public long size;
        [XmlElement("Owner")]
        public Owner Owner;
        [XmlElement("StorageClass")]
        public string storclass;
        #endregion
    }
}
