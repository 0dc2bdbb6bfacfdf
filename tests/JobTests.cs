/*
 * Each test makes a Device with its own temporary folder and free loopback port. It may change
 * Data before StartServer writes it out, and may register through the SOAP proxy. It then runs the
 * app once with typed commands and checks the printed screen, the app's SQLite database, or the
 * server's state.json and file store. Queue builds the shared commands from case entry to the
 * confirm dialog, and the using block's Dispose kills the server and deletes the folder.
 */
using System.IO;
using System.Linq;

using Newtonsoft.Json.Linq;
using Xunit;

namespace CSImageUpload.Tests
{
    /// <summary>One test a job of the app, each run as a user runs it: the app on the stand-in
    /// device, against the upload web service's replacement.</summary>
    public class JobTests
    {
        /// <summary>Case entry through the Gallery to the confirm dialog, with two images selected
        /// and the required officer name filled; the caller's commands follow.</summary>
        internal static string[] Queue(string sCaseID, params string[] oThen)
        {
            // The gallery must already hold at least two images so that items 0 and 1 exist. As
            // the gallery test shows, item 0 is the newest by write time. The run stops before
            // confirming so each caller picks the remaining fields and the button.
            return new[]
            {
                "type txtCaseID " + sCaseID, "tap btnLaunchGallery", "select Gallery_Photos 0", "select Gallery_Photos 1",
                "tap btnMakeSelection", "screen", "type 6 Bob",
            }.Concat(oThen).ToArray();
        }

        [Fact]
        public void Start_ShowsTheUnregisteredMainScreenAndCreatesTheDatabase()
        {
            // No StartServer: the port the constructor picked was released and nothing listens on
            // it, so registration must fail with the communication toast.
            using (var oDevice = new Device())
            {
                string sScreen = oDevice.Run("screen", "tap btnDeviceRegistration");

                Assert.Contains("lblPersonName \"DEVICE NEEDS TO BE REGISTERED\"", sScreen);
                Assert.Contains("lblUploadsPending (disabled) \"(No Uploads Pending)\"", sScreen);
                Assert.Contains("Toast: Communication failed during Registration", sScreen);
                // Db() creates SQLUpload, SQLFile and SQLOverrideWifiUploadIDs itself before the
                // query, so only the other six names show tables the app made.
                using (var oConn = oDevice.Db())
                {
                    var oTables = oConn.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
                    foreach (string sTable in new[] { "SQLUpload", "SQLFile", "SQLDeviceRegistration", "SQLConfigurationOptions", "SQLConfigurationFields", "SQLConfigurationFieldAttributes", "SQLConfigurationFieldListItems", "SQLOverrideWifiUploadIDs", "SQLApplicationUpdate" })
                        Assert.Contains(sTable, oTables);
                }
            }
        }

        [Fact]
        public void Registration_ApprovesAKnownUserAndShowsTheRegistration()
        {
            // Not registered in advance: the app's own dialog sends RegisterDevice. The server
            // approves only a data.json user whose password matches, and only then fills the
            // person and agency names the screen must show.
            using (var oDevice = new Device().StartServer())
            {
                string sScreen = oDevice.Run("tap btnDeviceRegistration", "screen", "type txtRegistration_Username jsmith",
                    "type txtRegistration_Password secret", "type txtRegistration_Email jsmith@example.org", "tap btnRegistration_OK", "wait 2", "screen");

                Assert.Contains("Spinner spnRegistration_Site (disabled) [*Headquarters]", sScreen);
                Assert.Contains("lblPersonName \"John Smith\"", sScreen);
                Assert.Contains("lblAgencyName \"Demo County Sheriff's Office\"", sScreen);
                Assert.Contains("btnLaunchGallery \"Select Images\"", sScreen);
                using (var oConn = oDevice.Db())
                    Assert.Equal(Constants.REG_STATUS_APPROVED, oConn.ExecuteScalar<int>("SELECT RegistrationStatus FROM SQLDeviceRegistration ORDER BY RegistrationID DESC LIMIT 1"));
            }
        }

