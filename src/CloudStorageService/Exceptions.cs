using System;

namespace CloudStorageService
{
    /// <summary>
    /// Derives from UnauthorizedAccessException, so catches of that type also take it.
    /// </summary>
    public class CloudAccessDeniedException : UnauthorizedAccessException, ICloudException
    {
        public CloudAccessDeniedException(string message) : base(message) { }
    }

    public class CloudUnauthorizedAccessException : UnauthorizedAccessException, ICloudException
    {
        public CloudUnauthorizedAccessException() { }
        public CloudUnauthorizedAccessException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class CloudForbiddenException : Exception, ICloudException
    {
        public CloudForbiddenException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The ICloudResumableException types carry ResumableData, a value the thrower may attach; it
    /// starts null.
    /// </summary>
    public class CloudFileNotFoundException : Exception, ICloudResumableException
    {
        public CloudFileNotFoundException(string name) : base(name) { }
        /// <summary>
        /// Takes the inner message, so innerException must not be null here, or in the other
        /// constructors that read its Message.
        /// </summary>
        public CloudFileNotFoundException(Exception innerException) : base(innerException.Message, innerException) { }
        public CloudFileNotFoundException(string name, Exception innerException) : base(name, innerException) { }
        /// <summary>
        /// A message "Not found" with key "a/b.txt" gives "Not found a/b.txt".
        /// </summary>
        public CloudFileNotFoundException(string message, string key, Exception innerException) : base(message + " " + key, innerException) { }
        public object ResumableData { get; set; }
    }

    public class CloudConnectFailureException : Exception, ICloudResumableException
    {
        public CloudConnectFailureException(Exception innerException) : base(innerException.Message, innerException) { }
        public object ResumableData { get; set; }
    }

    public class CloudNameResolutionFailureException : Exception, ICloudResumableException
    {
        public CloudNameResolutionFailureException(Exception innerException) : base(innerException.Message, innerException) { }
        public object ResumableData { get; set; }
    }

    public class CloudNoNetworkConnnectionException : Exception, ICloudResumableException
    {
        public CloudNoNetworkConnnectionException(Exception innerException) : base(innerException.Message, innerException) { }
        public object ResumableData { get; set; }
    }

    public class CloudRequestEntityTooLargeException : Exception, ICloudException
    {
        public CloudRequestEntityTooLargeException(Exception innerException) : base(innerException.Message, innerException) { }
    }

    /// <summary>
    /// Both times are kept, so ServerTime minus RequestTime gives the clock skew.
    /// </summary>
    public class CloudRequestTimeTooSkewedException : Exception, ICloudResumableException
    {
        public CloudRequestTimeTooSkewedException(DateTime requestTime, DateTime serverTime, string message, Exception innerException) : base(message, innerException)
        {
            RequestTime = requestTime;
            ServerTime = serverTime;
        }
        public DateTime RequestTime { get; private set; }
        public DateTime ServerTime { get; private set; }
        public object ResumableData { get; set; }
    }

    public class CloudInvaildFileNameException : Exception, ICloudException
    {
        public CloudInvaildFileNameException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class CloudPreconditionFailedException : Exception, ICloudException
    {
        public CloudPreconditionFailedException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class CloudUnknownException : Exception, ICloudResumableException
    {
        /// <summary>
        /// Code keeps the given error code apart from the message.
        /// </summary>
        public CloudUnknownException(string message, string code, Exception innerException) : base(message, innerException)
        {
            Code = code;
        }
        public string Code { get; private set; }
        public object ResumableData { get; set; }
    }

    /// <summary>
    /// These derive from NotSupportedException, so catches of that type take them too.
    /// </summary>
    public class CloudCreateFileNotSupportException : NotSupportedException, ICloudException { }

    public class CloudMoveNotSupportException : NotSupportedException, ICloudException { }

    public class CloudRenameNotSupportException : NotSupportedException, ICloudException { }

    public class CloudShareFolderNotSupportException : NotSupportedException, ICloudException { }

    public class AmazonAccessDeniedException : UnauthorizedAccessException, ICloudException
    {
        public AmazonAccessDeniedException(string message) : base(message) { }
    }

    public class AmazonBucketNotExistException : Exception, ICloudException { }

    public class AmazonCreateBucketNotSupportException : NotSupportedException, ICloudException { }

    public class AmazonDeleteBucketNotSupportException : NotSupportedException, ICloudException { }

    public class AmazonRestoreBucketNotSupportedException : NotSupportedException, ICloudException { }

    public class AmazonVersionNotEnabledException : NotSupportedException, ICloudException { }

    /// <summary>
    /// Has no message or inner exception of its own.
    /// </summary>
    public class AmazonSendFailureException : Exception, ICloudResumableException
    {
        public object ResumableData { get; set; }
    }
}
