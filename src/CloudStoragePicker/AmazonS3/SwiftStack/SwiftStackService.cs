/*
 * Specializes the Amazon S3 service for SwiftStack by answering known-folder requests with one
 * folder labelled "SwiftStack".
 */
using System;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;

using CloudStorageService;
using CloudStorageService.AmazonS3;

namespace CloudStoragePicker.AmazonS3.SwiftStack
{
    internal class SwiftStackService : AmazonS3Service
    {
        public SwiftStackService(IAuthHandler authHandler) : base(authHandler) { }

        public override Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            switch (key)
            {
                // Root and AllSubFolders yield the same folder, created anew on each call. Any
                // other key throws at call time instead of returning a faulted task.
                case KnownFolderKey.Root:
                case KnownFolderKey.AllSubFolders:
                    return Task<ICloudFolder>.Factory.StartNewTCS<ICloudFolder>(
                        tcs => tcs.TrySetResult(new AmazonS3Folder(this, "SwiftStack")));
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
        }
   }
}
