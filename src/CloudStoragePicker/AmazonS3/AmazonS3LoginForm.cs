/*
 * Builds the S3 sign-in dialog and turns its fields into the six-part login data. The constructor
 * lays out every row once through AddField. Two selection handlers, ShowStorageFields and
 * ShowCredentialFields, then show only the rows that the chosen storage type and credential source
 * use. When the base form asks GetLoginData, it picks endpoint, region and scheme by storage type.
 * ReadCredential then fills the key pair from typed keys, a shared credentials file profile or
 * environment variables. Any missing value goes through Fail, which shows the message and returns
 * null so no sign-in starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService;

namespace CloudStoragePicker.AmazonS3
{
    /// <summary>
    /// The login dialog: storage type, endpoint and credential source, giving
    /// [key, secret, host, region, scheme, storage type] as AmazonS3Service expects.
    /// </summary>
    internal class AmazonS3LoginForm : DialogLoginForm
    {
        /// <summary>
        /// Environment variable names ending with this are offered as credential sources; the part
        /// before it is the prefix for the matching secret and region variables, e.g.
        /// AWS_ACCESS_KEY_ID gives prefix AWS_ and reads AWS_SECRET_ACCESS_KEY and
        /// AWS_DEFAULT_REGION.
        /// </summary>
        private const string AccessKeyIdSuffix = "ACCESS_KEY_ID";

        /// <summary>
        /// ShowStorageFields fills the region combo box from this array in the same order, so the
        /// combo's selected index indexes straight into it. The third argument marks regions that
        /// get a FIPS host when the FIPS box is ticked.
        /// </summary>
        private static readonly RegionInfo[] AmazonRegions =
        {
            AwsRegion("us-east-1", "US East (N. Virginia)", true),
            AwsRegion("us-east-2", "US East (Ohio)", true),
            AwsRegion("us-west-1", "US West (N. California)", true),
            AwsRegion("us-west-2", "US West (Oregon)", true),
            AwsRegion("af-south-1", "Africa (Cape Town)", false),
            AwsRegion("ap-east-1", "Asia Pacific (Hong Kong)", false),
            AwsRegion("ap-south-1", "Asia Pacific (Mumbai)", false),
            AwsRegion("ap-south-2", "Asia Pacific (Hyderabad)", false),
            AwsRegion("ap-northeast-1", "Asia Pacific (Tokyo)", false),
            AwsRegion("ap-northeast-2", "Asia Pacific (Seoul)", false),
            AwsRegion("ap-northeast-3", "Asia Pacific (Osaka)", false),
            AwsRegion("ap-southeast-1", "Asia Pacific (Singapore)", false),
            AwsRegion("ap-southeast-2", "Asia Pacific (Sydney)", false),
            AwsRegion("ap-southeast-3", "Asia Pacific (Jakarta)", false),
            AwsRegion("ap-southeast-4", "Asia Pacific (Melbourne)", false),
            AwsRegion("ca-central-1", "Canada (Central)", true),
            AwsRegion("ca-west-1", "Canada West (Calgary)", true),
            AwsRegion("eu-central-1", "Europe (Frankfurt)", false),
            AwsRegion("eu-central-2", "Europe (Zurich)", false),
            AwsRegion("eu-west-1", "Europe (Ireland)", false),
            AwsRegion("eu-west-2", "Europe (London)", false),
            AwsRegion("eu-west-3", "Europe (Paris)", false),
            AwsRegion("eu-north-1", "Europe (Stockholm)", false),
            AwsRegion("eu-south-1", "Europe (Milan)", false),
            AwsRegion("eu-south-2", "Europe (Spain)", false),
            AwsRegion("il-central-1", "Israel (Tel Aviv)", false),
            AwsRegion("me-south-1", "Middle East (Bahrain)", false),
            AwsRegion("me-central-1", "Middle East (UAE)", false),
            AwsRegion("sa-east-1", "South America (Sao Paulo)", false),
        };

        /// <summary>
        /// Used instead of AmazonRegions when the storage type is GovCloud; both entries allow the
        /// FIPS host.
        /// </summary>
        private static readonly RegionInfo[] GovCloudRegions =
        {
            AwsRegion("us-gov-west-1", "AWS GovCloud (US-West)", true),
            AwsRegion("us-gov-east-1", "AWS GovCloud (US-East)", true),
        };

        /// <summary>
        /// Its selected index is cast straight to StorageType, so the cast relies on the items
        /// being listed in that enum's value order.
        /// </summary>
        private readonly ComboBox _storageType;
        /// <summary>
        /// Refilled on every storage type change; its index points into Regions(storageType) for
        /// the current type.
        /// </summary>
        private readonly ComboBox _region;
        private readonly CheckBox _dualStack;
        private readonly CheckBox _fips;
        private readonly TextBox _endpoint;
        private readonly TextBox _regionName;
        private readonly CheckBox _https;
        /// <summary>
        /// Its index is cast straight to LoginType, in the same way as the storage type list.
        /// </summary>
        private readonly ComboBox _credentialSource;
        private readonly TextBox _accessKey;
        private readonly TextBox _secretKey;
        private readonly TextBox _credentialsFile;
        private readonly TextBox _profile;
        /// <summary>
        /// Holds the variable names found when the form was built, sorted by name; the list is not
        /// refreshed while the dialog is open.
        /// </summary>
        private readonly ComboBox _environment;

        /// <summary>
        /// Handlers are hooked before the storage index is set, so setting it to AmazonS3 runs
        /// ShowStorageFields and hides the regional and endpoint rows. The credential source starts
        /// unselected, so ShowCredentialFields is called directly to set the credential rows for
        /// that state.
        /// </summary>
        public AmazonS3LoginForm(Func<string[], CancellationToken, Task<string>> loginAction) : base(loginAction)
        {
            Text = Resources.AMAZONS3_SHORT_DESC;
            _storageType = AddField("Storage", List("storageType", "Amazon S3", "Amazon S3 (region)", "AWS GovCloud (US)", "S3 compatible storage", "Virtual-hosted bucket"));
            _region = AddField("Region", List("region"));
            _dualStack = AddField(string.Empty, new CheckBox { Name = "dualStack", Text = "Dual-stack endpoint" });
            _fips = AddField(string.Empty, new CheckBox { Name = "fips", Text = Resources.DIALOGLOGIN_REQUIRE_FIPS, AutoSize = true });
            _endpoint = AddField("Endpoint", new TextBox { Name = "endpoint" });
            _regionName = AddField("Region", new TextBox { Name = "regionName" });
            _https = AddField(string.Empty, new CheckBox { Name = "https", Text = "HTTPS", Checked = true });
            _credentialSource = AddField("Credentials", List("credentialSource", "Access key", "Credentials file", "Environment variables"));
            _accessKey = AddField("Access Key", new TextBox { Name = "accessKey" });
            _secretKey = AddField("Secret Access Key", new TextBox { Name = "secretKey", UseSystemPasswordChar = true });
            _credentialsFile = AddField("Credentials file", new TextBox { Name = "credentialsFile" });
            _profile = AddField("Profile", new TextBox { Name = "profile" });
            // Names are matched with an ordinal, case-sensitive comparison, so a lower-case suffix
            // is not listed.
            _environment = AddField("Variable", List("environment", Environment.GetEnvironmentVariables().Keys.Cast<string>()
                .Where(name => name.EndsWith(AccessKeyIdSuffix, StringComparison.Ordinal)).OrderBy(name => name).ToArray()));

            _storageType.SelectedIndexChanged += (sender, e) => ShowStorageFields();
            _credentialSource.SelectedIndexChanged += (sender, e) => ShowCredentialFields();
            _storageType.SelectedIndex = (int)StorageType.AmazonS3;
            ShowCredentialFields();
        }

        protected override string InvalidKeyMessage
        {
            get { return Resources.DIALOGLOGIN_INVALID_ACCESSKEY_OR_SECRETACCESSKEY; }
        }

        /// <summary>
        /// Takes the authority and scheme of a URL, or a host[:port] as it is.
        /// </summary>
        internal static string ParseEndpoint(string endpoint, ref bool useHttps)
        {
            Uri uri;
            if (endpoint.Contains("://") && Uri.TryCreate(endpoint, UriKind.Absolute, out uri))
            {
                useHttps = uri.Scheme == Uri.UriSchemeHttps;
                return uri.Authority;
            }
            return endpoint.Trim();
        }

        protected override string[] GetLoginData()
        {
            // The storage type picks the endpoint branch below and also becomes the sixth element
            // of the result.
            var storageType = (StorageType)_storageType.SelectedIndex;
            // Defaults are HTTPS on and dual-stack off; only the regional branch changes
            // dual-stack, and the fixed AmazonS3 branch keeps both defaults.
            var credential = new CredentialInfo { UseHttps = "true", UseDualStack = "false" };
            switch (storageType)
            {
                case StorageType.AmazonS3:
                    // The global endpoint with the region from ConstCode; the credential source's
                    // region is used only if that constant is empty.
                    credential.EndPoint = "s3.amazonaws.com";
                    credential.Region = ConstCode.AmazonS3USStandardRegion;
                    break;

                case StorageType.AmazonS3Region:
                case StorageType.AmazonGovCloud:
                    // No region picked shows a message instead of indexing the array with -1; a
                    // storage type change clears the pick.
                    if (_region.SelectedIndex < 0)
                        return Fail(Resources.DIALOGLOGIN_REQUIRE_REGION);
                    var region = Regions(storageType)[_region.SelectedIndex];
                    credential.Region = region.Region;
                    // The FIPS host is built only when the box is ticked and the region allows it,
                    // e.g. us-east-1 gives s3-fips.us-east-1.amazonaws.com. For a region such as
                    // eu-west-1, or with the box clear, the normal s3.<region> host is used and no
                    // message is shown.
                    credential.EndPoint = _fips.Checked && region.FIPS140 == "true" ? "s3-fips." + region.Region + ".amazonaws.com" : region.Endpoint;
                    // Both hosts are kept; the result takes DSEndPoint whenever dual-stack is
                    // ticked, so FIPS and dual-stack together give the dual-stack host.
                    credential.DSEndPoint = region.DSEndpoint;
                    credential.UseDualStack = _dualStack.Checked ? "true" : "false";
                    // AwsRegion sets SSLRequired to "true" for every region, so these types always
                    // use https; the HTTPS checkbox is hidden for them.
                    credential.UseHttps = region.SSLRequired;
                    break;

                default:
                    // Reached for the compatible and virtual-hosted types and for any other
                    // storage index; all of them need an endpoint.
                    if (string.IsNullOrWhiteSpace(_endpoint.Text))
                        return Fail(Resources.DIALOGLOGIN_REQUIRE_ENDPOINT);
                    // The checkbox gives the scheme unless the endpoint text carries one, which
                    // ParseEndpoint then uses instead.
                    var useHttps = _https.Checked;
                    credential.EndPoint = ParseEndpoint(_endpoint.Text, ref useHttps);
                    credential.UseHttps = useHttps ? "true" : "false";
                    // May be blank here; it is then filled from the credential source below, or
                    // the login is refused.
                    credential.Region = _regionName.Text.Trim();
                    break;
            }

            string sourceRegion;
            // Credentials are read only after the storage fields pass, so a storage message is
            // shown first.
            var error = ReadCredential(ref credential, out sourceRegion);
            if (error != null)
                return Fail(error);
            // A region from the storage choice wins; the source's region, from the profile's
            // region key or a PREFIX_DEFAULT_REGION variable, only fills a blank one.
            if (string.IsNullOrEmpty(credential.Region))
                credential.Region = sourceRegion;
            if (string.IsNullOrEmpty(credential.Region))
                return Fail(Resources.DIALOGLOGIN_REQUIRE_REGION);

            // Order: access key, secret, host, region, scheme, storage type as its enum number.
            // The host is the dual-stack one when UseDualStack is "true", and the scheme is
            // "https" or "http" from UseHttps.
            return new[]
            {
                credential.AccessKey, credential.SecretKey,
                credential.UseDualStack == "true" ? credential.DSEndPoint : credential.EndPoint,
                credential.Region, credential.UseHttps == "true" ? "https" : "http", ((int)storageType).ToString()
            };
        }

        /// <summary>
        /// Fills the key pair from the chosen source, and gives the region the source names, if
        /// any; the message to show when it can't.
        /// </summary>
        private string ReadCredential(ref CredentialInfo credential, out string region)
        {
            // Set first so every early return leaves the out value null.
            region = null;
            switch ((LoginType)_credentialSource.SelectedIndex)
            {
                case LoginType.UseAccessKey:
                    // Keys are taken as typed, without trimming; the secret is checked only once a
                    // key is present.
                    if (string.IsNullOrEmpty(_accessKey.Text))
                        return Resources.DIALOGLOGIN_REQUIRE_ACCESSKSY;
                    if (string.IsNullOrEmpty(_secretKey.Text))
                        return Resources.DIALOGLOGIN_REQUIRE_SECRETACCESSKEY;
                    credential.AccessKey = _accessKey.Text;
                    credential.SecretKey = _secretKey.Text;
                    return null;

                case LoginType.CredentialsFromFile:
                    // A path to a file that does not exist shows the same message as an empty
                    // path.
                    if (string.IsNullOrEmpty(_credentialsFile.Text) || !File.Exists(_credentialsFile.Text))
                        return Resources.DIALOGLOGIN_REQUIRE_FILE_NOT_EXIST;
                    if (string.IsNullOrEmpty(_profile.Text))
                        return Resources.DIALOGLOGIN_REQUIRE_PROFILE;
                    // The profile name is trimmed, as are the section names ReadProfile compares
                    // it with. A key missing from the profile leaves its field null through
                    // TryGetValue, and the final check refuses it.
                    var profile = ReadProfile(_credentialsFile.Text, _profile.Text.Trim());
                    profile.TryGetValue("aws_access_key_id", out credential.AccessKey);
                    profile.TryGetValue("aws_secret_access_key", out credential.SecretKey);
                    profile.TryGetValue("region", out region);
                    break;

                case LoginType.CredentialsFromEnvironmentVariable:
                    if (_environment.SelectedIndex < 0)
                        return Resources.DIALOGLOGIN_REQUIRE_ENVIRONMENT;
                    var name = (string)_environment.SelectedItem;
                    // Drops the suffix, e.g. MYAPP_ACCESS_KEY_ID gives prefix MYAPP_, read as
                    // MYAPP_SECRET_ACCESS_KEY and MYAPP_DEFAULT_REGION. Values are read now, so a
                    // variable removed after the form opened gives null and is refused below.
                    var prefix = name.Substring(0, name.Length - AccessKeyIdSuffix.Length);
                    credential.AccessKey = Environment.GetEnvironmentVariable(name);
                    credential.SecretKey = Environment.GetEnvironmentVariable(prefix + "SECRET_ACCESS_KEY");
                    region = Environment.GetEnvironmentVariable(prefix + "DEFAULT_REGION");
                    break;

                default:
                    // Covers no selection (index -1) and any index the three listed sources don't
                    // match.
                    return Resources.DIALOGLOGIN_REQUIRE_CREDENTIAL;
            }

            // File and environment sources can give empty values, so both are checked here rather
            // than field by field.
            if (string.IsNullOrEmpty(credential.AccessKey) || string.IsNullOrEmpty(credential.SecretKey))
                return Resources.DIALOGLOGIN_REQUIRE_VAILD_CREDENTIAL;
            return null;
        }

        /// <summary>
        /// The keys of one [profile] section of an AWS shared credentials file.
        /// </summary>
        private static Dictionary<string, string> ReadProfile(string fileName, string profile)
        {
            // Later duplicate keys overwrite earlier ones, and two sections with the same name are
            // merged into one result.
            var values = new Dictionary<string, string>();
            string section = null;
            // Lines are trimmed first, so indented keys and section headers are accepted.
            foreach (var line in File.ReadAllLines(fileName).Select(line => line.Trim()))
            {
                var separator = line.IndexOf('=');
                // A bracketed line always switches the section. A profile that is not in the file
                // gives an empty dictionary rather than an error.
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (section == profile && separator > 0)
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return values;
        }

        private string[] Fail(string message)
        {
            // Returning null after the message is how GetLoginData tells the base form to stay
            // open without signing in.
            ShowMessage(message);
            return null;
        }

        private static RegionInfo[] Regions(StorageType storageType)
        {
            // Every type other than GovCloud gets the commercial list, including non-regional
            // types, for which ShowStorageFields hides it.
            return storageType == StorageType.AmazonGovCloud ? GovCloudRegions : AmazonRegions;
        }

        private static RegionInfo AwsRegion(string region, string name, bool fips)
        {
            // Both hosts follow the s3.<region> pattern, e.g. eu-west-1 gives
            // s3.eu-west-1.amazonaws.com and s3.dualstack.eu-west-1.amazonaws.com.
            return new RegionInfo
            {
                Region = region,
                Name = name,
                SSLRequired = "true",
                FIPS140 = fips ? "true" : "false",
                Endpoint = "s3." + region + ".amazonaws.com",
                DSEndpoint = "s3.dualstack." + region + ".amazonaws.com"
            };
        }

        private static ComboBox List(string name, params string[] items)
        {
            // DropDownList lets the user only pick listed items, so SelectedIndex is -1 or a valid
            // position.
            var list = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList };
            list.Items.AddRange(items);
            return list;
        }

        private void ShowStorageFields()
        {
            var storageType = (StorageType)_storageType.SelectedIndex;
            var regional = storageType == StorageType.AmazonS3Region || storageType == StorageType.AmazonGovCloud;
            var typed = storageType == StorageType.S3compatible || storageType == StorageType.VirtualBucketHosting;
            // Clearing drops the region pick, so a region must be chosen again after each storage
            // type change; the list is refilled even for types that hide it.
            _region.Items.Clear();
            // Items read like "US East (Ohio) - us-east-2", in array order.
            _region.Items.AddRange(Regions(storageType).Select(region => region.Name + " - " + region.Region).ToArray());
            foreach (var field in new Control[] { _region, _dualStack, _fips })
                ShowField(field, regional);
            foreach (var field in new Control[] { _endpoint, _regionName, _https })
                ShowField(field, typed);
        }

        private void ShowCredentialFields()
        {
            // Each credential row shows only for its own source. Switching hides the previous
            // group but keeps its text, which ReadCredential ignores unless that source is chosen
            // again.
            var loginType = (LoginType)_credentialSource.SelectedIndex;
            ShowField(_accessKey, loginType == LoginType.UseAccessKey);
            ShowField(_secretKey, loginType == LoginType.UseAccessKey);
            ShowField(_credentialsFile, loginType == LoginType.CredentialsFromFile);
            ShowField(_profile, loginType == LoginType.CredentialsFromFile);
            ShowField(_environment, loginType == LoginType.CredentialsFromEnvironmentVariable);
        }
    }
}
