/*
 * Adapts the shared picker base to Amazon S3: the constructor forwards fixed settings, and the
 * overrides supply a version-chosen login form and a service built from an auth handler.
 */
using System;
using System.Drawing;
using Microsoft.Win32;
using CloudStorageService;

namespace CloudStoragePicker.AmazonS3
{
    internal class AmazonS3Picker : Picker
    {
        /// <summary>
        /// Each S3 picker gets PickerType.Local and false for the base's last flag, whatever the
        /// caller passes.
        /// </summary>
        public AmazonS3Picker(int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, RegistryKey regKey) 
            : base(id, name, maxIdLength, caps, PickerType.Local, shortDesc, longDesc, icon, regKey, false)
        {
        }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
        {
            // Hosts reporting a version below 2.2.0 get the V220 login form and all others get the
            // current one.
            return CloudStoragePicker.QuavoTorVersionHelper.IsQuavoTor220LowerVersion ? new V220.AmazonS3.AmazonS3LoginForm(loginAction) :
                new AmazonS3LoginForm(loginAction);
        }

        /// <summary>
        /// The handler is handed unchanged to the S3 service factory.
        /// </summary>
        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.AmazonS3.ServiceFactory.Create(handler);
        }
    }
}
