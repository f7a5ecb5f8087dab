/*
 * Declares the picker-side Amazon S3 options: which kind of storage endpoint to target and where
 * login credentials come from. It also declares plain records for a region and a credential set.
 */
using System.Windows.Forms;
using System.Drawing;

using System.Net;


using CloudStorageService;
using CloudStorageService.AmazonS3;

namespace CloudStoragePicker.AmazonS3
{
    /// <summary>
    /// Has the same member count and order as CloudStorageService.AmazonS3.StorageType but is a
    /// separate type, so converting between them needs an explicit cast or mapping.
    /// </summary>
    internal enum StorageType
    {
        AmazonS3,
        AmazonS3Region,
        AmazonGovCloud,
        S3compatible,
        VirtualBucketHosting
    }

    internal enum LoginType
    {
        UseAccessKey,
        CredentialsFromFile,
        CredentialsFromEnvironmentVariable
    }

    internal struct RegionInfo
    {
        public string Region;
        public string Name;
        /// <summary>
        /// Flags such as SSL and dual-stack support are stored as strings rather than bools, so any
        /// consumer has to interpret the text itself.
        /// </summary>
        public string SSLRequired;
        public string SSLAllowed;
        public string FIPS140;
        public string DualStack;
        public string Endpoint;
        public string DSEndpoint;
        public string Location;
    }

    internal struct CredentialInfo
    {
        public string AccessKey;
        public string SecretKey;
        public string Region;
        public string EndPoint;
        public string DSEndPoint;
        public string UseHttps;
        public string UseDualStack;
    }
}
