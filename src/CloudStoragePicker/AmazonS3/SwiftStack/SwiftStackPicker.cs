/*
 * Plugs SwiftStack into the Amazon S3 picker. The creator registers it under "SWIFTSTACK" with its
 * resource descriptions and icon, and builds a SwiftStackPicker for a given registry key. That
 * picker keeps all AmazonS3Picker behaviour but supplies its own login form and gets its service
 * from ServiceFactory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

using CloudStorageService;

namespace CloudStoragePicker.AmazonS3.SwiftStack
{
    /// <summary>
    /// A narrower region record than the AmazonS3 one. Because it sits in the nested namespace, it
    /// hides the outer RegionInfo for code inside this namespace.
    /// </summary>
    internal struct RegionInfo
    {
        public string Region;
        public string Name;
        public string SSLAllowed;
        public string Endpoint;
    }

    internal class SwiftStackPicker : AmazonS3Picker
    {
        public SwiftStackPicker(int id, string name, int maxIdLength, ulong caps,
            string shortDesc, string longDesc, Icon icon, Microsoft.Win32.RegistryKey regKey)
            : base(id, name, maxIdLength, caps, shortDesc, longDesc, icon, regKey) { }

        protected override DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            // The login callback is passed through unchanged, so the form alone decides when
            // credentials are submitted.
            return new SwiftStackLoginForm(loginAction);
        }

        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return ServiceFactory.Create(handler);
        }
    }

    public class SwiftStackPickerCreator : PickerCreator
    {
        public SwiftStackPickerCreator(Microsoft.Win32.RegistryKey authRootKey, int id, int maxIdLength, ulong caps)
            : base(authRootKey, id, "SWIFTSTACK", maxIdLength, caps,
                Resources.SWIFTSTACK_SHORT_DESC, Resources.SWIFTSTACK_LONG_DESC, Resources.SWIFTSTACK_ICO, false)
        { }

        protected override Picker Create(Microsoft.Win32.RegistryKey regKey)
        {
            return new SwiftStackPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }
    }
}
