/*
 * Adapts the shared Picker base to Amazon S3. The constructor passes the S3 picker type, short and
 * long descriptions and icon to the base. The two overrides supply the S3 login dialog and the
 * cloud service that the base then drives.
 */
#region

using System;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.AmazonS3;
using Microsoft.Win32;
using CloudStoragePicker.AmazonS3;

#endregion

namespace CloudStoragePicker.V205.AmazonS3
{
    internal class AmazonS3Picker : Picker
    {
        public AmazonS3Picker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength,
            bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.AmazonS3,
                Resources.AMAZONS3_SHORT_DESC, Resources.AMAZONS3_LONG_DESC, Resources.AMAZONS3_ICO, regKey, globalKey)
        {
        }

        /// <summary>
        /// The login action supplied by the base is handed to the S3 form unchanged.
        /// </summary>
        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            return new AmazonS3LoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return ServiceFactory.Create(handler);
        }
    }
}
