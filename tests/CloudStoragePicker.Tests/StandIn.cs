using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudStoragePicker.AmazonS3;
using CloudStoragePicker.AmazonS3.SwiftStack;
using CloudStorageService;
using CloudStorageService.AmazonS3;
using Microsoft.Win32;

namespace CloudStoragePicker.Tests
{
    /// <summary>
    /// The S3 stand-in that stubs/s3_standin.py starts, and the host's steps against it: a picker
    /// on a registry key of its own, signed in with a saved six-part token.
    /// </summary>
    static class StandIn
    {
        /// <summary>
        /// Each of these is null when its variable is unset; string.Join then writes an empty part
        /// in its place.
        /// </summary>
        public static readonly string Endpoint = Environment.GetEnvironmentVariable("S3_STANDIN_ENDPOINT");
        public static readonly string AccessKey = Environment.GetEnvironmentVariable("S3_STANDIN_ACCESS_KEY_ID");
        public static readonly string SecretKey = Environment.GetEnvironmentVariable("S3_STANDIN_SECRET_ACCESS_KEY");

        public static string Token(string endpoint = null, string region = "us-east-1", string storageType = "3", string accessKey = null, string secretKey = null)
        {
            // Parts go in this order: access key, secret key, endpoint, region, "http", storage
            // type. Null arguments fall back to the environment values above.
            return string.Join(AmazonS3Service.REGION_SEPARATOR, accessKey ?? AccessKey, secretKey ?? SecretKey, endpoint ?? Endpoint, region, "http", storageType);
        }

        /// <summary>
        /// A host's sign-in key of its own, under which a creator's pickers keep their tokens.
        /// </summary>
        public static RegistryKey NewAuthRootKey()
        {
            // A new GUID per call gives every picker a separate key, so saved tokens cannot leak
            // between tests; nothing here deletes the key.
            return Registry.CurrentUser.CreateSubKey(@"Software\BackEndTests\" + Guid.NewGuid());
        }

        public static Picker Picker(string token = null, bool swiftStack = false)
        {
            var authRootKey = NewAuthRootKey();
            var picker = swiftStack ? new SwiftStackPickerCreator(authRootKey, 2, 64, 0).CreatePicker() : new AmazonS3PickerCreator(authRootKey, 1, 64, 0).CreatePicker();
            // The token must be set before Service is read, as SignIn does next.
            picker.RefreshToken = token;
            return picker;
        }

        public static async Task<ICloudService> SignIn(string token = null, bool swiftStack = false)
        {
            var service = Picker(token ?? Token(), swiftStack).Service;
            await service.Login();
            return service;
        }

        public static string NewName(string prefix)
        {
            // For example, "bucket" becomes "bucket-" followed by the first 8 hex digits of a new
            // GUID, 15 characters in all.
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static async Task<ICloudFolder> NewBucket(ICloudService service)
        {
            var root = await service.GetKnownFolder(KnownFolderKey.None);
            return await root.CreateFolder(NewName("bucket"), CancellationToken.None);
        }

        public static byte[] Bytes(int length)
        {
            // Seeding with the length makes the same length give the same bytes on every call, so
            // a test can rebuild the expected content.
            var random = new Random(length);
            var bytes = new byte[length];
            random.NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Uploads from a stream whose reads give at most 1000 bytes each, as a network stream's may.
        /// </summary>
        public static Task<ICloudFile> Put(ICloudFolder folder, string name, byte[] bytes, Action<long> progress = null)
        {
            // Throws InvalidCastException if the folder does not implement the upload interface.
            return ((ICloudFolderCreateFileUpload)folder).CreateFileUpload(name, new ShortReads(bytes), CancellationToken.None, progress);
        }

        public class ShortReads : MemoryStream
        {
            public ShortReads(byte[] bytes) : base(bytes) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Asking for 4096 bytes from a 2500-byte array returns 1000, 1000, 500, then 0.
                return base.Read(buffer, offset, Math.Min(count, 1000));
            }
        }

        public static async Task<byte[]> Read(ICloudService service, string fileId, long rangeOffset = 0, long rangeSize = -1)
        {
            var stream = new MemoryStream();
            await ((ICloudFileDownloadUpload)service.GetFileById(fileId)).Download(rangeOffset, rangeSize, stream, CancellationToken.None, null);
            return stream.ToArray();
        }

        public static async Task<string[]> Names(ICloudFolder folder)
        {
            // Sorting makes the result independent of the order the listing returns entries in.
            return (await folder.List()).Select(entry => entry.Name).OrderBy(name => name).ToArray();
        }
    }
}
