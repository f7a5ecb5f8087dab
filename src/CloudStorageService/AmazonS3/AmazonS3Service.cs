/*
 * Implements the Amazon S3 cloud service: it logs in, holds the credential string, and answers
 * account, folder, capability, domain and region queries. The credential is one string. In the
 * six-field form it holds access id, secret key, endpoint, region, scheme and storage type, joined
 * by REGION_SEPARATOR. In the two-field form it holds id and secret joined by a colon. Login
 * checks the stored refresh token against the API and falls back to the auth dialog, whose login
 * callback is LoginWithUsernameAndPassword. CompleteLogin stores the result both in _accessToken
 * and in the handler, and later queries reload _accessToken from the handler when it is null.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.AmazonS3
{
    internal partial class AmazonS3Service : ICloudService, IEDPService
    {
        /// <summary>
        /// Provides the persisted refresh token and the login dialog; this service both reads and
        /// overwrites its RefreshToken.
        /// </summary>
        private readonly IAuthHandler _authHandler;

        /// <summary>
        /// Session credential; null until a login succeeds or a query copies the handler's token
        /// in, and set back to null by Logout.
        /// </summary>
        private string _accessToken;

        public AmazonS3Service(IAuthHandler authHandler)
        {
            _authHandler = authHandler;
        }

        /// <summary>
        /// The returned task completes once either the stored token is accepted by the API or the
        /// dialog yields a new one. An API failure on the stored token leads to the dialog rather
        /// than faulting the task.
        /// </summary>
        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // ShowAuth is wrapped through SynchronizationContextDispatcher for use from the
                // API continuations below; the no-token path at the end calls ShowAuth directly.
                var showAuthAction = SynchronizationContextDispatcher.CreateAction<TaskCompletionSource<VoidTaskResult>>(ShowAuth);
                var accessToken = _authHandler.RefreshToken;

                // if auth exists, verify auth by called to service.
                // sucess    => complete login
                // exception => ask auth
                if (accessToken != null)
                {
                    var authElements = accessToken.Split(new[] {REGION_SEPARATOR}, StringSplitOptions.None);
                    // Only a six-field token whose last field equals the bucket storage type takes
                    // the bucket login; every other token goes to the general Login below. A
                    // non-numeric sixth field makes Convert.ToInt32 throw.
                    if (authElements.Length == 6 && Convert.ToInt32(authElements[5]) == (int)StorageType.AS3Bucket)
                    {
                        AmazonS3API.LoginForBucket(accessToken).ContinueWithTCSTask(tcs, task =>
                        {
                            switch (task.Status)
                            {
                                case TaskStatus.RanToCompletion:
                                    // The stored token becomes the session credential only after
                                    // the API has accepted it.
                                    _accessToken = accessToken;
                                    tcs.TrySetResult();
                                    break;

                                case TaskStatus.Faulted:

                                    var exception = task.Exception;
                                    // The rejected stored token is not cleared here; a successful
                                    // dialog login replaces it through CompleteLogin.
                                    showAuthAction(tcs);
                                    break;

                                case TaskStatus.Canceled:
                                    tcs.TrySetCanceled();
                                    break;
                            }
                        });
                        // Returning here keeps the general Login path below from also running for
                        // bucket tokens.
                        return;
                    }

                    AmazonS3API.Login(accessToken).ContinueWithTCSTask(tcs, task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                _accessToken = accessToken;
                                tcs.TrySetResult();
                                break;

                            case TaskStatus.Faulted:

                                var exception = task.Exception;
                                showAuthAction(tcs);
                                break;

                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                        }
                    });
                    return;
                }

                // if auth isn't exists, render auth page
                ShowAuth(tcs);
            });
        }

        /// <summary>
        /// Login with auth user data
        /// </summary>
        /// <param name="loginData">
        /// V225 AS3(Amazon S3)
        /// [0] : userid
        /// [1] : password
        /// [2] : host (for server address)
        /// [3] : region
        /// [4] : scheme
        /// [5] : storage type
        /// V220 AS3(Amazon S3)
        /// [0] : userid
        /// [1] : password
        /// </param>
        /// <returns>accessToken</returns>
        private Task<string> LoginWithUsernameAndPassword(string[] loginData, CancellationToken cancellationToken)
        {
            // Dispatches on the field count: two fields take the colon-joined form and six the
            // separator-joined form. Null or any other count throws ArgumentException before any
            // task is created.
            if (loginData == null || (loginData.Length != 6 && loginData.Length != 2))
            {
                throw new ArgumentException();
            }
            if (loginData.Length == 2)
            {
                return LoginWithUsernameAndPasswordV220(loginData, cancellationToken);
            }
            return LoginWithUsernameAndPasswordV225(loginData, cancellationToken);
        }
        
        private Task<string> LoginWithUsernameAndPasswordV220(string[] loginData, CancellationToken cancellationToken)
        {
            // The count check is repeated so the method keeps its precondition when called on its
            // own.
            if (loginData == null || loginData.Length != 2)
            {
                throw new ArgumentException();
            }

            var accessId = loginData[0];
            var secretKey = loginData[1];

            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // V210 Decided that S3 CloudService don't need RefreshToken
                var accessToken = accessId + ":" + secretKey;
                // The result is the colon-joined id and secret; for example, id "A" and secret "B"
                // give "A:B". It is set only after the API login completes. Because it is not a
                // six-field token, GetDefaultRegion and GetStorageType later report the US
                // standard region and plain AS3 for it.
                AmazonS3API.Login(accessToken).ContinueWithTCS(tcs, req => tcs.TrySetResult(accessToken));
            });
        }

       
        private Task<string> LoginWithUsernameAndPasswordV225(string[] loginData, CancellationToken cancellationToken)
        {
            if (loginData == null || loginData.Length != 6)
            {
                throw new ArgumentException();
            }

            var accessId = loginData[0];
            var secretKey = loginData[1];
            var endpoint = loginData[2];
            // Both listed US endpoints are rewritten to the regional us-east-1 host before being
            // stored in the token; any other endpoint is kept as entered.
            if (endpoint == "s3.amazonaws.com" || endpoint == "s3-external-1.amazonaws.com")
            {
                endpoint = "s3.us-east-1.amazonaws.com";
            }
            var region = loginData[3];
            var scheme = loginData[4];
            var storageType = loginData[5];
            
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // V210 Decided that S3 CloudService don't need RefreshToken
                var accessToken = accessId+REGION_SEPARATOR+secretKey+REGION_SEPARATOR+endpoint+REGION_SEPARATOR+region+REGION_SEPARATOR+scheme+REGION_SEPARATOR+storageType;
                // Token fields are joined in the order id, secret, endpoint, region, scheme,
                // storage type. These are the positions that Login (index 5), GetDefaultRegion
                // (index 3), IsSSLOn (index 4) and GetStorageType (index 5) read back.
                if (Convert.ToInt32(storageType) == (int)StorageType.AS3Bucket)
                {
                    // The task's result is the built token string, not the API result. Failures
                    // pass through ConvertException so the dialog receives S3-specific exception
                    // types.
                    AmazonS3API.LoginForBucket(accessToken).ContinueWithExceptionHandlerTCS(tcs, req => tcs.TrySetResult(accessToken), ConvertException);
                }
                else
                {
                    AmazonS3API.Login(accessToken).ContinueWithExceptionHandlerTCS(tcs, req => tcs.TrySetResult(accessToken), ConvertException);
                }
            });
        }

        /// <summary>
        /// Maps only the first inner exception. Not-found becomes a connection failure that wraps
        /// it, and access denied becomes an Amazon-specific exception that carries only the
        /// message. Anything else is set on tcs unchanged.
        /// </summary>
        private void ConvertException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var innerException = exception.InnerException;
            if (innerException is CloudFileNotFoundException)
            {
                tcs.TrySetException(new CloudConnectFailureException(innerException));
                return;
            }

            if (innerException is CloudAccessDeniedException)
            {
                tcs.TrySetException(new AmazonAccessDeniedException(innerException.Message));
                return;
            }

            tcs.TrySetException(innerException);
        }

        /// <summary>
        /// Asks the handler for a dialog login, with LoginWithUsernameAndPassword as the action
        /// that checks the entered fields; the token string it returns is passed to CompleteLogin.
        /// </summary>
        private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
        {
            _authHandler.DialogAuthenticate(LoginWithUsernameAndPassword).ContinueWithTCS<VoidTaskResult, string>(tcs,
                authData => CompleteLogin(tcs, authData));
        }

        /// <summary>
        /// The same string serves as the session credential and as the persisted token, so a later
        /// Login or LoginSilent can reuse it without the dialog.
        /// </summary>
        private void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, string refreshToken)
        {
            _accessToken = refreshToken; // V210 Decided that S3 CloudService don't need RefreshToken
            _authHandler.RefreshToken = _accessToken;

            tcs.TrySetResult();
        }

        /// <summary>
        /// Restores a session from the persisted token without contacting the API. With no stored
        /// token it returns a task already faulted with CloudUnauthorizedAccessException.
        /// </summary>
        private Task LoginSilent()
        {
            var refreshToken = _authHandler.RefreshToken;
            if (refreshToken == null)
            {
                return Task.Factory.FaultedTask(new CloudUnauthorizedAccessException());
            }

            return Task.Factory.StartNewTCS(tcs => CompleteLogin(tcs, refreshToken));
        }

        /// <summary>
        /// Both the session credential and the persisted token end up null whether or not a session
        /// was active, and the returned task is already complete.
        /// </summary>
        public Task Logout()
        {
            if (_accessToken == null)
            {
                _authHandler.RefreshToken = null;
            }
            else
            {
                _accessToken = null;
                _authHandler.RefreshToken = null;
            }
            return Task.Factory.CompletedTask();
        }

        /// <summary>
        /// Request creation waits until a credential is held, logging in silently first when none
        /// is. The region defaults to the US standard region.
        /// </summary>
        internal Task<HttpWebRequest> CreateHttp(string method, string url, string path = "/", string region = ConstCode.AmazonS3USStandardRegion, byte[] payLoad = null, string srcPath = null, string contMD5 = null)
        {
            return AccessTokenTask(accessToken => AmazonS3API.CreateHttp(_accessToken, method, url, path, region, payLoad, srcPath, contMD5));
        }

        /// <summary>
        /// Runs action at once when a credential is held. Otherwise action is deferred until
        /// LoginSilent has copied the handler's refresh token into _accessToken.
        /// </summary>
        private Task<T> AccessTokenTask<T>(Func<string, T> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                if (_accessToken == null)
                {
                    LoginSilent().ContinueWithTCS(tcs, () => tcs.TrySetResult(action(_accessToken)));
                }
                else
                {
                    tcs.TrySetResult(action(_accessToken));
                }
            });
        }

        #region [V210 CloudServiceIF] CloudService API Members

        /// <summary>
        /// No known folders are advertised, although GetKnownFolder still answers ComputerKey and
        /// None.
        /// </summary>
        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.None; }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                // GetStorageType throws UnauthorizedAccessException here when neither a session
                // credential nor a stored token exists.
                if (GetStorageType() == StorageType.AS3Bucket)
                {
                    AmazonS3API.ListRootForBucket(this).ContinueWithTCS(tcs, root =>
                    {
                        // Bucket listings may carry no owner, so the first file's owner name and
                        // id are used when present. Otherwise the bucket name is used, and empty
                        // if that is empty too. For example, a null file list with bucket "photos"
                        // gives userName and userId "photos".
                        var isOwner = root.file != null && root.file[0].Owner != null;
                        var cloudAccountInfo = new CloudAccountInfo
                        {
                            userName = isOwner && !string.IsNullOrEmpty(root.file[0].Owner.name) 
                                ? root.file[0].Owner.name
                                : string.IsNullOrEmpty(root.bucketName)
                                    ? string.Empty
                                    : root.bucketName,
                            email = string.Empty,
                            countryId = string.Empty,
                            groupName = string.Empty,
                            userId = isOwner && !string.IsNullOrEmpty(root.file[0].Owner.Id)
                                ? root.file[0].Owner.Id
                                : string.IsNullOrEmpty(root.bucketName)
                                    ? string.Empty
                                    : root.bucketName,
                            accountType = string.Empty,
                            
                        };
                        tcs.TrySetResult(cloudAccountInfo);
                    });
                }
                else
                {
                    AmazonS3API.ListRoot(this).ContinueWithTCS(tcs, root =>
                    {
                        // An account-level listing reports the owner's name and id directly, using
                        // empty strings where they are missing.
                        var cloudAccountInfo = new CloudAccountInfo
                        {
                            userName = string.IsNullOrEmpty(root.owner.name)
                                ? string.Empty
                                : root.owner.name,
                            email = string.Empty,
                            countryId = string.Empty,
                            groupName = string.Empty,
                            userId = string.IsNullOrEmpty(root.owner.Id)
                                ? string.Empty
                                : root.owner.Id,
                            accountType = string.Empty,
                        };
                        tcs.TrySetResult(cloudAccountInfo);
                    });
                }
            });
        }

        public virtual Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            // An unsupported key throws synchronously instead of returning a faulted task.
            // ComputerKey and None both yield a root folder named "Amazon S3".
            switch (key)
            {
                default: throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
                case KnownFolderKey.ComputerKey:
                case KnownFolderKey.None:
                    return Task<ICloudFolder>.Factory.StartNewTCS(tcs => 
                        tcs.TrySetResult(new AmazonS3Folder(this, "Amazon S3")));
            }
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            // Builds the file object from the id alone, without calling the API.
            return new AmazonS3File(fileId, 
                null, 
                this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            // Non-empty folder ids are given a trailing "/", so "docs" becomes "docs/". Null and
            // empty ids are passed on as given.
            if (!string.IsNullOrEmpty(folderId) && !folderId.EndsWith("/"))
            {
                folderId += "/";
            }
            return new AmazonS3Folder(folderId,
                null,
                this);
        }

        #endregion

        #region [V210 CloudServiceIF] CloudServiceCapabilityIF Members

        /// <summary>
        /// Throws synchronously rather than returning a faulted task.
        /// </summary>
        public Task<CloudQuota> GetQuota()
        {
            // AS3 doesn't provide InCloud Quota API
            throw new NotSupportedException();
        }

        public CloudCapability GetCapability()
        {
            
            // Only these three capabilities are reported; callers test the flags bitwise.
            return  CloudCapability.MultiIdByUserDisplayName | 
                    CloudCapability.TrashFolder | 
                    CloudCapability.RootFolderId;
        }

        #endregion

        #region [V210 CloudServiceIF] CloudServiceLimitationIF Members

        public Task<long> GetMaxUploadSize()
        {
            // 0x10000000000 is 2^40, so the limit is 5,497,558,138,880 bytes.
            return Task<long>.Factory.CompletedTask(5L * 0x10000000000); // V210 returning 5TB = 5 * 1024^4
        }
        #endregion

        #region [V220 IEDPService] Tenant support
        /// <summary>
        /// Returns empty when there is neither a session credential nor a stored token. Otherwise
        /// it passes that token to AmazonS3API.GetDomain, along with the entry's region or the US
        /// standard region, and a base URI built from Scheme and DefaultDomain.
        /// </summary>
        public string GetDomain(ICloudEntry cloudEntry)
        {
            string region = string.Empty;
            // Entries that are not AmazonS3Entry, including null, leave the region empty and so
            // fall back to the US standard region.
            var s3Entry = cloudEntry as AmazonS3Entry;
            if (s3Entry != null)
            {
                region = s3Entry.Region;
            }

            // Unlike the queries below, this method reads the stored token without copying it into
            // _accessToken.
            var refreshToken = string.IsNullOrEmpty(_accessToken) 
                ? _authHandler.RefreshToken 
                : _accessToken;

            return  string.IsNullOrEmpty(refreshToken)
                ? string.Empty
                :AmazonS3API.GetDomain(refreshToken,
                string.IsNullOrEmpty(region)
                    ? ConstCode.AmazonS3USStandardRegion
                    : region, Scheme +"://"+  string.Format(DEFAULT_BaseUriFormat, DefaultDomain));
        }
        #endregion

        #region [V220 IEDPService] Tenant support
        /// <summary>
        /// Returns the region field of a six-field token. A null session is first filled from the
        /// handler, so this call can also start a session; with no stored token it throws
        /// UnauthorizedAccessException.
        /// </summary>
        public string GetDefaultRegion()
        {
            if (_accessToken == null)
            {
                var refreshToken = _authHandler.RefreshToken;
                if (refreshToken == null)
                {
                    throw new UnauthorizedAccessException();
                }
                _accessToken = refreshToken;
            }
            
            var authElements = _accessToken.Split(new[] {REGION_SEPARATOR}, StringSplitOptions.None);
            // in case of default userName and password, when picker was build 
            if (authElements.Length != 6)
            {
                // Any token without exactly six fields, such as the colon-joined two-field form,
                // gets the US standard region.
                return ConstCode.AmazonS3USStandardRegion;
            }
            
            // in case of real auth data
            return authElements[3];
        }

        /// <summary>
        /// Uses the same session reload and six-field rule as GetDefaultRegion, reading index 5.
        /// Tokens without six fields count as plain AS3, and a non-numeric sixth field makes
        /// Convert.ToInt32 throw.
        /// </summary>
        public StorageType GetStorageType()
        {
            if (_accessToken == null)
            {
                var refreshToken = _authHandler.RefreshToken;
                if (refreshToken == null)
                {
                    throw new UnauthorizedAccessException();
                }
                _accessToken = refreshToken;
            }
            
            var authElements = _accessToken.Split(new[] {REGION_SEPARATOR}, StringSplitOptions.None);
            // in case of default userName and password, when picker was build 
            if (authElements.Length != 6)
            {
                return StorageType.AS3;
            }
            
            // in case of real auth data
            return (StorageType) Convert.ToInt32(authElements[5]);
        }

        public bool IsSSLOn()
        {
            // As in the other queries, a null session is filled from the handler's token; with no
            // stored token this throws UnauthorizedAccessException.
            if (_accessToken == null)
            {
                var refreshToken = _authHandler.RefreshToken;
                if (refreshToken == null)
                {
                    throw new UnauthorizedAccessException();
                }
                _accessToken = refreshToken;
            }
            
            var authElements = _accessToken.Split(new[] {REGION_SEPARATOR}, StringSplitOptions.None);
            // The check needs only five fields, because the scheme is at index 4. The comparison
            // is case-sensitive, so "HTTPS" returns false, and two-field tokens always return
            // false.
            if (authElements.Length >= 5 && authElements[4] == "https")
            {
               return true; 
            }
            
            return false;
        }
        #endregion
    }
}
