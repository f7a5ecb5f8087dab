namespace CloudStoragePicker.AmazonS3 {
    /// <summary>
    /// Helper factory for the AmazonS3 picker.
    /// </summary>
    public static class PickerFactory {
        /// <summary>
        /// This is used to create the AmazonS3 picker instance.
        /// Because it returns an instance of Picker,
        /// the AmazonS3 service reference is never a direct reference
        /// to the AmazonS3 specific picker.
        /// </summary>
        /// <param name="regKey">
        /// User registry key
        /// </param>
        /// <param name="globalKey">
        /// Machine registry key
        /// </param>
        /// <returns>
        /// AmazonS3 picker instance.
        /// </returns>
        public static Picker Create(
            Microsoft.Win32.RegistryKey regKey,
            Microsoft.Win32.RegistryKey globalKey,
            IPickerCallback callback,
            int id,
            string name,
            int maxIdLength,
            bool comboPicker,
            ulong caps) {
            // The constructor takes the host's maxIdLength and also a fixed 255, and passes the
            // registry keys last, after the callback and display settings, so the argument order
            // differs from this method's own parameter order.
            AmazonS3Picker picker = new AmazonS3Picker(callback, id, name, maxIdLength, 255, comboPicker, caps, regKey, globalKey);
            // Init runs before the picker is returned, so the host never receives an uninitialised
            // instance.
            picker.Init();
            return picker;
        }
    }
}