        [Fact]
        public void CaseEntry_AValidCaseIdOpensTheGallery()
        {
            using (var oDevice = new Device().StartServer().Registered())
            {
                // The first tap, with no case number, must give the toast; only the second, after
                // typing one, opens the gallery.
                string sScreen = oDevice.Run("tap btnLaunchGallery", "type txtCaseID 26-1234", "tap btnLaunchGallery", "screen");

                Assert.Contains("Toast: Please enter Case Number", sScreen);
                Assert.Contains("Activity: CrimeScene Image Selection", sScreen);
                Assert.Contains("lblCaseID \"Case #: 26-1234\"", sScreen);
            }
        }

        [Fact]
        public void Gallery_ShowsAllowedImagesNewestFirstAndReturnsTheSelection()
        {
            using (var oDevice = new Device().StartServer().Registered())
            {
                // AddImage backdates each write time by the given days. The png is the newest file
                // but must still be left out, while the upper-case .JPG must be kept.
                oDevice.AddImage("old.jpg", "old", 3);
                oDevice.AddImage("new.JPG", "new", 1);
                oDevice.AddImage("skip.png", "png", 0);

                string sScreen = oDevice.Run("type txtCaseID 26-1234", "tap btnLaunchGallery", "screen", "tap btnMakeSelection",
                    "tap 4", "screen", "tap btnMakeSelection", "screen", "type 6 Bob", "tap btnConfirmOK");

                Assert.Contains("item 0: ImageView Gallery_GridItem_Thumb new.JPG", sScreen);
                Assert.Contains("item 1: ImageView Gallery_GridItem_Thumb old.jpg", sScreen);
                Assert.DoesNotContain("skip.png", sScreen);
                Assert.Contains("Toast: Please select at least one image to upload", sScreen);
                Assert.Contains("Toast: 2 items selected", sScreen);
                Assert.Contains("lblSelected \"2 images will upload to\"", sScreen);
                Assert.Contains("Toast: 2 images queued for upload", sScreen);
            }
        }

        [Fact]
        public void QueueUpload_WritesTheUploadItsFilesAndTheWifiOverride()
        {
            using (var oDevice = new Device())
            {
                // Options go into Data, which StartServer writes to data.json, so they must be
                // added before the server starts; two of them share the parameter CaseType.
                oDevice.Option("DisableWiFiByDefault", "Y");
                oDevice.Option("DisplayCaseTypeOnMainActivity", "Y");
                oDevice.Option("CaseType", "Assault");
                oDevice.Option("CaseType", "Burglary");
                oDevice.StartServer().Registered();
                string sOld = oDevice.AddImage("old.jpg", "old", 3);
                string sNew = oDevice.AddImage("new.jpg", "new", 1);

                // Compared with the upload test, which leaves Location=Scene, the extra select is
                // expected to give Location=Lab. The expected CaseType is Burglary, the second
                // CaseType option.
                string sScreen = oDevice.Run(new[] { "screen", "select 10 1" }.Concat(Queue("26-1234", "select 9 1", "tap btnConfirmOK")).ToArray());

                Assert.Contains("Toast: 2 images queued for upload", sScreen);
                using (var oConn = oDevice.Db())
                {
                    SQLUpload oUpload = oConn.Table<SQLUpload>().Single();
                    Assert.Equal(new object[] { "26-1234", "Burglary", "jsmith", 2, "Officer=Bob+Location=Lab" },
                                 new object[] { oUpload.CaseID, oUpload.CaseType, oUpload.UserName, oUpload.ImageCount, oUpload.AdditionalFields });
                    // The newer image comes first in the gallery, so new.jpg is expected as FileID
                    // 1.
                    Assert.Equal(new[] { sNew, sOld }, oConn.Table<SQLFile>().OrderBy(f => f.FileID).ToList().Select(f => f.FilePath));
                    Assert.Equal(oUpload.UploadID, oConn.Table<SQLOverrideWifiUploadIDs>().Single().UploadID);
                }
            }
        }

