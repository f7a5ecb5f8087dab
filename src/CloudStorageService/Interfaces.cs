using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// A cloud storage account as the host sees it: sign-in, the root folder and the account's
    /// limits.
    /// </summary>
    public interface ICloudService
    {
        Task Login();
        Task Logout();
        KnownFolderKey SupportedFolders { get; }
        Task<CloudAccountInfo> GetAccountInfo();
        Task<ICloudFolder> GetKnownFolder(KnownFolderKey key);
        ICloudFile GetFileById(string fileId, string filename = null);
        ICloudFolder GetFolderById(string folderId, string foldername = null);
        Task<CloudQuota> GetQuota();
        CloudCapability GetCapability();
        Task<long> GetMaxUploadSize();
    }

    /// <summary>
    /// Tenant support: the host that an entry's requests go to.
    /// </summary>
    public interface IEDPService
    {
        string GetDomain(ICloudEntry cloudEntry);
    }

    public interface ICloudEntry
    {
        string Id { get; }
        string Name { get; }
        bool Loaded { get; }
        ICloudFolder Parent { get; }
        DateTime CreateDate { get; }
        DateTime ModifiedDate { get; }
        EntryCapability Capability { get; }
        SearchCapability SearchCapability { get; }
        Task Load();
        Task<ICloudEntry> Rename(string name);
        Task<ICloudEntry> Move(ICloudFolder folder);
        Task<ICloudEntry> Copy(ICloudFolder folder);
        Task Delete(CancellationToken cancellationToken = default(CancellationToken));
        Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = default(CancellationToken));
        Task<ICloudEntry> Restore();
        Task<Uri> GetSharedLink();
    }

    public interface ICloudEntryFullPath
    {
        string[] FullPath { get; }
    }

    public interface ICloudType
    {
        bool IsS3Cloud { get; }
    }

    public interface ICloudFile : ICloudEntry
    {
        long FileSize { get; }
        Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken);
        Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }

    public interface ICloudFileDownloadUpload
    {
        Task Download(long rangeOffset, long rangeSize, Stream stream, CancellationToken cancellationToken, Action<long> progress);
        Task<ICloudFile> Upload(Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null);
    }

    public interface ICloudFolder : ICloudEntry
    {
        Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken));
        Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken);
        Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken);
        Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }

    public interface ICloudFolderCreateFileUpload
    {
        Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null);
    }

    public interface ICloudFolderSearchFiles
    {
        /// <summary>
        /// Matches reach enumCloudEntryVirtualizationAction page by page.
        /// </summary>
        Task<ICloudEntry[]> SearchFiles(string name, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>
    /// The picker's side of sign-in: the saved token and the login dialog.
    /// </summary>
    public interface IAuthHandler
    {
        string RefreshToken { get; set; }
        Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction);
    }

    /// <summary>
    /// Marks the exceptions of the cloud family, which pass through unchanged.
    /// </summary>
    public interface ICloudException
    {
    }

    /// <summary>
    /// An error after which the operation can be resumed with ResumableData, such as a multipart
    /// upload id.
    /// </summary>
    public interface ICloudResumableException : ICloudException
    {
        object ResumableData { get; set; }
    }
}
