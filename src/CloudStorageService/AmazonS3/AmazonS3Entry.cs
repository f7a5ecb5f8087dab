/*
 * Models an S3 bucket, folder or object through a single id string of the form
 * bucket[:region][/path], and works out the bucket, region, key, name and parent from that string
 * on each access. The base class offers few capabilities and throws NotSupportedException for most
 * operations, so subclasses override them. The parent folder is created on first need and cached
 * in _parentFolder. ServiceFactory here creates the S3 service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.AmazonS3
{
    internal class AmazonS3Entry : ICloudEntry, ICloudEntryFullPath, ICloudType
    {
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes, which is also the part size used for chunked uploads.
        /// </summary>
        protected const long UNITSIZE = 1024L * 1024L * 5L; // When file size is at least UNITSIZE, chunked transfer mode will be activated

        protected readonly AmazonS3Service _service;
        protected readonly string _id;

        /// <summary>
        /// Loaded state, size and times keep their defaults until a subclass constructor or Load
        /// fills them.
        /// </summary>
        protected bool _loaded;
        protected string _name;
        protected long _fileSize;
        protected DateTime _createdTime;
        protected DateTime _modifiedTime;
        protected AmazonS3Folder _parentFolder;

        protected AmazonS3Entry(string id, AmazonS3Folder parentFolder, AmazonS3Service service)
        {
            _id = id;
            _service = service;
            _parentFolder = parentFolder;
            _loaded = false;
        }

        /// <summary>
        /// Removes the region from the bucket segment and adds the service's root name in front.
        /// For example, "photos:eu-west-1/a/b.txt" gives ["Amazon S3", "photos", "a", "b.txt"], and
        /// an empty id gives only the root name.
        /// </summary>
        public string[] FullPath
        {
            get
            {
                var path = _id;
                if (!string.IsNullOrEmpty(path))
                {
                    var pathdirs = path.TrimEnd('/').Split('/');
                    var index = pathdirs[0].IndexOf(':');
                    if (index != -1) pathdirs[0] = pathdirs[0].Substring(0, index);
                    path = string.Join("/", pathdirs);
                }
                return (((_service is CloudStoragePicker.AmazonS3.SwiftStack.SwiftStackService) ? "SwiftStack/" : "Amazon S3/") + path).TrimEnd('/').Split('/');
            }
        }

        public string Id
        {
            get { return _id; }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public bool IsS3Cloud
        {
            get { return true; }
        }

        /// <summary>
        /// Computed once and cached. For example, "photos:eu-west-1/a/" gives "a", and a bare
        /// bucket id "photos:eu-west-1" gives "photos" with the region removed.
        /// </summary>
        public string Name
        {
            get
            {
                if (_name == null)
                {
                    var path = _id.TrimEnd('/');
                    var lastPathSeperator = path.LastIndexOf('/');
                    if (lastPathSeperator == -1)
                    {
                        var region = path.IndexOf(':');
                        if (region != -1)
                            _name = path.Substring(0, region);
                        else _name = path;
                    }
                    else
                    {
                        _name = path.Substring(lastPathSeperator + 1);
                    }
                }

                return _name;
            }
        }

        /// <summary>
        /// With a region, returns the bucket followed by "/" ("photos:eu-west-1/a" gives
        /// "photos/"); without one, returns the first segment unchanged.
        /// </summary>
        public string BucketId
        {
            get
            {
                var filedirs = _id.Split('/');
                var index = filedirs[0].IndexOf(':');
                if (index != -1)
                    return filedirs[0].Substring(0, index) + "/";
                return filedirs[0];
            }
        }

        /// <summary>
        /// Falls back to AmazonS3API.RegionGUID when the id has no ":region" part.
        /// </summary>
        public string Region
        {
            get
            {
                var filedirs = _id.Split('/');
                var index = filedirs[0].IndexOf(':');
                if (index != -1)
                    return filedirs[0].Substring(index + 1);
                return AmazonS3API.RegionGUID;
            }
        }

        /// <summary>
        /// Returns the key inside the bucket: "photos:eu-west-1/a/b.txt" gives "a/b.txt", and a
        /// bucket-only id gives an empty string.
        /// </summary>
        public string EntryPath
        {
            get
            {
                var bucketPathSepIndex = _id.IndexOf('/');
                if (bucketPathSepIndex == -1)
                {
                    return string.Empty;
                }
                return _id.Substring(bucketPathSepIndex + 1);
            }
        }

        /// <summary>
        /// Returns null for the empty root id and an empty string for a bucket id. Otherwise it
        /// returns the id up to and including the last separator before any trailing one:
        /// "p:r/a/b.txt" gives "p:r/a/", and "p:r/a/" gives "p:r/".
        /// </summary>
        protected string ParentId
        {
            get
            {
                if (_id == string.Empty) return null;// _id is BucketRootDirectory("") 
                var path = _id.TrimEnd('/');
                var lastPathSeperator = path.LastIndexOf('/');
                if (lastPathSeperator == -1)
                {
                    // FilePath is just Bucketnamem root Directory)
                    return string.Empty;
                }
                return _id.Substring(0, lastPathSeperator + 1);
            }
        }

        /// <summary>
        /// Builds the parent on first access, caches it and marks it loaded so it is not fetched. A
        /// bucket's parent is a service-level root named after the service kind, and the empty root
        /// id has no parent (null).
        /// </summary>
        public ICloudFolder Parent
        {
            get
            {
                if (_parentFolder == null)
                {
                    //当_parentFolder为空时，说明这是一个ID:"/"的根目录文件,因为此时无法获得Bucket的修改时间，创建后就不更改其状态为未加载。
                    var parentID = ParentId;
                    if (string.IsNullOrEmpty(parentID) && !string.IsNullOrEmpty(_id))
                        _parentFolder = new AmazonS3Folder(_service, _service is CloudStoragePicker.AmazonS3.SwiftStack.SwiftStackService ? "SwiftStack" : "Amazon S3")
                        {
                            _loaded = true,
                        };
                    else if (!string.IsNullOrEmpty(parentID))
                        _parentFolder = new AmazonS3Folder(parentID, null, _service)
                        {
                            _loaded = true
                        };
                }
                return _parentFolder;
            }
        }

        public DateTime CreateDate
        {
            get { return _createdTime; }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedTime; }
        }

        /// <summary>
        /// Base flags only; subclasses combine further capabilities with these using OR.
        /// </summary>
        public virtual EntryCapability Capability
        {
            get { return EntryCapability.Undelete | EntryCapability.DisallowList | EntryCapability.DisallowRead | EntryCapability.DisallowLoad; }
        }

        public virtual SearchCapability SearchCapability
        {
            get { return SearchCapability.Except; }
        }

        public virtual Task Load()
        {
            throw new NotSupportedException();
        }

        public virtual Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }

        public virtual Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public virtual Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public virtual Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// There is no recycle bin, so this is a permanent Delete and owner is not used.
        /// </summary>
        public virtual Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Delete(cancellationToken);
        }

        public virtual Task<ICloudEntry> Restore()
        {
            throw new NotSupportedException();
        }

        public virtual Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Works out the parent the same way as Parent but does not mark the new folder loaded;
        /// called after a successful Load.
        /// </summary>
        protected void InitParentFolder()
        {
            if (_parentFolder == null)
            {
                if (ParentId.Length > 0)
                    _parentFolder = new AmazonS3Folder(ParentId, null, _service);
                else
                {
                    var regionName = _service is CloudStoragePicker.AmazonS3.SwiftStack.SwiftStackService ? "SwiftStack" : "Amazon S3";
                    _parentFolder = new AmazonS3Folder(_service, regionName);
                }
            }
        }

        /// <summary>
        /// Rewraps a not-found error so it carries this entry's Name and keeps the original inner
        /// exception; any other error passes through unchanged.
        /// </summary>
        protected void CloudFileNotFoundHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var inner = exception.InnerException as CloudFileNotFoundException;
            if (inner != null)
            {
                tcs.TrySetException(new CloudFileNotFoundException(Name, inner.InnerException));
            }
            else
            {
                tcs.TrySetException(exception.InnerExceptions);
            }
        }
    }



    /// <summary>
    /// Public entry point that returns an AmazonS3Service as an ICloudService for the given auth
    /// handler.
    /// </summary>
    public static class ServiceFactory
    {
        public static ICloudService Create(IAuthHandler handler)
        {
            return new AmazonS3Service(handler);
        }
    }
}
