/*
 * Asks only for access key and secret and returns them as a two-element array. Its messages use
 * user-name and password wording.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStoragePicker.V220.AmazonS3
{
    /// <summary>
    /// The login dialog for hosts below 2.2.0: access key and secret, giving [key, secret].
    /// </summary>
    internal class AmazonS3LoginForm : DialogLoginForm
    {
        private readonly TextBox _accessKey;
        private readonly TextBox _secretKey;

        public AmazonS3LoginForm(Func<string[], CancellationToken, Task<string>> loginAction) : base(loginAction)
        {
            Text = Resources.AMAZONS3_SHORT_DESC;
            _accessKey = AddField("Access Key", new TextBox { Name = "accessKey" });
            _secretKey = AddField("Secret Access Key", new TextBox { Name = "secretKey", UseSystemPasswordChar = true });
        }

        protected override string InvalidKeyMessage
        {
            get { return Resources.DIALOGLOGIN_INVALID_USERNAME_OR_PASSWORD; }
        }

        /// <summary>
        /// A missing key is reported before the secret; either gap shows one message and returns
        /// null, so no sign-in starts.
        /// </summary>
        protected override string[] GetLoginData()
        {
            if (string.IsNullOrEmpty(_accessKey.Text))
                ShowMessage(Resources.DIALOGLOGIN_REQUIRE_USERNAME);
            else if (string.IsNullOrEmpty(_secretKey.Text))
                ShowMessage(Resources.DIALOGLOGIN_REQUIRE_PASSWORD);
            else
                return new[] { _accessKey.Text, _secretKey.Text };
            return null;
        }
    }
}
