/*
 * Service-level S3 storage kinds, plus a minimal object record holding size and modification time
 * as text.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;

namespace CloudStorageService.AmazonS3
{
    public enum StorageType
    {
        AS3,
        AS3Region,
        AS3Gov,
        AS3Compatible,
        AS3Bucket
    }

    public struct ObjectInfo
    {
        public long fileSize;
        public string modifiedDateTimeString;
    }
}
