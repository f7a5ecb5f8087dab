/*
 * Gives the base creator the S3 name, descriptions and icon, then builds an AmazonS3Picker per
 * registry key.
 */
using Microsoft.Win32;
using CloudStorageService;

namespace CloudStoragePicker.AmazonS3
{
    public class AmazonS3PickerCreator : PickerCreator
    {
        public AmazonS3PickerCreator(RegistryKey authRootKey, int id, int maxIdLength, ulong caps) : base(authRootKey, id, "AMAZONS3", maxIdLength, caps, Resources.AMAZONS3_SHORT_DESC, Resources.AMAZONS3_LONG_DESC, Resources.AMAZONS3_ICO, false)
        {
        }

        /// <summary>
        /// Reuses the settings stored by the base constructor, so only the key varies.
        /// </summary>
        protected override Picker Create(RegistryKey regKey)
        {
            return new AmazonS3Picker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, regKey);
        }
    }
}
