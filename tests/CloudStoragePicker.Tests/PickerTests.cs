using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudStoragePicker.AmazonS3;
using CloudStorageService;
using CloudStorageService.AmazonS3;
using Microsoft.Win32;
using Xunit;

namespace CloudStoragePicker.Tests
{
    public class PickerTests
    {
        [Fact]
        public async Task SavedTokenSignsInAndListsBuckets()
        {
            var authRootKey = Registry.CurrentUser.CreateSubKey(@"Software\BackEndTests\" + Guid.NewGuid());
            var picker = new AmazonS3PickerCreator(authRootKey, 1, 64, 0).CreatePicker();
            picker.RefreshToken = string.Join(AmazonS3Service.REGION_SEPARATOR,
                Environment.GetEnvironmentVariable("S3_STANDIN_ACCESS_KEY_ID"), Environment.GetEnvironmentVariable("S3_STANDIN_SECRET_ACCESS_KEY"),
                Environment.GetEnvironmentVariable("S3_STANDIN_ENDPOINT"), "us-east-1", "http", "3");
            var service = picker.Service;
            await service.Login();

            var root = await service.GetKnownFolder(KnownFolderKey.None);
            var bucket = "listed-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await root.CreateFolder(bucket, CancellationToken.None);

            var buckets = await root.List();
            Assert.Contains(bucket + ":us-east-1/", buckets.Select(entry => entry.Id));
        }
    }
}
