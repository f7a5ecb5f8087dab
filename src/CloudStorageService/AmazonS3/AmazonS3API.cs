/*
 * Builds, signs and sends Amazon S3 REST requests, and turns S3 XML replies and errors into the
 * program's own result types and cloud exceptions. CreateHttp parses an access token, resolves the
 * marker host and scheme inside a URL template, computes an AWS Signature Version 4 over method,
 * path, query, a small header set and the payload hash, and returns an HttpWebRequest whose body
 * the caller writes. Each public operation builds its URL with CreateHttpUrl, gets a request from
 * service.CreateHttp, then writes any body, reads the reply and completes a TaskCompletionSource.
 * Failures go through HandleException, which maps HTTP status, S3 error codes and network status
 * to cloud exceptions. CheckUsePathStyleURL picks path-style or virtual-hosted addressing, and
 * both CreateHttpUrl and AdjustPathForBucket depend on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CloudStorageService;
using CloudStoragePicker;

namespace CloudStorageService.AmazonS3
{
    /// <summary>
    /// The class holds no instance state. Its only static state is constant templates and readonly
    /// serializers that are created once and shared by every call.
    /// </summary>
    internal static class AmazonS3API
    {
        /// <summary>
        /// Default value of every region parameter. CreateHttp and GetDomain read it as "no region
        /// given" and put the token's region in its place, or the US standard region for a two-part
        /// token.
        /// </summary>
        public const string RegionGUID = "[4CC7E830-4FB2-40D2-9C78-41E07CBBBA6F]";
        /// <summary>
        /// Separator between the six fields of a full access token. A token that does not split
        /// into exactly six fields falls back to the "key:secret" form.
        /// </summary>
        public const string SplitGUID = "[8C9FE50E-5434-46CA-92FB-5123327903E5]";

        /// <summary>
        /// Marker text inside URL templates. CreateHttp replaces it with the endpoint host from the
        /// token, or with s3.amazonaws.com for a two-part token. URLs must contain it before
        /// signing.
        /// </summary>
        private const string EndPointGUID = "[124EA91A-66CF-4E96-BD17-948F9201F7BE]";
        /// <summary>
        /// Marker for the URL scheme. CreateHttp replaces it with tokens[4], or with "http" for a
        /// two-part token.
        /// </summary>
        private const string SchemeGUID = "[0B234FA4-22FD-4B1D-BE2A-830605637619]";

        /// <summary>
        /// Accepts dot-separated lowercase labels that start and end with a letter or digit and do
        /// not begin with "xn--". For example "my-bucket.logs" matches, while "-bucket" and
        /// "MyBucket" do not. Only CheckUsePathStyleURL uses it.
        /// </summary>
        private const string NewValidHostnameRegex = @"^(?!xn\-\-)([a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])(\.([a-z0-9\-]{0,61}[a-z0-9]))*)$";
        private const string IPv4Regex = @"^(((\d{1,2})|(1\d{2})|(2[0-4]\d)|(25[0-5]))\.){3}((\d{1,2})|(1\d{2})|(2[0-4]\d)|(25[0-5]))$";

        /// <summary>
        /// Scheme and endpoint with no path. Used for account-level calls such as listing buckets,
        /// and as the prefix of path-style URLs.
        /// </summary>
        public const string BaseUrl = SchemeGUID + "://" + EndPointGUID;
        const string ItemURL = SchemeGUID + "://" + "{0}" + EndPointGUID + "/{1}";
        const string ItemURLForCompatible = SchemeGUID + "://" + EndPointGUID + "/{0}/{1}";
        /// <summary>
        /// ValidateBucketObjectVersioning compares the bucket's versioning status with this exact
        /// string. Any other value, including none, fails.
        /// </summary>
        const string BucketVersioningEnabled = "Enabled";

        // Delete Object Multiple
        const string DeleteFileTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                                                    <Delete>
                                                        <Quiet>true</Quiet>
                                                        {0}
                                                    </Delete>";

        /// <summary>
        /// One Object element per key, joined into DeleteFileTemplate. Keys must be XML-escaped
        /// with EncodeDataName before they go in.
        /// </summary>
        private const string ItemTemplate = @"<Object>
                                                <Key>{0}</Key>
                                              </Object>";

        /// <summary>
        /// Same as ItemTemplate plus a VersionId. RestoreFolder deletes specific delete-marker
        /// versions with it instead of current objects.
        /// </summary>
        const string VersionTemplate = @"<Object>
                                                  <Key>{0}</Key>
                                                  <VersionId>{1}</VersionId>
                                              </Object>";

        /// <summary>
        /// {0} and {1} are the owner id and display name. {2} to {6} receive FULL_CONTROL, WRITE,
        /// READ, WRITE_ACP and READ_ACP in that order. The last grant gives the AllUsers group
        /// READ, which makes the object publicly readable. ShareItem passes the owner id for all
        /// five grants.
        /// </summary>
        const string ACLTemplate = @"<AccessControlPolicy>
                                                <Owner>
                                                    <ID>{0}</ID>
                                                    <DisplayName>{1}</DisplayName>
                                                </Owner>
                                                <AccessControlList>
                                                    <Grant>
                                                        <Grantee xsi:type='CanonicalUser' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
                                                            <ID>{2}</ID>
                                                        </Grantee>
                                                        <Permission>FULL_CONTROL</Permission>
                                                    </Grant>
                                                    <Grant>
                                                        <Grantee xsi:type='CanonicalUser' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
                                                            <ID>{3}</ID>
                                                        </Grantee>
                                                        <Permission>WRITE</Permission>
                                                    </Grant>
                                                    <Grant>
                                                        <Grantee xsi:type='CanonicalUser' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
                                                            <ID>{4}</ID>
                                                        </Grantee>
                                                        <Permission>READ</Permission>
                                                    </Grant>
                                                    <Grant>
                                                        <Grantee xsi:type='CanonicalUser' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
                                                            <ID>{5}</ID>
                                                        </Grantee>
                                                        <Permission>WRITE_ACP</Permission>
                                                    </Grant>
                                                    <Grant>
                                                        <Grantee xsi:type='CanonicalUser' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
                                                            <ID>{6}</ID>
                                                        </Grantee>
                                                        <Permission>READ_ACP</Permission>
                                                    </Grant>
                                                    <Grant>
                                                        <Grantee xsi:type='Group' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
                                                            <URI>http://acs.amazonaws.com/groups/global/AllUsers</URI>
                                                        </Grantee>
                                                        <Permission>READ</Permission>
                                                    </Grant>
                                                </AccessControlList>
                                             </AccessControlPolicy>";

        /// <summary>
        /// Returns a signed request, but does not write the body. Whatever body the caller sends
        /// must hash to the value signed here, so a payload passed in must be the exact bytes sent
        /// later. srcPath and contMD5 headers are signed but not set on the request, so callers set
        /// them too. Every header in the signed list must reach S3 unchanged, or S3 answers
        /// SignatureDoesNotMatch.
        /// </summary>
        public static HttpWebRequest CreateHttp(string accessToken, string method, string url, string path = "/", string region = RegionGUID
            , byte[] payLoad = null, string srcPath = null, string contMD5 = null)
        {
            #region Parse access token
            // A null token fails as an authorization error before any parsing or network work.
            if (accessToken == null) 
            {
                throw new CloudUnauthorizedAccessException();
            }

            // In the six-field form, tokens[0] goes into the Credential, tokens[1] is the secret
            // for the signing key, tokens[2] is the endpoint host, tokens[3] the default region
            // and tokens[4] the URL scheme.
            var tokens = accessToken.Split(new[] { SplitGUID }, StringSplitOptions.None);
            if (tokens.Length != 6)
            {
                // Two-field "accessKey:secret" form. A secret containing ':' splits into more than
                // two parts and is rejected as an invalid token.
                tokens = accessToken.Split(':');
                if (tokens.Length != 2)
                {
                    throw new ArgumentException("Invalid access token", "accessToken");
                }

                if (region == RegionGUID)
                {
                    region = ConstCode.AmazonS3USStandardRegion;
                }
                // The two-field form always targets the global endpoint over plain http, whatever
                // region is signed.
                url = url.Replace(EndPointGUID, "s3.amazonaws.com");
                url = url.Replace(SchemeGUID, "http");
            }
            else
            {
                // An explicit region overrides the token's region for signing only. The host is
                // rewritten just below, and only when it names the token's region.
                if (region == RegionGUID)
                {
                    region = tokens[3];
                }

                url = url.Replace(EndPointGUID, tokens[2]);
                // For example, with token region eu-west-1 and requested region ap-south-1, a host
                // "s3.eu-west-1.amazonaws.com" becomes "s3.ap-south-1.amazonaws.com", so the host
                // and the signing scope agree.
                if (!url.Contains(region + ".amazonaws") && url.Contains(tokens[3] + ".amazonaws"))
                {
                    // bucket url need to change region
                    url = url.Replace(tokens[3] + ".amazonaws", region + ".amazonaws");
                }
                url = url.Replace(SchemeGUID, tokens[4]);
                // Rewrites the dashed host form "s3-us-east-1.amazonaws.com" to the dotted
                // "s3.us-east-1.amazonaws.com" after the scheme and endpoint are in place.
                url = url.Replace("s3-us-east-1", "s3.us-east-1");
            }
            #endregion

            var request = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(new Uri(url));
            // A second Uri parsed from the same resolved URL supplies Host, path and query to the
            // signature, so the signed values describe the address the request goes to.
            var requestUri = new Uri(url);

            #region Create AWS Signature
            // A single UtcNow reading feeds both stamps, so the date in the scope always matches
            // the x-amz-date header, even across midnight.
            DateTime now = DateTime.UtcNow;
            string dateTimeStamp = now.ToString(@"yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            string dateStamp = now.ToString(@"yyyyMMdd", CultureInfo.InvariantCulture);
            // With no payload, this is the SHA-256 of zero bytes. A PUT with no payload may stream
            // a body that isn't known here, as Upload with only a write action does, so it is
            // sent as UNSIGNED-PAYLOAD instead.
            string hashedContent = payLoad == null && method == "PUT" ? "UNSIGNED-PAYLOAD" : BitConverter.ToString(ExternalManager.ExternalCryptographic.SHA256(payLoad == null ? new byte[0] : payLoad)).ToLower().Replace("-", string.Empty);

            // These keys are what gets signed and listed in SignedHeaders. Adding an entry here
            // without sending the same header makes S3 reject the signature.
            var headers = new Dictionary<string, string>();
            // Authority includes a non-default port, matching the Host header that HttpWebRequest
            // sends.
            headers.Add("Host", requestUri.Authority);
            headers.Add("X-Amz-Content-SHA256", hashedContent);
            headers.Add("x-amz-date", dateTimeStamp);
            // srcPath carries one extra header as "name:value", split at the first ':', so a
            // value that itself contains ':' stays whole. CopyItem uses this path for
            // x-amz-copy-source.
            if (srcPath != null)
            {
                var srcPathSplit = srcPath.Split(new[] { ':' }, 2);
                // An srcPath without ':' adds no header and is dropped without error.
                if (srcPathSplit.Length == 2)
                {
                    headers.Add(srcPathSplit[0], srcPathSplit[1]);
                }
            }

            if (contMD5 != null)
            {
                // Signed here only. DeleteFolder and RestoreFolder also set Content-MD5 on the
                // request themselves.
                headers.Add("Content-MD5", contMD5);
            }

            // LocalPath is unescaped and UrlEncode escapes it again, so each character is encoded
            // exactly once. For example, key "a b.txt" is "/a%20b.txt" in the URL, "/a b.txt" as
            // LocalPath, and "/a%20b.txt" in the canonical request.
            var canonicalURI = string.IsNullOrEmpty(requestUri.AbsolutePath) ? "/" : requestUri.LocalPath;  //For GetBucketLocation
            // The query is used verbatim, so callers must already give it in sorted, encoded form,
            // with "name=" for empty values such as "delete=". The canonical headers end with a
            // newline, so a blank line separates them from the signed header names.
            var canonicalRequest = string.Format("{0}\n{1}\n{2}\n{3}\n{4}\n{5}", method, UrlEncode(canonicalURI, true),
                requestUri.Query.TrimStart('?'), GetCanonicalHeaders(headers), GetCanonicalHeaderNames(headers), hashedContent);


            // For example "<yyyyMMdd>/eu-west-1/s3/aws4_request". The same scope goes into the
            // string to sign and into the Credential of the Authorization header.
            var scope = string.Format("{0}/{1}/s3/aws4_request", dateStamp, region);
            var stringToSign = CreateStringToSign(canonicalRequest, dateStamp, region, dateTimeStamp, scope);
            // The key depends only on the secret, date stamp and region. Signing with a region
            // other than the bucket's makes S3 return AuthorizationHeaderMalformed.
            var signingKey = CalculateSigningKey(tokens[1], region, dateStamp);
            var bytesToSign = Encoding.UTF8.GetBytes(stringToSign);
            // Lowercase hex with no dashes, the signature form SigV4 expects.
            string signatureString = BitConverter.ToString(ExternalManager.ExternalCryptographic.HMAC_SHA256(signingKey, bytesToSign)).ToLower().Replace("-", string.Empty);
            #endregion

            // Only Authorization, the content hash and the date are placed on the request.
            // HttpWebRequest writes Host from the Uri.
            request.Headers["Authorization"] = GetAuthorizationHeader(tokens[0], scope, headers, signatureString);
            request.Headers["X-Amz-Content-SHA256"] = hashedContent;
            request.Headers["x-Amz-Date"] = dateTimeStamp;
            request.Method = method;
            return request;
        }

        #region Login for AS3
        /// <summary>
        /// The namespaced serializer is tried first and the one without namespace second, inside
        /// GetXMLResponseForS3.
        /// </summary>
        static readonly XmlSerializer BucketListSerializer = new XmlSerializer(typeof(BucketList));
        static readonly XmlSerializer BucketListWithoutNamespaceSerializer = new XmlSerializer(typeof(BucketListWithoutNamespace));

        /// <summary>
        /// Lists the account's buckets with the raw token rather than a service, so a wrong key or
        /// secret fails here through HandleException.
        /// </summary>
        public static Task<BucketListWithoutNamespace> Login(String accessToken)
        {
            return Task.Factory.StartNewTCS<BucketListWithoutNamespace>(tcs => CreateHttp(accessToken, "GET", AmazonS3API.BaseUrl)
                .GetXMLResponseForS3<BucketListWithoutNamespace>(BucketListSerializer, BucketListWithoutNamespaceSerializer).ContinueWithExceptionHandlerTCS(tcs, bucketList =>
                {
                    tcs.TrySetResult(bucketList);
                }, HandleException));
        }
        #endregion Login for AS3

        #region Login for Bucket
        static readonly XmlSerializer FileListSerializer = new XmlSerializer(typeof(FileList));

        /// <summary>
        /// Same GET on the bare endpoint as Login, but the reply is read as an object listing with
        /// only the namespaced serializer.
        /// </summary>
        public static Task<FileList> LoginForBucket(String accessToken)
        {
            return Task.Factory.StartNewTCS<FileList>(tcs => CreateHttp(accessToken, "GET", AmazonS3API.BaseUrl)
                .GetXMLResponse<FileList>(FileListSerializer).ContinueWithExceptionHandlerTCS(tcs, fileList =>
                {
                    tcs.TrySetResult(fileList);
                }, HandleException));
        }
        #endregion Login for Bucket

        #region List
        /// <summary>
        /// Lists buckets through the service's own request factory. The cancellation token reaches
        /// only the response read.
        /// </summary>
        public static Task<BucketListWithoutNamespace> ListRoot(AmazonS3Service service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS<BucketListWithoutNamespace>(tcs =>
                service.CreateHttp("GET", AmazonS3API.BaseUrl).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetXMLResponseForS3<BucketListWithoutNamespace>(BucketListSerializer, BucketListWithoutNamespaceSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException));
        }

        /// <summary>
        /// Lists the endpoint root as objects. ShareItem reads the owner of the first entry from
        /// this listing.
        /// </summary>
        public static Task<FileList> ListRootForBucket(AmazonS3Service service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS<FileList>(tcs =>
                service.CreateHttp("GET", AmazonS3API.BaseUrl).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetXMLResponse<FileList>(FileListSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException));
        }

        static readonly XmlSerializer ListDeleteMarkersSerializer = new XmlSerializer(typeof(ListDeleteMarkers));
        /// <summary>
        /// Fetches one page of a ListObjectsV2 listing under path. Pass the previous page's
        /// continuation token to get the next page. With IsAllSubfolders the delimiter is left out,
        /// so the whole subtree comes back flat instead of one level. _service is dereferenced, so
        /// it must not be null.
        /// </summary>
        public static Task<FileList> List(string bucket, string path, string region, string continuationToken = null, int maxKeys = 1000, AmazonS3Service _service = null,
            CancellationToken cancellationToken = default(CancellationToken), SearchOptions searchOptions = default(SearchOptions))
        {
            return Task.Factory.StartNewTCS<FileList>(tcs =>
            {
                // Ref: http://docs.aws.amazon.com/AmazonS3/latest/API/v2-RESTBucketGET.html
                // maxKeys used to indicate the number of returned files and folders, not the number of returned files

                string url = GetListURL(bucket, path, continuationToken, maxKeys, _service, searchOptions.IsAllSubfolders);

                // The key prefix travels in the query, so the signing path is the bucket root, not
                // the listed folder.
                path = AdjustPathForBucket(bucket, "", _service.IsSSLOn());
                _service.CreateHttp("GET", url, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetXMLResponse<FileList>(FileListSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Returns the delete markers under path that are the current version of their key, meaning
        /// objects that look deleted and can be brought back. It makes one request of up to maxKeys
        /// entries. "&amp;versions=" is appended last because "versions" sorts after every name
        /// GetListURL can emit, so the query stays in canonical order.
        /// </summary>
        private static Task<DeleteMarker[]> GetDeleteMarkers(string bucket, string path, string region, string continuationToken, int maxKeys, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS<DeleteMarker[]>(tcs =>
            {
                string url = GetListURL(bucket, path, continuationToken, maxKeys, service, true) + "&versions=";
                service.CreateHttp("GET", url,AdjustPathForBucket(bucket, "", service.IsSSLOn()), region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetXMLResponse<ListDeleteMarkers>(ListDeleteMarkersSerializer).ContinueWithExceptionHandlerTCS(tcs, deletedList =>
                    {
                        // A reply with no DeleteMarker elements leaves the array null, so it
                        // becomes empty.
                        var deletedItems = deletedList.deleteMarkers ?? new DeleteMarker[0];
                        List<DeleteMarker> markerForReturn = new List<DeleteMarker>();

                        foreach (var item in deletedItems)
                        {
                            // Only a marker that is the latest version hides its object. Removing
                            // an older marker changes nothing that is visible.
                            if (item.key.StartsWith(path) && item.isLatest)
                           {
                                markerForReturn.Add(item);
                            }
                        }

                        tcs.TrySetResult(markerForReturn.ToArray());

                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Builds the ListObjectsV2 query in name order, since SortedDictionary sorts it and
        /// CreateHttp signs the query verbatim. For example, path "docs/", maxKeys 1000, not
        /// recursive gives "?delimiter=%2F&amp;list-type=2&amp;max-keys=1000&amp;prefix=docs%2F" on
        /// the bucket root URL.
        /// </summary>
        private static string GetListURL(string bucket, string path, string continuationToken, int maxKeys, AmazonS3Service service, bool recursiveSubFolders = false)
        {
            var urlParameters = new SortedDictionary<string, string>();
            urlParameters.Add("list-type", "2");
            urlParameters.Add("max-keys", Convert.ToString(maxKeys));

            // Scenario 1: if no delimiter, get all the items under the path
            // Scenario 2: if delimiter specified, get one level items under the path

            if (!recursiveSubFolders)
                urlParameters.Add("delimiter", UrlEncode("/", false));

            // Encoded with '/' escaped as well (isPath false), because it is a query value.
            if (!String.IsNullOrEmpty(continuationToken))
                urlParameters.Add("continuation-token", UrlEncode(continuationToken, false));

            // An empty or null path sends no prefix, so the listing starts at the bucket root.
            if (!String.IsNullOrEmpty(path))
                urlParameters.Add("prefix", UrlEncode(path, false));

            var parameterBuilder = new StringBuilder();
            foreach (var pair in urlParameters)
            {
                parameterBuilder.Append(pair.Key + "=" + pair.Value + "&");
            }

            // Every pair ends with '&', so the last one is trimmed. At least list-type and
            // max-keys are always present, so the query is never empty.
            var parameter = "?" + parameterBuilder.ToString().TrimEnd('&');
            return CreateHttpUrl(bucket, null, service) + parameter;
        }
        #endregion List

        #region Upload
        /// <summary>
        /// Single-request PUT of one object. The body always comes from writeStreamAction through
        /// SetStreamBody, writing length bytes. The stream argument is only hashed and signed; when
        /// it is null the payload is signed as UNSIGNED-PAYLOAD, so the streamed body needs no hash
        /// in advance.
        /// </summary>
        public static Task Upload(string bucket, string path, string region, byte[] stream = null, long length = 0, Func<long, Stream, Task> writeStreamAction = null, AmazonS3Service service = null
            , CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // The URL carries the key encoded with '/' kept. The raw key is passed separately
                // as the path argument.
                string encodedUrl = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service);

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                // Ref: http://d36cz9buwru1tt.cloudfront.net/AmazonS3/latest/API/sig-v4-header-based-auth.html#example-signature-calc-put
                service.CreateHttp("PUT", encodedUrl, path, region, stream).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    // The body must be fully written before the response is requested. The
                    // response then reports whether S3 accepted the object.
                    req.SetStreamBody(length, writeStreamAction, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Starts a multipart upload with POST ?uploads= and returns S3's UploadId. The order is
        /// PrepareUpload, then ExecuteUpload for each part, then CompleteUpload. ListUploadParts
        /// can show which parts already arrived.
        /// </summary>
        public static Task<string> PrepareUpload(string bucket, string path, string region, AmazonS3Service service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS<string>(tcs =>
            {
                string encodedUrl = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service) + "?uploads=";

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                // Ref: http://docs.aws.amazon.com/AmazonS3/latest/API/mpUploadInitiate.html
                service.CreateHttp("POST", encodedUrl, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    // Writes an empty body. With no payload and method POST, CreateHttp signed the
                    // SHA-256 of zero bytes, which this matches.
                    req.SetStringBody(string.Empty, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<InitiateMultipartUploadResult>(InitiateMultipartUploadResultSerializer).ContinueWithExceptionHandlerTCS(tcs, initiateMultipartUploadResult =>
                        {
                            tcs.TrySetResult(initiateMultipartUploadResult.UploadId);
                        }, HandleException);
                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Uploads one part and returns its ETag. The part is read into memory so its SHA-256 can
        /// be signed, then streamed again through UploadAction, which reports progress. The query
        /// lists partNumber before uploadId, which is also their sorted order.
        /// </summary>
        public static Task<string> ExecuteUpload(string bucket, string path, int partNumber, string uploadId, AmazonS3Service service, string region, Stream subStream
            , Action<long> subProgress, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS<string>(tcs =>
            {
                string encodedUrl = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service) + "?partNumber=" + partNumber + "&uploadId=" + uploadId;
                // The buffer is sized from subStream.Length, so a part must fit in one in-memory
                // array.
                byte[] payload = new byte[subStream.Length];
                subStream.ReadFully(payload);

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                // Ref: http://d36cz9buwru1tt.cloudfront.net/AmazonS3/latest/API/sig-v4-header-based-auth.html#example-signature-calc-put
                service.CreateHttp("PUT", encodedUrl, path, region, payload).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.SetStreamBody(subStream.Length, Utils.UploadAction(subStream, cancellationToken, subProgress), cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        // The part's ETag comes from the response header. The S3 completion
                        // request needs it, together with the part number.
                        req.GetStringResponseHeader("ETag", CancellationToken.None).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Lists parts already received for uploadId. A partNumberMarker of 0 asks for the first
        /// page. Any other value asks for parts numbered after it.
        /// </summary>
        public static Task<ListPartsResult> ListUploadParts(string bucket, string path, string region, AmazonS3Service service, CancellationToken cancellationToken, string uploadId, int partNumberMarker)
        {
            return Task.Factory.StartNewTCS<ListPartsResult>(tcs =>
            {
                string encodedUrl = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service) + "?uploadId=" + uploadId;
                if (partNumberMarker != 0)
                {
                    encodedUrl = encodedUrl + "&part-number-marker=" + Convert.ToString(partNumberMarker);
                }

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                // Ref: http://docs.aws.amazon.com/AmazonS3/latest/API/mpUploadListParts.html
                service.CreateHttp("GET", encodedUrl, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetXMLResponse<ListPartsResult>(ListPartsResultSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, listPartsResult =>
                        {
                            tcs.TrySetResult(listPartsResult);
                        }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Finishes a multipart upload. metadata is the completion XML. It is hashed as UTF-8 for
        /// the signature and the same string is written as the body, so the two must encode
        /// identically.
        /// </summary>
        public static Task CompleteUpload(string bucket, string path, string uploadId, string region, string metadata, AmazonS3Service service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                string encodedUrl = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service) + "?uploadId=" + uploadId;

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                // Ref: http://docs.aws.amazon.com/AmazonS3/latest/API/mpUploadComplete.html
                service.CreateHttp("POST", encodedUrl, path, region, Encoding.UTF8.GetBytes(metadata)).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.SetStringBody(metadata, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                }, HandleException);
            });
        }
        #endregion Upload

        #region Download
        /// <summary>
        /// GETs an object and hands the response stream to streamAction. rangeOffset and rangeSize
        /// are passed to GetStreamResponse, which reads that part of the object.
        /// </summary>
        public static Task Download(string bucket, string path, long rangeOffset, long rangeSize, string region, Func<long, Stream, Task> streamAction, AmazonS3Service service
            , CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                string encodedUrl = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service);

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                service.CreateHttp("GET", encodedUrl, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetStreamResponse(rangeOffset, rangeSize, streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }
        #endregion Download

        #region Delete
        /// <summary>
        /// Deletes every key under path in one multi-object delete. When path is empty, the bucket
        /// itself is deleted afterwards. An empty path in bucket-only storage fails at once. A
        /// non-empty path with no keys reports not found.
        /// </summary>
        public static Task DeleteFolder(string bucket, string path, string region, AmazonS3Service service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                if (string.IsNullOrEmpty(path) && (service.GetStorageType() == StorageType.AS3Bucket))
                {
                    tcs.TrySetException(new AmazonDeleteBucketNotSupportException());
                }
                else
                {
                    ListItemTree(bucket, path, region, service, cancellationToken).ContinueWithTCS(tcs, list =>
                    {
                        // Bucket root URL. The multi-delete and the bucket DELETE both target the
                        // bucket, not a key.
                        string url = AmazonS3API.CreateHttpUrl(bucket, null, service);
                        var items = list.contents;
                        int count = items == null ? 0 : items.Length;

                        // Delete bucket
                        if (count == 0)
                        {
                            // An empty bucket with an empty path goes straight to the bucket
                            // DELETE, with no multi-delete first.
                            if (path == string.Empty)
                            {
                                DeleteBucket(tcs, bucket, url, region, service);
                            }
                            else
                            {
                                // Trailing backslashes are trimmed only for the exception message.
                                tcs.TrySetException(new CloudFileNotFoundException(path.TrimEnd('\\')));
                            }
                        }
                        // Delete folder
                        else
                        {
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < count; i++)
                            {
                                // Keys are escaped, because a raw '&' or '<' would make the Delete
                                // body invalid XML.
                                sb.AppendFormat(ItemTemplate, EncodeDataName(list.contents[i].filePath));
                            }
                            string body = string.Format(DeleteFileTemplate, sb.ToString());
                            byte[] payload = Encoding.UTF8.GetBytes(body);
                            // Base64 of the MD5 of the exact payload bytes. The S3 multi-object
                            // delete requires this header.
                            string contMD5 = Convert.ToBase64String(ExternalManager.ExternalCryptographic.MD5(payload));

                            // contMD5 is passed to CreateHttp so it is signed along with the
                            // payload hash.
                            service.CreateHttp("POST", url + "?delete=", AdjustPathForBucket(bucket, "", service.IsSSLOn()), region, payload, null, contMD5).ContinueWithExceptionHandlerTCS(tcs,
                                req =>
                                {

                                    // CreateHttp only signs Content-MD5, so the request must also
                                    // carry it with the same value.
                                    req.Headers["Content-MD5"] = contMD5;
                                    req.SetStringBody(body, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                                    {
                                        // The bucket is deleted only after the object delete
                                        // returns successfully, because S3 refuses to delete a
                                        // bucket that still holds objects.
                                        if (path == string.Empty)
                                        {
                                            req.GetVoidResponse().ContinueWithExceptionHandlerTCS(tcs,
                                                () =>
                                                {
                                                    DeleteBucket(tcs, bucket, url, region, service);
                                                },
                                                HandleException);
                                        }
                                        else
                                        {
                                            req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                                        }
                                    }, HandleException);
                                }, HandleException);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Undeletes everything under path. It checks that versioning is enabled, gathers the
        /// latest delete markers under the prefix, and deletes those markers by version id in one
        /// multi-object delete, which makes the previous versions current again. An empty path or
        /// no markers reports not found.
        /// </summary>
        public static Task RestoreFolder(string bucket, string path, string region, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                ValidateBucketObjectVersioning(bucket, region, service).ContinueWithTCS(tcs, () =>
                {

                    GetDeleteMarkers(bucket, path, region, null, 1000, service).ContinueWithTCS(tcs, items =>
                    {
                        if (!String.IsNullOrEmpty(path) && items.Length > 0)
                        {
                            string url = AmazonS3API.CreateHttpUrl(bucket, null, service);
                            var count = items.Length;
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < count; i++)
                            {
                                // Both key and version id are XML-escaped, because each goes into
                                // element text.
                                sb.AppendFormat(VersionTemplate, EncodeDataName(items[i].key), EncodeDataName(items[i].versionId));
                            }
                            string body = String.Format(DeleteFileTemplate, sb.ToString());
                            byte[] payload = Encoding.UTF8.GetBytes(body);
                            string contMD5 = Convert.ToBase64String(ExternalManager.ExternalCryptographic.MD5(payload));

                            service.CreateHttp("POST", url + "?delete=", AdjustPathForBucket(bucket, "", service.IsSSLOn()), region, payload, null, contMD5).ContinueWithExceptionHandlerTCS(tcs,req =>
                            {
                                req.Headers["Content-MD5"] = contMD5;
                                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                                {
                                    req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                                }, HandleException);
                            }, HandleException);
                        }
                        else
                        {
                            tcs.TrySetException(new CloudFileNotFoundException(path));
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Completes the caller's TaskCompletionSource rather than its own, so it must be the last
        /// step in the caller's chain.
        /// </summary>
        static void DeleteBucket(TaskCompletionSource<VoidTaskResult> tcs, string bucket, string url, string region, AmazonS3Service service)
        {
            string path = AdjustPathForBucket(bucket, "", service.IsSSLOn());
            // Delete specific bucket since its have no contents
            service.CreateHttp("DELETE", url, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
            {
                req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
            }, HandleException);
        }

        /// <summary>
        /// DELETE of a single key. It does not check that the key exists first.
        /// </summary>
        public static Task DeleteFile(string bucket, string path, string region, AmazonS3Service service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                string url = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service);

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                service.CreateHttp("DELETE", url, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }
        /// <summary>
        /// Undeletes one file by removing the first latest delete marker whose key starts with
        /// path, in listing order. Versioning must be enabled.
        /// </summary>
        public static Task RestoreFile(string bucket, string path, string region, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                ValidateBucketObjectVersioning(bucket, region, service).ContinueWithTCS(tcs, () =>
                {
                    GetDeleteMarkers(bucket, path, region, null, 1000, service).ContinueWithExceptionHandlerTCS(tcs, items =>
                    {
                        RemoveDeletedMarkerLatestVersion(bucket, path, items[0].versionId, region, service).CompleteWithTCS(tcs);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// DELETE with ?versionId= removes that exact version. When the version is a delete marker,
        /// the object reappears.
        /// </summary>
        private static Task RemoveDeletedMarkerLatestVersion(string bucket, string path, string version, string region, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                string encodedUrl = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service) + "?versionId=" + version;

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                service.CreateHttp("DELETE", encodedUrl, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Completes only when the bucket's versioning status is exactly "Enabled". "Suspended" or
        /// a bucket that was never versioned, where status is null, raises
        /// AmazonVersionNotEnabledException, thrown inside the continuation.
        /// </summary>
        static Task ValidateBucketObjectVersioning(string bucket, string region, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                string url = AmazonS3API.CreateHttpUrl(bucket, null, service);
                string path = AdjustPathForBucket(bucket, "", service.IsSSLOn());
                service.CreateHttp("GET", url + "?versioning=", path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetXMLResponse<BucketVersion>(BucketVersionSerializer).ContinueWithExceptionHandlerTCS(tcs, version =>
                    {
                        if (version.status == null || !version.status.Equals(BucketVersioningEnabled))
                        {
                            throw new AmazonVersionNotEnabledException();
                        }
                        else
                        {
                            tcs.TrySetResult();
                        }
                    }, HandleException);
                }, HandleException);
            });
        }
        #endregion Delete

        #region Rename
        /// <summary>
        /// Renames a folder by copying each key under path to the new prefix and deleting the
        /// original. For example, "a/b/" with newName "c" gives "a/c/", and "b/" gives "c/". Keys
        /// are handled one at a time from the end of the listing.
        /// </summary>
        public static Task RenameFolder(string bucket, string path, string region, string newName, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                var parentIndex = path.TrimEnd('/').LastIndexOf('/');
                var destpath = path.Substring(0, parentIndex + 1) + newName + '/';

                ListItemTree(bucket, path, region, service).ContinueWithTCS(tcs, list =>
                {
                    if (list.contents != null)
                    {
                        var index = list.contents.Length - 1;
                        ProcessRenameItems(tcs, bucket, path, region, destpath, list, service, index);
                    }
                    else
                    {
                        // A null contents array means no key starts with path.
                        tcs.TrySetException(new CloudFileNotFoundException(path.TrimEnd('\\')));
                    }
                });
            });
        }

        /// <summary>
        /// For example, "a/b.txt" with newName "c.txt" gives "a/c.txt". The copy happens first and
        /// the delete only after it succeeds. The result is the copy's reply.
        /// </summary>
        public static Task<CopyItemWithoutNamespace> RenameFile(string bucket, string path, string region, string newName, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS<CopyItemWithoutNamespace>(tcs =>
            {
                var parentIndex = path.LastIndexOf('/');
                var destpath = path.Substring(0, parentIndex + 1) + newName;

                CopyItem(bucket, path, destpath, region, service).ContinueWithTCS(tcs, item =>
                {
                    DeleteFile(bucket, path, region, service).ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(item);
                    });
                });
            });
        }

        /// <summary>
        /// Server-side copy within one bucket through a PUT that carries x-amz-copy-source. The
        /// header value is built identically for signing and for sending, so the signed and sent
        /// values match.
        /// </summary>
        public static Task<CopyItemWithoutNamespace> CopyItem(string bucket, string srcPath, string destPath, string region, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS<CopyItemWithoutNamespace>(tcs =>
            {
                // Using service to operate
                var encodedUrl = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(destPath, true), service);
                var path = AdjustPathForBucket(bucket, destPath, service.IsSSLOn());

                // Ref: http://d36cz9buwru1tt.cloudfront.net/AmazonS3/latest/API/sig-v4-header-based-auth.html#example-signature-calc-put
                service.CreateHttp("PUT", encodedUrl, path, region, null, "x-amz-copy-source:/" + bucket + UrlEncode(srcPath, true)).ContinueWithExceptionHandlerTCS(tcs, req =>
                        {
                            // With new headers to CopyItem
                            req.Headers["x-amz-copy-source"] = "/" + bucket + UrlEncode(srcPath, true);
                            // The copy reply is read with the namespaced serializer first and the
                            // one without namespace second.
                            req.GetXMLResponseForS3<CopyItemWithoutNamespace>(CopyItemSerializer, CopyItemWithoutNamespaceSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                        }, HandleException);
            });
        }

        /// <summary>
        /// Copy across buckets. The request is signed for destRegion, the region of the destination
        /// bucket that receives the PUT.
        /// </summary>
        public static Task<CopyItemWithoutNamespace> CopyItem(string srcBucket, string destBucket, string srcPath, string destPath, string destRegion, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS<CopyItemWithoutNamespace>(tcs =>
            {
                // Using service to operate
                var encodedUrl = AmazonS3API.CreateHttpUrl(destBucket, UrlEncode(destPath, true), service);
                var path = AdjustPathForBucket(destBucket, destPath, service.IsSSLOn());

                // Ref: http://d36cz9buwru1tt.cloudfront.net/AmazonS3/latest/API/sig-v4-header-based-auth.html#example-signature-calc-put
                service.CreateHttp("PUT", encodedUrl, path, destRegion, null, "x-amz-copy-source:/" + srcBucket + UrlEncode(srcPath, true)).ContinueWithExceptionHandlerTCS(tcs, req =>
                        {
                            // With new headers to CopyItem
                            req.Headers["x-amz-copy-source"] = "/" + srcBucket + UrlEncode(srcPath, true);
                            req.GetXMLResponseForS3<CopyItemWithoutNamespace>(CopyItemSerializer, CopyItemWithoutNamespaceSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                        }, HandleException);
            });
        }
        #endregion Rename

        #region Create Bucket/Folder
        /// <summary>
        /// Creates a bucket and returns the Date header of the reply. Bucket-only storage refuses.
        /// When the service's default region is US standard, no body is sent. Otherwise a
        /// LocationConstraint body names that default region, while the region argument is used
        /// only for signing.
        /// </summary>
        public static Task<string> CreateBucket(string bucket, string region, AmazonS3Service service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS<string>(tcs =>
            {
                if (service.GetStorageType() == StorageType.AS3Bucket)
                {
                    tcs.TrySetException(new AmazonCreateBucketNotSupportException());
                    return;
                }

                string url = string.Format(ItemURL, null, bucket);
                var defaultRegion = service.GetDefaultRegion();
                if (defaultRegion == ConstCode.AmazonS3USStandardRegion)
                {

                    // Create USStandar Bucket (Default Region)
                    service.CreateHttp("PUT", url, "/" + bucket, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                    {
                        req.GetStringResponseHeader("Date", cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
                }
                else
                {
                    // Create different Region Bucket
                    var body = "<CreateBucketConfiguration><LocationConstraint>" + defaultRegion + "</LocationConstraint></CreateBucketConfiguration>";
                    service.CreateHttp("PUT", url, "/" + bucket, region, Encoding.UTF8.GetBytes(body)).ContinueWithExceptionHandlerTCS(tcs, req =>
                    {
                        req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                        {
                            req.GetStringResponseHeader("Date", cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                        }, HandleException);
                    }, HandleException);
                }
            });
        }

        /// <summary>
        /// Creates a folder as an empty object at path. A PUT without payload is signed as
        /// UNSIGNED-PAYLOAD.
        /// </summary>
        public static Task CreateFolder(string bucket, string path, string region, AmazonS3Service service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                string url = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service);

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                service.CreateHttp("PUT", url, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    // Add Content-Length in headers to avoid 411 Length Required error
                    req.SetContentLength(0);
                    req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }
        #endregion Create Bucket/Folder

        #region Misc
        static readonly XmlSerializer listAllSerializer = new XmlSerializer(typeof(ListAll));
        static readonly XmlSerializer CopyItemSerializer = new XmlSerializer(typeof(CopyItem));
        static readonly XmlSerializer CopyItemWithoutNamespaceSerializer = new XmlSerializer(typeof(CopyItemWithoutNamespace));

        /// <summary>
        /// HEAD request that returns size and last-modified time. Convert.ToInt64 of a missing
        /// Content-Length gives 0. Last-Modified is passed on as the raw header string.
        /// </summary>
        public static Task<ObjectInfo> ItemInfo(string bucket, string path, string region, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS<ObjectInfo>(tcs =>
            {
                string url = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service);

                path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                service.CreateHttp("HEAD", url, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetResponseAsync().ContinueWithExceptionHandlerTCS(tcs, resp =>
                    {
                        ObjectInfo info = new ObjectInfo();
                        info.fileSize = Convert.ToInt64(resp.Headers["Content-Length"]);

                        info.modifiedDateTimeString = resp.Headers["Last-Modified"];
                        tcs.TrySetResult(info);
                        // The response is disposed after the result is set. Only headers were
                        // read, so nothing is lost.
                        resp.Dispose();
                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Makes an object public by PUTting an ACL (owner full control plus READ for AllUsers) and
        /// returns the object's URL without "?acl=". The owner id comes from the first listed
        /// object in bucket-only storage, and from the bucket listing's owner otherwise.
        /// </summary>
        public static Task<Uri> ShareItem(string bucket, string path, string region, AmazonS3Service service)
        {
            return Task.Factory.StartNewTCS<Uri>(tcs =>
            {
                // Workaround for bucket ownerid
                if (service.GetStorageType() == StorageType.AS3Bucket)
                {
                    ListRootForBucket(service).ContinueWithTCS(tcs, root =>
                    {
                        // Reads the owner of the first entry in the root listing.
                        var id = root.file[0].Owner.Id;
                        var name = root.file[0].Owner.name;
                        // Add query parameters on URL
                        var aclBody = String.Format(ACLTemplate, id, name, id, id, id, id, id);

                        // Create Query String
                        var query = "?acl=";

                        var url = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service);
                        path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                        service.CreateHttp("PUT", url + query, path, region, System.Text.Encoding.UTF8.GetBytes(aclBody)).ContinueWithExceptionHandlerTCS(tcs, req =>
                            {
                                var newUrl = req.Address.AbsoluteUri.Replace(query, string.Empty);
                                // Complete the ACL request, and then set the value.
                                req.SetStringBody(aclBody).ContinueWithExceptionHandlerTCS(tcs, () =>
                                {
                                    req.GetVoidResponse().ContinueWithExceptionHandlerTCS(tcs, () =>
                                    {
                                        tcs.TrySetResult(new Uri(newUrl));
                                    }, HandleException);
                                }, HandleException);
                            }, HandleException);
                    });
                    // Stops here so the bucket-only branch never falls through to the
                    // account-listing branch.
                    return;
                }

                ListRoot(service).ContinueWithTCS(tcs, root =>
                {
                    var id = root.owner.Id;
                    var name = root.owner.name;
                    // Add query parameters on URL
                    var aclBody = String.Format(ACLTemplate, id, name, id, id, id, id, id);

                    // Create Query String
                    var query = "?acl=";

                    var url = AmazonS3API.CreateHttpUrl(bucket, UrlEncode(path, true), service);
                    path = AdjustPathForBucket(bucket, path, service.IsSSLOn());
                    service.CreateHttp("PUT", url + query, path, region, System.Text.Encoding.UTF8.GetBytes(aclBody)).ContinueWithExceptionHandlerTCS(tcs, req =>
                    {
                        var newUrl = req.Address.AbsoluteUri.Replace(query, string.Empty);
                        // Complete the ACL request, and then set the value.
                        req.SetStringBody(aclBody).ContinueWithExceptionHandlerTCS(tcs, () =>
                        {
                            req.GetVoidResponse().ContinueWithExceptionHandlerTCS(tcs, () =>
                            {
                                tcs.TrySetResult(new Uri(newUrl));
                            }, HandleException);
                        }, HandleException);
                    }, HandleException);
                });
            });
        }

        /// <summary>
        /// Lists every key under path at any depth. It sends only a prefix, with no delimiter and
        /// no list-type, and reads a single reply. DeleteFolder and RenameFolder use it.
        /// </summary>
        public static Task<ListAll> ListItemTree(string bucket, string path, string region, AmazonS3Service service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS<ListAll>(tcs =>
            {
                // Get all items under specific path
                string url = "?prefix=" + UrlEncode(path, false);
                var parameters = AmazonS3API.CreateHttpUrl(bucket, null, service) + url;
                // The prefix is in the query, so the signing path is the bucket root.
                path = AdjustPathForBucket(bucket, "", service.IsSSLOn());
                service.CreateHttp("GET", parameters, path, region).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetXMLResponse<ListAll>(listAllSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<string> GetBucketLocation(string bucket, AmazonS3Service service)
        {
            var url = string.Empty;

            if (service.GetStorageType() == StorageType.AS3Bucket)
            {
                url = string.Format("{0}?location=", AmazonS3API.BaseUrl);
            }
            else if (CheckUsePathStyleURL(bucket, service.IsSSLOn()))
            {
                url = string.Format("{0}/{1}?location=", AmazonS3API.BaseUrl, bucket);
            }
            else
            {
                url = string.Format(ItemURL, bucket.TrimEnd('/') + ".", "?location=");
            }

            return Task.Factory.StartNewTCS<string>(tcs =>
            {
                service.CreateHttp("GET", url, "/" + bucket).ContinueWithExceptionHandlerTCS(tcs, req =>
                {
                    req.GetXMLResponseForS3<LocationWithoutNamespace>(LocationSerializer, LocationWithoutNamespaceSerializer).ContinueWithExceptionHandlerTCS(tcs, location =>
                    {
                        // empty element means us-east-1
                        tcs.TrySetResult(String.IsNullOrEmpty(location.region) ? ConstCode.AmazonS3USStandardRegion : location.region);
                    }, HandleException);
                }, HandleException);
            });
        }
        #endregion Misc

        public static string CreateHttpUrl(string bucket, string path, AmazonS3Service service)
        {
            if (service.GetStorageType() == StorageType.AS3Bucket)
            {
                return String.Format(ItemURL, null, path);
            }
            else
            {
                if (CheckUsePathStyleURL(bucket, service.IsSSLOn()))
                {
                    return AmazonS3API.BaseUrl + "/" + bucket + (path == "/" ? string.Empty : path);
                }

                return String.Format(ItemURL, bucket.TrimEnd('/') + ".", path);
            }
        }

        /// <summary>
        /// Returns the resource path for a request: "/" + path for virtual-hosted buckets and "/" +
        /// bucket + path for path-style ones. For example, with an empty path, bucket "photos"
        /// gives "/" and "My_Bucket" gives "/My_Bucket".
        /// </summary>
        private static string AdjustPathForBucket(string bucket, string path, bool isSSLOn = false)
        {
            // Ref: http://docs.aws.amazon.com/fr_fr/AmazonS3/latest/API/sig-v2-header-based-auth.html
            // For a virtual hosted request it should be /objectName (padded with a '/')
            // For a path style request it should be /bucket/objectName
            if (CheckUsePathStyleURL(bucket, isSSLOn))
            {
                path = bucket + path;
            }

            return "/" + path;
        }

        private static bool CheckUsePathStyleURL(string bucket, bool isSSLOn = false)
        {
            // *We have new bucket naming restrictions starting March 1st.
            // Bucket names must begin and end with a letter or number.
            bucket = bucket.Trim('/'); //remove lead '/'
            // Fewer than 3 or more than 63 characters after trimming '/' cannot be a
            // virtual-hosted name.
            if (bucket.Length < 3 || bucket.Length > 63)
                return true;

            // Any uppercase character forces path-style, since host names are matched in
            // lowercase.
            for (int i = 0; i < bucket.Length; i++)
            {
                //Bucket name can contain uppercase characters, PathStyle domain must be all lowercase
                if (char.IsUpper(bucket[i]))
                    return true;
            }

            if (!System.Text.RegularExpressions.Regex.IsMatch(bucket, NewValidHostnameRegex))
                return true;

            // A name that looks like an IPv4 address would be taken as an address, not as a
            // subdomain.
            if (System.Text.RegularExpressions.Regex.IsMatch(bucket, IPv4Regex))
                // Bucket names should not be formatted as an IP address
                return true;

            // Bucket names cannot contain dashes next to periods(e.g., "my-.bucket.com" and "my.-bucket" are invalid)
            // Bucket names should not end with a dash. *We have new bucket naming restrictions starting March 1st.
            // Bucket names can contain lowercase letters, numbers, periods and dashes
            // Bucket names cannot start with the "xn--" prefix. *We have new bucket naming restrictions starting March 1st.

            if (bucket.Contains('.') && isSSLOn)
                // ValidHostnameRegex will fail on https request (Amazon SSL cert issue)
                return true;

            // Underscores are not valid in host names.
            if (bucket.Contains('_'))
                // Bucket names containing underscores cannot be used as host names
                return true;

            return false;
        }

        /// <summary>
        /// Moves the key at index, then calls itself with index - 1 only after the delete succeeds,
        /// so keys move strictly one after another, last to first. For example, with path "a/b/"
        /// and newPath "a/c/", key "a/b/x/y.txt" goes to "a/c/x/y.txt", and key "a/b/" goes to
        /// "a/c/", which ends with "/" and so is recreated with CreateFolder.
        /// </summary>
        private static void ProcessRenameItems(TaskCompletionSource<VoidTaskResult> tcs, string bucket, string path, string region, string newPath, ListAll list, AmazonS3Service service, int index)
        {
            var filePath = list.contents[index].filePath;
            var srcIndex = filePath.IndexOf(path);
            if (srcIndex == -1)
            {
                tcs.TrySetResult();
            }

            // Removes the first occurrence of the old prefix and puts the new prefix in front of
            // what remains.
            string dest = newPath + filePath.Remove(srcIndex, path.Length);

            //It is an empty folder
            var task = filePath.EndsWith("/") ? CreateFolder(bucket, dest, region, service) : CopyItem(bucket, filePath, dest, region, service);

            task.ContinueWithTCS(tcs, () =>
            {
                // The source is deleted only after its copy exists, so a failure leaves the item
                // under its old name.
                DeleteFile(bucket, filePath, region, service).ContinueWithTCS(tcs, () =>
                {
                    index--;
                    if (index < 0)
                    {
                        tcs.TrySetResult();
                    }
                    else
                    {
                        ProcessRenameItems(tcs, bucket, path, region, newPath, list, service, index);
                    }
                });
            });
        }

        /// <summary>
        /// Escapes text for an XML element. '&amp;' is replaced first, so the '&amp;' of the
        /// entities added afterwards is not escaped again.
        /// </summary>
        static string EncodeDataName(string name)
        {
            return name.Replace("&", "&amp;")
                     .Replace("<", "&lt;")
                     .Replace(">", "&gt;");
        }

        /// <summary>
        /// Maps a failed request to the exception the TaskCompletionSource receives. 502 and 413
        /// map directly. Any other HTTP reply has its S3 Error XML parsed and mapped by code. When
        /// parsing fails, 404 and 403 still map, and other statuses pass the WebException on.
        /// Failures with no HTTP response map by WebExceptionStatus, and non-web errors go through
        /// HandleOtherException.
        /// </summary>
        static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var webException = exception.InnerException as WebException;
            if (webException != null)
            {
                HttpWebResponse resp = webException.Response as HttpWebResponse;
                if (resp != null)
                {
                    var statusCode = resp.StatusCode;
                    if (statusCode == HttpStatusCode.BadGateway)
                    {
                        resp.Dispose();
                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webException));
                        return;
                    }
                    else if (statusCode == HttpStatusCode.RequestEntityTooLarge)
                    {
                        resp.Dispose();
                        tcs.TrySetException(new CloudRequestEntityTooLargeException(webException));
                        return;
                    }

                    // IgnoreExceptions keeps a body that is not Error XML from raising. That case
                    // shows up as a status other than RanToCompletion and falls back to mapping by
                    // status code.
                    resp.GetXMLResponse<Error>(ErrorSerializer).IgnoreExceptions().ContinueWith(task =>
                    {
                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            Error error = task.Result;
                            tcs.TrySetException(HandleExceptionError(error, webException));
                        }
                        else
                        {
                            if (statusCode == HttpStatusCode.NotFound)
                            {
                                resp.Dispose();
                                tcs.TrySetException(new CloudFileNotFoundException(webException));
                            }
                            else if (statusCode == HttpStatusCode.Forbidden)
                            {
                                resp.Dispose();
                                tcs.TrySetException(new CloudAccessDeniedException(webException.Message));
                            }
                            else
                            {
                                tcs.TrySetException(webException);
                            }
                        }
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
                else
                {
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                }
            }
            else
            {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Maps S3 error codes to cloud exceptions. Named cases win over the prefix test below, so
        /// "NoSuchBucket" becomes AmazonBucketNotExistException, while "NoSuchKey" or
        /// "NoSuchUpload" become CloudFileNotFoundException with the key. Unknown codes keep their
        /// code in CloudUnknownException.
        /// </summary>
        static Exception HandleExceptionError(Error error, WebException webException)
        {
            switch (error.code)
            {
                case "NoSuchBucket":
                    return new AmazonBucketNotExistException();
                case "InvalidAccessKeyId":
                    return new CloudUnauthorizedAccessException(error.message, webException);
                case "RequestTimeTooSkewed":
                    // Locale dependent
                    return new CloudRequestTimeTooSkewedException(Convert.ToDateTime(error.requestTime).ToUniversalTime(), Convert.ToDateTime(error.serverTime).ToUniversalTime(), error.message, webException);

                case "BucketAlreadyExists":
                    return new CloudInvaildFileNameException(error.message, webException);
                case "TooManyBuckets":
                case "SignatureDoesNotMatch":
                    return new CloudAccessDeniedException(error.message);
                case "AuthorizationHeaderMalformed":
                    return new CloudForbiddenException(error.message, webException);
                case "PermanentRedirect":
                    // The endpoint from the error is added to the message, so the correct host for
                    // the bucket is visible.
                    return new CloudForbiddenException(error.message + "\n" + error.Endpoint, webException);
                default:
                    if (error.code.StartsWith("NoSuch"))
                    {
                        return new CloudFileNotFoundException(error.message, error.key, webException);
                    }

                    if (error.code == "PreconditionFailed")
                    {
                        return new CloudPreconditionFailedException(error.message, webException);
                    }

                    return new CloudUnknownException(error.message, error.code, webException);
            }
        }

        /// <summary>
        /// Failures with no HTTP reply: connect and DNS failures get their own types, and send,
        /// receive and TLS trust failures all map to AmazonSendFailureException. Any other status
        /// returns the original WebException unchanged.
        /// </summary>
        static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.ConnectFailure)
                return new CloudConnectFailureException(webException);

            if (status == WebExceptionStatus.NameResolutionFailure)
                return new CloudNameResolutionFailureException(webException);

            if (status == WebExceptionStatus.ReceiveFailure || status == WebExceptionStatus.TrustFailure || status == WebExceptionStatus.SendFailure)
                return new AmazonSendFailureException();

            return webException;
        }

        /// <summary>
        /// Exceptions that are already cloud exceptions pass through first, even if they are
        /// IOExceptions. Other IOExceptions are converted by the helper, and everything else is
        /// returned as is.
        /// </summary>
        static Exception HandleOtherException(Exception exception)
        {
            IOException io = exception as IOException;
            if (exception is ICloudException) return exception;
            if (io == null) return exception;

            return ExceptionHandleHelper.HandleIOException(io);
        }

        /// <summary>
        /// Percent-encodes each UTF-8 byte outside the unreserved set as uppercase %XX, as SigV4
        /// requires; a space becomes %20, never '+'. With isPath, '/' and ':' stay literal. For
        /// example "a b/é" with isPath gives "a%20b/%C3%A9", and without it gives "a%20b%2F%C3%A9".
        /// A null data throws.
        /// </summary>
        public static string UrlEncode(string data, bool isPath = false)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            string unreservedChars = @"abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_.~" + (isPath ? @"/:" : "");

            foreach (byte symbol in Encoding.UTF8.GetBytes(data))
            {
                // Casting each byte to char means every byte of 0x80 or above misses the
                // unreserved set and is escaped on its own, which keeps multi-byte characters
                // intact.
                char c = (char)symbol;
                if (unreservedChars.IndexOf(c) != -1)
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append(Uri.HexEscape(c));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lowercased names sorted without regard to case and joined with ';'. For example, with
        /// Content-MD5 this gives "content-md5;host;x-amz-content-sha256;x-amz-date". The order
        /// must match GetCanonicalHeaders, and for these names both sorts agree.
        /// </summary>
        private static string GetCanonicalHeaderNames(IDictionary<string, string> headers)
        {

            List<string> sortedKeys = new List<string>(headers.Keys);
            sortedKeys.Sort(StringComparer.OrdinalIgnoreCase);

            var resultHeaders = new StringBuilder();
            foreach (string header in sortedKeys)
            {
                if (resultHeaders.Length > 0)
                {
                    resultHeaders.Append(";");
                }

                resultHeaders.Append(header.ToLower());
            }

            return resultHeaders.ToString();
        }

        /// <summary>
        /// One "name:value\n" line per header, names lowercased and sorted, values unchanged. Two
        /// keys that differ only in case would make Add throw.
        /// </summary>
        private static string GetCanonicalHeaders(IDictionary<string, string> headers)
        {
            if (headers == null || headers.Count == 0)
            {
                return string.Empty;
            }

            var sortedHeaders = new SortedDictionary<string, string>();
            foreach (var key in headers.Keys)
            {
                // Names are lowercased before sorting, so the sort sees the same names that
                // GetCanonicalHeaderNames emits.
                sortedHeaders.Add(key.ToLower(), headers[key]);
            }

            var builder = new StringBuilder();
            foreach (var key in sortedHeaders.Keys)
            {
                // The trailing newline is needed as a separator
                builder.AppendFormat("{0}:{1}\n", key, sortedHeaders[key]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Chains HMAC-SHA256 from "AWS4"+secret through date, region, "s3" and "aws4_request".
        /// Each result is the key for the next step, and the final one signs the string to sign.
        /// </summary>
        private static byte[] CalculateSigningKey(string awsSecretAccessKey, string region, string date)
        {
            char[] secretKey = ("AWS4" + awsSecretAccessKey).ToCharArray();
            var dateBytes = ExternalManager.ExternalCryptographic.HMAC_SHA256(Encoding.UTF8.GetBytes(secretKey), Encoding.UTF8.GetBytes(date));
            var regionBytes = ExternalManager.ExternalCryptographic.HMAC_SHA256(dateBytes, Encoding.UTF8.GetBytes(region));
            var serviceBytes = ExternalManager.ExternalCryptographic.HMAC_SHA256(regionBytes, Encoding.UTF8.GetBytes("s3"));
            return ExternalManager.ExternalCryptographic.HMAC_SHA256(serviceBytes, Encoding.UTF8.GetBytes("aws4_request"));
        }

        /// <summary>
        /// Four lines with no trailing newline: algorithm, timestamp, scope, and lowercase hex
        /// SHA-256 of the canonical request.
        /// </summary>
        private static string CreateStringToSign(string canonicalRequest, string dateStamp, string region, string dateTimeStamp, string scope)
        {
            var output = new StringBuilder();
            var requestHash = ExternalManager.ExternalCryptographic.SHA256(Encoding.UTF8.GetBytes(canonicalRequest));

            output.AppendFormat("AWS4-HMAC-SHA256\n{0}\n{1}\n", dateTimeStamp, scope);
            output.Append(BitConverter.ToString(requestHash).ToLower().Replace("-", string.Empty));

            return output.ToString();
        }

        /// <summary>
        /// Produces "AWS4-HMAC-SHA256 Credential=&lt;key&gt;/&lt;scope&gt;,
        /// SignedHeaders=&lt;names&gt;, Signature=&lt;hex&gt;". The names come from the same
        /// dictionary that was signed, so the list always matches the signature.
        /// </summary>
        private static string GetAuthorizationHeader(string awsAccessKey, string scope, Dictionary<string, string> headers, string signatureString)
        {
            var builder = new StringBuilder();
            builder.AppendFormat("AWS4-HMAC-SHA256 Credential={0}/{1}, ", awsAccessKey, scope);
            builder.AppendFormat("SignedHeaders={0}, ", GetCanonicalHeaderNames(headers));
            builder.AppendFormat("Signature={0}", signatureString);
            return builder.ToString();
        }

        static readonly XmlSerializer InitiateMultipartUploadResultSerializer = new XmlSerializer(typeof(InitiateMultipartUploadResult));
        static readonly XmlSerializer ListPartsResultSerializer = new XmlSerializer(typeof(ListPartsResult));
        /// <summary>
        /// Unlike the others this is a DataContractSerializer. HandleException uses it to parse S3
        /// error bodies.
        /// </summary>
        static readonly DataContractSerializer ErrorSerializer = new DataContractSerializer(typeof(Error));

        static readonly XmlSerializer LocationSerializer = new XmlSerializer(typeof(Location));
        static readonly XmlSerializer LocationWithoutNamespaceSerializer = new XmlSerializer(typeof(LocationWithoutNamespace));

        static readonly XmlSerializer BucketVersionSerializer = new XmlSerializer(typeof(BucketVersion));
        /// <summary>
        /// Buffers the whole body into memory so it can be read twice. It tries the namespaced
        /// serializer first. When that fails with InvalidOperationException, which XmlSerializer
        /// raises for an unexpected root element, it rewinds and tries the serializer without
        /// namespace. Any other exception is rethrown.
        /// </summary>
        public static Task<T> GetXMLResponseForS3<T>(this HttpWebRequest req, XmlSerializer serializer, XmlSerializer serializerWithoutNamespace, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS<T>(tcs =>
            {
                req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
                {
                    // The response is disposed once parsing finishes, whether it succeeds or
                    // fails.
                    using (resp)
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            try
                            {
                                resp.GetResponseStream().CopyTo(memoryStream);
                                memoryStream.Position = 0;
                                var value = serializer.Deserialize(memoryStream);
                                tcs.TrySetResult((T)value);
                            }
                            catch (Exception ex)
                            {
                                if (ex is InvalidOperationException)
                                {
                                    memoryStream.Position = 0;
                                    var value = serializerWithoutNamespace.Deserialize(memoryStream);
                                    tcs.TrySetResult((T)value);
                                }
                                else throw;
                            }
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Resolves the host a token's requests go to, using the same rules as CreateHttp but
        /// returning only the host. For example, any token that does not split into six fields
        /// gives "s3.amazonaws.com". It does not validate the token, and a null token throws.
        /// </summary>
        public static string GetDomain(string accessToken, string region = RegionGUID, string url = BaseUrl)
        {
            var tokens = accessToken.Split(new[] { SplitGUID }, StringSplitOptions.None);
            if (tokens.Length != 6)
            {
                url = url.Replace(EndPointGUID, "s3.amazonaws.com");
                url = url.Replace(SchemeGUID, "http");
            }
            else
            {
                if (region == RegionGUID)
                {
                    region = tokens[3];
                }

                url = url.Replace(EndPointGUID, tokens[2]);
                if (!url.Contains(region + ".amazonaws") && url.Contains(tokens[3] + ".amazonaws"))
                {
                    // bucket url need to change region
                    url = url.Replace(tokens[3] + ".amazonaws", region + ".amazonaws");
                }
                url = url.Replace(SchemeGUID, tokens[4]);
                url = url.Replace("s3-us-east-1", "s3.us-east-1");
            }

            var requestUri = new Uri(url);
            return requestUri.Host;
        }
    }
}
