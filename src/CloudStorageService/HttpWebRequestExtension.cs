using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService
{
    /// <summary>
    /// Asynchronous HttpWebRequest calls as tasks. An answer outside 2xx faults with its
    /// WebException, whose Response the caller reads.
    /// </summary>
    public static class HttpWebRequestExtension
    {
        /// <summary>
        /// 100 seconds, for getting the response and for each read or write of a body stream.
        /// </summary>
        const int TimeoutMilliseconds = 100000;

        public static HttpWebRequest CreateHttpWebRequestWithTimeout(Uri uri)
        {
            var request = WebRequest.CreateHttp(uri);
            request.Timeout = TimeoutMilliseconds;
            request.ReadWriteTimeout = TimeoutMilliseconds;
            return request;
        }

        /// <summary>
        /// A cancel aborts the request and cancels the task.
        /// </summary>
        public static Task<HttpWebResponse> GetResponseAsync(this HttpWebRequest req, CancellationToken cancellationToken)
        {
            // If the token is already cancelled, Register calls Abort at once. The registration is
            // dropped when the response arrives, so a later cancel no longer aborts a response
            // being read.
            var registration = cancellationToken.Register(req.Abort);
            return Task<HttpWebResponse>.Factory.StartNewTCS(tcs =>
                Task.Factory.FromAsync(req.BeginGetResponse, req.EndGetResponse, null).ContinueWithTCSTask(tcs, task =>
                {
                    registration.Dispose();
                    // Checked first, so the WebException of an aborted request is reported as a
                    // cancel, not a fault.
                    if (cancellationToken.IsCancellationRequested)
                        tcs.TrySetCanceled();
                    else if (task.IsFaulted)
                        tcs.TrySetException(task.Exception.InnerExceptions);
                    else
                        tcs.TrySetResult((HttpWebResponse)task.Result);
                }));
        }

        public static Task<T> GetXMLResponse<T>(this HttpWebRequest req, XmlSerializer serializer, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The response is disposed after deserializing, and a throw from the serializer faults
            // the task.
            return Task<T>.Factory.StartNewTCS(tcs => req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
            {
                using (resp)
                using (var stream = resp.GetResponseStream())
                {
                    tcs.TrySetResult((T)serializer.Deserialize(stream));
                }
            }));
        }

        /// <summary>
        /// Closes the stream but not the response, which the caller still owns.
        /// </summary>
        public static Task<T> GetXMLResponse<T>(this HttpWebResponse resp, DataContractSerializer serializer)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                using (var stream = resp.GetResponseStream())
                {
                    tcs.TrySetResult((T)serializer.ReadObject(stream));
                }
            });
        }

        public static Task GetVoidResponse(this HttpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs => req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
            {
                resp.Dispose();
                tcs.TrySetResult();
            }));
        }

        public static Task<string> GetStringResponseHeader(this HttpWebRequest req, string header, CancellationToken cancellationToken)
        {
            return Task<string>.Factory.StartNewTCS(tcs => req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
            {
                using (resp)
                {
                    // Null when the response has no such header.
                    tcs.TrySetResult(resp.Headers[header]);
                }
            }));
        }

        /// <summary>
        /// Asks for rangeSize bytes from rangeOffset when rangeSize is positive, for the rest of
        /// the object from rangeOffset when it is not, and hands the body and its length to
        /// streamAction.
        /// </summary>
        public static Task GetStreamResponse(this HttpWebRequest req, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, CancellationToken cancellationToken)
        {
            // The range is inclusive: offset 100 with size 50 asks for bytes 100-149. Offset 0
            // with size 0 or less sends no Range header and fetches the whole object.
            if (rangeSize > 0)
                req.AddRange(rangeOffset, rangeOffset + rangeSize - 1);
            else if (rangeOffset > 0)
                req.AddRange(rangeOffset);

            return Task.Factory.StartNewTCS(tcs => req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
            {
                var stream = resp.GetResponseStream();
                // ContentLength is the length of the part sent, or -1 when the response gives
                // none. The stream and response are disposed once the action ends, whatever its
                // outcome.
                streamAction(resp.ContentLength, stream).ContinueWith(task =>
                {
                    stream.Dispose();
                    resp.Dispose();
                    task.CompleteWithTCS(tcs);
                }, TaskScheduler.Default);
            }));
        }

        /// <summary>
        /// Sends length bytes, written into the request stream by streamAction.
        /// </summary>
        public static Task SetStreamBody(this HttpWebRequest req, long length, Func<long, Stream, Task> streamAction, CancellationToken cancellationToken)
        {
            // Must be set before the request stream is opened, and the write must fill exactly
            // this many bytes.
            req.ContentLength = length;
            return Task.Factory.StartNewTCS(tcs => Task.Factory.FromAsync(req.BeginGetRequestStream, req.EndGetRequestStream, null).ContinueWithTCS(tcs, stream =>
            {
                streamAction(length, stream).ContinueWith(task =>
                {
                    try
                    {
                        stream.Dispose();
                    }
                    catch (Exception exception)
                    {
                        // A cancelled, failed or short write can't close the body: the request is
                        // dropped, and the write's own end, or this error, ends the task.
                        req.Abort();
                        if (task.Status == TaskStatus.RanToCompletion)
                            task = Task.Factory.FaultedTask(exception);
                    }
                    task.CompleteWithTCS(tcs);
                }, TaskScheduler.Default);
            }));
        }

        public static Task SetStringBody(this HttpWebRequest req, string body, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The length counts UTF-8 bytes, not characters: "é" is one character but two bytes.
            var bytes = Encoding.UTF8.GetBytes(body);
            return req.SetStreamBody(bytes.Length, (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken), cancellationToken);
        }

        public static void SetContentLength(this HttpWebRequest req, long length)
        {
            req.ContentLength = length;
        }
    }
}
