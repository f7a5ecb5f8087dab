/*
 * Drives the sign-in dialogs on the UI thread, the way a user would. OnUiThread runs each test
 * body there, and Answer queues the user's actions for the next dialog a picker shows; the test
 * awaits that action after Login so any failure in it surfaces. The form-only tests build a dialog
 * with Recording instead of a real login, so OK never reaches the network. They can then check
 * each validation message, and the exact login data, in the order the dialog produces them. Tokens
 * from a successful sign-in are compared with Token() and with the value saved under the picker's
 * key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStoragePicker.AmazonS3;
using CloudStoragePicker.AmazonS3.SwiftStack;
using CloudStorageService;
using Xunit;
using static CloudStoragePicker.Tests.StandIn;
using static CloudStoragePicker.Tests.User;
using Version220 = CloudStoragePicker.V220.AmazonS3;

namespace CloudStoragePicker.Tests
{
    /// <summary>
    /// The sign-in jobs: a picker's service shows its login dialog on the host's UI thread, and the
    /// user fills it in and clicks OK or Cancel.
    /// </summary>
    public class PickerTests
    {
        /// <summary>
        /// Sets the dialog up for the S3 endpoint in us-east-1, with https off and an access-key
        /// credential; the storage type, endpoint and secret can be overridden.
        /// </summary>
        static void FillIn(Form dialog, string storage = "S3 compatible", string endpoint = null, string secretKey = null)
        {
            Choose(dialog, "storageType", storage);
            Type(dialog, "endpoint", endpoint ?? Endpoint);
            Type(dialog, "regionName", "us-east-1");
            Tick(dialog, "https", false);
            Choose(dialog, "credentialSource", "Access key");
            Type(dialog, "accessKey", AccessKey);
            Type(dialog, "secretKey", secretKey ?? SecretKey);
        }

        /// <summary>
        /// A login action that keeps the login data it is given and never answers.
        /// </summary>
        static Func<string[], CancellationToken, Task<string>> Recording(List<string[]> sent)
        {
            // Because the task never completes, OK with valid fields leaves the dialog waiting, so
            // a test can count what reached the login and read it.
            return (loginData, cancellationToken) =>
            {
                sent.Add(loginData);
                return new TaskCompletionSource<string>().Task;
            };
        }

        [Fact]
        public void DialogSignInSavesTheTokenForSilentSignInUntilLogout() => OnUiThread(async () =>
        {
            var authRootKey = NewAuthRootKey();
            // Pickers from this creator save their tokens under authRootKey.
            var creator = new AmazonS3PickerCreator(authRootKey, 1, 64, 0);
            Type dialogType = null;
            // The action runs on the dialog that Login opens and reports its type; user ends once
            // the action has run.
            var user = Answer(dialog =>
            {
                dialogType = dialog.GetType();
                FillIn(dialog);
                Click(dialog, "ok");
            });
            await creator.CreatePicker().Service.Login();
            await user;

            // The test runner is a host of 2.2.0 or above, so it gets the current dialog.
            Assert.False(QuavoTorVersionHelper.IsQuavoTor220LowerVersion);
            Assert.Equal(typeof(AmazonS3LoginForm), dialogType);
            // The token is stored under the subkey "AMAZONS3" as the value "RefreshToken" and
            // matches Token() for the same fields.
            var pickerKey = authRootKey.OpenSubKey("AMAZONS3");
            Assert.Equal(Token(), pickerKey.GetValue("RefreshToken"));

            // Silently: a dialog would stay open until the watchdog cancels it.
            var service = creator.CreatePicker().Service;
            await service.Login();
            await service.Logout();
            // Logout removes the saved value.
            Assert.Null(pickerKey.GetValue("RefreshToken"));
        });

        [Fact]
        public void CredentialsFileAndEnvironmentGiveTheKeys() => OnUiThread(async () =>
        {
            // The file holds two profiles; only "standin" has the keys the server accepts, so
            // picking it proves the profile name is used.
            var credentialsFile = Path.GetTempFileName();
            File.WriteAllLines(credentialsFile, new[]
            {
                "[default]", "aws_access_key_id = AKIAOTHERPROFILE0000", "aws_secret_access_key = other-secret",
                "[standin]", "aws_access_key_id = " + AccessKey, "aws_secret_access_key = " + SecretKey, "region = us-east-1"
            });
            var picker = Picker();
            var user = Answer(dialog =>
            {
                FillIn(dialog);
                // The region is left blank so it has to come from the profile's "region" line.
                Type(dialog, "regionName", string.Empty);
                Choose(dialog, "credentialSource", "Credentials file");
                Type(dialog, "credentialsFile", credentialsFile);
                Type(dialog, "profile", "standin");
                Click(dialog, "ok");
            });
            await picker.Service.Login();
            await user;
            Assert.Equal(Token(), picker.RefreshToken);

            // The dialog chooses only the access-key variable, yet the token still gets the secret
            // and the region, taken from the variables with the same BACKEND_TEST_ prefix.
            Environment.SetEnvironmentVariable("BACKEND_TEST_ACCESS_KEY_ID", AccessKey);
            Environment.SetEnvironmentVariable("BACKEND_TEST_SECRET_ACCESS_KEY", SecretKey);
            Environment.SetEnvironmentVariable("BACKEND_TEST_DEFAULT_REGION", "us-east-1");
            picker = Picker();
            user = Answer(dialog =>
            {
                FillIn(dialog);
                Type(dialog, "regionName", string.Empty);
                Choose(dialog, "credentialSource", "Environment");
                Choose(dialog, "environment", "BACKEND_TEST_ACCESS_KEY_ID");
                Click(dialog, "ok");
            });
            await picker.Service.Login();
            await user;
            Assert.Equal(Token(), picker.RefreshToken);
        });

        [Fact]
        public void VirtualHostedBucketSignsIn() => OnUiThread(async () =>
        {
            // A bucket is made first with a separate service so its host name can be typed as the
            // endpoint.
            var endpoint = (await NewBucket(await SignIn())).Name + "." + Endpoint;
            var picker = Picker();
            var user = Answer(dialog =>
            {
                FillIn(dialog, "Virtual-hosted bucket", endpoint);
                Click(dialog, "ok");
            });
            await picker.Service.Login();
            await user;
            // Storage type "4" marks a token confined to the bucket named in its endpoint.
            Assert.Equal(Token(endpoint, storageType: "4"), picker.RefreshToken);
        });

        [Fact]
        public void EmptyOrMissingFieldsShowTheirMessagesAndNothingIsSent() => OnUiThread(() =>
        {
            var sent = new List<string[]>();
            var credentialsFile = Path.GetTempFileName();
            File.WriteAllLines(credentialsFile, new[] { "[default]", "aws_access_key_id = key", "aws_secret_access_key = secret" });
            Environment.SetEnvironmentVariable("BACKEND_TEST_KEY_ONLY_ACCESS_KEY_ID", "key");
            // Each Click returns the message the dialog shows; filling one field at a time shows
            // which check runs next.
            using (var dialog = Show(new AmazonS3LoginForm(Recording(sent))))
            {
                Choose(dialog, "storageType", "Amazon S3 (region)");
                // The region storage type needs a region chosen before anything else.
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_REGION, Click(dialog, "ok"));
                Choose(dialog, "storageType", "S3 compatible");
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_ENDPOINT, Click(dialog, "ok"));
                Type(dialog, "endpoint", "storage.example:9000");
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_CREDENTIAL, Click(dialog, "ok"));
                Choose(dialog, "credentialSource", "Access key");
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_ACCESSKSY, Click(dialog, "ok"));
                Type(dialog, "accessKey", "key");
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_SECRETACCESSKEY, Click(dialog, "ok"));
                Type(dialog, "secretKey", "secret");
                // Even with both keys, S3 compatible storage still needs a region name.
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_REGION, Click(dialog, "ok"));

                Choose(dialog, "credentialSource", "Credentials file");
                Type(dialog, "credentialsFile", credentialsFile + ".missing");
                // A credentials path that does not exist is caught before any profile check.
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_FILE_NOT_EXIST, Click(dialog, "ok"));
                Type(dialog, "credentialsFile", credentialsFile);
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_PROFILE, Click(dialog, "ok"));
                Type(dialog, "profile", "missing");
                // A profile absent from the file gives the same invalid-credential message as a
                // variable with no secret.
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_VAILD_CREDENTIAL, Click(dialog, "ok"));

                Choose(dialog, "credentialSource", "Environment");
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_ENVIRONMENT, Click(dialog, "ok"));
                Choose(dialog, "environment", "BACKEND_TEST_KEY_ONLY_ACCESS_KEY_ID");
                // This variable set holds only an access key id, so no complete credential can be
                // built.
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_VAILD_CREDENTIAL, Click(dialog, "ok"));
            }
            // The second form checks the keys before the endpoint and the region.
            using (var dialog = Show(new SwiftStackLoginForm(Recording(sent))))
            {
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_ACCESSKSY, Click(dialog, "ok"));
                Type(dialog, "accessKey", "key");
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_SECRETACCESSKEY, Click(dialog, "ok"));
                Type(dialog, "secretKey", "secret");
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_ENDPOINT, Click(dialog, "ok"));
                Type(dialog, "endpoint", "storage.example:9000");
                Assert.Equal(Resources.DIALOGLOGIN_REQUIRE_REGION, Click(dialog, "ok"));
            }
            // No click passed every check, so Recording never saw login data.
            Assert.Empty(sent);
            return Task.CompletedTask;
        });

        [Fact]
        public void WrongSecretKeepsTheDialogOpenAndCancelCancelsLogin() => OnUiThread(async () =>
        {
            var picker = Picker();
            string message = null;
            var user = Answer(async dialog =>
            {
                FillIn(dialog, secretKey: "wrong-secret");
                Click(dialog, "ok");
                // Message waits for the error shown after the refused login; the dialog stays
                // open, so Cancel can still be clicked.
                message = await Message(dialog);
                Click(dialog, "cancel");
            });
            // Cancel ends Login with OperationCanceledException or a type derived from it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => picker.Service.Login());
            await user;
            Assert.Equal(Resources.DIALOGLOGIN_INVALID_ACCESSKEY_OR_SECRETACCESSKEY, message);
            Assert.Null(picker.RefreshToken);
        });

        [Fact]
        public void EachStorageTypeBuildsItsLoginData() => OnUiThread(() =>
        {
            // Fills the fields every storage type shares, applies fillIn, clicks OK and returns
            // the one login data array that was recorded.
            string[] LoginData(string storage, Action<Form> fillIn)
            {
                var sent = new List<string[]>();
                using (var dialog = Show(new AmazonS3LoginForm(Recording(sent))))
                {
                    Choose(dialog, "storageType", storage);
                    Choose(dialog, "credentialSource", "Access key");
                    Type(dialog, "accessKey", "key");
                    Type(dialog, "secretKey", "secret");
                    fillIn(dialog);
                    Click(dialog, "ok");
                }
                return sent.Single();
            }
            // The order is key, secret, endpoint, region, scheme, storage type, the same order the
            // token uses.
            string[] Expected(string endpoint, string region, string scheme, string storageType)
            {
                return new[] { "key", "secret", endpoint, region, scheme, storageType };
            }

            // Plain Amazon S3 uses the global host s3.amazonaws.com, region us-east-1 and storage
            // type "0".
            Assert.Equal(Expected("s3.amazonaws.com", "us-east-1", "https", "0"), LoginData("Amazon S3", dialog => { }));
            Assert.Equal(Expected("s3.eu-west-1.amazonaws.com", "eu-west-1", "https", "1"), LoginData("Amazon S3 (region)", dialog => Choose(dialog, "region", "eu-west-1")));
            // Ticking dualStack inserts "dualstack" between "s3" and the region in the host name.
            Assert.Equal(Expected("s3.dualstack.eu-west-1.amazonaws.com", "eu-west-1", "https", "1"), LoginData("Amazon S3 (region)", dialog =>
            {
                Choose(dialog, "region", "eu-west-1");
                Tick(dialog, "dualStack", true);
            }));
            // Ticking fips gives the host "s3-fips." followed by the region.
            Assert.Equal(Expected("s3-fips.us-east-2.amazonaws.com", "us-east-2", "https", "1"), LoginData("Amazon S3 (region)", dialog =>
            {
                Choose(dialog, "region", "us-east-2");
                Tick(dialog, "fips", true);
            }));
            Assert.Equal(Expected("s3.us-gov-west-1.amazonaws.com", "us-gov-west-1", "https", "2"), LoginData("GovCloud", dialog => Choose(dialog, "region", "us-gov-west-1")));
            Assert.Equal(Expected("storage.example:9000", "region-1", "https", "3"), LoginData("S3 compatible", dialog =>
            {
                Tick(dialog, "https", false);
                Type(dialog, "endpoint", "https://storage.example:9000/");
                Type(dialog, "regionName", "region-1");
            }));
            // With the box unticked and a bare host, the scheme is http.
            Assert.Equal(Expected("bucket.storage.example", "region-1", "http", "4"), LoginData("Virtual-hosted bucket", dialog =>
            {
                Tick(dialog, "https", false);
                Type(dialog, "endpoint", "bucket.storage.example");
                Type(dialog, "regionName", "region-1");
            }));
            return Task.CompletedTask;
        });

        [Fact]
        public void SwiftStackDialogSignsInToItsRoot() => OnUiThread(async () =>
        {
            var picker = Picker(swiftStack: true);
            Type dialogType = null;
            var user = Answer(dialog =>
            {
                dialogType = dialog.GetType();
                Type(dialog, "accessKey", AccessKey);
                Type(dialog, "secretKey", SecretKey);
                Type(dialog, "endpoint", "http://" + Endpoint);
                Type(dialog, "regionName", "us-east-1");
                Click(dialog, "ok");
            });
            await picker.Service.Login();
            await user;

            Assert.Equal(typeof(SwiftStackLoginForm), dialogType);
            Assert.Equal(Token(), picker.RefreshToken);
            Assert.Equal("SwiftStack", (await picker.Service.GetKnownFolder(KnownFolderKey.Root)).Name);
        });

        [Fact]
        public void V220DialogGivesTheKeyPairAndShowsItsMessages() => OnUiThread(async () =>
        {
            var sent = new List<string[]>();
            // A wrong secret, as the two-part sign-in reports it.
            Func<string[], CancellationToken, Task<string>> refused = (loginData, cancellationToken) =>
            {
                sent.Add(loginData);
                // The refusal comes back as a faulted task rather than as a thrown exception.
                return Task<string>.Factory.FaultedTask(new CloudAccessDeniedException("SignatureDoesNotMatch"));
            };
            using (var dialog = Show(new Version220.AmazonS3LoginForm(refused)))
            {
                // This form names its fields user name and password in its messages, which map to
                // the access key and the secret.
                Assert.Equal(Version220.Resources.DIALOGLOGIN_REQUIRE_USERNAME, Click(dialog, "ok"));
                Type(dialog, "accessKey", "key");
                Assert.Equal(Version220.Resources.DIALOGLOGIN_REQUIRE_PASSWORD, Click(dialog, "ok"));
                Type(dialog, "secretKey", "secret");
                // Click returns before the refused login is handled, so its message is awaited
                // separately.
                Click(dialog, "ok");
                Assert.Equal(Version220.Resources.DIALOGLOGIN_INVALID_USERNAME_OR_PASSWORD, await Message(dialog));
            }
            // This form's login data holds only the key pair.
            Assert.Equal(new[] { "key", "secret" }, sent.Single());
        });

        [Fact]
        public void RefusedSavedTokenShowsTheDialogAndSigningInReplacesIt() => OnUiThread(async () =>
        {
            // The saved token has a wrong secret: Login tries it, is refused, and falls back to
            // the dialog.
            var picker = Picker(Token(secretKey: "wrong-secret"));
            var user = Answer(dialog =>
            {
                FillIn(dialog);
                Click(dialog, "ok");
            });
            await picker.Service.Login();
            await user;
            // The token from the dialog sign-in replaces the refused one.
            Assert.Equal(Token(), picker.RefreshToken);
        });

        [Fact]
        public void CreatorsGivePickersTheirNamesDescriptionsAndIconsFromTheResources()
        {
            var amazonS3 = Picker();
            // Name, short description and long description are checked together.
            Assert.Equal(new[] { "AMAZONS3", "Amazon S3", "Connect to an Amazon S3 account or compatible cloud storage." }, new[] { amazonS3.Name, amazonS3.ShortDesc, amazonS3.LongDesc });
            Assert.NotNull(amazonS3.Icon);
            var swiftStack = Picker(swiftStack: true);
            Assert.Equal(new[] { "SWIFTSTACK", "SwiftStack", "Connect to a SwiftStack account." }, new[] { swiftStack.Name, swiftStack.ShortDesc, swiftStack.LongDesc });
            Assert.NotNull(swiftStack.Icon);
        }
    }
}
