/*
 * Wraps the given auth handler in a new SwiftStack service on each call.
 */
using CloudStorageService;

namespace CloudStoragePicker.AmazonS3.SwiftStack
{
    public static class ServiceFactory
    {
        public static ICloudService Create(IAuthHandler handler)
        {
            return new SwiftStackService(handler);
        }
    }
}
