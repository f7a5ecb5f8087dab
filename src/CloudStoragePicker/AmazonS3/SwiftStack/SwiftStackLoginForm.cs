/*
 * Collects S3-compatible sign-in fields and returns the same six-part login data as the S3 form's
 * endpoint path, with the storage type fixed to the compatible one. GetLoginData checks access
 * key, secret, endpoint and region in that order and shows only the first that is missing; a null
 * return keeps the dialog open.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStoragePicker.AmazonS3.SwiftStack
{
    /// <summary>
    /// The SwiftStack login dialog: access key, secret, endpoint, region and https, giving the
    /// six-part login data of S3-compatible storage.
    /// </summary>
    internal class SwiftStackLoginForm : DialogLoginForm
    {
        private readonly TextBox _accessKey;
        private readonly TextBox _secretKey;
        private readonly TextBox _endpoint;
        private readonly TextBox _region;
        private readonly CheckBox _https;

        public SwiftStackLoginForm(Func<string[], CancellationToken, Task<string>> loginAction) : base(loginAction)
        {
            Text = Resources.SWIFTSTACK_SHORT_DESC;
            _accessKey = AddField("Access Key", new TextBox { Name = "accessKey" });
            _secretKey = AddField("Secret Access Key", new TextBox { Name = "secretKey", UseSystemPasswordChar = true });
            _endpoint = AddField("Endpoint", new TextBox { Name = "endpoint" });
            _region = AddField("Region", new TextBox { Name = "regionName" });
            _https = AddField(string.Empty, new CheckBox { Name = "https", Text = "HTTPS", Checked = true });
        }

        protected override string InvalidKeyMessage
        {
            get { return Resources.DIALOGLOGIN_INVALID_ACCESSKEY_OR_SECRETACCESSKEY; }
        }

        protected override string[] GetLoginData()
        {
            // Key and secret must be non-empty but may be spaces, while endpoint and region must
            // hold non-space text.
            if (string.IsNullOrEmpty(_accessKey.Text))
                ShowMessage(Resources.DIALOGLOGIN_REQUIRE_ACCESSKSY);
            else if (string.IsNullOrEmpty(_secretKey.Text))
                ShowMessage(Resources.DIALOGLOGIN_REQUIRE_SECRETACCESSKEY);
            else if (string.IsNullOrWhiteSpace(_endpoint.Text))
                ShowMessage(Resources.DIALOGLOGIN_REQUIRE_ENDPOINT);
            else if (string.IsNullOrWhiteSpace(_region.Text))
                ShowMessage(Resources.DIALOGLOGIN_REQUIRE_REGION);
            else
            {
                var useHttps = _https.Checked;
                // Shares the S3 form's endpoint parsing, so a URL with a scheme in the field
                // overrides the HTTPS checkbox.
                var endpoint = AmazonS3LoginForm.ParseEndpoint(_endpoint.Text, ref useHttps);
                // The RegionInfo only carries values into the array; SSLAllowed holds the scheme
                // choice as "true" or "false".
                var region = new RegionInfo { Region = _region.Text.Trim(), Name = Resources.SWIFTSTACK_SHORT_DESC, SSLAllowed = useHttps ? "true" : "false", Endpoint = endpoint };
                // Key and secret go out as typed while the region is trimmed; the last element is
                // the compatible storage type's enum number.
                return new[]
                {
                    _accessKey.Text, _secretKey.Text, region.Endpoint, region.Region, region.SSLAllowed == "true" ? "https" : "http",
                    ((int)CloudStorageService.AmazonS3.StorageType.AS3Compatible).ToString()
                };
            }
            return null;
        }
    }
}
