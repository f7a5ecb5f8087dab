/*
 * Represents an Amazon S3 folder at one of three levels: the storage root (empty BucketId), a
 * bucket, or a key prefix inside a bucket. Each public operation wraps an AmazonS3API call in a
 * TaskCompletionSource and completes it from the API task's continuation. Listing and searching
 * fetch pages recursively by continuation token until a page reports it is not truncated. Listing
 * the root enumerates buckets and resolves each bucket's location one after another. Child entries
 * get ids of the form "bucket:region/path".
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;

namespace CloudStorageService.AmazonS3
{
    /// <summary>
    /// Root, bucket and prefix folders are told apart by whether BucketId or EntryPath is empty,
    /// and most operations branch on that first.
    /// </summary>
    internal class AmazonS3Folder : AmazonS3Entry, ICloudFolder, ICloudFolderCreateFileUpload, ICloudFolderSearchFiles
    {
        /// <summary>
        /// Called when create the AWS root folder 
        /// </summary>
        public AmazonS3Folder(AmazonS3Service service, string name)
            : base(string.Empty, null, service)
        {
            // The root is created with an empty id and no parent, so its display name is stored
            // here rather than derived from an id.
            _name = name;
        }

        /// <summary>
        /// Ctor used by Search root created
        /// </summary>
        public AmazonS3Folder(string id, AmazonS3Folder parentFolder, AmazonS3Service service)
            : base(id, parentFolder, service)
        {
        }

        /// <summary>
        /// Construct by the Bucket from List response
        /// </summary>
        public AmazonS3Folder(Bucket bucket, AmazonS3Folder parentFolder, AmazonS3Service service)
            : base(bucket.bucketName + "/", parentFolder, service)
        {
            // A bucket from the list response carries its creation date, which serves as both
            // created and modified time; the entry is marked loaded because these dates are
            // already known.
            _createdTime = Convert.ToDateTime(bucket.createDate);
            _modifiedTime = _createdTime;
            _loaded = true;
        }

        public override EntryCapability Capability
        {
            // The root, which has no parent, can only create. Buckets directly under the root can
            // also only create, and deeper folders can also be renamed and deleted.
            get { return base.Capability | (_parentFolder == null ? EntryCapability.Create : EntryCapability.Create | (_parentFolder.Parent == null ? EntryCapability.None : EntryCapability.Rename | EntryCapability.Delete)); }
        }

        public override SearchCapability SearchCapability
        {
            // Any folder with a parent offers every search capability, while the parentless root
            // keeps whatever the base class allows.
            get { return _parentFolder != null ? SearchCapability.All : base.SearchCapability; }
        }

        #region overrides
        /// <summary>
        /// Load fetches metadata only and returns no entries; it sets _loaded on success.
        /// </summary>
        public override Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // At the root there is no object to describe, so the root (or the single bucket in
                // bucket-scoped storage) is listed only to confirm access, and the listing result
                // is discarded.
                if (BucketId == string.Empty)
                {
                    if (_service.GetStorageType() == StorageType.AS3Bucket)
                    {
                        AmazonS3API.ListRootForBucket(_service).ContinueWithTCS(tcs, (item) =>
                        {
                            _loaded = true;
                            tcs.TrySetResult();
                        });
                    }
                    else
                    {
                        AmazonS3API.ListRoot(_service).ContinueWithTCS(tcs, (item) =>
                        {
                            _loaded = true;
                            tcs.TrySetResult();
                        });
                    }
                }
                else
                {
                    // For a bucket or prefix, the object at the folder's path is looked up first.
                    AmazonS3API.ItemInfo(BucketId, EntryPath, Region, _service).ContinueWithTCSTask(tcs, (task) =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                OnLoad(task.Result);
                                tcs.TrySetResult();
                                break;

                            case TaskStatus.Faulted:
                                // An S3 folder may have no object of its own and exist only as a
                                // common prefix of other keys, so a not-found result is checked
                                // again by listing the path before it is reported.
                                if (task.Exception.InnerException is CloudFileNotFoundException)
                                {
                                    AmazonS3API.List(BucketId, EntryPath, Region, _service: _service).ContinueWithTCS(tcs, fileList =>
                                    {
                                        // Only when the listing has neither files nor prefixes is
                                        // the folder treated as missing, and the original
                                        // not-found exception is passed on.
                                        if (fileList.file == null && fileList.CommonPrefixes == null)
                                        {
                                            CloudFileNotFoundHandler(tcs, task.Exception);
                                        }
                                        else
                                        {
                                            InitParentFolder();
                                            _loaded = true;
                                            tcs.TrySetResult();
                                        }
                                    });
                                }
                                else
                                {
                                    // Faults other than not-found are forwarded with all their
                                    // inner exceptions.
                                    tcs.TrySetException(task.Exception.InnerExceptions);
                                }
                                break;

                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                        }
                    });
                }
            });
        }

        /// <summary>
        /// The root lists buckets; any other folder lists the objects and prefixes under its path,
        /// page by page.
        /// </summary>
        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS<ICloudEntry[]>((tcs) =>
            {
                if (BucketId == string.Empty)
                {
                    ListBuckets(tcs, cancellationToken);
                }
                else
                {
                    var entries = new List<ICloudEntry>();
                    ListItemPages(tcs, cancellationToken, entries, BucketId, EntryPath);
                }
            });
        }

        /// <summary>
        /// Both times are set from the object's modified date, and the parent folder is initialised
        /// before the entry is marked loaded.
        /// </summary>
        private void OnLoad(ObjectInfo objectInfo)
        {
            _modifiedTime = Convert.ToDateTime(objectInfo.modifiedDateTimeString);
            _createdTime = _modifiedTime;
            InitParentFolder();
            _loaded = true;
        }


        private void ListBuckets(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken)
        {
            if (_service.GetStorageType() == StorageType.AS3Bucket)
            {
                AmazonS3API.ListRootForBucket(_service, cancellationToken).ContinueWithTCS(tcs, root =>
                {
                    // In bucket-scoped storage the single bucket from the root listing is wrapped
                    // in a one-element array so it goes through the same location lookup as a full
                    // bucket list.
                    var buckets = new Bucket[1];
                    buckets[0] = new Bucket();
                    buckets[0].bucketName = root.bucketName;
                    var length = buckets == null ? 0 : buckets.Length;
                    var entries = new ICloudEntry[length];
                    if (length > 0)
                    {
                        SetListBuckets(tcs, buckets, entries, 0);
                    }
                    else
                    {
                        tcs.SetResult(entries);
                    }
                });
            }
            else
            {
                AmazonS3API.ListRoot(_service, cancellationToken).ContinueWithTCS(tcs, root =>
                {
                    // A response with no bucket array gives a length of zero and completes at once
                    // with an empty result.
                    var buckets = root.buckets.bucket;
                    var length = buckets == null ? 0 : buckets.Length;
                    var entries = new ICloudEntry[length];
                    if (length > 0)
                    {
                        SetListBuckets(tcs, buckets, entries, 0);
                    }
                    else
                    {
                        tcs.SetResult(entries);
                    }
                });
            }
        }

        /// <summary>
        /// Resolves bucket locations one at a time: each call fills entries[index] and recurses for
        /// the next index only after its lookup finishes. With buckets "a" and "b", index 0 fills
        /// entries[0] and moves to 1, index 1 fills entries[1] and reaches 2, which equals the
        /// length, so the array is returned.
        /// </summary>
        private void SetListBuckets(TaskCompletionSource<ICloudEntry[]> tcs, Bucket[] bucket, ICloudEntry[] entries, int index)
        {
            AmazonS3API.GetBucketLocation(bucket[index].bucketName, _service).ContinueWithTCS(tcs, location =>
            {
                // A null location is replaced by AmazonS3API.RegionGUID, so every bucket id has a
                // region part, e.g. "a:" + location + "/".
                entries[index] = new AmazonS3Folder(bucket[index].bucketName + ":" + (location ?? AmazonS3API.RegionGUID) + "/", this, _service);
                if (++index >= bucket.Length)
                {
                    tcs.SetResult(entries);
                }
                else
                {
                    SetListBuckets(tcs, bucket, entries, index);
                }
            });
        }

        /// <summary>
        /// The same entries list is passed to every recursive call, so entries from all pages
        /// accumulate and the array is produced only after the last page.
        /// </summary>
        private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, List<ICloudEntry> entries, string bucketId, string entryPath, string continuationToken = null)
        {
            AmazonS3API.List(BucketId, EntryPath, Region, continuationToken: continuationToken, _service: _service, cancellationToken: cancellationToken).ContinueWithTCS(tcs, page =>
            {
                var folders = page.CommonPrefixes;
                var folderCount = folders == null ? 0 : folders.Length;
                var files = page.file;
                var fileCount = files == null ? 0 : files.Length;
                var fileIndex = 0;
                // A listing of a prefix can return the folder's own placeholder key as its first
                // file. For EntryPath "docs/" and files ["docs/", "docs/a.txt"], fileIndex becomes
                // 1 and fileCount 1, so only "docs/a.txt" is added.
                if (EntryPath != string.Empty && fileCount > 0 && EntryPath.Equals(files[fileIndex].filePath))
                {
                    fileIndex = 1;
                    fileCount--;
                }
                // i is shared by both loops: it runs over the prefixes and then continues from
                // folderCount, so the second loop runs fileCount times while fileIndex tracks the
                // position in the file array.
                var i = 0;
                for (; i < folderCount; i++)
                {
                    // Child ids join the bucket name with slashes trimmed, the region and the
                    // prefix; bucket "photos", region "eu" and prefix "docs/2020/" give
                    // "photos:eu/docs/2020/".
                    entries.Add(new AmazonS3Folder(BucketId.Trim(new char[] { '/' }) + ":" + Region + "/" + folders[i].folderPath, this, _service));
                }
                while (i < folderCount + fileCount)
                {
                    entries.Add(new AmazonS3File(BucketId.Trim(new char[] { '/' }) + ":" + Region + "/", files[fileIndex], this, _service));
                    i++;
                    fileIndex++;
                }
                // A truncated page means more results remain, and the next request resumes from
                // the page's continuation token.
                if (Convert.ToBoolean(page.isTruncated))
                {
                    ListItemPages(tcs, cancellationToken, entries, bucketId, entryPath, page.nextContinuationToken);
                }
                else
                {
                    tcs.TrySetResult(entries.ToArray());
                }
            });
        }

        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                AmazonS3API.DeleteFolder(BucketId, EntryPath, Region, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    // After a successful delete the entry is marked not loaded, so its cached
                    // state is no longer treated as current.
                    _loaded = false;
                    tcs.TrySetResult();
                });
            });
        }

        public override Task<ICloudEntry> Restore()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // An empty EntryPath means this is a bucket or the root, which cannot be restored,
                // so the task faults without calling the API.
                if (EntryPath == string.Empty)
                {
                    tcs.TrySetException(new AmazonRestoreBucketNotSupportedException());
                }
                else
                {
                    AmazonS3API.RestoreFolder(BucketId, EntryPath, Region, _service).ContinueWithTCS(tcs, () =>
                    {
                        _loaded = false;
                        // The same object is returned, with _loaded cleared so its state counts as
                        // stale after the restore.
                        tcs.TrySetResult(this);
                    });
                }
            });
        }
        public override Task<Uri> GetSharedLink()
        {
            // Folders cannot be shared, so an already-faulted task is returned without starting
            // any work.
            return Task<Uri>.Factory.FaultedTask(new CloudShareFolderNotSupportException());
        }

        #endregion overrides

        #region ICloudFolderCreateFileUpload

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // An empty file is created as a zero-length write-stream upload with an action that
            // writes nothing.
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
            {
                // At the root, creating a folder means creating a bucket in the RegionGUID region,
                // and the date returned by the API becomes both of its times.
                if (BucketId == string.Empty)
                {
                    AmazonS3API.CreateBucket(name, AmazonS3API.RegionGUID, _service, cancellationToken).ContinueWithTCS(tcs, date =>
                    {
                        var folder = new AmazonS3Folder(name + ":" + AmazonS3API.RegionGUID + "/", this, _service);
                        folder._modifiedTime = Convert.ToDateTime(date);
                        folder._createdTime = folder._modifiedTime;
                        tcs.TrySetResult(folder);
                    });
                }
                else
                {
                    // Inside a bucket, a folder is a key ending in "/" under the current path;
                    // EntryPath "docs/" and name "new" give "docs/new/".
                    var path = EntryPath + name + "/";
                    AmazonS3API.CreateFolder(BucketId, path, Region, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(new AmazonS3Folder(BucketId.Trim(new char[] { '/' }) + ":" + Region + "/" + path, this, _service));
                    });
                }
            });
        }

        #endregion

        #region ICloudFolderRename

        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // Buckets and the root have an empty EntryPath and cannot be renamed.
                if (EntryPath == string.Empty)
                {
                    tcs.TrySetException(new CloudRenameNotSupportException());
                }
                else
                {
                    AmazonS3API.RenameFolder(BucketId, EntryPath, Region, name, _service).ContinueWithTCS(tcs, () =>
                    {
                        // The new id keeps everything up to the last "/" before the folder's own
                        // segment. For _id "photos:eu/docs/old/", trimming gives
                        // "photos:eu/docs/old", the cut keeps "photos:eu/docs/", and "new"
                        // produces "photos:eu/docs/new/". A new object is returned, and this one
                        // keeps the old id.
                        var parentIndex = _id.TrimEnd(new char[] { '/' }).LastIndexOf('/');
                        var folder = new AmazonS3Folder(_id.Substring(0, parentIndex + 1) + name + "/", _parentFolder, _service);
                        tcs.TrySetResult(folder);
                    });
                }
            });
        }

        #endregion

        #region ICloudFolderCreateFileWriteStream
        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // Objects can only be stored inside a bucket, so creating a file at the root
                // faults immediately.
                if (String.IsNullOrEmpty(BucketId))
                {
                    tcs.TrySetException(new CloudCreateFileNotSupportException());
                    return;
                }

                // The object key is this folder's path with the name appended, so name should not
                // begin with "/" to avoid a doubled separator.
                var path = EntryPath + name;
                AmazonS3API.Upload(BucketId, path, Region, length: length, writeStreamAction: writeAction, service: _service, cancellationToken: cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    tcs.TrySetResult(new AmazonS3File(BucketId.Trim(new char[] { '/' }) + ":" + Region + "/" + path, this, _service));
                });
            });
        }

        #endregion ICloudFolderCreateFileWriteStream

        #region ICloudFolderCreateFileUpload

        public Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                if (String.IsNullOrEmpty(BucketId))
                {
                    tcs.TrySetException(new CloudCreateFileNotSupportException());
                    return;
                }

                var path = EntryPath + name;
                // Streams shorter than UNITSIZE go up in a single request from a buffer filled by
                // reading the whole stream. Larger streams are sent in UNITSIZE chunks, and
                // extraResumableData, when it is a string, is passed on for resuming.
                if (stream.Length < UNITSIZE)
                {
                    // The buffer is sized from stream.Length and filled with the whole stream
                    // before the single upload request.
                    var getAllStreamBytes = new byte[stream.Length];
                    stream.ReadFully(getAllStreamBytes);
                    AmazonS3API.Upload(BucketId, path, Region, stream: getAllStreamBytes, length: stream.GetLength(), writeStreamAction: Utils.UploadAction(stream, cancellationToken, progress), service: _service, cancellationToken: cancellationToken).ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(new AmazonS3File(BucketId.Trim(new char[] { '/' }) + ":" + Region + "/" + path, this, _service));
                    });
                }
                else
                {
                    // The chunked path reports progress through the same callback and uses
                    // UNITSIZE as the chunk size.
                    AmazonS3ChunkedUpload.ChunkedUpload(BucketId, path, Region, _service, cancellationToken, stream, progress, UNITSIZE, extraResumableData as string).ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(new AmazonS3File(BucketId.Trim(new char[] { '/' }) + ":" + Region + "/" + path, this, _service));
                    });
                }
            });
        }
        #endregion

        #region ICloudFolderSearchFiles
#pragma warning disable 1998
        public Task<ICloudEntry[]> SearchFiles(string name, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS<ICloudEntry[]>((tcs) =>
            {
                // The search name is upper-cased once here, and that form is what FilterItems
                // passes to the Utils matchers on every page.
                name = name.ToUpper();
                // Paging starts with an empty continuation token, and each page is filtered on its
                // own as it arrives.
                SearchItemPages(tcs, cancellationToken, name, string.Empty, enumCloudEntryVirtualizationAction, searchOptions);
            });
        }
#pragma warning restore 1998

        private void SearchItemPages(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, string searchName, string continuationToken, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, SearchOptions searchOptions)
        {
            AmazonS3API.List(BucketId, EntryPath, Region, continuationToken: continuationToken, _service: _service, cancellationToken: cancellationToken, searchOptions: searchOptions).ContinueWithTCS(tcs, page =>
            {
                var folderName = new List<string>();
                var fileList = new List<File>();
                FilterItems(searchName, page, out folderName, out fileList);
                var entries = new List<ICloudEntry>();
                // Every match on a page shares the same id prefix built from the trimmed bucket
                // name and the region.
                var bucketIdPrefix = BucketId.Trim(new char[] { '/' }) + ":" + Region + "/";
                foreach (var folder in folderName)
                {
                    // With IsAllSubfolders set, matches get no parent folder; otherwise this
                    // folder is their parent.
                    entries.Add(new AmazonS3Folder(bucketIdPrefix + folder, searchOptions.IsAllSubfolders ? null : this, _service));
                }
                foreach (var file in fileList)
                {
                    entries.Add(new AmazonS3File(bucketIdPrefix, file, searchOptions.IsAllSubfolders ? null : this, _service));
                }
                // Matches are delivered page by page through the callback, which is called only
                // for pages that produced at least one entry.
                if (entries.Count > 0)
                    enumCloudEntryVirtualizationAction?.Invoke(entries.ToArray());
                if (Convert.ToBoolean(page.isTruncated))
                {
                    SearchItemPages(tcs, cancellationToken, searchName, page.nextContinuationToken, enumCloudEntryVirtualizationAction, searchOptions);
                }
                else
                {
                    // The task's own result is always an empty array, so callers receive matches
                    // only through the callback.
                    tcs.TrySetResult(new ICloudEntry[0]);
                }
            });
        }

        /// <summary>
        /// Splits one page into matching folder paths and matching file objects; both lists are new
        /// on every call.
        /// </summary>
        private void FilterItems(string name, FileList page, out List<string> folderList, out List<File> fileList)
        {
            folderList = new List<string>();
            fileList = new List<File>();
            var folders = page.CommonPrefixes;
            var folderCount = folders == null ? 0 : folders.Length;
            var files = page.file;
            var fileCount = files == null ? 0 : files.Length;
            var entryPathLength = EntryPath.Length;
            for (var i = 0; i < folderCount; i++)
            {
                var folder = folders[i].folderPath;
                // Common prefixes are always folders and are tested with the folder matcher, given
                // the length of this folder's path.
                if (Utils.S3CloudIsFolderAndMatchSearch(folder, entryPathLength, name, false))
                {
                    folderList.Add(folder);
                }
            }

            for (var i = 0; i < fileCount; i++)
            {
                var file = files[i];
                var filePath = file.filePath;
                // A file key ending in "/" is a folder placeholder object, so it is tested as a
                // folder (with the flag set to true) and added to the folder list rather than the
                // file list.
                if (filePath.EndsWith("/"))
                {
                    if (Utils.S3CloudIsFolderAndMatchSearch(filePath, entryPathLength, name, true))
                    {
                        folderList.Add(filePath);
                    }
                }
                else if (Utils.S3CloudIsFileAndMatchSearch(filePath, entryPathLength, name))
                {
                    fileList.Add(file);
                }
            }
        }
        #endregion ICloudFolderSearchFiles
    }
}
