/*
 * Exercises the app's rules through a scripted Device. Each test sets options or server data,
 * starts the server, and often marks the device registered. It then runs a list of text commands
 * and checks the returned screen text, the service's records, the local SQLite tables or the
 * server's stored files. Option calls and Data edits always come before StartServer. Each test
 * builds and disposes its own Device, so the tests share only the static register-dialog prefix
 * and the command list from JobTests.Queue.
 */
using System.IO;
using System.Linq;

using Newtonsoft.Json.Linq;
using Xunit;

namespace CSImageUpload.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Opens the registration dialog and dumps the screen; tests prepend it to dialog input,
        /// and concatenating it again reopens the dialog for a second attempt.
        /// </summary>
        static readonly string[] s_oRegisterDialog = { "tap btnDeviceRegistration", "screen" };

        [Fact]
        public void Registration_RequiresAllFieldsAndAValidEmail()
        {
            using (var oDevice = new Device().StartServer())
            {
                // The first OK has only a username, so the all-fields toast appears. The second OK
                // has every field but a malformed email, so the invalid-email toast appears.
                string sScreen = oDevice.Run(s_oRegisterDialog.Concat(new[] { "type txtRegistration_Username jsmith", "tap btnRegistration_OK",
                    "type txtRegistration_Password secret", "type txtRegistration_Email not-an-address", "tap btnRegistration_OK", "screen" }).ToArray());

                Assert.Contains("Toast: All fields are required for Registration", sScreen);
                // Carriage returns are stripped so the multi-line expectation holds on either line
                // ending; the match shows the dialog is still up right after the email toast.
                Assert.Contains("Toast: Email Address entered is invalid\n> screen\n[Device Registration]", sScreen.Replace("\r", ""));
                // After both rejected attempts the server still reports this device as
                // unregistered.
                Assert.Contains("\"status\":\"UNREGISTERED\"", oDevice.Service.GetRegistrationInfo(oDevice.DeviceID));
            }
        }

        [Fact]
        public void Registration_AWrongPasswordIsRejectedAndAnUnknownUserWaits()
        {
            using (var oDevice = new Device().StartServer())
            {
                // jsmith with a wrong password: after the wait, back dismisses the rejection alert
                // and the main screen shows the rejected status.
                string[] oWrongPassword = { "type txtRegistration_Username jsmith", "type txtRegistration_Password guess", "type txtRegistration_Email j@example.org", "tap btnRegistration_OK", "wait 2", "back", "screen" };
                // An unknown username leaves the registration pending; tapping the registration
                // button again then gives the cannot-be-updated toast.
                string[] oUnknownUser = { "type txtRegistration_Username newuser", "type txtRegistration_Password pw", "type txtRegistration_Email n@example.org", "tap btnRegistration_OK", "wait 2", "screen", "tap btnDeviceRegistration" };

                // The dialog prefix is repeated between the two attempts because the first attempt
                // ends on the main screen.
                string sScreen = oDevice.Run(s_oRegisterDialog.Concat(oWrongPassword).Concat(s_oRegisterDialog).Concat(oUnknownUser).ToArray());

                Assert.Contains("Alert: Registration  Rejected: The password for jsmith is not correct", sScreen);
                Assert.Contains("lblPersonName \"DEVICE REGISTRATION REJECTED\"", sScreen);
                Assert.Contains("lblErrorMsg \"Registration Pending\"", sScreen);
                Assert.Contains("Toast: Registration is currently PENDING and cannot be updated", sScreen);
            }
        }

        [Fact]
        public void Registration_PullsAnApprovedServerRegistrationWithoutTheDialog()
        {
            using (var oDevice = new Device())
            {
                // With this option on, tapping the registration button is expected to fetch the
                // server's registration instead of opening the dialog.
                oDevice.Option("PullServerRegistration", "true");
                oDevice.StartServer().Registered();
                // The first screen is taken with no network and still shows that the device needs
                // registering; the wifi command comes before the tap.
                oDevice.Network = "none";

                string sScreen = oDevice.Run("screen", "network wifi", "tap btnDeviceRegistration", "wait 2", "screen");

                Assert.Contains("lblPersonName \"DEVICE NEEDS TO BE REGISTERED\"", sScreen);
                Assert.DoesNotContain("Dialog: Device Registration", sScreen);
                Assert.Contains("lblPersonName \"John Smith\"", sScreen);
            }
        }

        [Fact]
        public void Registration_ReportsAFailedSiteCodeRequestAfterAnUnsuccessfulPull()
        {
            using (var oDevice = new Device())
            {
                oDevice.Option("PullServerRegistration", "true");
                // Without the sites entry in the server data, the test expects the pull to fail
                // and the follow-up communication to fail too, with no dialog shown.
                oDevice.Data.Remove("sites");
                oDevice.StartServer();

                string sScreen = oDevice.Run("tap btnDeviceRegistration");

                Assert.Contains("Toast: Attempt to pull registration from server was unsuccessful", sScreen);
                Assert.Contains("Toast: Communication failed during Registration", sScreen);
                Assert.DoesNotContain("Dialog: Device Registration", sScreen);
            }
        }

        [Fact]
        public void CaseEntry_ChecksLengthPatternAndTheSecondEntry()
        {
            using (var oDevice = new Device())
            {
                oDevice.Option("DuplicateCaseIdEntry", "Y");
                oDevice.Option("DisplayCaseTypeOnMainActivity", "Y");
                oDevice.StartServer().Registered();

                // 26-1 has 4 characters, under the minimum of 6, and 26-12345678 has 11, over the
                // maximum of 10. ABCDEFG has a valid length of 7 but fails the pattern. 26-1234
                // passes but still needs the confirm field; 26-9999 does not match it, and
                // re-entering 26-1234 opens the gallery activity.
                string sScreen = oDevice.Run("screen", "type txtCaseID 26-1", "tap btnLaunchGallery", "type txtCaseID 26-12345678", "tap btnLaunchGallery",
                    "type txtCaseID ABCDEFG", "tap btnLaunchGallery", "type txtCaseID 26-1234", "tap btnLaunchGallery",
                    "type txtCaseIDConfirm 26-9999", "tap btnLaunchGallery", "type txtCaseIDConfirm 26-1234", "tap btnLaunchGallery");

                // With DuplicateCaseIdEntry on, the confirm field follows the case field directly
                // in the screen dump.
                Assert.Contains("EditText txtCaseID hint \"Case Number <required>\"\n 10 EditText txtCaseIDConfirm hint \"Verify Case Number <required>\"", sScreen.Replace("\r", ""));
                Assert.Contains("Toast: Minimum length for Case # is 6", sScreen);
                Assert.Contains("Toast: Maximum length for Case # is 10", sScreen);
                Assert.Contains("Toast: Improperly formatted Case Number", sScreen);
                Assert.Contains("Toast: Case # must be re-entered to continue", sScreen);
                Assert.Contains("Toast: The Case # values entered no not match", sScreen);
                Assert.Contains("Activity: CrimeScene Image Selection", sScreen);
            }
        }

        [Fact]
        public void Gallery_ConfirmChecksRequiredAndLengthBeforeReturning()
        {
            using (var oDevice = new Device())
            {
                ((JArray)oDevice.Data["configurationfields"]).Add(new JObject { ["sortindex"] = 4, ["columnname"] = "Unit", ["prompt"] = "Unit", ["datatype"] = "list", ["minlength"] = 0, ["maxlength"] = 0 });
                // The list field added above has no entries and shows as an empty Spinner on the
                // confirm screen.
                oDevice.StartServer().Registered();
                oDevice.AddImage("one.jpg", "one", 1);

                // Fields 6 and 7 are Officer Name and Badge Number. Badge 12 alone gives the
                // required-fields toast. Officer B (1 character, minimum 2) with badge 1234567 (7
                // characters, maximum 6) gives the length toast. Bob and 12 pass and queue the one
                // selected image.
                string sScreen = oDevice.Run("type txtCaseID 26-1234", "tap btnLaunchGallery", "select Gallery_Photos 0", "tap btnMakeSelection", "screen",
                    "type 7 12", "tap btnConfirmOK", "type 6 B", "type 7 1234567", "tap btnConfirmOK", "type 6 Bob", "type 7 12", "tap btnConfirmOK");

                Assert.Contains("lblSelected \"Selected image will upload to\"", sScreen);
                Assert.Contains("Spinner []", sScreen);
                Assert.Contains("Toast: Enter required fields before uploading", sScreen);
                Assert.Contains("Toast: Officer Name (min length: 2), Badge Number (max length: 6)", sScreen);
                Assert.Contains("Toast: 1 images queued for upload", sScreen);
                // AdditionalFields joins name=value pairs with '+'; Location=Scene is present
                // although the script never typed a location.
                using (var oConn = oDevice.Db())
                    Assert.Equal("Officer=Bob+Badge=12+Location=Scene", oConn.Table<SQLUpload>().Single().AdditionalFields);
            }
        }

        [Fact]
        public void QueueUpload_NumbersOnFromTheLastUploadTheServerHasSeen()
        {
            using (var oDevice = new Device().StartServer().Registered())
            {
                // The server now holds upload 5 for this device, so the next locally queued upload
                // is expected to take ID 6.
                oDevice.Service.QueueUpload(oDevice.DeviceID, 5, "26-1", "", "jsmith", "", "2026-01-01 10:00:00", 1, "");
                oDevice.AddImage("one.jpg", "one", 1);
                oDevice.AddImage("two.jpg", "two", 2);

                // JobTests.Queue supplies the commands that enter case 26-1234 and select images;
                // the extra tap confirms the queue.
                oDevice.Run(JobTests.Queue("26-1234", "tap btnConfirmOK"));

                using (var oConn = oDevice.Db())
                    Assert.Equal(6, oConn.Table<SQLUpload>().Single().UploadID);
            }
        }

        [Fact]
        public void Upload_GoesOverWifiOrAnOverrideAndNotWithoutNetwork()
        {
            using (var oDevice = new Device().StartServer().Registered())
            {
                using (var oConn = oDevice.Db())
                {
                    // The registration table is created and filled directly with an approved row
                    // for jsmith.
                    oConn.CreateTable<SQLDeviceRegistration>();
                    oConn.Insert(new SQLDeviceRegistration { DeviceID = oDevice.DeviceID, Username = "jsmith", RegistrationStatus = Constants.REG_STATUS_APPROVED });
                }
                oDevice.Upload(Constants.UPLOAD_STATUS_QUEUED_LOCAL, oDevice.AddImage("wifi.jpg", "wifi", 1));
                // This second upload's ID is put in SQLOverrideWifiUploadIDs below, while the
                // first upload gets no override.
                int iOverride = oDevice.Upload(Constants.UPLOAD_STATUS_QUEUED_LOCAL, oDevice.AddImage("any.jpg", "any", 1));
                using (var oConn = oDevice.Db())
                    oConn.Insert(new SQLOverrideWifiUploadIDs { UploadID = iOverride });
                oDevice.Network = "none";
                string[] oViewUploads = { "tap lblViewUploads", "screen", "back" };

                // Splitting on the Upload Status header into at most 4 parts leaves part 0 before
                // the first view. Parts 1 to 3 are the views taken with no network, on mobile
                // after 11 seconds, and on wifi after 11 seconds.
                string[] oScreens = oDevice.Run(new[] { "wait 2" }.Concat(oViewUploads).Concat(new[] { "network mobile", "wait 11" }).Concat(oViewUploads)
                    .Concat(new[] { "network wifi", "wait 11" }).Concat(oViewUploads).ToArray()).Split(new[] { "[Upload Status]" }, 4, System.StringSplitOptions.None);

                // Counts the lines in one view whose text ends with the given status after the
                // image count.
                System.Func<int, string, int> Count = (i, sStatus) => oScreens[i].Split('\n').Count(l => l.Contains("images  " + sStatus + "\""));
                // With no network both uploads stay queued, on mobile only the override upload
                // completes, and on wifi both are complete.
                Assert.Equal(new[] { 2, 0, 1, 1, 0, 2 }, new[] { Count(1, "Queued"), Count(1, "Complete"), Count(2, "Queued"), Count(2, "Complete"), Count(3, "Queued"), Count(3, "Complete") });
                // On the mobile view, row 2 is the completed upload for case 26-100.
                Assert.Contains("  2 TextView \"Case Number: 26-100  2026-01-01 10:00:00  1 images  Complete\"", oScreens[2]);
            }
        }

        [Fact]
        public void Upload_FailsAnUploadWithAMissingFile()
        {
            using (var oDevice = new Device().StartServer().Registered())
            {
                // One queued upload with two files: one image that exists and one path under
                // Pictures that was never created.
                oDevice.Upload(Constants.UPLOAD_STATUS_QUEUED_LOCAL, oDevice.AddImage("here.jpg", "here", 1), Path.Combine(oDevice.Pictures, "gone.jpg"));

                oDevice.Run("wait 2");

                using (var oConn = oDevice.Db())
                {
                    Assert.Equal(Constants.UPLOAD_STATUS_FAILED_MISSINGFILES, oConn.Table<SQLUpload>().Single().UploadStatus);
                    // Only the absent file is marked missing; the present one keeps its local
                    // queued status, while the upload as a whole is failed.
                    Assert.Equal(new[] { Constants.FILE_STATUS_QUEUED_LOCAL, Constants.FILE_STATUS_MISSING }, oConn.Table<SQLFile>().OrderBy(f => f.FileID).ToList().Select(f => f.FileStatus));
                }
                // The server's state.json lists no uploads, showing that nothing reached the
                // server.
                Assert.Empty(JObject.Parse(File.ReadAllText(Path.Combine(oDevice.Store, "state.json")))["uploads"]);
            }
        }

        [Fact]
        public void Upload_SendsAFileAgainWhenTheServerHashDiffers()
        {
            using (var oDevice = new Device().StartServer().Registered())
            {
                string sImage = oDevice.AddImage("img.jpg", "the real bytes", 1);
                string sQueued = oDevice.Service.QueueUpload(oDevice.DeviceID, 1, "26-100", "", "jsmith", "", "2026-01-01 10:00:00", 1, "");
                int iServerUploadID = (int)JArray.Parse(sQueued)[0]["queueupload"][0]["serveruploadid"];
                // The server stores different bytes for file 1 under this server upload ID.
                oDevice.Service.UploadFile(oDevice.DeviceID, iServerUploadID, 1, "img.jpg", System.Text.Encoding.UTF8.GetBytes("damaged in transit"));
                int iUploadID = oDevice.Upload(Constants.UPLOAD_STATUS_UPLOADED, sImage);
                using (var oConn = oDevice.Db())
                {
                    oConn.Execute("UPDATE SQLUpload SET ServerUploadID = ? WHERE UploadID = ?", iServerUploadID, iUploadID);
                    // The local rows claim the file was uploaded with the MD5 of the real image,
                    // which does not match the bytes on the server. After the wait the upload is
                    // expected to complete, with the real bytes stored as 1_img.jpg.
                    oConn.Execute("UPDATE SQLFile SET FileStatus = ?, FileHash = ?", Constants.FILE_STATUS_UPLOADED, Device.Md5(sImage));
                }

                oDevice.Run("wait 13");

                using (var oConn = oDevice.Db())
                    Assert.Equal(Constants.UPLOAD_STATUS_COMPLETE, oConn.Table<SQLUpload>().Single().UploadStatus);
                Assert.Equal("the real bytes", File.ReadAllText(Path.Combine(oDevice.Store, "files", iServerUploadID.ToString(), "1_img.jpg")));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task MainScreen_HoldsNoDatabaseHandleBetweenRefreshes()
        {
            using (var oDevice = new Device().StartServer().Registered())
            {
                // An 8-second wait runs in the background while the handle count is sampled at 7
                // seconds, between refreshes; awaiting afterwards lets the run end before Dispose.
                var oRun = System.Threading.Tasks.Task.Run(() => oDevice.Run("wait 8"));
                await System.Threading.Tasks.Task.Delay(7000);

                Assert.Equal(0, oDevice.DatabaseHandles());
                await oRun;
            }
        }

        [Fact]
        public void Update_ARequiredUpdateOffersNoLaterAndLocksTheScreen()
        {
            using (var oDevice = new Device())
            {
                // Setting the current and required versions both to 3 makes the update mandatory.
                // The dialog then offers only an Update button, and after back the main screen
                // stays locked with the gallery button disabled.
                oDevice.Data["versions"]["Android.CSImageUpload"]["currentversion"] = 3;
                oDevice.Data["versions"]["Android.CSImageUpload"]["requiredversion"] = 3;
                oDevice.StartServer().Registered();

                string sScreen = oDevice.Run("screen", "back", "screen");

                Assert.Contains("Button button1 \"Update\"", sScreen);
                Assert.DoesNotContain("button2", sScreen);
                Assert.Contains("lblErrorMsg \"Software Update Required\"", sScreen);
                Assert.Contains("btnLaunchGallery (disabled)", sScreen);
            }
        }
    }
}
