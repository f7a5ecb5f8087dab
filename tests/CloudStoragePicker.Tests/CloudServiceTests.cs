/*
 * Runs each cloud-service operation against the S3 endpoint named by Endpoint, reaching it the way
 * a host does: a service is signed in, then folders and files are reached from its known folders
 * or rebuilt from the ids that earlier entries gave. Entry ids take the form bucket:region/key,
 * and most tests first create a fresh bucket so they do not see each other's keys. A few tests
 * step past the entry interfaces and call AmazonS3API or CreateHttp directly. They do this to
 * start a multipart upload by hand, to read a stored ETag or ACL, or to turn on versioning before
 * the restore checks. EnableVersioning and Get are the two private helpers for these raw requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CloudStorageService;
using CloudStorageService.AmazonS3;
using Xunit;
using static CloudStoragePicker.Tests.StandIn;

namespace CloudStoragePicker.Tests
{
    /// <summary>
    /// The cloud service's jobs against the S3 stand-in, each reached as a host reaches it: a
    /// picker's service signed in with a saved token, then folders and files from its root or
    /// from the ids that entries gave.
    /// </summary>
    public class CloudServiceTests
    {
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes, the part size the large-upload tests build their data
        /// around, so the expected number of parts follows from the length.
        /// </summary>
        const int FiveMegabytes = 5 * 1024 * 1024;
        /// <summary>
        /// Shorthand passed to the create, upload and write calls that take a token but need no
        /// cancellation.
        /// </summary>
        static readonly CancellationToken None = CancellationToken.None;

        // The stand-in's owner of every bucket and object.
        const string OwnerName = "webfile";
        /// <summary>
        /// Compared with the userId from GetAccountInfo on an ordinary sign-in; ObjectOwnerId is
        /// what bucket storage reports once the bucket holds a file.
        /// </summary>
        const string BucketOwnerId = "bcaf1ffd86f41161ca5fb16fd081034f";
        const string ObjectOwnerId = "75aa57f09aa0c8caeab4f8c24e99d10f8e7faeebf76c078efc7c6caea54ba06a";

        [Fact]
        public async Task AccountInfoGivesTheOwner()
        {
            var service = await SignIn();
            var info = await service.GetAccountInfo();
            Assert.Equal(OwnerName, info.userName);
            Assert.Equal(BucketOwnerId, info.userId);

            // Bucket storage: the first file's owner, or the bucket's name while it holds none.
            var bucket = await NewBucket(service);
            // Storage type "4" with the virtual-hosted host name bucket.Name + "." + Endpoint
            // gives a service that is confined to that single bucket.
            var bucketService = await SignIn(Token(bucket.Name + "." + Endpoint, storageType: "4"));
            info = await bucketService.GetAccountInfo();
            // With no object yet there is no owner to read, so both the user name and the user id
            // fall back to the bucket name.
            Assert.Equal(new[] { bucket.Name, bucket.Name }, new[] { info.userName, info.userId });
            await bucket.CreateFile("owned.txt", None);
            info = await bucketService.GetAccountInfo();
            Assert.Equal(new[] { OwnerName, ObjectOwnerId }, new[] { info.userName, info.userId });
        }

        [Fact]
        public async Task RootListsBucketsWithTheirRegions()
        {
            // The token's region decides where new buckets are made, and that region then appears
            // in their ids.
            var service = await SignIn(Token(region: "eu-west-1"));
            var root = await service.GetKnownFolder(KnownFolderKey.None);
            var name = NewName("europe");
            await root.CreateFolder(name, None);

            var buckets = await root.List();
            // Bucket ids have the form name:region/, so a bucket made under eu-west-1 is listed as
            // name + ":eu-west-1/".
            Assert.Contains(name + ":eu-west-1/", buckets.Select(entry => entry.Id));
        }

        [Fact]
        public async Task SwiftStackRootIsNamedSwiftStack()
        {
            var service = await SignIn(swiftStack: true);
            Assert.Equal("SwiftStack", (await service.GetKnownFolder(KnownFolderKey.Root)).Name);
            Assert.Equal("SwiftStack", (await service.GetKnownFolder(KnownFolderKey.AllSubFolders)).Name);
            // GetFolderById builds the entry from the id alone: "b:us-east-1/" parses into bucket
            // b in us-east-1, and its full path begins with the root's name.
            Assert.Equal(new[] { "SwiftStack", "b" }, ((ICloudEntryFullPath)service.GetFolderById("b:us-east-1/")).FullPath);
        }

        [Fact]
        public async Task NestedEntryHasItsFullPathAndParents()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            var sub = await (await bucket.CreateFolder("dir", None)).CreateFolder("sub", None);
            await Put(sub, "f.txt", Bytes(1));

            // The entry is reached again through an id, so its full path and parents come from
            // parsing that id rather than from the objects the test built.
            var file = (await service.GetFolderById(sub.Id).List()).Single();
            // The path runs from the root's name through the bucket and each prefix segment down
            // to the key's last segment.
            Assert.Equal(new[] { "Amazon S3", bucket.Name, "dir", "sub", "f.txt" }, ((ICloudEntryFullPath)file).FullPath);
            var file2 = service.GetFileById(file.Id);
            Assert.Equal(sub.Id, file2.Parent.Id);
            Assert.Equal("dir", file2.Parent.Parent.Name);
            Assert.Equal(bucket.Name, file2.Parent.Parent.Parent.Name);
            Assert.Equal("Amazon S3", file2.Parent.Parent.Parent.Parent.Name);
            // The root is the only entry without a parent, so the chain ends after four steps up.
            Assert.Null(file2.Parent.Parent.Parent.Parent.Parent);
        }

        [Fact]
        public async Task ListGivesSubFoldersAndFilesWithoutTheFolderMarker()
        {
            var service = await SignIn();
            var dir = await (await NewBucket(service)).CreateFolder("dir", None);
            await dir.CreateFolder("sub", None);
            await Put(dir, "f.txt", Bytes(3));

            var entries = await service.GetFolderById(dir.Id).List();
            // Folders come before files, and the object that marks "dir/" itself is not returned,
            // so two children give exactly two entries.
            Assert.Equal(new[] { "sub", "f.txt" }, entries.Select(entry => entry.Name));
            Assert.IsAssignableFrom<ICloudFolder>(entries[0]);
            var file = (ICloudFile)entries[1];
            Assert.Equal(3, file.FileSize);
            // The five-minute window allows for clock difference between the server and this
            // machine; ModifiedDate is converted because it may be local time.
            Assert.InRange(file.ModifiedDate.ToUniversalTime(), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
        }

        [Fact]
        public async Task ListingsOfMoreThanOnePageGiveEveryEntryAndSearchMatchesPageByPage()
        {
            var service = await SignIn();
            var folder = await (await NewBucket(service)).CreateFolder("many", None);
            // Creates 1001 files, 50 at a time in parallel; the last batch starts at 1000, where
            // Math.Min(50, 1) makes only file1000, and "D4" pads the names file0000 to file1000.
            for (var batch = 0; batch < 1001; batch += 50)
                await Task.WhenAll(Enumerable.Range(batch, Math.Min(50, 1001 - batch)).Select(i => folder.CreateFile("file" + i.ToString("D4"), None)));

            // List has to follow the listing across pages to return all 1001 entries.
            Assert.Equal(1001, (await service.GetFolderById(folder.Id).List()).Length);

            var pages = new List<int>();
            // SearchFiles calls back once per listing page, and "File" matches the lower-case
            // "file" names because case is ignored.
            await ((ICloudFolderSearchFiles)folder).SearchFiles("File", new SearchOptions(), page => pages.Add(page.Length));
            // 999 + 2 = 1001 matches; the first page is one short of the 1000 keys S3 returns per
            // listing page.
            Assert.Equal(new[] { 999, 2 }, pages);
        }

        [Fact]
        public async Task CreateMakesBucketsFoldersAndEmptyFiles()
        {
            var service = await SignIn();
            var root = await service.GetKnownFolder(KnownFolderKey.None);
            var name = NewName("created");
            var bucket = await root.CreateFolder(name, None);
            var folder = await bucket.CreateFolder("dir", None);
            var file = await folder.CreateFile("empty.txt", None);

            // The token gives no region, so the new bucket is made in us-east-1 and its id ends in
            // ":us-east-1/".
            Assert.Contains(name + ":us-east-1/", (await root.List()).Select(entry => entry.Id));
            Assert.Equal(new[] { "dir" }, await Names(service.GetFolderById(bucket.Id)));
            var loaded = service.GetFileById(file.Id);
            // Load fetches the size from the server; a file made by CreateFile has no content and
            // reads as 0.
            await loaded.Load();
            Assert.Equal(0, loaded.FileSize);

            // The root holds only buckets, so a file cannot be created there.
            await Assert.ThrowsAsync<CloudCreateFileNotSupportException>(() => root.CreateFile("file.txt", None));
        }

        [Fact]
        public async Task LoadReadsSizeAndTimeFindsPrefixOnlyFoldersAndNamesMissingFiles()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            // Putting the key "only/prefix.txt" directly writes no separate object for "only/".
            var file = await Put(bucket, "only/prefix.txt", Bytes(5));

            var loaded = service.GetFileById(file.Id);
            await loaded.Load();
            Assert.Equal(5, loaded.FileSize);
            Assert.InRange(loaded.ModifiedDate.ToUniversalTime(), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));

            // The folder id has no trailing slash and no marker object, yet Load succeeds because
            // a key exists under that prefix.
            var prefixOnly = service.GetFolderById(bucket.Id + "only");
            await prefixOnly.Load();
            Assert.True(prefixOnly.Loaded);

            // The exception's message is the key name alone, without the bucket and region part of
            // the id.
            var missing = await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById(bucket.Id + "missing.txt").Load());
            Assert.Equal("missing.txt", missing.Message);
        }

        [Fact]
        public async Task SmallUploadsPutTheBytesAndReportProgress()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);

            var progress = new List<long>();
            // Progress is reported as a running total, so its last value equals the 100,000 bytes
            // sent.
            var created = await Put(bucket, "created.bin", Bytes(100000), progress.Add);
            Assert.Equal(Bytes(100000), await Read(service, created.Id));
            Assert.Equal(100000, progress.Last());

            progress.Clear();
            // Upload on an existing file id replaces its content; the 200,000 bytes are read
            // through ShortReads.
            await ((ICloudFileDownloadUpload)service.GetFileById(created.Id)).Upload(new ShortReads(Bytes(200000)), None, progress.Add);
            Assert.Equal(Bytes(200000), await Read(service, created.Id));
            Assert.Equal(200000, progress.Last());

            Func<long, Stream, Task> write = (length, stream) => stream.WriteAsync(Bytes(300), 0, 300);
            // CreateFileWriteStream takes the declared length and a callback that must write that
            // many bytes, here exactly 300.
            var streamed = await bucket.CreateFileWriteStream("streamed.bin", 300, write, None);
            Assert.Equal(Bytes(300), await Read(service, streamed.Id));
            write = (length, stream) => stream.WriteAsync(Bytes(400), 0, 400);
            // WriteStream on an existing file replaces its content in the same way, this time with
            // 400 bytes.
            await service.GetFileById(streamed.Id).WriteStream(400, write, None);
            Assert.Equal(Bytes(400), await Read(service, streamed.Id));
        }

        [Fact]
        public async Task LargeUploadGoesInFiveMegabyteParts()
        {
            var service = await SignIn();
            var bucket = (AmazonS3Entry)await NewBucket(service);
            // 2 * 5,242,880 + 1000 = 10,486,760 bytes, which splits into parts of 5,242,880,
            // 5,242,880 and 1000 bytes.
            var data = Bytes(2 * FiveMegabytes + 1000);
            var progress = new List<long>();

            var file = await Put((ICloudFolder)bucket, "large.bin", data, progress.Add);

            Assert.Equal(data, await Read(service, file.Id));
            // The check uses the largest progress value, which must reach the whole length.
            Assert.Equal(data.Length, progress.Max());
            // Lists the bucket through AmazonS3API directly, because only the raw listing gives
            // the stored ETag.
            var listed = await AmazonS3API.List(bucket.BucketId, string.Empty, bucket.Region, _service: (AmazonS3Service)service);
            // A multipart object's ETag ends with a dash and the number of parts, so "-3\"" shows
            // three parts were sent.
            Assert.EndsWith("-3\"", listed.file.Single().Etag);
        }

        [Fact]
        public async Task LargeUploadResumesAnUploadThatHoldsItsFirstPart()
        {
            var service = (AmazonS3Service)await SignIn();
            var bucket = (AmazonS3Entry)await NewBucket(service);
            var data = Bytes(2 * FiveMegabytes + 2000);
            // PrepareUpload starts a multipart upload and returns its id; part 1 is then sent by
            // hand, with Substream limiting it to the first 5,242,880 bytes.
            var uploadId = await AmazonS3API.PrepareUpload(bucket.BucketId, "resumed.bin", bucket.Region, service, None);
            await AmazonS3API.ExecuteUpload(bucket.BucketId, "resumed.bin", 1, uploadId, service, bucket.Region, new Substream(new MemoryStream(data), FiveMegabytes), _ => { }, None);
            var progress = new List<long>();

            // Given the existing upload id, CreateFileUpload continues that upload with the whole
            // stream instead of starting over.
            var file = await ((ICloudFolderCreateFileUpload)bucket).CreateFileUpload("resumed.bin", new MemoryStream(data), None, progress.Add, uploadId);

            Assert.Equal(data, await Read(service, file.Id));
            // Every progress value is above 5,242,880, so part 1 was counted as already done and
            // only parts 2 and 3 of the 10,487,760 bytes were sent.
            Assert.True(progress.Min() > FiveMegabytes);

            // Every part is on the server already: the upload is completed with no further part.
            data = Bytes(FiveMegabytes + 3000);
            // 5,242,880 + 3000 bytes split into part 1 of 5,242,880 bytes and part 2 of 3000
            // bytes, and both are sent before CreateFileUpload.
            uploadId = await AmazonS3API.PrepareUpload(bucket.BucketId, "whole.bin", bucket.Region, service, None);
            await AmazonS3API.ExecuteUpload(bucket.BucketId, "whole.bin", 1, uploadId, service, bucket.Region, new Substream(new MemoryStream(data), FiveMegabytes), _ => { }, None);
            // Part 2's stream starts at Position FiveMegabytes and Substream takes the remaining
            // 3000 bytes.
            await AmazonS3API.ExecuteUpload(bucket.BucketId, "whole.bin", 2, uploadId, service, bucket.Region, new Substream(new MemoryStream(data) { Position = FiveMegabytes }, 3000), _ => { }, None);
            file = await ((ICloudFolderCreateFileUpload)bucket).CreateFileUpload("whole.bin", new MemoryStream(data), None, _ => { }, uploadId);
            Assert.Equal(data, await Read(service, file.Id));
        }

        [Fact]
        public async Task LargeUploadFailureHandsOnTheUploadId()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            // An id for a key that was never uploaded.
            var file = (ICloudFileDownloadUpload)service.GetFileById(bucket.Id + "unknown.bin");

            // The server does not know the upload id, so the upload fails as not found and hands
            // the id back in ResumableData, letting a caller try again with it.
            var failure = await Assert.ThrowsAsync<CloudFileNotFoundException>(() => file.Upload(new MemoryStream(Bytes(FiveMegabytes)), None, _ => { }, "unknown-upload-id"));
            Assert.Equal("unknown-upload-id", failure.ResumableData);
        }

        [Fact]
        public async Task CancelledOrShortUploadEndsItsTask()
        {
            var bucket = await NewBucket(await SignIn());
            var cancel = new CancellationTokenSource();
            // The progress callback cancels the token on its first report, so the upload stops
            // part-way and its task ends canceled.
            var cancelled = ((ICloudFolderCreateFileUpload)bucket).CreateFileUpload("cancelled.bin", new MemoryStream(Bytes(300000)), cancel.Token, sent => cancel.Cancel());
            Func<long, Stream, Task> write = (length, stream) => stream.WriteAsync(Bytes(10), 0, 10);
            // The declared length is 100 but the writer sends only 10 bytes, so this request
            // faults.
            var shortBody = bucket.CreateFileWriteStream("short.bin", 100, write, None);

            // Waits at most 30 seconds for both tasks, so a task that hangs fails the assertions
            // below instead of blocking the run.
            await Task.WhenAny(Task.WhenAll(cancelled, shortBody), Task.Delay(30000));
            Assert.True(cancelled.IsCanceled);
            Assert.True(shortBody.IsFaulted);
        }

        [Fact]
        public async Task DownloadAndReadStreamGiveTheWholeFileOrARange()
        {
            var service = await SignIn();
            var data = Bytes(300000);
            var file = await Put(await NewBucket(service), "download.bin", data);

            Assert.Equal(data, await Read(service, file.Id));
            // An offset of 1000 with a length of 500 gives bytes 1000 through 1499.
            Assert.Equal(data.Skip(1000).Take(500), await Read(service, file.Id, 1000, 500));

            async Task<byte[]> ReadStream(long rangeOffset, long rangeSize)
            {
                var stream = new MemoryStream();
                // ReadStream passes the response stream to the callback, which copies it into
                // memory here.
                await service.GetFileById(file.Id).ReadStream((length, response) => response.CopyToAsync(stream), rangeOffset, rangeSize, None);
                return stream.ToArray();
            }
            // A size of -1 from offset 0 reads to the end of the file.
            Assert.Equal(data, await ReadStream(0, -1));
            // 299,000 + 1000 = 300,000, so this range is exactly the last 1000 bytes.
            Assert.Equal(data.Skip(299000), await ReadStream(299000, 1000));
        }

        [Fact]
        public async Task RenameMovesAFileOrEveryKeyOfAFolder()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            var file = await Put(bucket, "old.txt", Bytes(7));
            var dir = await bucket.CreateFolder("dir", None);
            await Put(dir, "a.txt", Bytes(8));
            await Put(await dir.CreateFolder("sub", None), "b.txt", Bytes(9));

            // Rename returns a new entry, and reads afterward use its id because the old key no
            // longer exists.
            var renamedFile = await service.GetFileById(file.Id).Rename("new.txt");
            // Renaming a folder moves every key under "dir/", including "sub/b.txt" two levels
            // down.
            var renamedDir = await service.GetFolderById(dir.Id).Rename("moved");

            // Only the new names remain in the bucket.
            Assert.Equal(new[] { "moved", "new.txt" }, await Names(service.GetFolderById(bucket.Id)));
            Assert.Equal(Bytes(7), await Read(service, renamedFile.Id));
            Assert.Equal(new[] { "a.txt", "sub" }, await Names(service.GetFolderById(renamedDir.Id)));
            Assert.Equal(Bytes(8), await Read(service, renamedDir.Id + "a.txt"));
            Assert.Equal(Bytes(9), await Read(service, renamedDir.Id + "sub/b.txt"));
        }

        [Fact]
        public async Task CopyAndMovePlaceAFileInAnotherFolderOrBucket()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            var other = await NewBucket(service);
            var dir = await bucket.CreateFolder("dir", None);
            // The key "f:1.txt" contains a colon, the same character that splits bucket from
            // region in ids, so parsing the id must keep it inside the key.
            var file = service.GetFileById((await Put(bucket, "f:1.txt", Bytes(6))).Id);

            // Copy leaves the original in place.
            var copy = await file.Copy(dir);
            Assert.Equal(Bytes(6), await Read(service, copy.Id));
            // Move to the other bucket removes the original, so only "dir" (holding the copy) is
            // left in the first bucket.
            var moved = await file.Move(other);
            Assert.Equal(Bytes(6), await Read(service, moved.Id));
            Assert.Equal(new[] { "dir" }, await Names(service.GetFolderById(bucket.Id)));

            var root = await service.GetKnownFolder(KnownFolderKey.None);
            // The root holds only buckets, so a copy there and a move there are each refused with
            // their own exception.
            await Assert.ThrowsAsync<CloudCreateFileNotSupportException>(() => service.GetFileById(copy.Id).Copy(root));
            await Assert.ThrowsAsync<CloudMoveNotSupportException>(() => service.GetFileById(copy.Id).Move(root));
        }

        [Fact]
        public async Task DeleteRemovesFilesFoldersAndBuckets()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            var file = await Put(bucket, "f.txt", Bytes(2));
            var recycled = await Put(bucket, "recycled.txt", Bytes(2));
            var dir = await bucket.CreateFolder("dir", None);
            await Put(dir, "a.txt", Bytes(3));
            await Put(await dir.CreateFolder("sub", None), "b.txt", Bytes(4));

            await service.GetFileById(file.Id).Delete();
            await service.GetFolderById(dir.Id).Delete();
            // MoveToRecycleBin with IntPtr.Zero takes the object out of the listing just as Delete
            // does.
            await service.GetFileById(recycled.Id).MoveToRecycleBin(IntPtr.Zero);
            Assert.Empty(await service.GetFolderById(bucket.Id).List());

            // The bucket is empty now; after deleting it, List on the old entry reports that the
            // bucket no longer exists.
            await service.GetFolderById(bucket.Id).Delete();
            await Assert.ThrowsAsync<AmazonBucketNotExistException>(() => bucket.List());

            var full = await NewBucket(service);
            await Put(await full.CreateFolder("dir", None), "a.txt", Bytes(3));
            // A bucket that still holds a folder and a file is deleted as well.
            await service.GetFolderById(full.Id).Delete();
            await Assert.ThrowsAsync<AmazonBucketNotExistException>(() => full.List());
        }

        [Fact]
        public async Task RestoreBringsBackDeletedFilesAndFolders()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            // Restore works from earlier object versions, so versioning is turned on before
            // anything is written.
            await EnableVersioning(service, bucket);
            var file = await Put(bucket, "f.txt", Bytes(10));
            var dir = await bucket.CreateFolder("dir", None);
            await Put(dir, "a.txt", Bytes(11));
            await Put(dir, "b.txt", Bytes(12));
            await Put(await dir.CreateFolder("inner", None), "c.txt", Bytes(13));
            await service.GetFileById(file.Id).Delete();
            await service.GetFolderById(dir.Id).Delete();
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById(file.Id).Load());

            // Restore on a file id and on a folder id brings back the deleted keys; the folder
            // restore reaches every key below it, including "inner/c.txt".
            await service.GetFileById(file.Id).Restore();
            await service.GetFolderById(dir.Id).Restore();

            Assert.Equal(Bytes(10), await Read(service, file.Id));
            Assert.Equal(Bytes(11), await Read(service, dir.Id + "a.txt"));
            Assert.Equal(Bytes(12), await Read(service, dir.Id + "b.txt"));
            Assert.Equal(Bytes(13), await Read(service, dir.Id + "inner/c.txt"));

            // A second restore finds nothing deleted under the folder; the task is raced against a
            // 30-second delay so a hang fails instead of blocking.
            var again = service.GetFolderById(dir.Id).Restore();
            await Task.WhenAny(again, Task.Delay(30000));
            // Task.Exception wraps the fault in an AggregateException and is null while the task
            // has not faulted, which makes IsType fail.
            Assert.IsType<CloudFileNotFoundException>(again.Exception?.InnerException);
        }

        [Fact]
        public async Task RestoreFaultsWithoutVersioningAndForBuckets()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            var file = await Put(bucket, "f.txt", Bytes(10));
            await service.GetFileById(file.Id).Delete();

            // Without versioning there is no earlier version to bring back.
            await Assert.ThrowsAsync<AmazonVersionNotEnabledException>(() => service.GetFileById(file.Id).Restore());
            // A bucket id cannot be restored even though it names a folder.
            await Assert.ThrowsAsync<AmazonRestoreBucketNotSupportedException>(() => service.GetFolderById(bucket.Id).Restore());
        }

        [Fact]
        public async Task SharedLinkMakesTheFilePublicAndGivesItsUrl()
        {
            var service = await SignIn();
            var bucket = await NewBucket(service);
            var file = await Put(bucket, "shared.txt", Bytes(5));

            var link = await service.GetFileById(file.Id).GetSharedLink();

            // The link puts the bucket name in front of the endpoint's host and ends with the key.
            Assert.Equal("http://" + bucket.Name + "." + Endpoint + "/shared.txt", link.ToString());
            // Reads the object's ACL with "?acl=" to confirm that GetSharedLink made it readable.
            var acl = XDocument.Parse(await Get(service, link + "?acl=", "/shared.txt"));
            // Passes when one Grant names the AllUsers group URI and carries the READ permission.
            Assert.Contains(acl.Descendants().Where(element => element.Name.LocalName == "Grant"), grant =>
                grant.Descendants().Any(element => element.Value == "http://acs.amazonaws.com/groups/global/AllUsers") &&
                grant.Descendants().Any(element => element.Name.LocalName == "Permission" && element.Value == "READ"));

            // Only files can be shared; a bucket is refused.
            await Assert.ThrowsAsync<CloudShareFolderNotSupportException>(() => service.GetFolderById(bucket.Id).GetSharedLink());
        }

        [Fact]
        public async Task SearchMatchesNamesIgnoringCaseAtThisLevelOrBelow()
        {
            var service = await SignIn();
            var dir = await (await NewBucket(service)).CreateFolder("Reports", None);
            await Put(dir, "Annual-Report.txt", Bytes(1));
            await Put(dir, "notes.txt", Bytes(1));
            await Put(await dir.CreateFolder("old", None), "report-2019.txt", Bytes(1));

            async Task<string[]> Search(bool isAllSubfolders)
            {
                var found = new List<string>();
                var folder = (ICloudFolderSearchFiles)service.GetFolderById(dir.Id);
                // The upper-case "REPORT" tests case-insensitive matching; isAllSubfolders decides
                // whether "old/" is searched.
                await folder.SearchFiles("REPORT", new SearchOptions { IsAllSubfolders = isAllSubfolders }, page => found.AddRange(page.Select(entry => entry.Name)));
                // Sorted so the result does not depend on how names arrive across pages.
                return found.OrderBy(name => name).ToArray();
            }
            // "notes.txt" never matches, and "report-2019.txt" is found only when subfolders are
            // searched.
            Assert.Equal(new[] { "Annual-Report.txt" }, await Search(false));
            Assert.Equal(new[] { "Annual-Report.txt", "report-2019.txt" }, await Search(true));
        }

        [Fact]
        public async Task BucketStorageListsItsOneBucketAndRefusesBucketChanges()
        {
            var bucket = await NewBucket(await SignIn());
            await Put(bucket, "f.txt", Bytes(4));

            var service = await SignIn(Token(bucket.Name + "." + Endpoint, storageType: "4"));
            var root = await service.GetKnownFolder(KnownFolderKey.None);
            var buckets = await root.List();

            // The root of bucket storage lists only the signed-in bucket, under region us-east-1.
            Assert.Equal(new[] { bucket.Name + ":us-east-1/" }, buckets.Select(entry => entry.Id));
            Assert.Equal(new[] { "f.txt" }, await Names((ICloudFolder)buckets[0]));
            // Bucket storage refuses to make new buckets at its root.
            await Assert.ThrowsAsync<AmazonCreateBucketNotSupportException>(() => root.CreateFolder(NewName("refused"), None));
            await Assert.ThrowsAsync<AmazonDeleteBucketNotSupportException>(() => buckets[0].Delete());
        }

        [Fact]
        public async Task LimitsAndTenantDataComeFromTheToken()
        {
            var service = (AmazonS3Service)await SignIn(Token(region: "eu-central-1"));
            // 5 * 1024^4 = 5,497,558,138,880 bytes, a limit of 5 TiB.
            Assert.Equal(5L * 1024 * 1024 * 1024 * 1024, await service.GetMaxUploadSize());
            Assert.Equal(CloudCapability.MultiIdByUserDisplayName | CloudCapability.TrashFolder | CloudCapability.RootFolderId, service.GetCapability());
            // For an endpoint outside Amazon the domain is the endpoint's own host, whatever
            // region the entry names.
            Assert.Equal("localhost", service.GetDomain(service.GetFolderById("b:eu-central-1/")));
            Assert.Equal("eu-central-1", service.GetDefaultRegion());
            Assert.False(service.IsSSLOn());

            // An Amazon endpoint is moved to the entry's region; nothing is sent to it.
            var amazon = (AmazonS3Service)Picker(string.Join(AmazonS3Service.REGION_SEPARATOR, "key", "secret", "s3.us-east-1.amazonaws.com", "us-east-1", "https", "0")).Service;
            // The region from the id, eu-west-1, replaces us-east-1 in the Amazon host name.
            Assert.Equal("s3.eu-west-1.amazonaws.com", amazon.GetDomain(amazon.GetFileById("b:eu-west-1/f.txt")));
            Assert.True(amazon.IsSSLOn());
        }

        [Fact]
        public async Task ServerErrorsMapToCloudExceptions()
        {
            async Task<Exception> ListRoot(string token)
            {
                // Picker(token) takes the token without signing in, so a bad token only shows up
                // at the first request; Record.ExceptionAsync returns what was thrown, or null.
                var service = Picker(token).Service;
                return await Record.ExceptionAsync(async () => await (await service.GetKnownFolder(KnownFolderKey.None)).List());
            }
            Assert.IsType<CloudAccessDeniedException>(await ListRoot(Token(secretKey: "wrong-secret")));
            Assert.IsType<CloudUnauthorizedAccessException>(await ListRoot(Token(accessKey: "AKIAUNKNOWNKEY000000")));
            // The connection to localhost:1 fails, and this is reported as a connect failure
            // rather than as an access error.
            Assert.IsType<CloudConnectFailureException>(await ListRoot(Token("localhost:1")));

            var signedIn = await SignIn();
            // A bucket name that was never created is reported as a missing bucket, not as a
            // missing file.
            Assert.IsType<AmazonBucketNotExistException>(await Record.ExceptionAsync(() => signedIn.GetFolderById(NewName("missing") + ":us-east-1/").List()));
        }

        static async Task EnableVersioning(ICloudService service, ICloudFolder bucket)
        {
            const string body = "<VersioningConfiguration xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><Status>Enabled</Status></VersioningConfiguration>";
            // CreateHttp takes the method, URL, path, region and the body's UTF-8 bytes, and the
            // same text is then written as the request body.
            var request = await ((AmazonS3Service)service).CreateHttp("PUT", "http://" + bucket.Name + "." + Endpoint + "/?versioning=", "/", "us-east-1", Encoding.UTF8.GetBytes(body));
            await request.SetStringBody(body);
            await request.GetVoidResponse();
        }

        static async Task<string> Get(ICloudService service, string url, string path)
        {
            // Sends a GET for url with the given path and returns the whole response as text.
            var request = await ((AmazonS3Service)service).CreateHttp("GET", url, path);
            using (var response = await request.GetResponseAsync(None))
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
