using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker
{
    public enum PickerType
    {
        Local
    }

    /// <summary>
    /// What the host gets from a PickerCreator: its descriptions, and the cloud service it signs
    /// in with. The picker is the service's IAuthHandler: it keeps the saved token under its
    /// registry key and shows its login dialog.
    /// </summary>
    public abstract class Picker : IAuthHandler
    {
        private const string RefreshTokenValueName = "RefreshToken";

        private readonly RegistryKey _regKey;
        private ICloudService _service;

        protected Picker(int id, string name, int maxIdLength, ulong caps, PickerType type, string shortDesc, string longDesc, Icon icon, RegistryKey regKey, bool comboPicker)
        {
            Id = id;
            Name = name;
            MaxIdLength = maxIdLength;
            Caps = caps;
            Type = type;
            ShortDesc = shortDesc;
            LongDesc = longDesc;
            Icon = icon;
            ComboPicker = comboPicker;
            _regKey = regKey;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public int MaxIdLength { get; private set; }
        public ulong Caps { get; private set; }
        public PickerType Type { get; private set; }
        public string ShortDesc { get; private set; }
        public string LongDesc { get; private set; }
        public Icon Icon { get; private set; }
        public bool ComboPicker { get; private set; }

        public ICloudService Service
        {
            get { return _service ?? (_service = CreateService(this)); }
        }

        protected abstract DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction);

        protected abstract ICloudService CreateService(IAuthHandler handler);

        public string RefreshToken
        {
            get { return _regKey.GetValue(RefreshTokenValueName) as string; }
            set
            {
                if (value == null)
                    _regKey.DeleteValue(RefreshTokenValueName, false);
                else
                    _regKey.SetValue(RefreshTokenValueName, value);
            }
        }

        /// <summary>
        /// Shows the login dialog modally; the task gives the token it signed in with, or is
        /// cancelled when the user cancels.
        /// </summary>
        public Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            using (var form = CreateDialogLoginForm(loginAction))
            {
                if (form.ShowDialog() == DialogResult.OK)
                    return Task.FromResult(form.Token);
                return Task<string>.Factory.StartNewTCS(tcs => tcs.TrySetCanceled());
            }
        }
    }

    /// <summary>
    /// What the host registers: it makes the picker bound to its own sub-key of the host's
    /// sign-in key.
    /// </summary>
    public abstract class PickerCreator
    {
        private readonly RegistryKey _authRootKey;

        protected readonly int _id;
        protected readonly string _name;
        protected readonly int _maxIdLength;
        protected readonly ulong _caps;
        protected readonly string _shortDesc;
        protected readonly string _longDesc;
        protected readonly Icon _icon;

        protected PickerCreator(RegistryKey authRootKey, int id, string name, int maxIdLength, ulong caps, string shortDesc, string longDesc, Icon icon, bool comboPicker)
        {
            _authRootKey = authRootKey;
            _id = id;
            _name = name;
            _maxIdLength = maxIdLength;
            _caps = caps;
            _shortDesc = shortDesc;
            _longDesc = longDesc;
            _icon = icon;
            ComboPicker = comboPicker;
        }

        public bool ComboPicker { get; private set; }

        protected abstract Picker Create(RegistryKey regKey);

        public Picker CreatePicker()
        {
            return Create(_authRootKey.CreateSubKey(_name));
        }
    }

    public static class QuavoTorVersionHelper
    {
        /// <summary>
        /// True when the host application, the process that loads this library, is older than
        /// 2.2.0.
        /// </summary>
        public static bool IsQuavoTor220LowerVersion
        {
            get
            {
                var version = System.Text.RegularExpressions.Regex.Match(Application.ProductVersion, @"^\d+(\.\d+){1,3}").Value;
                return !string.IsNullOrEmpty(version) && new Version(version) < new Version(2, 2, 0);
            }
        }
    }
}