        [Fact]
        public void Upload_SendsQueuedImagesUntilComplete()
        {
            // Device.Network defaults to wifi; wait 4 gives the sends and checks time to finish
            // before quit.
            using (var oDevice = new Device().StartServer().Registered())
            {
                string sOld = oDevice.AddImage("old.jpg", "old image bytes", 3);
                string sNew = oDevice.AddImage("new.jpg", "new image bytes", 1);

                oDevice.Run(Queue("26-1234", "tap btnConfirmOK", "wait 4"));

                using (var oConn = oDevice.Db())
                {
                    SQLUpload oUpload = oConn.Table<SQLUpload>().Single();
                    Assert.Equal(Constants.UPLOAD_STATUS_COMPLETE, oUpload.UploadStatus);
                    // Device.Md5 gives upper-case hex without dashes, the same form the server's
                    // VerifyFile compares against.
                    Assert.All(oConn.Table<SQLFile>().ToList(), f => Assert.Equal(new object[] { Constants.FILE_STATUS_VERIFIED, Device.Md5(f.FilePath) }, new object[] { f.FileStatus, f.FileHash }));
                    // The store is fresh, so the server numbers this upload 1 (its upload count
                    // plus one) and keeps each file as FileID_name under files/ServerUploadID.
                    string sFolder = Path.Combine(oDevice.Store, "files", oUpload.ServerUploadID.ToString());
                    Assert.Equal("new image bytes", File.ReadAllText(Path.Combine(sFolder, "1_new.jpg")));
                    Assert.Equal("old image bytes", File.ReadAllText(Path.Combine(sFolder, "2_old.jpg")));
                }
                // The server saves state.json after each change, so the file can be read while it
                // runs; uploads[0] is the only upload, and it reaches QUEUED_FOR_IMPORT only once
                // the verified files reach the image count.
                JObject oServerUpload = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(oDevice.Store, "state.json")))["uploads"][0];
                Assert.Equal("QUEUED_FOR_IMPORT", (string)oServerUpload["status"]);
                Assert.Equal("Officer=Bob+Location=Scene", (string)oServerUpload["additionalfields"]);
            }
        }

        [Fact]
        public void ViewUploads_ListsTheUploadsNewestFirst()
        {
            using (var oDevice = new Device().StartServer().Registered())
            {
                // Upload() writes rows straight into the app's database with a fixed case and
                // insert time; the paths need not exist, since only the list is checked. The later
                // upload must be listed first.
                oDevice.Upload(Constants.UPLOAD_STATUS_COMPLETE, "a.jpg", "b.jpg");
                oDevice.Upload(Constants.UPLOAD_STATUS_FAILED_MISSINGFILES, "c.jpg");

                string sScreen = oDevice.Run("tap lblViewUploads", "screen");

                Assert.Contains("Activity: Upload Status", sScreen);
                Assert.Contains("  2 TextView \"Case Number: 26-100  2026-01-01 10:00:00  1 images  Failed - Missing Files\"", sScreen);
                Assert.Contains("  3 TextView \"Case Number: 26-100  2026-01-01 10:00:00  2 images  Complete\"", sScreen);
            }
        }

        [Fact]
        public void Update_DownloadsTheNewerVersionAndHandsItToTheInstaller()
        {
            using (var oDevice = new Device())
            {
                // The version is changed before StartServer writes Data; no registration is
                // needed, since the alert comes on start.
                oDevice.Data["versions"]["Android.CSImageUpload"]["currentversion"] = 3;
                oDevice.StartServer();

                string sScreen = oDevice.Run("screen", "tap button1", "wait 3");

                Assert.Contains("Alert: Update Available: A newer version of the app is available.", sScreen);
                Assert.Contains("Button button2 \"Later\"", sScreen);
                // ServePackage reads the package from data.json's folder, where StartServer copied
                // update.apk; the download saved here must match that copy.
                string sPackage = Path.Combine(oDevice.Root, "sdcard", "Download", "Android.CSImageUpload.apk");
                Assert.Contains("Package installer: installing " + sPackage, sScreen);
                Assert.Equal(File.ReadAllText(Path.Combine(oDevice.Root, "update.apk")), File.ReadAllText(sPackage));
                Assert.Contains("App closed", sScreen);
            }
        }

        [Fact]
        public void DisabledDevice_GetsTheAlertAndALockedScreen()
        {
            // The initializer sets DeviceID before StartServer and Run, so the app reports
            // lost-device-01; the expected text is the msg of that device's disableddevices entry.
            using (var oDevice = new Device { DeviceID = "lost-device-01" }.StartServer())
            {
                string sScreen = oDevice.Run("back", "back", "screen");

                Assert.Contains("Alert: Device Disabled: This device was reported lost.", sScreen);
                Assert.Contains("lblErrorMsg \"This device was reported lost.\"", sScreen);
                Assert.Contains("btnDeviceRegistration (disabled)", sScreen);
                Assert.Contains("txtCaseID (disabled)", sScreen);
            }
        }
    }
}
