/*
 * Builds an Amazon S3 picker with the maximum name length fixed at 255 and calls Init before
 * returning it, so callers receive an initialised picker.
 */
#region

using Microsoft.Win32;

#endregion

namespace CloudStoragePicker.V205.AmazonS3
{
    public static class PickerFactory
    {
        public static Picker Create(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength,
            bool comboPicker, ulong caps)
        {
            var picker = new AmazonS3Picker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey,
                globalKey);
            picker.Init();
            return picker;
        }
    }
}
