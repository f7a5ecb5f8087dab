/*
 * Represents a single S3 object and carries out its operations through AmazonS3API, using the
 * bucket, key and region parsed from the entry id. Results are copied into the inherited size,
 * time and loaded fields. For Rename, Copy and Move, the result is instead a new entry whose id is
 * rebuilt in bucket:region/path form. Upload picks either one buffered request or the chunked
 * multipart path based on the stream length.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.AmazonS3
{
    internal class AmazonS3File : AmazonS3Entry, ICloudFile, ICloudEntry, ICloudFileDownloadUpload
    {
        /// <summary>
        /// Creates an unloaded entry; size and dates keep their defaults until Load runs.
        /// </summary>
        public AmazonS3File(string id, AmazonS3Folder parentFolder, AmazonS3Service service)
            : base(id, parentFolder, service)
        {
        }

        /// <summary>
        /// The id is built by plain concatenation, so the separator between bucket and key must
        /// already be part of bucketName or filePath; the listed modified time is also used as the
        /// creation time.
        /// </summary>
        public AmazonS3File(string bucketName, File file, AmazonS3Folder parentFolder, AmazonS3Service service)
            : base(bucketName + file.filePath, parentFolder, service)
        {
            _fileSize = file.size;
            _modifiedTime = Convert.ToDateTime(file.modifiedtime);
            _createdTime = _modifiedTime;
            _loaded = true;
        }

        public long FileSize
        {
            get { return _fileSize; }
        }

        public override EntryCapability Capability
        {
            // Adds file operations to the base flags.
            get { return base.Capability | EntryCapability.Get | EntryCapability.Delete | EntryCapability.Rename | EntryCapability.Copy | EntryCapability.Move; }
        }

        /// <summary>
        /// Fetches the object's metadata, fills in size and times, makes sure a parent exists and
        /// then marks the entry loaded; a not-found error is rewrapped with this file's name.
        /// </summary>
        public override Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                AmazonS3API.ItemInfo(BucketId, EntryPath, Region, _service).ContinueWithExceptionHandlerTCS(tcs, (objectInfo) =>
                {
                    _fileSize = objectInfo.fileSize;
                    _modifiedTime = Convert.ToDateTime(objectInfo.modifiedDateTimeString);
                    _createdTime = _modifiedTime;
                    InitParentFolder();
                    _loaded = true;
                    tcs.TrySetResult();
                }, CloudFileNotFoundHandler);
            });
        }

        /// <summary>
        /// Streams the requested byte range into readAction; nothing is buffered here.
        /// </summary>
        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, System.Threading.CancellationToken cancellationToken)
        {
            return AmazonS3API.Download(BucketId, EntryPath, rangeOffset, rangeSize, Region, readAction, _service, cancellationToken);
        }

        /// <summary>
        /// Passes a null buffer so the data comes from writeAction, and length becomes the file
        /// size once the upload succeeds.
        /// </summary>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                AmazonS3API.Upload(BucketId, EntryPath, Region, null, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    _fileSize = length;
                    if (_parentFolder == null)
                        _parentFolder = new AmazonS3Folder(ParentId, null, _service);
                    _loaded = true;
                    tcs.TrySetResult(this);
                });
            });
        }

        /// <summary>
        /// Returns a new entry and leaves this instance with the old id. For example,
        /// "p:r/a/old.txt" renamed to "new.txt" gives "p:r/a/new.txt"; with no '/' in the id,
        /// LastIndexOf returns -1 and the new id is just the name.
        /// </summary>
        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                AmazonS3API.RenameFile(BucketId, EntryPath, Region, name, _service).ContinueWithTCS(tcs, (item) =>
                {
                    var index = _id.LastIndexOf('/');
                    var entry = new AmazonS3File(_id.Substring(0, index + 1) + name, _parentFolder, _service);
                    entry._fileSize = _fileSize;
                    entry._modifiedTime = Convert.ToDateTime(item.modifiedTime);
                    entry._loaded = true;
                    tcs.TrySetResult(entry);
                });
            });
        }

        /// <summary>
        /// The entry is marked unloaded only after the deletion succeeds.
        /// </summary>
        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                AmazonS3API.DeleteFile(BucketId, EntryPath, Region, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    tcs.TrySetResult();
                });
            });
        }

        /// <summary>
        /// Returns this same instance, unloaded, so the next Load fetches its metadata again.
        /// </summary>
        public override Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                AmazonS3API.RestoreFile(BucketId, EntryPath, Region, _service).ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    tcs.TrySetResult(this);
                });
            });
        }

        public override Task<Uri> GetSharedLink()
        {
            return AmazonS3API.ShareItem(BucketId, EntryPath, Region, _service);
        }

        /// <summary>
        /// Wraps stream and progress into a read action and downloads the range through the same
        /// API call as ReadStream.
        /// </summary>
        public Task Download(long rangeOffset, long rangeSize, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return AmazonS3API.Download(BucketId, EntryPath, rangeOffset, rangeSize, Region, Utils.DownloadAction(stream, cancellationToken, progress, -1L), _service, cancellationToken);
        }

        /// <summary>
        /// Picks the path by length: a 4 MB stream is read into one buffer and sent in one request,
        /// while a 12 MB stream goes through chunked upload as 5, 5 and 2 MB parts. When
        /// extraResumableData is a string, it is the upload id from an earlier failed chunked
        /// upload, and the upload resumes from it.
        /// </summary>
        public Task<ICloudFile> Upload(Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                Task upload;
                // Small files are read into memory in one pass, reading until the buffer is full.
                if (stream.Length < UNITSIZE)
                {
                    var buf = new byte[stream.Length];

                    stream.ReadFully(buf);
                    //单次上传
                    upload = AmazonS3API.Upload(BucketId, EntryPath, Region, buf, stream.GetLength(), Utils.UploadAction(stream, cancellationToken, progress), _service, cancellationToken);
                }
                else
                {
                    // 如果文件不小于5MB 属于大文件 适用分片上传
                    // http://docs.aws.amazon.com/zh_cn/AmazonS3/latest/API/mpUploadUploadPart.html Amazon S3分片上传说明
                    upload = AmazonS3ChunkedUpload.ChunkedUpload(BucketId, EntryPath, Region, _service, cancellationToken, stream, progress, UNITSIZE, extraResumableData as string);
                }

                // On success the size is taken from the stream, and a parent is created if none
                // was given.
                upload.ContinueWithTCS(tcs, () =>
                {
                    _fileSize = stream.Length;
                    if (_parentFolder == null)
                        _parentFolder = new AmazonS3Folder(ParentId, null, _service);
                    tcs.TrySetResult(this);
                });
            });
        }

        /// <summary>
        /// Copies on the server into the destination folder under this file's Name and returns an
        /// unloaded entry for the copy.
        /// </summary>
        public override Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                var destEntry = folder as AmazonS3Folder;
                var destBucket = destEntry.BucketId;
                // An empty BucketId means the destination is the service-level root rather than a
                // bucket, so the copy is rejected with CloudCreateFileNotSupportException.
                if (string.IsNullOrEmpty(destBucket))
                {
                    tcs.TrySetException(new CloudCreateFileNotSupportException());
                    return;
                }
                var destPath = destEntry.EntryPath + Name;
                var destRegion = destEntry.Region;
                AmazonS3API.CopyItem(BucketId, destBucket, EntryPath, destPath, destRegion, _service).ContinueWithTCS(tcs, (file) =>
                {
                    // BucketId ends in "/" when a region is present, so it is trimmed before the
                    // id is rebuilt: "photos/" with region "eu-west-1" and path "docs/b.txt" gives
                    // "photos:eu-west-1/docs/b.txt".
                    var dest = new AmazonS3File(destBucket.TrimEnd('/') + ":" + destRegion + "/" + destPath, destEntry, _service);
                    tcs.SetResult(dest);
                });
            });
        }

        /// <summary>
        /// Works as copy then delete: the source is deleted only after the copy succeeds, and the
        /// returned entry is built the same way as in Copy.
        /// </summary>
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                var destEntry = folder as AmazonS3Folder;
                var destBucket = destEntry.BucketId;
                if (string.IsNullOrEmpty(destBucket))
                {
                    tcs.TrySetException(new CloudMoveNotSupportException());
                    return;
                }
                var destPath = destEntry.EntryPath + Name;
                var destRegion = destEntry.Region;
                AmazonS3API.CopyItem(BucketId, destBucket, EntryPath, destPath, destRegion, _service).ContinueWithTCS(tcs, (file) =>
                {
                    // Delete is called without a cancellation token.
                    Delete().ContinueWithTCS(tcs, () =>
                    {
                        var dest = new AmazonS3File(destBucket.TrimEnd('/') + ":" + destRegion + "/" + destPath, destEntry, _service);
                        tcs.SetResult(dest);
                    });
                });
            });
        }
    }
}
