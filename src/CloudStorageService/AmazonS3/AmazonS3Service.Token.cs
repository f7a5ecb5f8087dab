namespace CloudStorageService.AmazonS3
{
    internal partial class AmazonS3Service
    {
        /// <summary>
        /// Joins the six parts of a token, as AmazonS3API.CreateHttp splits them.
        /// </summary>
        internal const string REGION_SEPARATOR = AmazonS3API.SplitGUID;

        // GetDomain hands AmazonS3API.GetDomain the same scheme and endpoint placeholders that
        // AmazonS3API.BaseUrl holds, so the token fills them in as CreateHttp does.
        private const string Scheme = "[0B234FA4-22FD-4B1D-BE2A-830605637619]";
        private const string DEFAULT_BaseUriFormat = "{0}";
        private const string DefaultDomain = "[124EA91A-66CF-4E96-BD17-948F9201F7BE]";
    }
}
