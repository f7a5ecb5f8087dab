/*
 * Uploads a stream to S3 as a multipart upload, one part at a time, with each part started from
 * the success callback of the one before it. ChunkedUpload either starts a new upload at part 1
 * or, given an existing upload id, lists the parts already stored to find where to resume.
 * partNumbers and etags are shared lists that grow in step, and GetBody turns them into the
 * completion request once the stream is used up. Failures go through
 * ResumableUploadExceptionHandler, which attaches the upload id to resumable errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.AmazonS3
{
    internal static class AmazonS3ChunkedUpload
    {
        /// <summary>
        /// Returns a task that finishes only when the final CompleteUpload finishes or a step
        /// fails; a null or empty uploadId means a fresh upload.
        /// </summary>
        public static Task ChunkedUpload(string bucket, string path, string region, AmazonS3Service service, CancellationToken cancellationToken, Stream stream, Action<long> progress, long chunkedUnitSize, string uploadId = null)
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                // These lists are shared by every recursive step, and index i of partNumbers and
                // index i of etags always describe the same part.
                var partNumbers = new List<int>();
                var etags = new List<string>();
                if (string.IsNullOrEmpty(uploadId))
                {
                    // No upload id exists before PrepareUpload succeeds, so the error handler gets
                    // null as extra data here; on success the first part covers bytes 0 up to
                    // chunkedUnitSize.
                    AmazonS3API.PrepareUpload(bucket, path, region, service, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, (newUploadId) =>
                    {
                        ChunkedUploadRepeatedUnit(tcs, stream, 0, chunkedUnitSize, bucket, path, 1, newUploadId, service, region, progress, cancellationToken, partNumbers, etags, chunkedUnitSize);
                    }, ResumableUploadExceptionHandler, null);
                }
                else
                {
                    // To resume, marker 0 lists from the first stored part, and offset starts at 0
                    // and grows by each listed part's size.
                    ChunkedListUploadParts(tcs, stream, 0, bucket, path, uploadId, service, region, progress, cancellationToken, partNumbers, etags, chunkedUnitSize, 0);
                }
            });
        }

        /// <summary>
        /// Uploads one part of length bytes at offset, then schedules the next part from the
        /// success callback, so parts go out strictly one after another. For a 12 MB stream with 5
        /// MB units, the parts cover 0–5, 5–10 and 10–12 MB; after part 3 the computed length is 0,
        /// which triggers completion.
        /// </summary>
        static void ChunkedUploadRepeatedUnit(TaskCompletionSource<VoidTaskResult> tcs, Stream stream, long offset, long length, string bucket, string path, int partNumber, string uploadId, AmazonS3Service service, string region, Action<long> progress, CancellationToken cancellationToken, List<int> partNumbers, List<string> etags, long chunkedUnitSize)
        {
            // Moves the shared stream to this part's start before wrapping it, since the previous
            // part left the position elsewhere.
            stream.Position = offset;
            //将切分下来的片段上传
            //http://docs.aws.amazon.com/AmazonS3/latest/API/mpUploadUploadPart.html
            
            Stream chunkedStream = new Substream(stream, length);
            // Reports total bytes rather than bytes within the part: 3 MB into a part at offset 5
            // MB reports 8 MB.
            Action<long> partProgress = (currentProgress) =>
            {
                progress(offset + currentProgress);
            };
            AmazonS3API.ExecuteUpload(bucket, path, partNumber, uploadId, service, region, chunkedStream, partProgress, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, (etag) =>
                {
                    partNumbers.Add(partNumber);//加入partnumber
                    etags.Add(etag);//加入etag
                    offset += length;//从stream中取出一段,供下次循环时使用
                    partNumber++;

                    // Only the last part can be shorter than chunkedUnitSize; it takes whatever
                    // bytes remain.
                    if (offset + chunkedUnitSize > stream.Length)
                        length = stream.Length - offset;
                    else
                        length = chunkedUnitSize;


                    if (length > 0)
                    {
                        ChunkedUploadRepeatedUnit(tcs, stream, offset, length, bucket, path, partNumber, uploadId, service, region, progress, cancellationToken, partNumbers, etags, chunkedUnitSize);
                    }
                    else
                    {
                        //全部片段上传完毕，告诉Amazon S3 合并Part
                        //http://docs.aws.amazon.com/zh_cn/AmazonS3/latest/API/mpUploadComplete.html
                        string body = GetBody(partNumbers, etags);

                        // The upload id goes to the completion helper and the error handler, so a
                        // failed completion can be retried on the same upload.
                        AmazonS3API.CompleteUpload(bucket, path, uploadId, region, body, service, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, uploadId, ResumableUploadExceptionHandler);
                    }
                }, ResumableUploadExceptionHandler, uploadId);
        }

        /// <summary>
        /// Builds the CompleteMultipartUpload XML with one Part element per uploaded part, in list
        /// order, pairing each part number with the ETag at the same index.
        /// </summary>
        static string GetBody(List<int> partNumbers, List<string> etags)
        {
            var body = new StringBuilder();
            body.Append("<CompleteMultipartUpload>\n");
            for (int i = 0; i < partNumbers.Count; i++)
            {
                body.Append("   <Part>\n");
                body.AppendFormat("       <PartNumber>{0}</PartNumber>\n", partNumbers[i].ToString());
                body.AppendFormat("       <ETag>{0}</ETag>\n", etags[i]);
                body.Append("  </Part>\n");
            }
            body.Append("</CompleteMultipartUpload>");
            return body.ToString();
        }

        /// <summary>
        /// Pages through the parts already stored for uploadId, collecting their numbers and ETags
        /// and adding their sizes to offset. For example, two stored 5 MB parts give an offset of
        /// 10 MB and a next part number of 3.
        /// </summary>
        static void ChunkedListUploadParts(TaskCompletionSource<VoidTaskResult> tcs, Stream stream, long offset, string bucket, string path, string uploadId, AmazonS3Service service, string region, Action<long> progress, CancellationToken cancellationToken, List<int> partNumbers, List<string> etags, long chunkedUnitSize, int partNumberMarker)
        {
            AmazonS3API.ListUploadParts(bucket, path, region, service, cancellationToken, uploadId, partNumberMarker).ContinueWithExceptionHandlerTCS(tcs, (result) =>
            {
                if (result.Parts != null && result.Parts.Length > 0)
                {
                    foreach (var part in result.Parts)
                    {
                        partNumbers.Add(part.PartNumber);
                        etags.Add(part.ETag);
                        offset += part.Size;
                    }

                    // More pages exist, so listing continues from the marker the service returned
                    // before any upload decision is made.
                    if (result.IsTruncated != null && result.IsTruncated.Value)
                    {
                        ChunkedListUploadParts(tcs, stream, offset, bucket, path, uploadId, service, region, progress, cancellationToken, partNumbers, etags, chunkedUnitSize, result.NextPartNumberMarker.Value);
                    }
                    else if (offset < stream.Length)
                    {
                        // Numbering continues after the last listed part, and the upload resumes
                        // at the byte offset summed from the listed sizes.
                        ChunkedUploadRepeatedUnit(tcs, stream, offset, chunkedUnitSize, bucket, path, partNumbers[partNumbers.Count - 1] + 1, uploadId, service, region, progress, cancellationToken, partNumbers, etags, chunkedUnitSize);
                    }
                    else
                    {
                        // The listed parts already cover the whole stream, so the upload is
                        // completed without sending another part.
                        AmazonS3API.CompleteUpload(bucket, path, uploadId, region, GetBody(partNumbers, etags), service, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, uploadId, ResumableUploadExceptionHandler);
                    }
                }
                else
                {
                    // Nothing is stored yet under this id, so uploading restarts at byte 0 as part
                    // 1 within the existing upload.
                    ChunkedUploadRepeatedUnit(tcs, stream, 0, chunkedUnitSize, bucket, path, 1, uploadId, service, region, progress, cancellationToken, partNumbers, etags, chunkedUnitSize);
                }
            }, ResumableUploadExceptionHandler, uploadId);
        }

        /// <summary>
        /// Attaches the upload id, or null, to an exception that implements
        /// ICloudResumableException, so a caller can resume with it (for example through the
        /// extraResumableData argument of AmazonS3File.Upload). It then faults the task with all
        /// inner exceptions; TrySetException ignores the fault if the task has already finished.
        /// </summary>
        static void ResumableUploadExceptionHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception, object extraExceptionParam)
        {
            // basicaly AggregateException occur from in task exception is only one.
            // When use WhenAll, more than two exception is happened. We need not that.

            var resumableException = exception.InnerException as ICloudResumableException;
            if (resumableException != null) resumableException.ResumableData = extraExceptionParam;
            tcs.TrySetException(exception.InnerExceptions);
        }
    }
}
