using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Android.Views;
using Android.Graphics;
using Android.Database;
using Android.Provider;
using Android.Net;          // Connection State

using SQLite;
using Newtonsoft.Json.Linq;

using CSImageUpload.CSImageUploadWS;

namespace CSImageUpload
{
    /// <summary>
    /// Makes this activity the launcher entry point, locks it to portrait and gives it an explicit
    /// Java class name, so Android refers to it by that fixed name.
    /// </summary>
    [Activity(Label = "@string/ApplicationName", MainLauncher = true, Icon = "@drawable/ic_dcsicon", Name = "com.calnenex.droid.CSImageUpload", ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : Activity
    {

        /// <summary>
        /// Base address of the web service; LaunchUpload passes the same value to the upload
        /// service, so both use one endpoint.
        /// </summary>
        private string                                  m_sWebServiceURL = Constants.URL_UPLOAD;
        /// <summary>
        /// Built in OnCreate. Every connection in this class, and every child activity or service
        /// started from here, receives this exact string, suffix included.
        /// </summary>
        private string                                  m_sDBPath = "";
        private string                                  m_sDeviceID = "";
        private string                                  m_sSite = "";
        private string                                  m_sAgencyName = "";
        private string                                  m_sPersonName = "";
        private string                                  m_sUsername = "";
        private string                                  m_sPassword = "";
        private string                                  m_sEmail = "";
        /// <summary>
        /// Captured from the text box each time the gallery button is clicked; QueueUpload later
        /// stores it on the upload row.
        /// </summary>
        private string                                  m_sCaseID = "";
        /// <summary>
        /// Read only when duplicate case ID entry is configured, and compared exactly with
        /// m_sCaseID.
        /// </summary>
        private string                                  m_sCaseIDConfirm = "";
        private string                                  m_sCaseType = "";
        /// <summary>
        /// Text of the most recent failure shown to the user. ParseResponse and the catch blocks
        /// write it, and later toasts and alerts read it, so a message can outlast the call that
        /// set it.
        /// </summary>
        private string                                  m_sLastError = "";
        /// <summary>
        /// Cleared at the start of every ParseResponse call and set only when verification reports
        /// the device disabled; SetMainControls shows it instead of the default disabled text.
        /// </summary>
        private string                                  m_sDeviceMsg = "";
        /// <summary>
        /// Default label until a CaseIdLabel option arrives; it is used in hints and toasts and is
        /// passed to Gallery and UploadStatus.
        /// </summary>
        private string                                  m_sCaseID_LABEL = "Case Id";
        /// <summary>
        /// An empty pattern means the gallery button does no format check.
        /// </summary>
        private string                                  m_sCaseID_RegEx = "";
        private string                                  m_sCaseType_LABEL = "Case Type";
        /// <summary>
        /// Server message kept with each registration row written here; the disabled alert appends
        /// it to its text.
        /// </summary>
        private string                                  m_sRegistrationMsg = "";

        /// <summary>
        /// Default title and message for the update dialog; a successful version check replaces
        /// both with the server's text.
        /// </summary>
        private string                                  m_sAppUpdateTitle = "Update Required";
        private string                                  m_sAppUpdateMessage = "A software update is required to continue using this application.  Please make sure your network is connected and restart the app to download and install the latest version.";
        private string                                  m_sAppUpdateURL = "";
        /// <summary>
        /// Destination of the downloaded APK, set only when the update dialog is prepared.
        /// </summary>
        private string                                  m_sLocalInstallPath = "";

        /// <summary>
        /// Current registration state, written by ParseResponse, GetRegistrationInfo,
        /// RegisterDevice and VerifyDevice, partly from pool threads. SetMainControls and
        /// SetConnectivityFeedback read it to choose what to show.
        /// </summary>
        private int                                     m_iDeviceRegistrationStatus;
        /// <summary>
        /// Floor for the next local UploadID, taken from the LastLocalUploadID option.
        /// </summary>
        private int                                     m_iLastLocalUploadID;
        /// <summary>
        /// Starts at 0, so without a configured minimum only the empty check applies.
        /// </summary>
        private int                                     m_iCaseID_MinLength;
        /// <summary>
        /// Zero means no maximum, because the gallery button skips the upper check when this is 0.
        /// </summary>
        private int                                     m_iCaseID_MaxLength;
        /// <summary>
        /// Both version fields start at the built-in version, so with no stored or server data
        /// neither the available flag nor the required flag becomes true.
        /// </summary>
        private int                                     m_iAppUpdateVersion = Constants.APPLICATION_VERSION;
        private int                                     m_iAppUpdateVersionRequired = Constants.APPLICATION_VERSION;

        /// <summary>
        /// Set from the PullServerRegistration option; lets an unregistered device adopt a
        /// registration the server already holds.
        /// </summary>
        private bool                                    m_bPullServerRegistration;
        private bool                                    m_bDuplicateCaseIdEntry;
        /// <summary>
        /// True unless the DisableWiFiByDefault option says otherwise; when false, QueueUpload
        /// lists each new upload in SQLOverrideWifiUploadIDs.
        /// </summary>
        private bool                                    m_bUseWifiByDefaultForUpload = true;
        private bool                                    m_bDisplayCaseTypeOnMainActivity;
        /// <summary>
        /// Required locks every input in SetMainControls. Available makes InitApplication offer the
        /// update dialog.
        /// </summary>
        private bool                                    m_bAppUpdateRequired;
        private bool                                    m_bAppUpdateAvailable;

        private LinearLayout                            llMainActivity;
        private LinearLayout                            llCaseType;

        private TextView                                lblPersonName;
        private TextView                                lblAgencyName;
        private TextView                                lblEmail;
        private TextView                                lblConnectivity;
        private TextView                                lblViewUploads;
        private TextView                                lblUploadsPending;
        private TextView                                lblErrorMsg;
        private EditText                                txtCaseID;
        /// <summary>
        /// The confirm box and case-type label are created in code rather than found in the layout,
        /// so they exist even when configuration never places them on screen.
        /// </summary>
        private EditText                                txtCaseIDConfirm;
        private TextView                                lblCaseType;

        /// <summary>
        /// Created in code like the two views above. Its adapter is built from m_oCaseTypeList, so
        /// a selected position indexes that list directly.
        /// </summary>
        private Spinner                                 spnCaseType;

        private Button                                  btnLaunchGallery;
        private Button                                  btnDeviceRegistration;

        private ProgressBar                             prgWorking;

        /// <summary>
        /// Image paths returned by Gallery; their order gives the FileID numbering in QueueUpload.
        /// </summary>
        private IList<string>                           m_oImgUploadList;
        /// <summary>
        /// Parameter and value lists filled by ParseResponse and paired by index when stored.
        /// </summary>
        private List<string>                            m_oParameterList;
        private List<string>                            m_oValueList;
        /// <summary>
        /// Parallel site lists: the spinner shows the literal, and the registration OK button reads
        /// the code at the same position.
        /// </summary>
        private List<string>                            m_oSiteCodeList;
        private List<string>                            m_oSiteLiteralList;
        /// <summary>
        /// Values from AllowedFileType rows, handed to Gallery as the permitted extensions.
        /// </summary>
        private List<string>                            m_oValidFileExtensions;
        /// <summary>
        /// Values from CaseType rows, in table order; they feed the main-screen spinner.
        /// </summary>
        private List<string>                            m_oCaseTypeList;

        /// <summary>
        /// Built by ParseResponse from the configuration-fields reply and written to the three
        /// field tables.
        /// </summary>
        private List<AdditionalField>                   m_oAdditionalFields;

        /// <summary>
        /// Field names and values returned by Gallery, paired by index when QueueUpload builds the
        /// additional-fields string.
        /// </summary>
        private IList<string>                           m_oAdditionalFieldNames;
        private IList<string>                           m_oAdditionalFieldValues;

        private Intent                                  m_oServiceIntent;
        private Intent                                  m_oUpdateIntent;

        /// <summary>
        /// Index equals the power of 1024 chosen by SizeSuffix: 0 is bytes, 1 is KB, and so on.
        /// </summary>
        static readonly string[]                        SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// One proxy instance shared by UI-thread calls and pool-thread work items; its timeout is
        /// set in OnCreate.
        /// </summary>
        private CSImageUpload.CSImageUploadWS.UploadService     m_oWebSvc;
        /// <summary>
        /// Kept in a field so the timer stays referenced and keeps firing for the life of the
        /// activity.
        /// </summary>
        private System.Threading.Timer          m_tRefreshScreen;

        //----------------------------------------------------------------------
        // OnCreate
        //
        // Set view and set variables.
        //
        // Return: None
        //----------------------------------------------------------------------
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.OnCreate");

            // Timeout is in milliseconds, so every web service call here gives up after five
            // seconds; several of these calls run on the UI thread.
            m_oWebSvc = new CSImageUpload.CSImageUploadWS.UploadService();
            m_oWebSvc.Url = m_sWebServiceURL;
            m_oWebSvc.Timeout = 5000;

            // Set our view from the "Main" layout resource
            SetContentView(Resource.Layout.Main);

            // Get the controls from the layout resource
            llMainActivity = FindViewById<LinearLayout>(Resource.Id.llMainActivity);
            llCaseType = FindViewById<LinearLayout>(Resource.Id.llCaseTypeMain);

            lblPersonName = FindViewById<TextView>(Resource.Id.lblPersonName);
            lblAgencyName = FindViewById<TextView>(Resource.Id.lblAgencyName);
            lblEmail = FindViewById<TextView>(Resource.Id.lblEmail);
            lblConnectivity = FindViewById<TextView>(Resource.Id.lblConnectivity);
            lblViewUploads = FindViewById<TextView>(Resource.Id.lblViewUploads);
            lblUploadsPending = FindViewById<TextView>(Resource.Id.lblUploadsPending);

            txtCaseID = FindViewById<EditText>(Resource.Id.txtCaseID);
            // These three views always exist, so SetMainControls can enable or disable them even
            // when InitApplication never adds them to the screen.
            txtCaseIDConfirm = new EditText(this);
            lblCaseType = new TextView(this);

            spnCaseType = new Spinner( this );

            btnLaunchGallery = FindViewById<Button>(Resource.Id.btnLaunchGallery);
            btnDeviceRegistration = FindViewById<Button>(Resource.Id.btnDeviceRegistration);

            lblErrorMsg = FindViewById<TextView>(Resource.Id.lblErrorMsg);

            prgWorking = FindViewById<ProgressBar>(Resource.Id.prgWorking);
            // The progress bar stays hidden until SetProgressBar shows it during registration or
            // download.
            prgWorking.Visibility = ViewStates.Invisible;

            //
            // InitApplication
            //
            m_sDeviceID = Settings.Secure.GetString(ContentResolver, Settings.Secure.AndroidId);
            m_sDBPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            m_sDBPath = System.IO.Path.Combine( m_sDBPath, "CSImageUpload.db" );
            m_sDBPath += ";PRAGMA journal_mode=WAL";

        SQLiteConnection AGLConn;

        // CreateTable adds any table that does not exist yet and leaves existing rows in place, so
        // all nine tables are present before anything below queries them.
        AGLConn = new SQLiteConnection(m_sDBPath, true);
            AGLConn.CreateTable<SQLUpload>();
            AGLConn.CreateTable<SQLFile>();
            AGLConn.CreateTable<SQLDeviceRegistration>();
            AGLConn.CreateTable<SQLConfigurationOptions>();
            AGLConn.CreateTable<SQLConfigurationFields>();
            AGLConn.CreateTable<SQLConfigurationFieldAttributes>();
            AGLConn.CreateTable<SQLConfigurationFieldListItems>();
            AGLConn.CreateTable<SQLOverrideWifiUploadIDs>();
            AGLConn.CreateTable<SQLApplicationUpdate>();
            AGLConn.Close();

            // The registration button handler also uses this local, because its lambda captures
            // it.
            int iRet = 0;

            using (var conn = new SQLiteConnection(m_sDBPath, true))
            {
                // Loads the update decision saved by the previous run. The table is emptied before
                // every insert, so it holds at most one row and each scalar query reads that row.
                var cmd = conn.CreateCommand("SELECT COUNT(*) FROM SQLApplicationUpdate");
                if ( cmd.ExecuteScalar<int>() >= 1 )
                {
                    cmd = conn.CreateCommand("SELECT UpdateRequired FROM SQLApplicationUpdate");
                    m_bAppUpdateRequired = cmd.ExecuteScalar<bool>();

                    cmd = conn.CreateCommand("SELECT CurrentVersion FROM SQLApplicationUpdate");
                    m_iAppUpdateVersion = cmd.ExecuteScalar<int>();

                    cmd = conn.CreateCommand("SELECT UpdateURL FROM SQLApplicationUpdate");
                    m_sAppUpdateURL = cmd.ExecuteScalar<string>();

                    // A stored required update is copied into the required version. An offline
                    // start, where the version check fails, therefore still compares it with the
                    // built-in version: built-in 10 with a stored required row for 11 keeps
                    // m_bAppUpdateRequired true.
                    if ( m_bAppUpdateRequired )
                        m_iAppUpdateVersionRequired = m_iAppUpdateVersion;
               
                }
                else
                {
                    // With no stored row, the app assumes it is current and no update is required.
                    m_bAppUpdateRequired = false;
                    m_iAppUpdateVersion = Constants.APPLICATION_VERSION;
                }
            }

            // If the launch intent carries any extras, they are taken as update information from
            // whoever started this activity, and the server version check is skipped.
            var extras = Intent;

            if ( extras.Extras != null )
            {
                // The flag and version fall back to the stored values when an extra is missing,
                // but the URL becomes null if absent. Only the available flag is recomputed here;
                // the required flag is used as given.
                m_bAppUpdateRequired = extras.GetBooleanExtra( Constants.APP_UPDATE_REQUIRED, m_bAppUpdateRequired );
                m_iAppUpdateVersion = extras.GetIntExtra( Constants.APP_UPDATE_VERSION, m_iAppUpdateVersion );
                m_sAppUpdateURL = extras.GetStringExtra( Constants.APP_UPDATE_URL );
                m_bAppUpdateAvailable = ( m_iAppUpdateVersion > Constants.APPLICATION_VERSION ? true : false );
            }
            else
            {
                //
                // Check for version update
                //
                try
                {
                    Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.OnCreate - VersionCheck");

                    // A good reply goes through ParseResponse, which overwrites the current
                    // version, required version, URL, title and message fields. On an error
                    // section or an exception, those fields keep their stored or default values.
                    string sResponse = m_oWebSvc.VersionCheck( Constants.APPLICATION_NAME, Constants.APPLICATION_VERSION, m_sDeviceID );
                    iRet = ParseResponse( Constants.WS_RESPONSE_TYPE_VersionCheck, sResponse );
                }
                catch ( System.Net.WebException e )
                {
                    Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.OnCreate.VersionCheck - WebException: {0}", e.Message.ToString());
                }
                catch (System.Exception e)
                {
                    Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.OnCreate.VersionCheck - Exception: {0}", e.Message.ToString());
                }

                if ( iRet == 1 )
                {
                    Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.OnCreate - Version Check Succeeded ({0}/{1}/{2})", Constants.APPLICATION_VERSION,m_iAppUpdateVersionRequired,m_iAppUpdateVersion);
                }
                // Both flags come from plain integer comparison with the built-in version.
                // Example: built-in 10 with server current 12 and required 10 gives available true
                // and required false, so the update dialog offers Later. A required version of 12
                // locks the controls and removes Later.
                m_bAppUpdateAvailable = ( m_iAppUpdateVersion > Constants.APPLICATION_VERSION ? true : false );        
                m_bAppUpdateRequired = ( m_iAppUpdateVersionRequired > Constants.APPLICATION_VERSION ? true : false );

            }
                
            // Replaces the single stored row with the decision just made, so the next start can
            // rely on it without a network.
            using (var conn = new SQLiteConnection(m_sDBPath, true))
            {
                conn.Execute("DELETE FROM SQLApplicationUpdate");

                var updatedefinition = new SQLApplicationUpdate{
                    UpdateRequired = m_bAppUpdateRequired,
                    CurrentVersion = m_iAppUpdateVersion,
                    UpdateURL = m_sAppUpdateURL
                };
                conn.Insert( updatedefinition );
            }

            InitApplication();
            // Checks the case ID against the configured rules in a fixed order and reports only
            // the first failing rule. Gallery opens only when every rule passes.
            btnLaunchGallery.Click += ( e , o ) =>
            {
                string sMsg = "";
                                
                m_sCaseID = this.txtCaseID.Text;
                
                // The spinner position maps straight onto m_oCaseTypeList because the adapter was
                // built from that list. A position of -1 means nothing is selected and leaves the
                // previous case type in place.
                if ( m_bDisplayCaseTypeOnMainActivity && spnCaseType.SelectedItemPosition >= 0 )
                    m_sCaseType = m_oCaseTypeList[ spnCaseType.SelectedItemPosition];

                if ( m_bDuplicateCaseIdEntry )
                    m_sCaseIDConfirm = this.txtCaseIDConfirm.Text;

                // The empty check comes first, so a blank entry is rejected even when the minimum
                // length is 0.
                if ( m_sCaseID.Length == 0 )
                {
                    sMsg = "Please enter " + m_sCaseID_LABEL;
                    DisplayToastMsg(sMsg, ToastLength.Long, GravityFlags.CenterHorizontal, 0, -250);

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.btnLaunchGallery.Click - Attempt to select images without Case ID");
                }
                else if ( m_sCaseID.Length < m_iCaseID_MinLength )
                {
                    // Labels that contain "Number" are shortened in these messages: "Case Number"
                    // with a minimum of 6 and the input "12345" gives "Minimum length for Case #
                    // is 6".
                    sMsg = "Minimum length for " + m_sCaseID_LABEL.Replace("Number", "#") + " is " + m_iCaseID_MinLength.ToString();
                    DisplayToastMsg(sMsg, ToastLength.Long, GravityFlags.CenterHorizontal, 0, -250);

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.btnLaunchGallery.Click - Attempt to select images without minimum length requirement for Case ID");
                }
                else if ( m_sCaseID.Length > m_iCaseID_MaxLength && m_iCaseID_MaxLength > 0)
                {
                    // Runs only when a maximum greater than zero has been configured.
                    sMsg = "Maximum length for " + m_sCaseID_LABEL.Replace("Number", "#") + " is " + m_iCaseID_MaxLength.ToString();
                    DisplayToastMsg(sMsg, ToastLength.Long, GravityFlags.CenterHorizontal, 0, -250);

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.btnLaunchGallery.Click - Attempt to select images without maximum length requirement for Case ID");
                }
                else if ( m_sCaseID_RegEx.Length > 0 && !Regex.Match(m_sCaseID, m_sCaseID_RegEx).Success )
                {
                    // Regex.Match succeeds if the pattern matches anywhere in the text, so a
                    // pattern must carry its own anchors to constrain the whole ID.
                    sMsg = "Improperly formatted " + m_sCaseID_LABEL;
                    DisplayToastMsg(sMsg, ToastLength.Long, GravityFlags.CenterHorizontal, 0, -250);

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.btnLaunchGallery.Click - Attempt to select images with invalid Case ID format based on Regular Expression match");
                }
                else if ( m_bDuplicateCaseIdEntry && m_sCaseIDConfirm.Length == 0 )
                {
                    // With duplicate entry on, a blank confirmation is reported before the two
                    // values are compared.
                    sMsg = m_sCaseID_LABEL.Replace("Number", "#") + " must be re-entered to continue";
                    DisplayToastMsg(sMsg, ToastLength.Long, GravityFlags.CenterHorizontal, 0, -250);

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.btnLaunchGallery.Click - Attempt to select images without verifying Case ID");
                }
                else if ( m_bDuplicateCaseIdEntry && m_sCaseID != m_sCaseIDConfirm )
                {
                    // The comparison is exact and case-sensitive, so "ab12" and "AB12" do not
                    // match.
                    sMsg = "The " + m_sCaseID_LABEL.Replace("Number", "#") + " values entered no not match";
                    DisplayToastMsg(sMsg, ToastLength.Long, GravityFlags.CenterHorizontal, 0, -250);

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.btnLaunchGallery.Click - Attempt to select images with unmatching Case IDs");
                }

                else
                {         
                    // Everything Gallery needs travels as extras. The result returns through
                    // OnActivityResult under ACTIVITY_REQUEST_Gallery, and the images are queued
                    // under the case ID captured by this click.
                    var intent = new Intent(this, typeof(Gallery));
                    Android.Util.Log.Info(Constants.LOG_TAG, "MainActivity.btnLaunchGallery.Click - Launch Gallery Activity for Case ID: {0}", m_sCaseID);

                    intent.PutExtra( Constants.DB_PATH, m_sDBPath );
                    intent.PutExtra( Constants.CASE_NUMBER, m_sCaseID );
                    intent.PutExtra( Constants.CASE_NUMBER_LABEL, m_sCaseID_LABEL );
                    intent.PutExtra( Constants.CASE_TYPE, m_sCaseType );
                    intent.PutExtra( Constants.CASE_TYPE_LABEL, m_sCaseType_LABEL );
                    intent.PutStringArrayListExtra( Constants.VALID_EXTENSIONS, m_oValidFileExtensions );

                    StartActivityForResult ( intent, Constants.ACTIVITY_REQUEST_Gallery );
                }
            };

            lblViewUploads.Click += ( e , o ) =>
            {
                // Opens the upload history only when at least one upload row exists. A database
                // error leaves the count at zero, so the user sees the toast and nothing opens.
                int iUploadCount = 0;
                try
                {
                    SQLiteConnection conn;
                    conn = new SQLiteConnection(m_sDBPath, true);

                    var cmd = conn.CreateCommand("SELECT COUNT(*) FROM SQLUpload");
                    iUploadCount = cmd.ExecuteScalar<int>();
                    conn.Close();
                }
                catch ( SQLiteException e1 )
                {
                    Android.Util.Log.Error( Constants.LOG_TAG, "MainActivity.lblViewUploads.Click - SQLiteException: {0}", e1.Message );
                    DisplayToastMsg("Unable to display upload history at this time",ToastLength.Short,GravityFlags.Bottom,0,0);
                }
                catch (System.Exception ex)
                {
                    Android.Util.Log.Error( Constants.LOG_TAG, "MainActivity.lblViewUploads.Click - Exception: {0}", ex.Message );
                    DisplayToastMsg("Unable to display upload history at this time",ToastLength.Short,GravityFlags.Bottom,0,0);
                }

                if ( iUploadCount > 0 )
                {
                    var intent = new Intent(this, typeof(UploadStatus));
                    Android.Util.Log.Info( Constants.LOG_TAG, "MainActivity.lblViewUploads.Click - Launch UploadStatus Activity");

                    intent.PutExtra( Constants.DB_PATH, m_sDBPath );
                    intent.PutExtra( Constants.CASE_NUMBER_LABEL, m_sCaseID_LABEL );
                    StartActivity ( intent) ;
                }
                
            };


            lblConnectivity.Click += (e, o) =>
                {

                };

            // Takes one of three paths: a pending registration is left as it is, an unregistered
            // device may first adopt a registration the server already holds, and otherwise the
            // registration dialog opens.
            btnDeviceRegistration.Click += ( e , o ) =>
            {
                string sJSON = "";
                // Reset to -1 before each call; the catch blocks below turn any exception into 0.
                iRet = -1;

                bool bContinue = true;

                // A pending registration cannot be changed from this button; the handler only
                // shows a toast.
                if (m_iDeviceRegistrationStatus == Constants.REG_STATUS_PENDING)
                {
                    var toast = Toast.MakeText(this, "Registration is currently PENDING and cannot be updated", ToastLength.Long);
                    toast.SetGravity(GravityFlags.Center, 0, 0);
                    toast.Show();
                }
                else
                {
                    //
                    // If Device is registered, See if registration exists on Server
                    //
                    if (m_iDeviceRegistrationStatus == Constants.REG_STATUS_UNREGISTERED && this.m_bPullServerRegistration && IsNetworkConnected())
                    {
                        try
                        {
                            // Tried only for an unregistered device when PullServerRegistration is
                            // on and a network is up. ParseResponse fills the site, user name,
                            // email, names and status from the server's record.
                            sJSON = m_oWebSvc.GetRegistrationInfo(m_sDeviceID);
                            iRet = ParseResponse(Constants.WS_RESPONSE_TYPE_ServerRegistration, sJSON);
                        }
                        catch (System.Net.WebException e1)
                        {
                            if (iRet == -1)
                            {
                                m_sLastError = "Communication failed during GetRegistration";
                                Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.OnCreate - WebException: {0}", e1.Message.ToString());
                                iRet = 0;
                            }
                        }
                        catch (System.Exception e1)
                        {
                            if (iRet == -1)
                            {
                                m_sLastError = "Communication failed during GetRegistration";
                                Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.OnCreate - Exception: {0}", e1.Message.ToString());
                                iRet = 0;
                            }
                        }

                        if (iRet == 1)
                        {
                            // An approved server record is saved locally without sending it back
                            // to the server (the last argument is true). The options are reloaded
                            // with the adopted user name. Both jobs run on pool threads and may
                            // finish in either order.
                            if (m_iDeviceRegistrationStatus == Constants.REG_STATUS_APPROVED)
                            {
                                // If Device Verification is APPROVED, Skip on to Registration Info Confirmation
                                //
                                bContinue = false;

                                // The progress message stays up until RegisterDevice posts its
                                // final UI updates, which also enable the button again according
                                // to the new status.
                                this.SetProgressBar(true, "Attemping to Register Device...");
                                if (lblPersonName.Text != m_sPersonName)
                                    lblPersonName.Text = "";

                                btnDeviceRegistration.Enabled = false;

                                System.Threading.ThreadPool.QueueUserWorkItem( o2 => RegisterDevice(this.m_sSite, this.m_sUsername, this.m_sPassword, this.m_sEmail, true ) );
                                System.Threading.ThreadPool.QueueUserWorkItem( o2 => GetConfigurationOptions() ); 

                            }
                            else
                            {
                                // Any other server status keeps bContinue true, so the manual
                                // registration dialog still opens.
                                bContinue = true;
                                DisplayToastMsg("Attempt to pull registration from server was unsuccessful", ToastLength.Long, GravityFlags.Bottom | GravityFlags.CenterHorizontal, 0, 200);
                            }
                        }

                    }

                    //Open Registration Popup
                    if ( IsNetworkConnected() & bContinue )
                    {

                        // The dialog opens only with a network, because filling it needs the site
                        // list from the server.
                        Dialog oRegister = new Dialog(this);
                        oRegister.SetContentView(Resource.Layout.Registration);
                        oRegister.SetTitle("Device Registration");
                        oRegister.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                        TextView txtSite = (TextView)oRegister.FindViewById(Resource.Id.txtRegistration_Site);
                        Spinner spnSites = (Spinner)oRegister.FindViewById(Resource.Id.spnRegistration_Site);
                        EditText txtUsername = (EditText)oRegister.FindViewById(Resource.Id.txtRegistration_Username);
                        EditText txtPassword = (EditText)oRegister.FindViewById(Resource.Id.txtRegistration_Password);
                        txtPassword.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
                        EditText txtEmail = (EditText)oRegister.FindViewById(Resource.Id.txtRegistration_Email);
                        Button btnOK = (Button)oRegister.FindViewById(Resource.Id.btnRegistration_OK);
                        Button btnCancel = (Button)oRegister.FindViewById(Resource.Id.btnRegistration_Cancel);

                        //
                        // Get Site Codes from Web Service
                        //
                        iRet = -1;
                        // Site codes are fetched synchronously on the UI thread, limited by the
                        // five-second proxy timeout. On failure the handler shows m_sLastError and
                        // returns without showing the dialog.
                        try
                        {
                            sJSON = m_oWebSvc.GetSiteCodes(m_sDeviceID);
                            iRet = ParseResponse(Constants.WS_RESPONSE_TYPE_SiteCodes, sJSON);
                        }
                        catch (System.Net.WebException e1)
                        {
                            if (iRet == -1)
                            {
                                m_sLastError = "Communication failed during Registration";
                                Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetSiteCodes - WebException: {0}", e1.Message.ToString());
                                iRet = 0;
                            }
                        }
                        catch (System.Exception e1)
                        {
                            if (iRet == -1)
                            {
                                m_sLastError = "Communication failed during Registration";
                                Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetSiteCodes - Exception: {0}", e1.Message.ToString());
                                iRet = 0;
                            }
                        }

                        if (iRet == 0)
                        {
                            this.RunOnUiThread(() =>
                            {
                                DisplayToastMsg(m_sLastError, ToastLength.Long, GravityFlags.Bottom | GravityFlags.CenterHorizontal, 0, 20);
                            });
                            return;
                        }


                        // The spinner shows descriptions while the OK button reads the code at the
                        // same position, so the two lists from ParseResponse are used as parallel
                        // lists.
                        ArrayAdapter<string> adapterSites = new ArrayAdapter<string>(this, Resource.Layout.spinner_text_item, this.m_oSiteLiteralList);
                        spnSites.Adapter = adapterSites;

                        // A single site needs no choice, so the spinner is shown but cannot be
                        // changed.
                        if (m_oSiteCodeList.Count == 1)
                            spnSites.Enabled = false;

                        btnOK.Click += (sender, o1) =>
                        {

                            // Surrounding whitespace is removed, so a field holding only spaces
                            // counts as empty.
                            string sSite = this.m_oSiteCodeList[spnSites.SelectedItemPosition];
                            string sUserName = txtUsername.Text.TrimStart().TrimEnd();
                            string sPassword = txtPassword.Text.TrimStart().TrimEnd();
                            string sEmail = txtEmail.Text.TrimStart().TrimEnd();

                            if (sUserName.Length == 0 || sPassword.Length == 0 || sEmail.Length == 0)
                            {
                                DisplayToastMsg("All fields are required for Registration", ToastLength.Long, GravityFlags.Center, 0, 0);
                                Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.btnDeviceRegistration.btnOK.Click - Attempt to register without all required fields");
                            }
                            else if ( !IsValidEmail(sEmail) )
                            {
                                var toast = Toast.MakeText(this, "Email Address entered is invalid", ToastLength.Long);
                                toast.SetGravity(GravityFlags.Center, 0, 0);
                                toast.Show();

                                Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.btnDeviceRegistration.btnOK.Click - Attempt to register with invalid e-mail address ({0})", sEmail );
                            }
                            else
                            {
                                if (IsNetworkConnected())
                                {
                                    // The entered values are copied into fields before the work
                                    // items start, and the queued lambdas read those fields rather
                                    // than the locals.
                                    m_sSite = sSite;
                                    m_sUsername = sUserName;
                                    m_sPassword = sPassword;
                                    m_sEmail = sEmail;

                                    oRegister.Dismiss();

                                    SetProgressBar(true, "Attemping to Register Device...");
                                    if (lblPersonName.Text != m_sPersonName)
                                        lblPersonName.Text = "";

                                    btnDeviceRegistration.Enabled = false;

                                    // The same pair of jobs as the server-adoption path, but with
                                    // false, so RegisterDevice sends the details to the server for
                                    // approval.
                                    System.Threading.ThreadPool.QueueUserWorkItem(o2 => RegisterDevice(this.m_sSite, this.m_sUsername, this.m_sPassword, this.m_sEmail, false));
                                    System.Threading.ThreadPool.QueueUserWorkItem(o2 => GetConfigurationOptions());

                                }
                                else
                                {
                                    DisplayAlertMsg("Registration Failed", "There is no Network Connectivity", false);
                                }
                            }
                        };


                        // Cancel only closes the dialog; nothing entered is kept.
                        btnCancel.Click += (sender, o2) =>
                        {
                            oRegister.Dismiss();
                        };


                        oRegister.Show();
                    }
                    else if ( bContinue )
                    {
                        DisplayAlertMsg("Unable to Register", "There is no Network Connectivity", false);
                    }

                }

            };

            // Fires at once and then every 3000 ms on a pool thread. Both updates are posted to
            // the UI thread because they change views, and each tick reads the pending count from
            // the database again.
            m_tRefreshScreen = new Timer( o =>
            {
                this.RunOnUiThread(() => SetConnectivityFeedback(IsNetworkConnected(), IsWifiConnected() ) );
                this.RunOnUiThread(() => GetUploadStatus() );
            }, null, 0, 3000 );
        }

        //----------------------------------------------------------------------
        // OnResume
        //
        // Processing to take place when the activity resumes.  Determine connectivity
        // status and set the form accordingly.
        //
        // Return: None
        //----------------------------------------------------------------------
        protected override void OnResume()
        {
            base.OnResume();

            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.OnResume");

            // Refreshes the connectivity label as soon as the screen returns, without waiting for
            // the next timer tick.
            SetConnectivityFeedback(IsNetworkConnected(), IsWifiConnected());

        }

        protected override void OnPause()
        {
            base.OnPause();

            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.OnPause");

        }

        protected override void OnStop() 
        {
            base.OnStop();
 
            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.OnStop");

        }

        protected override void OnStart() 
        {
            base.OnStart();

            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.OnStart");
 
        }
 
        protected override void OnRestart()
        {
            base.OnRestart();

            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.OnRestart");

        }


        //----------------------------------------------------------------------
        // InitApplication
        //
        // Initializes the application by validating Device Registration and querying any 
        // server configuration options.
        //
        // Return: None
        //----------------------------------------------------------------------
        private void InitApplication()
        {
            int iRet;

            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.InitApplication - GetConfigurationOptions");

            // Options come first because they set the case ID rules, the duplicate-entry and
            // case-type flags and the case-type list that the later steps read. On the call from
            // OnCreate, m_sUsername is still empty here, because GetRegistrationInfo has not run
            // yet.
            GetConfigurationOptions();

            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.InitApplication - GetRegistrationInfo");
 
            // Loads the newest stored registration and, with a network, checks it against the
            // server's record.
            GetRegistrationInfo();


            //
            // Set up display controls if necessary by configuration fields returned.
            //
            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.InitApplication - GetConfigurationFields");

            // On success, replaces the stored extra-field definitions with the server's current
            // set.
            GetConfigurationFields();


            if (m_bDuplicateCaseIdEntry)
                {
                // The confirm box is swapped for one inflated from its own layout and inserted at
                // child index 8, so its position depends on the order of children in the main
                // layout.
                this.txtCaseIDConfirm = (EditText)LayoutInflater.Inflate(Resource.Layout.layoutMain_CaseID_Entry, null);

                this.RunOnUiThread(() =>
                    {
                        this.txtCaseIDConfirm.Hint = "Verify " + this.m_sCaseID_LABEL + " <required>";
                    });

                this.llMainActivity.AddView(txtCaseIDConfirm, 8);


                }

            // The case-type row is added only when configuration asks for it and at least one case
            // type exists.
            if (m_bDisplayCaseTypeOnMainActivity && m_oCaseTypeList.Count > 0)
            {
                lblCaseType.Text = this.m_sCaseType_LABEL + ":";

                ArrayAdapter<string> adapterCaseType = new ArrayAdapter<string>(this, Resource.Layout.spinner_text_item, this.m_oCaseTypeList);
                spnCaseType.Adapter = adapterCaseType;

                // A single case type needs no choice, so the spinner is disabled.
                if (m_oCaseTypeList.Count == 1)
                    spnCaseType.Enabled = false;

                this.llCaseType.AddView(lblCaseType);
                this.llCaseType.AddView(spnCaseType);

            }

            SetConnectivityFeedback(IsNetworkConnected(), IsWifiConnected());

            //
            // Verify Device
            //

            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.InitApplication - VerifyDevice");

            // VerifyDevice may switch the status to disabled and show an alert. SetMainControls
            // reads that status field next, not the code returned here.
            iRet = VerifyDevice(m_sDeviceID);

            GetUploadStatus();

            // This runs on the UI thread, so RunOnUiThread executes the update immediately.
            this.RunOnUiThread(() => SetMainControls(this.m_iDeviceRegistrationStatus) );

            // The update dialog appears only when a newer version is known and a network is up.
            // The APK is saved to the public Downloads folder under the application name.
            if ( m_bAppUpdateAvailable && IsNetworkConnected() )
            {
                m_sLocalInstallPath = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).ToString();
                m_sLocalInstallPath = System.IO.Path.Combine( m_sLocalInstallPath, Constants.APPLICATION_NAME + ".apk");

                var dlgUpdate = new AlertDialog.Builder(this);

                dlgUpdate.SetTitle(m_sAppUpdateTitle);
                dlgUpdate.SetMessage(m_sAppUpdateMessage);

                // Any earlier file at the same path is deleted first, so the file that Completed
                // finds comes from this download.
                dlgUpdate.SetPositiveButton("Update", (senderAlert, args) => {
                    SetProgressBar( true, "Downloading software update...");
                    lblErrorMsg.Text = "";
                    if ( System.IO.File.Exists(m_sLocalInstallPath) )
                        System.IO.File.Delete(m_sLocalInstallPath);

                    iRet = DownloadFile( m_sAppUpdateURL, m_sLocalInstallPath);
                });

                // Later is offered only when the update is optional. A required update leaves
                // Update as the only button.
                if ( !m_bAppUpdateRequired )
                {
                    dlgUpdate.SetNegativeButton("Later", (senderAlert, args) => {
                    });
                }
                this.RunOnUiThread(() => { dlgUpdate.Show(); });

            }

            // The upload service is started at launch only for an approved device.
            if ( this.m_iDeviceRegistrationStatus == Constants.REG_STATUS_APPROVED )
            {
                LaunchUpload();
            }
        }

        private void SetMainControls( int RegistrationStatus )
        {
            // Labels are filled first and may then be replaced by a status banner. The person
            // label takes the agency label's colors, so a red or yellow banner from an earlier
            // state does not stay.
            lblPersonName.Text = m_sPersonName;
            lblAgencyName.Text = m_sAgencyName;
            lblEmail.Text = m_sEmail;

            lblPersonName.SetTextColor(lblAgencyName.TextColors);

            // A required update overrides every registration state and locks all input.
            if ( m_bAppUpdateRequired )
            {
                txtCaseID.Enabled = false;
                btnLaunchGallery.Enabled = false;
                btnDeviceRegistration.Enabled = false;
                txtCaseIDConfirm.Enabled = false;
                spnCaseType.Enabled = false;
                lblErrorMsg.Text = "Software Update Required";
            }
            else if (RegistrationStatus == -1)
            {
                // A status of -1 disables every control, the history and pending labels included.
                txtCaseID.Enabled = false;
                btnLaunchGallery.Enabled = false;
                lblViewUploads.Enabled = false;
                lblUploadsPending.Enabled = false;
                btnDeviceRegistration.Enabled = false;
                txtCaseIDConfirm.Enabled = false;
                spnCaseType.Enabled = false;
            }

            else if (RegistrationStatus == Constants.REG_STATUS_APPROVED)
            {
                // Approved is the only state that enables case entry, Gallery and the upload
                // history.
                txtCaseID.Enabled = true;
                btnLaunchGallery.Enabled = true;
                lblViewUploads.Enabled = true;
                lblUploadsPending.Enabled = true;
                btnDeviceRegistration.Enabled = true;
                txtCaseIDConfirm.Enabled = true;
                spnCaseType.Enabled = true;
                lblErrorMsg.SetTextColor(Android.Graphics.Color.Gray);
            }

            else
            {
                // Every other status locks case entry but keeps the registration button available;
                // only the disabled state turns it off as well.
                txtCaseID.Enabled = false;
                btnLaunchGallery.Enabled = false;
                lblViewUploads.Enabled = false;
                lblUploadsPending.Enabled = false;
                btnDeviceRegistration.Enabled = true;
                txtCaseIDConfirm.Enabled = false;
                spnCaseType.Enabled = false;

                if (RegistrationStatus == Constants.REG_STATUS_UNREGISTERED)
                {
                    lblErrorMsg.SetTextColor(Android.Graphics.Color.Yellow);

                    lblPersonName.Text = "DEVICE NEEDS TO BE REGISTERED";
                    lblPersonName.SetTextColor(Android.Graphics.Color.Yellow);

                    lblAgencyName.Text = "";
                    lblEmail.Text = "";

                }
                else if (RegistrationStatus == Constants.REG_STATUS_PENDING)
                {
                    lblErrorMsg.Text = "Registration Pending";
                    lblErrorMsg.SetTextColor(Android.Graphics.Color.Green);
                }
                else if (RegistrationStatus == Constants.REG_STATUS_NOT_APPROVED)
                {
                    lblErrorMsg.SetTextColor(Android.Graphics.Color.Red);

                    lblPersonName.Text = "DEVICE REGISTRATION REJECTED";
                    lblPersonName.SetTextColor(Android.Graphics.Color.Red);

                    lblAgencyName.Text = "";
                    lblEmail.Text = "";
                }
                else if (RegistrationStatus == Constants.REG_STATUS_DISABLED)
                {
                    // A device message from verification replaces the default disabled text.
                    lblErrorMsg.Text = m_sDeviceMsg.Length == 0 ? "Device Disabled" : m_sDeviceMsg;
                    lblErrorMsg.SetTextColor(Android.Graphics.Color.Red);
                    this.btnDeviceRegistration.Enabled = false;
                }
                else if (RegistrationStatus == Constants.REG_STATUS_FAILED)
                {
                    lblErrorMsg.SetTextColor(Android.Graphics.Color.Yellow);

                    lblPersonName.Text = "DEVICE REGISTRATION FAILED";
                    lblPersonName.SetTextColor(Android.Graphics.Color.Yellow);
                }
            }
        }

        //----------------------------------------------------------------------
        // IsNetworkConnected
        //
        // Determines whether the network is connected or not.
        //
        // Return: true if connected, false if not.
        //----------------------------------------------------------------------
        private bool IsNetworkConnected()
        {
            // Returns true only when an active network exists and reports itself connected.
            ConnectivityManager cm = (ConnectivityManager)this.GetSystemService(Context.ConnectivityService);
            NetworkInfo activeNetwork = cm.ActiveNetworkInfo;
            return (activeNetwork != null && activeNetwork.IsConnected);
        }

        //----------------------------------------------------------------------
        // IsWifiConnected
        //
        // Determines whether Wifi is connected.
        //
        // Return: true if connected, false if not.
        //----------------------------------------------------------------------
        private bool IsWifiConnected()
        {

            // Asks for the Wi-Fi network specifically, so Wi-Fi can show as connected even when
            // another network is the active one.
            ConnectivityManager cm = (ConnectivityManager)this.GetSystemService(Context.ConnectivityService);
            NetworkInfo activeNetwork = cm.GetNetworkInfo(ConnectivityType.Wifi);
            return (activeNetwork != null && activeNetwork.IsConnected);
        }

        //----------------------------------------------------------------------
        // SetConnectivityFeedback
        //
        // Evaluate connectivity states to determine connectivity feedback label
        //
        // Return: None
        //----------------------------------------------------------------------
        private void SetConnectivityFeedback(bool bNetworkConnectivity, bool bWifiConnectivity)
        {
            lblConnectivity.Visibility = ViewStates.Visible;

            // With no network the method returns early, so the label stays visible in red whatever
            // the registration state.
            if (!bNetworkConnectivity)
            {
                this.lblConnectivity.Text = "NO NETWORK DETECTED";
                this.lblConnectivity.SetTextColor(Android.Graphics.Color.Red);
                return;
            }
            else if ( !bWifiConnectivity )
            {
                this.lblConnectivity.Text = "WIFI DISCONNECTED";
                this.lblConnectivity.SetTextColor(Android.Graphics.Color.Orange);
            }
            else
            {
                this.lblConnectivity.Text = "WIFI CONNECTED";
                this.lblConnectivity.SetTextColor(Android.Graphics.Color.Green);
            }

            // With a network, the label is hidden while the device is unregistered or its
            // registration failed, so the registration banner stands alone.
            if ( m_iDeviceRegistrationStatus == Constants.REG_STATUS_UNREGISTERED || m_iDeviceRegistrationStatus == Constants.REG_STATUS_FAILED )
            {
                this.lblConnectivity.Visibility = ViewStates.Invisible;
            }

        }

        //----------------------------------------------------------------------
        // GetCurrentDTStamp
        //
        // Generates the current date time and returns it as a string
        //
        // Return: The current timestamp as a string
        //----------------------------------------------------------------------
        private string GetCurrentDTStamp(bool Readable = false)
        {
            DateTimeOffset localTime = DateTime.Now;
            // The readable form is "yyyy-MM-dd HH:mm:ss" in local time. The compact form removes
            // the separators to leave 14 digits, yyyyMMddHHmmss. Every caller in this class asks
            // for the readable form.
            string sDT = localTime.ToString("yyyy-MM-dd HH:mm:ss");

            if ( !Readable )
                sDT = sDT.Replace("-", "").Replace(":", "").Replace(".", "").Replace(" ", "");
            
            return sDT;
        }

        //----------------------------------------------------------------------
        // OnActivityResult
        //
        // This method handles actions to take place when returning from a popup form 
        // (generally Gallery acivities).  
        //
        // Return: None
        //----------------------------------------------------------------------
        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult (requestCode, resultCode, data);
            
            switch (requestCode)
            {
                case Constants.ACTIVITY_REQUEST_UpdateApplication:
                    bool bUpdateStatus = false;
                    // The result data is read only when the request was not canceled, because a
                    // canceled result may come back without an intent.
                    if (resultCode != Result.Canceled)
                    {
                        bUpdateStatus = data.GetBooleanExtra("Updated", false);
                    }
                    else
                    {
                        bUpdateStatus = false;
                    }


                    // A completed update ends this activity. Otherwise a still-required update is
                    // announced again and the controls are locked before InitApplication rebuilds
                    // the screen.
                    if (bUpdateStatus)
                    {
                        Finish();
                    }
                    else
                    {
                        if ( m_bAppUpdateRequired)
                        {
                            DisplayAlertMsg(this.m_sAppUpdateTitle, this.m_sAppUpdateMessage, false);
                            this.SetMainControls(-1);
                        }
                        InitApplication();
                    }

                    m_oUpdateIntent.Dispose();
                    m_oUpdateIntent = null;
                    break;
                case Constants.ACTIVITY_REQUEST_Gallery:
                    // Only an OK result is handled; a canceled gallery leaves the case ID fields
                    // as typed.
                    if (resultCode == Result.Ok)
                    {
                        m_oImgUploadList = data.GetStringArrayListExtra(Constants.INTENT_RESULT_ImageList);

                        m_oAdditionalFieldNames = data.GetStringArrayListExtra(Constants.INTENT_RESULT_AdditionalFieldName);
                        m_oAdditionalFieldValues = data.GetStringArrayListExtra(Constants.INTENT_RESULT_AdditionalFieldValue);

                        // A null image list means nothing is queued, but the fields are still
                        // cleared and the service started.
                        if (m_oImgUploadList != null)
                        {
                            Android.Util.Log.Info(Constants.LOG_TAG, "MainActivity.OnActivityResult - {0} images returned for upload to Case ID: {1}", m_oImgUploadList.Count, m_sCaseID);

                            QueueUpload();
                        }

                        txtCaseID.Text = "";
                        this.txtCaseIDConfirm.Text = "";

                        if (m_bDisplayCaseTypeOnMainActivity)
                            this.txtCaseIDConfirm.Text = "";

                        // The upload service is started only after QueueUpload has finished, so it
                        // finds the new upload already marked as queued.
                        System.Threading.ThreadPool.QueueUserWorkItem(o => LaunchUpload());
                        GetUploadStatus();
                        SetConnectivityFeedback(IsNetworkConnected(), IsWifiConnected());
                    }
                    break;
            }
        }

        //----------------------------------------------------------------------
        // QueueUpload
        //
        // Queue the upload by creating the necessary database records.  The upload processing
        // will occur when networking is enabled
        //
        //----------------------------------------------------------------------
        private void QueueUpload()
        {
            // Runs on the UI thread from OnActivityResult. It uses the case ID, type, user name
            // and email captured earlier, plus the image list and field pairs that Gallery just
            // returned.
            SQLiteConnection conn;
            conn = new SQLiteConnection(m_sDBPath, true);

            string sDTStamp = GetCurrentDTStamp(true);

            int iFileLoop = 1;
            SQLUpload oUpload;
            SQLFile oFile;

            string sAdditionalFields;

            int iUploadID = 0;

            //----------------------------------------------------------------------
            // Check the value of the Last Local UploadID and last UploadID in the database
            // and replaced the sequence number with the higher value.  This is needed to
            // prevent UploadID duplication on the server if the last record in the table
            // was deleted.  SQLite starts the sequence counter 1 higher than the last value
            // in the table.  If the last UploadID value is deleted, the same value can
            // be issued again.
            //----------------------------------------------------------------------

            iUploadID = conn.CreateCommand("SELECT COALESCE(MAX(UploadID), 0) FROM SQLUpload").ExecuteScalar<int>();

            // Example: if the highest UploadID in the table is 7 and the LastLocalUploadID option
            // is 12, the SQLUpload sequence row is set to 12, so the next insert continues above
            // 12.
            if ( this.m_iLastLocalUploadID > iUploadID )
            {
                var strSql = "INSERT OR REPLACE INTO SQLITE_SEQUENCE (name, seq) VALUES ('SQLUpload', " + this.m_iLastLocalUploadID.ToString() + ");";

                conn.Execute(strSql);
            }


            //----------------------------------------------------------------------
            // Build a string of additional field data prior to inserting upload record 
            // which will be concatenated as a 'name=value' delimited string.
            //----------------------------------------------------------------------
            sAdditionalFields = "";
            // Names and values are paired by index, so the names list must have at least as many
            // entries as the values list; pairs with an empty name or value are skipped. Names
            // Unit and Color with values 5 and blank give "+Unit=5".
            for( int i = 0; i < m_oAdditionalFieldValues.Count; i++)
            {
                if ( m_oAdditionalFieldNames[i].Length > 0 && m_oAdditionalFieldValues[i].Length > 0)
                    sAdditionalFields += "+" + m_oAdditionalFieldNames[i] + "=" + m_oAdditionalFieldValues[i];
            }

            // Removes the leading plus sign: "+Unit=5" becomes "Unit=5", and two filled pairs
            // become "A=1+B=2".
            sAdditionalFields = (sAdditionalFields.Length > 0 ? sAdditionalFields.Substring(1) : "" );

            //----------------------------------------------------------------------
            // Insert SQLUpload Record
            //----------------------------------------------------------------------

            oUpload = new SQLUpload
            {
                DeviceID = m_sDeviceID,
                CaseID = m_sCaseID,
                CaseType = m_sCaseType,
                UserName = m_sUsername,
                EmailReceipt = m_sEmail,
                DTInserted = sDTStamp,
                UploadStatus = Constants.UPLOAD_STATUS_WAITING_FOR_FILES,
                ServerUploadID = 0,
                AdditionalFields = sAdditionalFields,
            };
            // Inserted as waiting for files. The upload is switched to queued only after every
            // file row exists, so a partly written upload is never marked ready.
            conn.Insert(oUpload);

            // The new row is taken to be the one with the highest UploadID, and that ID links the
            // file rows to it.
            iUploadID = conn.CreateCommand("SELECT MAX(UploadID) FROM SQLUpload").ExecuteScalar<int>();


            //----------------------------------------------------------------------
            // Insert SQLFile Record for each image in this upload
            //----------------------------------------------------------------------
            foreach (string sImgPath in m_oImgUploadList)
            {
                // FileIDs start at 1 and follow list order; the indexed read returns the same path
                // as sImgPath. For three images the IDs are 1, 2 and 3, and the counter ends at 4.
                oFile = new SQLFile{
                    UploadID = iUploadID,
                    FileID = iFileLoop,
                    FilePath = m_oImgUploadList[iFileLoop - 1],
                    FileHash = Constants.FILE_HASH_DEFAULT,
                    FileStatus = Constants.FILE_STATUS_QUEUED_LOCAL,
                };
                conn.Insert(oFile);

                iFileLoop += 1;
            }
            // Brings the counter back to the image count, 3 in the example above. An empty list
            // leaves 0, which is logged, but the upload is still queued.
            iFileLoop -= 1;

            if (iFileLoop == 0)
                        Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.QueueUpload - Image count of zero");

            // With the Wi-Fi default turned off by configuration, this upload ID is recorded in
            // the override table.
            if ( !m_bUseWifiByDefaultForUpload )
            {
                using (var conn2 = new SQLiteConnection(m_sDBPath, true))
                {
                    var oUploadOverride = new SQLOverrideWifiUploadIDs
                    {
                        UploadID = iUploadID,
                    };
                    conn2.Insert(oUploadOverride);
                }
            }


            //----------------------------------------------------------------------
            // Update SQLUpload.UploadStatus to 'Queued' ( 0 = Pending, 1 = Queued ).  The queued status
            // indicates to the UploadProcessing service that this Upload Request can be processed.
            //----------------------------------------------------------------------
            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.QueueUpload - UPDATE SQLUpload SET UploadStatus = {0}, ImageCount = {1} WHERE UploadID = {2}", Constants.UPLOAD_STATUS_QUEUED_LOCAL, iFileLoop, iUploadID);

            // Sets the final image count and marks the upload ready in the same statement.
            conn.Execute("UPDATE SQLUpload SET UploadStatus = ?, ImageCount = ? WHERE UploadID = ?", Constants.UPLOAD_STATUS_QUEUED_LOCAL, iFileLoop, iUploadID);
            conn.Close();

            // The toast reports the count from the loop, which is the number of file rows written.
            this.RunOnUiThread(() => this.DisplayToastMsg(iFileLoop.ToString() + " images queued for upload", ToastLength.Long, GravityFlags.Bottom | GravityFlags.CenterHorizontal, 0, 50));
        }

        //----------------------------------------------------------------------
        // LaunchUpload
        //
        // Starts the UploadService which handles outbound image file communications
        // to the Web Service.
        //----------------------------------------------------------------------
        private void LaunchUpload()
        {
            // A new intent is built each time. Starting a service that is already running delivers
            // the new intent to that instance instead of creating a second one.
            m_oServiceIntent = new Intent(this, typeof(UploadService));

            // set DeviceID data for service to use
            m_oServiceIntent.PutExtra(Constants.DEVICE_ID, m_sDeviceID);

            // set web service URL from preferences
            m_oServiceIntent.PutExtra(Constants.URL_UPLOAD, m_sWebServiceURL);
            m_oServiceIntent.PutExtra(Constants.DB_PATH,m_sDBPath);

            StartService(m_oServiceIntent);
        }

        //----------------------------------------------------------------------
        // RegisterDevice
        //
        // Local method to facilitate device registration.  Device Registrations
        // are uploaded to the server later during upload processing.
        //
        // Variables: sSite - customer selected from list of server options
        //            sUserName - user name for login
        //            sPassword - password for login
        //            sEmail - email address for contact purposes
        // Return: None
        //----------------------------------------------------------------------
        private void RegisterDevice(string sSite, string sUserName, string sPassword, string sEmail, bool bSkipServer)
        {
            // Runs on a pool thread. The local row is inserted first as unregistered, so the
            // attempt is recorded even if the server call fails, and is then updated in place with
            // the outcome.
            SQLiteConnection conn;
            conn = new SQLiteConnection(m_sDBPath, true);

            string sDTStamp = GetCurrentDTStamp(true);
            SQLDeviceRegistration oReg;

            int iRegID = 0;

            //
            // Register Device
            //
            oReg = new SQLDeviceRegistration
            {
                DeviceID = m_sDeviceID,
                DTRegistered = sDTStamp,
                Site = sSite,
                Username = sUserName,
                Password = sPassword,
                Email = sEmail,
                RegistrationStatus = Constants.REG_STATUS_UNREGISTERED,
            };
            conn.Insert(oReg);
            // The row just inserted is taken to be the one with the highest RegistrationID.
            iRegID = conn.CreateCommand("SELECT MAX(RegistrationID) FROM SQLDeviceRegistration").ExecuteScalar<int>();

            string sJSON = "";
            int iRet = -1;

            //
            // Echo back the Registration to the server for verification, if configured
            //
            if ( !bSkipServer )
            {
                // With bSkipServer false, the entered details go to the server. ParseResponse sets
                // the status, names and m_sRegistrationMsg from the reply, or returns 0 on an
                // error section.
                try
                {
                    sJSON = m_oWebSvc.RegisterDevice( m_sDeviceID, sSite, sUserName, sPassword, sEmail );
                    iRet = ParseResponse( Constants.WS_RESPONSE_TYPE_Registration, sJSON );
                }
                catch ( System.Net.WebException e )
                {
                    if ( iRet == -1 )
                    {
                        m_sLastError = "Communication failed during Registration";
                        Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.RegisterDevice - WebException: {0}", e.Message.ToString());
                        iRet = 0;
                    }
                }
                catch (System.Exception e)
                {
                    if ( iRet == -1 )
                    {
                        m_sLastError = "Communication failed during Registration";
                        Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.RegisterDevice - Exception: {0}", e.Message.ToString());
                        iRet = 0;
                    }
                }

                // An unreachable server or a server error marks the registration failed, clears
                // the cached names and shows the stored error text.
                if ( iRet == 0 )
                {
                    this.m_sAgencyName = "";
                    this.m_sPersonName = "";
                    this.m_sEmail = "";
                    this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_FAILED;

                    this.RunOnUiThread(() =>
                    {
                        DisplayToastMsg(m_sLastError, ToastLength.Long, GravityFlags.Bottom | GravityFlags.CenterHorizontal, 0, 20);
                    });
                }
            }

            // Rejected, failed and disabled states keep no names, so the saved row and the labels
            // show none. Rejected and disabled also raise an alert carrying the server's message.
            if ( m_iDeviceRegistrationStatus == Constants.REG_STATUS_NOT_APPROVED ||
                 m_iDeviceRegistrationStatus == Constants.REG_STATUS_FAILED || 
                 m_iDeviceRegistrationStatus == Constants.REG_STATUS_DISABLED )
            {
                this.m_sAgencyName = "";
                this.m_sPersonName = "";
                this.m_sEmail = "";

                if ( m_iDeviceRegistrationStatus == Constants.REG_STATUS_NOT_APPROVED || m_iDeviceRegistrationStatus == Constants.REG_STATUS_DISABLED )
                    this.DisplayAlertMsg( "Registration " + (m_iDeviceRegistrationStatus == Constants.REG_STATUS_DISABLED ? " Denied" : " Rejected"), m_sLastError, false );
            }


            //
            // Update Device Registration
            //
            Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.RegisterDevice - UPDATE SQLDeviceRegistration SET PersonName = {0}, AgencyName = {1}, Email = {2}, RegistrationStatus = {3}, DTStatus = {4} WHERE RegistrationID = {5}", m_sPersonName, m_sAgencyName, m_sEmail, m_iDeviceRegistrationStatus, sDTStamp, iRegID);

            // Records the final state on the row inserted earlier. With bSkipServer true, this is
            // the status pulled from the server, for example approved.
            conn.Execute("UPDATE SQLDeviceRegistration SET PersonName = ?, AgencyName = ?, Email = ?, RegistrationStatus = ?, DTStatus = ?, RegistrationMsg = ? WHERE RegistrationID = ?", m_sPersonName, m_sAgencyName, m_sEmail, m_iDeviceRegistrationStatus, sDTStamp, m_sRegistrationMsg, iRegID);
            conn.Close();

            // Posted from the pool thread, these run on the UI thread in the order posted:
            // GetRegistrationInfo reloads the row just written, and the labels, progress bar and
            // controls then follow that result.
            this.RunOnUiThread(() => SetProgressBar(true, "Verifying Registration") );
            this.RunOnUiThread(() => GetRegistrationInfo());
            this.RunOnUiThread(() => SetConnectivityFeedback(IsNetworkConnected(), IsWifiConnected()) );
            this.RunOnUiThread(() => SetProgressBar(false, "") );
            this.RunOnUiThread(() => SetMainControls(m_iDeviceRegistrationStatus));

        }

        //----------------------------------------------------------------------
        // GetConfigurationOptions
        //
        // Calls web service method to retrieve special configuration options for this device.
        // 
        // Return: None
        //----------------------------------------------------------------------
        private void GetConfigurationOptions()
        {
            // Called on the UI thread from InitApplication and on pool threads after registration.
            // It sends the device ID and current user name, stores a good reply, and then applies
            // whatever options are stored.
            SQLiteConnection conn;
            conn = new SQLiteConnection(m_sDBPath, true);

            SQLConfigurationOptions oConfig;

            string sParameter = "";
            string sValue = "";

            string sJSON = "";

            int iRet = -1;
            
            // The lists are reset before the call, so entries from an earlier run cannot build up.
            // Extensions and case types are rebuilt only from the stored rows.
            m_oParameterList = new List<string>();
            m_oValueList = new List<string>();
            m_oValidFileExtensions = new List<string>();
            m_oCaseTypeList = new List<string>();

            try
            {
                sJSON = m_oWebSvc.GetConfigurationOptions( m_sDeviceID, m_sUsername );
                iRet = ParseResponse( Constants.WS_RESPONSE_TYPE_ConfigurationOptions, sJSON );
            }
            catch ( Exception e)
            {
                // An exception leaves iRet at -1, so neither branch below runs and the stored
                // options are used unchanged.
                if ( iRet == -1 )
                {
                    m_sLastError = "Communication failed during Configuration Check";
                    Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetConfigurationOptions - Exception: {0}", e.Message.ToString());
                }
            }


            // A server error also keeps the previous table; only a successful reply replaces it.
            if ( iRet == 0 )
            {
                Log.Error(Constants.LOG_TAG, "MainActivity.GetConfigurationOptions - Error retrieving configuration options");

            }
            else if ( iRet == 1 )
            {
                //
                // Store configuration options in the database
                //
                Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.GetConfigurationOptions - DELETE FROM SQLConfigurationOptions");

                // The old options are deleted before the new ones are written, so the table always
                // reflects one complete reply.
                conn.Execute("DELETE FROM SQLConfigurationOptions");

                // Parameters and values are paired by index.
                for ( int i = 0; i < m_oParameterList.Count; i++ )
                {
                    sParameter = m_oParameterList[i];
                    sValue = m_oValueList[i];

                    oConfig = new SQLConfigurationOptions
                    {
                        ParameterName = sParameter,
                        ParameterValue = sValue,
                    };
                    conn.Insert(oConfig);
                }

            }

            //
            // Retrieve configuration options from the database
            //
            foreach ( SQLConfigurationOptions row in conn.Table<SQLConfigurationOptions>())
            {
                // Every stored row is applied, whether just written or left from an earlier run,
                // so the device keeps its last known settings offline. Options that are absent
                // leave their fields unchanged; the two list options add one entry per row.
                sParameter = row.ParameterName;
                sValue = row.ParameterValue;

                if ( sParameter == "CaseIdLabel" )
                    m_sCaseID_LABEL = sValue;

                // A non-numeric length fails TryParse and keeps the earlier value.
                int iCaseIdMinLength;
                if ( sParameter == "CaseIdMinLength" && int.TryParse ( sValue, out iCaseIdMinLength ) )
                    m_iCaseID_MinLength = iCaseIdMinLength;

                int iCaseIdMaxLength;
                if ( sParameter == "CaseIdMaxLength" && int.TryParse ( sValue, out iCaseIdMaxLength ) )
                    m_iCaseID_MaxLength = iCaseIdMaxLength;

                if ( sParameter == "CaseIdRegEx" )
                    m_sCaseID_RegEx = sValue;
                
                if ( sParameter == "CaseTypeLabel" )
                    m_sCaseType_LABEL = sValue;

                
                int iLastUploadID;
                if ( sParameter == "LastLocalUploadID" && int.TryParse ( sValue, out iLastUploadID ) )
                    this.m_iLastLocalUploadID = iLastUploadID;

                // This flag alone compares case-insensitively, accepting true, 1 or on; "True"
                // turns it on.
                if ( sParameter == "PullServerRegistration" )
                    this.m_bPullServerRegistration = ( ( sValue.ToLower() == "true" || sValue.ToLower() == "1" || sValue.ToLower() == "on" ) ? true : false );

                if ( sParameter == "AllowedFileType" )
                    m_oValidFileExtensions.Add(sValue);

                // These flags accept only 1 or the exact uppercase words ON, YES or Y; a lowercase
                // "yes" leaves the flag false.
                if ( sParameter == "DuplicateCaseIdEntry" )
                    this.m_bDuplicateCaseIdEntry = ( ( sValue == "1" || sValue == "ON" || sValue == "YES" || sValue == "Y" ) ? true : false );


                if ( sParameter == "DisplayCaseTypeOnMainActivity" )
                    this.m_bDisplayCaseTypeOnMainActivity = ( ( sValue == "1" || sValue == "ON" || sValue == "YES" || sValue == "Y" ) ? true : false );

                if ( sParameter == "CaseType" )
                    this.m_oCaseTypeList.Add(sValue);
                

                // The meaning is inverted: a true DisableWiFiByDefault sets the Wi-Fi default to
                // false, which makes QueueUpload list each new upload in SQLOverrideWifiUploadIDs.
                if ( sParameter == "DisableWiFiByDefault" )
                    this.m_bUseWifiByDefaultForUpload = ( ( sValue == "1" || sValue == "ON" || sValue == "YES" || sValue == "Y" ) ? false : true);


            }
            conn.Close();

            // Hints are set through RunOnUiThread because this method also runs on pool threads.
            this.RunOnUiThread(() =>
            {
                this.txtCaseID.Hint = m_sCaseID_LABEL + " <required>";
            });

            this.RunOnUiThread(() =>
            {
                this.txtCaseIDConfirm.Hint = "Verify " + this.m_sCaseID_LABEL + " <required>";
            });
        }

        //----------------------------------------------------------------------
        // GetConfigurationFields
        //
        // Calls web service method to retrieve configuration options for specific 
        // data columns that should be provided on the Main form.
        // 
        // Return: None
        //----------------------------------------------------------------------
        private void GetConfigurationFields()
        {
            // Fetches the extra data fields configured for the device. On success it rebuilds the
            // three field tables from the parsed list; otherwise the stored tables stay as they
            // were.
            SQLiteConnection conn;
            conn = new SQLiteConnection(m_sDBPath, true);

            SQLConfigurationFields oConfig;
            SQLConfigurationFieldAttributes oFieldAttribute;
            SQLConfigurationFieldListItems oListItem;

            AdditionalField oField;
            
            string sJSON = "";
            int iRet = -1;
            int iFieldID = 0;

            // Cleared before the call so the list holds only the fields from this reply.
            m_oAdditionalFields = new List<AdditionalField>();
            
            try
            {
                sJSON = m_oWebSvc.GetConfigurationFields( m_sDeviceID, m_sUsername );
                iRet = ParseResponse( Constants.WS_RESPONSE_TYPE_ConfigurationFields, sJSON );
            }
            catch ( Exception e)
            {
                if ( iRet == -1 )
                {
                    m_sLastError = "Communication failed during Configuration Check";
                    Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetConfigurationFields - Exception: {0}", e.Message.ToString());
                }
            }


            if ( iRet == 0 )
            {
                Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetConfigurationFields - Error retrieving configuration fields");

            }
            else if ( iRet == 1 )
            {
                //
                // Store configuration field in the database
                //
                Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.GetConfigurationFields - DELETE FROM SQLConfigurationFields");

                // All three tables are cleared together, so list items and attributes never refer
                // to a field row from an earlier download.
                conn.Execute("DELETE FROM SQLConfigurationFields");
                conn.Execute("DELETE FROM SQLConfigurationFieldAttributes");
                conn.Execute("DELETE FROM SQLConfigurationFieldListItems");


                for ( int i = 0; i < m_oAdditionalFields.Count; i++ )
                {
                    oField = m_oAdditionalFields[i];

                    oConfig = new SQLConfigurationFields
                    {
                        SortOrder = oField.SortIndex,
                        ColumnName = oField.ColumnName,
                        Label = oField.Label,
                        DataType = oField.DataType,
                        MinLength = oField.MinLength,
                        MaxLength = oField.MaxLength,
                        Required = oField.Required,
                    };
                    conn.Insert(oConfig);

                    // The field just inserted is taken to hold the highest ConfigFieldID, and its
                    // list items and attributes are stored under that ID.
                    iFieldID = conn.CreateCommand("SELECT MAX(ConfigFieldID) FROM SQLConfigurationFields").ExecuteScalar<int>();

                    // List items keep the order in which the server sent them.
                    foreach (string sItem in oField.ListValues)
                    {
                        oListItem = new SQLConfigurationFieldListItems
                        {
                            ConfigFieldID = iFieldID,
                            ListItem = sItem,
                        };
                        conn.Insert(oListItem);
                    }
                    foreach (FieldAttribute FAttribute in oField.Attributes)
                    {

                        oFieldAttribute = new SQLConfigurationFieldAttributes
                        {
                            ConfigFieldID = iFieldID,
                            AttributeName = FAttribute.AttributeName,
                            AttributeValue = FAttribute.AttributeValue,
                        };
                        conn.Insert(oFieldAttribute);
                    }
                }
            }
            conn.Close();
        }

        //----------------------------------------------------------------------
        // GetRegistrationInfo
        //
        // Queries the device registration status and retrieves the agency
        // name and person name if the registration is valid.
        // 
        // Return: None
        //----------------------------------------------------------------------
        private void GetRegistrationInfo()
        {
            string sDeviceID = "";

            SQLiteConnection conn;
            conn = new SQLiteConnection(m_sDBPath, true);

            // The newest row by RegistrationID is the current registration; older rows remain as
            // history.
            var oRegisteredDevices = conn.Query<SQLDeviceRegistration>("SELECT * FROM SQLDeviceRegistration ORDER BY RegistrationID DESC");

            if(oRegisteredDevices.Count > 0)
            {
                sDeviceID = oRegisteredDevices[0].DeviceID;
                string sUsername = oRegisteredDevices[0].Username;
                string sEmail = oRegisteredDevices[0].Email;
                string sAgencyName = oRegisteredDevices[0].AgencyName;
                string sPersonName = oRegisteredDevices[0].PersonName;
                int iRegistrationStatus = oRegisteredDevices[0].RegistrationStatus;
                m_sRegistrationMsg = (oRegisteredDevices[0].RegistrationMsg == null ? "" : oRegisteredDevices[0].RegistrationMsg);

                // A stored registration made under a different Android ID is treated as disabled.
                // The method returns before the server check and the disabled alert.
                if ( sDeviceID != m_sDeviceID )
                {
                    Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetRegistrationInfo - Registered DeviceID and local DeviceID do not match");
                    m_iDeviceRegistrationStatus = Constants.REG_STATUS_DISABLED;
                    lblErrorMsg.Text = "DEVICE ID IS INVALID";
                    conn.Close();
                    return;
                }

                // Cached identity is loaded only from pending or approved rows; a missing person
                // name falls back to the user name.
                if ( iRegistrationStatus == Constants.REG_STATUS_PENDING || iRegistrationStatus == Constants.REG_STATUS_APPROVED )
                {
                    m_sUsername = sUsername;
                    m_sEmail = sEmail;
                    m_sAgencyName = sAgencyName;
                    m_sPersonName = (sPersonName == null ? m_sUsername : sPersonName);
                }

                m_iDeviceRegistrationStatus = iRegistrationStatus;
            }
            else
            {
                // With no stored rows, the device counts as unregistered until the server says
                // otherwise.
                m_iDeviceRegistrationStatus = Constants.REG_STATUS_UNREGISTERED;
            }


            // With a network, the server's record is fetched; ParseResponse overwrites the site,
            // user name, email, names and status fields with it.
            if (IsNetworkConnected())
            {
                int iRet = -1;
                try
                {
                    string sJSON = m_oWebSvc.GetRegistrationInfo(m_sDeviceID);
                    iRet = ParseResponse(Constants.WS_RESPONSE_TYPE_ServerRegistration, sJSON);
                }
                catch (System.Net.WebException e1)
                {
                    if (iRet == -1)
                    {
                        m_sLastError = "Communication failed during GetRegistration";
                        Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetRegistrationInfo - WebException: {0}", e1.Message.ToString());
                        iRet = 0;
                    }
                }
                catch (System.Exception e1)
                {
                    if (iRet == -1)
                    {
                        m_sLastError = "Communication failed during GetRegistration";
                        Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetRegistrationInfo - Exception: {0}", e1.Message.ToString());
                        iRet = 0;
                    }
                }


                if (iRet == 1)
                {
                    //
                    // Only act if the Registration Status is different or new.
                    //
                    int iVerificationStatus = conn.CreateCommand("SELECT RegistrationStatus FROM SQLDeviceRegistration WHERE RegistrationID = (SELECT MAX(RegistrationID) FROM SQLDeviceRegistration)").ExecuteScalar<int>();


                    // The server's status is compared with the newest stored row, and a new row is
                    // appended only when they differ, so repeated checks with no change write
                    // nothing. A status string outside the four known values maps to unregistered
                    // and is recorded the same way.
                    if (iVerificationStatus != m_iDeviceRegistrationStatus)
                    {
                        //
                        // Update Verification
                        //
                        string sDTStamp = GetCurrentDTStamp(true);

                        Android.Util.Log.Debug(Constants.LOG_TAG, "MainActivity.GetRegistrationInfo - INSERT SQLDeviceRegistration (PersonName = {0}, AgencyName = {1}, Email = {2}, RegistrationStatus = {3}, DTStatus = {4})", m_sPersonName, m_sAgencyName, m_sEmail, m_iDeviceRegistrationStatus, sDTStamp );

                        SQLDeviceRegistration oReg;

                        oReg = new SQLDeviceRegistration
                        {
                            DeviceID = m_sDeviceID,
                            DTRegistered = sDTStamp,
                            Site = m_sSite,
                            Username = m_sUsername,
                            Password = m_sPassword,
                            Email = m_sEmail,
                            RegistrationStatus = m_iDeviceRegistrationStatus,
                            RegistrationMsg = m_sRegistrationMsg
                        };
                        conn.Insert(oReg);

                        // The controls follow the new status straight away, even when this runs as
                        // part of RegisterDevice's posted updates.
                        this.RunOnUiThread(() => SetMainControls(m_iDeviceRegistrationStatus));
                    }
                }
            }
            conn.Close();


            // A disabled device gets an alert, with the server's message added after a blank line
            // when there is one.
            if ( m_iDeviceRegistrationStatus == Constants.REG_STATUS_DISABLED )
            {
                string sAlertMsg = "This device has been disabled.";
                sAlertMsg += (m_sRegistrationMsg.Length > 0 ? "\n\n" + m_sRegistrationMsg : "" );

                DisplayAlertMsg( "Device Disabled", sAlertMsg, false );
            }

        }

        //----------------------------------------------------------------------
        // ParseResponse
        //
        // Verifies the content of the json_data buffer and parses the registration
        // status and subsequent string variables.
        // 
        // Return: 0 = Device Not Registered
        //         1 = Device Registration Pending
        //         2 = Device Registration Approved
        //         3 = Device Registration Rejected
        //         4 = Device Disabled
        //         5 = Unable to verify Device Registration at this time.
        //----------------------------------------------------------------------
        private int ParseResponse( string sResponseType, string sResponse )
        {
            // Decodes a web service reply by response type and writes the results straight into
            // the activity's fields. The reply must be a JSON array whose first element is the
            // body; its "error" entry or a type-specific section decides the outcome. Only the
            // first entry of a section is read, except for options, fields and site codes.
            string sFunction = "";
            string sPoint = "";
            string sMsg = "";

            // Cleared on every call, so the device message reflects only the latest verification
            // reply.
            m_sDeviceMsg = "";

            if ( sResponseType == Constants.WS_RESPONSE_TYPE_VersionCheck )
            {
                // A reply such as [{"versioncheck":[...]}] reaches the version section. A root
                // JSON object would fail this cast and throw to the caller's catch block.
                JObject body = (JObject)JToken.Parse( sResponse ).First;
                if ( body["error"] != null )
                {
                    foreach ( JToken t in body["error"] )
                    {
                        sFunction = (string)t["function"];
                        sPoint = (string)t["point"];
                        sMsg = (string)t["msg"];

                        break;
                    }

                    // Only these three error points set a message; any other point leaves
                    // m_sLastError as it was.
                    if ( sPoint == "SQLConnect" )
                        this.m_sLastError = "Communication Failure: Unable to Register";

                    if ( sPoint == "SQLExecute" )
                        this.m_sLastError = "Configuration Error: Unable to Register";

                    if ( sPoint == "SQLRetrieve" )
                        this.m_sLastError = "Server Error: Registration Status Unknown";

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.ParseResponse.VersionCheck - {0} : {1} : {2}", sFunction, sPoint, sMsg);

                    // Error sections for version check, registration, options, fields, site codes
                    // and server registration return 0.
                    return 0;
                }
                else if ( body["versioncheck"] != null)
                {
                    // A reply with neither section falls through to return 1 with nothing changed.
                    foreach (JToken t in body["versioncheck"])
                    {
                        m_iAppUpdateVersion = (int)t["currentversion"];
                        m_iAppUpdateVersionRequired = (int)t["requiredversion"];
                        m_sAppUpdateURL = (string)t["updateurl"];
                        m_sAppUpdateTitle = (string)t["updatetitle"];
                        m_sAppUpdateMessage = (string)t["updatemsg"];

                        break;
                    }
                }
            }

            else if ( sResponseType == Constants.WS_RESPONSE_TYPE_Registration )
            {
                JObject body = (JObject)JToken.Parse( sResponse ).First;
                if ( body["error"] != null )
                {
                    foreach ( JToken t in body["error"] )
                    {
                        sFunction = (string)t["function"];
                        sPoint = (string)t["point"];
                        sMsg = (string)t["msg"];

                        break;
                    }

                    if ( sPoint == "SQLConnect" )
                        this.m_sLastError = "Communication Failure: Unable to Register";

                    if ( sPoint == "SQLExecute" )
                        this.m_sLastError = "Configuration Error: Unable to Register";

                    if ( sPoint == "SQLRetrieve" )
                        this.m_sLastError = "Server Error: Registration Status Unknown";

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.ParseResponse.Registration - {0} : {1} : {2}", sFunction, sPoint, sMsg);

                    return 0;
                }
                else if ( body["registration"] != null)
                {
                    // Names and the server message are stored before the status is mapped, so a
                    // rejected or disabled reply still updates them.
                    foreach (JToken t in body["registration"])
                    {
                        this.m_sAgencyName = (string)t["agencyname"];
                        this.m_sPersonName = (string)t["personname"];
                        string sResult = (string)t["status"];
                        sMsg = (string)t["msg"];
                        m_sRegistrationMsg = sMsg;

                        //
                        // Validate Registration length and parse
                        //
                        switch ( sResult )
                        {
                            // Status text maps onto the REG_STATUS constants. Disabled and
                            // rejected also keep the server's message in m_sLastError for the
                            // alert in RegisterDevice; any other text means unregistered.
                            case "PENDING":
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_PENDING;
                                break;

                            case "APPROVED":
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_APPROVED;
                                break;

                            case "DISABLED":
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_DISABLED;
                                this.m_sLastError = sMsg;
                                break;

                            case "REJECTED":
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_NOT_APPROVED;
                                this.m_sLastError = sMsg;
                                break;

                            default:
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_UNREGISTERED;
                                break;
                        }

                        break;
                    }
                }
            }

            else if ( sResponseType == Constants.WS_RESPONSE_TYPE_Verification )
            {
                JObject body = (JObject)JToken.Parse( sResponse ).First;
                if ( body["error"] != null )
                {
                    foreach ( JToken t in body["error"] )
                    {
                        sFunction = (string)t["function"];
                        sPoint = (string)t["point"];
                        sMsg = (string)t["msg"];

                        break;
                    }

                    // For verification, an error section is only logged, and the method still ends
                    // at return 1.
                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.ParseResponse.Verification - {0} : {1} : {2}", sFunction, sPoint, sMsg);
                }
                else if ( body["verification"] != null)
                {
                    foreach (JToken t in body["verification"])
                    {
                        string sResult = (string)t["status"];
                        sMsg = (string)t["msg"];
                        m_sRegistrationMsg = sMsg;

                        //
                        // Validate Registration length and parse
                        //
                        if ( sResult == "0" )
                        {
                            // "0" disables the device and is the only result that returns 0. "-1"
                            // resets the device to unregistered, and any other status leaves the
                            // current state and returns 1.
                            this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_DISABLED;
                            this.m_sLastError = sMsg;
                            this.m_sDeviceMsg = sMsg;
                            return 0;
                        }
                        else if ( sResult == "-1" )
                        {
                            this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_UNREGISTERED;
                        }
                        break;
                    }
                }
            }

            else if ( sResponseType == Constants.WS_RESPONSE_TYPE_QueueUpload )
            {
                JObject body = (JObject)JToken.Parse(sResponse).First;
                if (body["error"] != null)
                {
                    foreach (JToken t in body["error"])
                    {
                        sFunction = (string)t["function"];
                        sPoint = (string)t["point"];
                        sMsg = (string)t["msg"];

                        break;
                    }

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.ParseResponse.QueueUpload - {0} : {1} : {2}", sFunction, sPoint, sMsg);
                }
                else if (body["queueupload"] != null)
                {
                    foreach (JToken t in body["queueupload"])
                    {
                        int iServerUploadID;

                        // Returns the server's upload ID when it parses as an integer. Otherwise
                        // execution reaches the final return 1, as it also does for an error
                        // section of this type.
                        if ( int.TryParse((string)t["serveruploadid"], out iServerUploadID) )
                            return iServerUploadID;
                        else
                            break;
                    }
                }
            }

            else if (sResponseType == Constants.WS_RESPONSE_TYPE_ConfigurationOptions)
            {
                JObject body = (JObject)JToken.Parse(sResponse).First;
                if (body["error"] != null)
                {
                    foreach (JToken t in body["error"])
                    {
                        sFunction = (string)t["function"];
                        sPoint = (string)t["point"];
                        sMsg = (string)t["msg"];

                        break;
                    }

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.ParseResponse.GetConfigurationOptions - {0} : {1} : {2}", sFunction, sPoint, sMsg);

                    return 0;
                }
                else if (body["configurationoptions"] != null)
                {
                    JToken configOptions = body["configurationoptions"];

                    string sParameter;
                    string sValue;
                    
                    // The lists are rebuilt for each reply; a parameter or value equal to "-1" is
                    // left out of its own list.
                    m_oParameterList = new List<string>();
                    m_oValueList = new List<string>();
                
                    foreach ( JToken c in configOptions )
                    {
                        sParameter = (string)c["parameter"];
                        sValue = (string)c["value"];

                        if ( sParameter != "-1" )
                            m_oParameterList.Add(sParameter);

                        if ( sValue != "-1" )
                            m_oValueList.Add(sValue);

                    }
                }
            }

            else if (sResponseType == Constants.WS_RESPONSE_TYPE_ConfigurationFields)
            {
                JObject body = (JObject)JToken.Parse(sResponse).First;
                if (body["error"] != null)
                {
                    foreach (JToken t in body["error"])
                    {
                        sFunction = (string)t["function"];
                        sPoint = (string)t["point"];
                        sMsg = (string)t["msg"];

                        break;
                    }

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.ParseResponse.GetConfigurationFields - {0} : {1} : {2}", sFunction, sPoint, sMsg);

                    return 0;
                }
                else if (body["configurationfields"] != null)
                {
                    // Each entry becomes one AdditionalField with its position, column, prompt,
                    // type and length limits, followed by its list items and attributes.
                    foreach (JToken configFieldList in body["configurationfields"])
                    {
                        AdditionalField oField = new AdditionalField();
                        List<FieldAttribute> oAttributes;

                        oField.SortIndex = (int)configFieldList["sortindex"];
                        oField.ColumnName = (string)configFieldList["columnname"];
                        oField.Label = (string)configFieldList["prompt"];
                        oField.DataType = (string)configFieldList["datatype"];
                        oField.MinLength = (int)configFieldList["minlength"];
                        oField.MaxLength = (int)configFieldList["maxlength"];

                        //
                        // Add each list item returned for the field
                        //
                        if ( configFieldList["listvalues"] != null )
                        {
                            // "listvalues" is an array whose first element holds the "itemlist";
                            // each item's text is added in order.
                            JObject values = (JObject)configFieldList["listvalues"].First;
                            if ( values["itemlist"] !=  null)
                            {
                                foreach (JToken v in values["itemlist"])
                                {
                                    JToken listItem = v["listitem"];
                                    oField.AddListItem(listItem.ToString());
                                }
                            }
                        }

                        //
                        // Pull field attributes into a list for parsing
                        //
                        oAttributes = new List<FieldAttribute>();
                        if ( configFieldList["fieldvalidation"] != null )
                        {
                            JObject validation = (JObject)configFieldList["fieldvalidation"].First;

                            if (validation["attributes"] != null )
                            {
                                foreach (JToken t in validation["attributes"])
                                {
                                    // Names are lowercased and values uppercased before matching,
                                    // so "Required" with "yes" becomes required and YES.
                                    string prop = t["attributename"].ToString().ToLower();
                                    string value = t["attributevalue"].ToString().ToUpper();

                                    oAttributes.Add(new FieldAttribute { AttributeName = prop, AttributeValue = value });
                                }
                            }
                        }

                        foreach (FieldAttribute a in oAttributes)
                        {
                            string sValue = a.AttributeValue;

                            // The required attribute sets the field's Required flag, accepting 1,
                            // ON, YES, Y or TRUE after uppercasing; every other attribute is kept
                            // on the field.
                            if ( a.AttributeName == "required" )
                            {
                                oField.Required = ( sValue == "1" || sValue == "ON" || sValue == "YES" || sValue == "Y" || sValue == "TRUE" ? true : false);
                            }
                            else
                            {
                                oField.AddFieldAttribute(a);
                            }
                        }

                        // store AdditionalField
                        m_oAdditionalFields.Add(oField);
                    }
                }
            }

            else if (sResponseType == Constants.WS_RESPONSE_TYPE_SiteCodes)
            {
                JObject body = (JObject)JToken.Parse(sResponse).First;
                if (body["error"] != null)
                {
                    foreach (JToken t in body["error"])
                    {
                        sFunction = (string)t["function"];
                        sPoint = (string)t["point"];
                        sMsg = (string)t["msg"];

                        break;
                    }

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.ParseResponse.GetSiteCodes - {0} : {1} : {2}", sFunction, sPoint, sMsg);

                    return 0;
                }
                else if (body["sitecodelist"] != null)
                {
                    JToken siteCodes = body["sitecodelist"];

                    string sParameter;
                    string sValue;

                    // Both site lists are replaced by each successful reply.
                    m_oSiteCodeList = new List<string>();
                    m_oSiteLiteralList = new List<string>();
                
                    foreach ( JToken c in siteCodes )
                    {
                        sParameter = (string)c["code"];
                        sValue = (string)c["description"];

                        if ( sParameter != "-1" )
                            m_oSiteCodeList.Add(sParameter);

                        if ( sValue != "-1" )
                            m_oSiteLiteralList.Add(sValue);

                    }
                }
            }

            else if ( sResponseType == Constants.WS_RESPONSE_TYPE_ServerRegistration )
            {
                JObject body = (JObject)JToken.Parse( sResponse ).First;
                if ( body["error"] != null )
                {
                    foreach ( JToken t in body["error"] )
                    {
                        sFunction = (string)t["function"];
                        sPoint = (string)t["point"];
                        sMsg = (string)t["msg"];

                        break;
                    }

                    if ( sPoint == "SQLConnect" )
                        this.m_sLastError = "Communication Failure: Unable to Pull Registration";

                    if ( sPoint == "SQLExecute" )
                        this.m_sLastError = "Configuration Error: Unable to Pull Registration";

                    if ( sPoint == "SQLRetrieve" )
                        this.m_sLastError = "Server Error: Registration Status Unknown";

                    Android.Util.Log.Warn(Constants.LOG_TAG, "MainActivity.ParseResponse.ServerRegistration - {0} : {1} : {2}", sFunction, sPoint, sMsg);

                    return 0;
                }
                else if ( body["registrationinfo"] != null)
                {
                    foreach (JToken t in body["registrationinfo"])
                    {
                        // Fills the same fields that the registration dialog would; RegisterDevice
                        // and GetRegistrationInfo later store them in SQLite.
                        m_sSite = (string)t["site"];
                        m_sUsername = (string)t["username"];
                        m_sEmail = (string)t["email"];
                        m_sAgencyName = (string)t["agencyname"];
                        m_sPersonName = (string)t["personname"];
                        string sResult = (string)t["status"];
                        sMsg = (string)t["msg"];
                        m_sRegistrationMsg = sMsg;

                        //
                        // Validate Registration length and parse
                        //
                        switch ( sResult )
                        {
                            // Uses the same status mapping as the registration reply, so unknown
                            // text again means unregistered.
                            case "PENDING":
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_PENDING;
                                break;
 
                            case "APPROVED":
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_APPROVED;
                                break;
 
                            case "DISABLED":
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_DISABLED;
                                this.m_sLastError = sMsg;
                                break;
 
                            case "REJECTED":
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_NOT_APPROVED;
                                this.m_sLastError = sMsg;
                                break;

                            default:
                                this.m_iDeviceRegistrationStatus = Constants.REG_STATUS_UNREGISTERED;
                                break;
                        }

                        break;
                    }
                }
            }

            // Reaching the end counts as success for every type without an earlier return,
            // including an unknown response type.
            return 1;
        }

        //----------------------------------------------------------------------
        // ParseFieldAttributes
        //
        //   Pull attrribute list and set in the List<FieldAttribute> object by 
        //   parsing the JSON passed in.  The JSON will be an array of AttributeName
        //   and AttributeValue pairs such as:
        //
        //        {"attributes":
        //            [
        //                {"attributename":"required","attributevalue":"1"},
        //                {"attributename":"visible","attributevalue":"1"}
        //            ]
        //        }
        //
        // Variables:   sAttribute - The JSON encapsulating the field attributes
        //              oAttributes - The place holder for the attributes
        // Return: None
        //----------------------------------------------------------------------
        private void ParseFieldAttributes( string sAttributes, ref List<FieldAttribute> oAttributes )
        {
            // The ref list is replaced, not appended to. An empty string gives an empty list;
            // otherwise the text must be an object with an "attributes" array, and names and
            // values keep their original case.
            oAttributes = new List<FieldAttribute>();

            if ( sAttributes.Length > 0 )
            {
                var oFA = JObject.Parse(sAttributes);
                foreach (var a in oFA["attributes"])
                {
                    JToken prop = a["attributename"];
                    JToken value = a["attributevalue"];

                    oAttributes.Add( new FieldAttribute {AttributeName = (string)prop, AttributeValue = (string)value} );
                }
            }

            return;
        }

        //----------------------------------------------------------------------
        // VerifyDevice
        //
        // The VerifyDevice function asks the server for the disposition
        // of the device.
        // 
        // Return: -1 = Indeterminate
        //          0 = Device Disabled
        //          1 = Device Verified
        //----------------------------------------------------------------------
        private int VerifyDevice( string sDeviceID )
        {
            SQLiteConnection conn;
            conn = new SQLiteConnection(m_sDBPath, true);

            string sDTStamp = GetCurrentDTStamp(true);

            int iRet = -1;

            string sJSON;

            // Without a network the server is not asked and -1 is returned, leaving the status as
            // loaded.
            if(IsNetworkConnected())
            {
                try
                {
                    sJSON = m_oWebSvc.VerifyDevice( sDeviceID );
                    iRet = ParseResponse( Constants.WS_RESPONSE_TYPE_Verification, sJSON );
                }
                catch ( System.Net.WebException e )
                {
                    if ( iRet == -1 )
                    {
                        m_sLastError = "Unable to verify Device Registration";
                        Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.VerifyDevice - WebException: {0}", e.Message.ToString());
                        // A failed call counts as verified (1), so an unreachable server does not
                        // lock the device.
                        iRet = 1;
                    }
                }
                catch (System.Exception e)
                {
                    if ( iRet == -1 )
                    {
                        m_sLastError = "Unable to verify Device Registration";
                        Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.VerifyDevice - Exception: {0}", e.Message.ToString());
                        iRet = 1;
                    }
                }

                // Only a "0" verification result reaches this branch; it disables the device and
                // shows the server's message.
                if ( iRet == 0 )
                {
                    m_iDeviceRegistrationStatus = Constants.REG_STATUS_DISABLED;
                    this.DisplayAlertMsg( "Device Disabled", this.m_sLastError, false );
                }

            }
            conn.Close();
            return iRet;
        }

        //----------------------------------------------------------------------
        // IsValidEmail
        //
        // Verify that the email address is within the proper parameters.
        //
        //
        //  Return: True if valid, False if not
        //----------------------------------------------------------------------
        private bool IsValidEmail(string sEmail)
        {
            try
            {
                // MailAddress also accepts an address with a display name in angle brackets, but
                // its Address holds only the bracketed part, so the exact comparison rejects that
                // form. Input that MailAddress cannot parse throws and returns false.
                var addr = new System.Net.Mail.MailAddress(sEmail);
                return addr.Address == sEmail;
            }
            catch
            {
                return false;
            }
        }

        private void GetUploadStatus()
        {
            string sStatus = "";

            string sDTStamp = GetCurrentDTStamp(true);

            // Cleared first, so the label stays blank if the database cannot be opened.
            lblUploadsPending.Text = "";
            
            SQLiteConnection conn;
            try
            {   
                conn = new SQLiteConnection(m_sDBPath, true);
            }
            catch ( SQLiteException e )
            {
                Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetUploadStatus - SQLiteException: {0}", e.Message.ToString());
                return;
            }
            catch (System.Exception e)
            {
                Android.Util.Log.Error(Constants.LOG_TAG, "MainActivity.GetUploadStatus - Exception: {0}", e.Message.ToString());
                return;
            }

            int iUploadsPending = 0;
            // Counts every upload not yet verified, complete or failed, including rows still
            // waiting for files.
            iUploadsPending = conn.CreateCommand("SELECT COUNT(*) FROM SQLUpload WHERE UploadStatus NOT IN (?, ?, ?)", Constants.UPLOAD_STATUS_VERIFIED, Constants.UPLOAD_STATUS_COMPLETE, Constants.UPLOAD_STATUS_FAILED).ExecuteScalar<int>();
            conn.Close();

            if ( iUploadsPending > 0)
            {
                // One pending upload gives "(1 Upload Pending)"; three give "(3 Uploads Pending)".
                if ( iUploadsPending == 1 )
                    sStatus = "(1 Upload Pending)";
                else
                    sStatus = "(" + iUploadsPending.ToString() + " Uploads Pending)";
            }
            else
            {
                sStatus = "(No Uploads Pending)";
            }

            lblUploadsPending.Text = sStatus;

            return;
            
        }

        private void SetProgressBar ( bool ActiveState, string DisplayMessage )
        {
            // Both views are looked up on every call; the message is shown only while the bar is
            // visible.
            ProgressBar oProgress = FindViewById<ProgressBar>(Resource.Id.prgWorking);
            TextView oMsg = FindViewById<TextView>(Resource.Id.lblWorking);

            oProgress.Visibility = ( ActiveState ? ViewStates.Visible : ViewStates.Invisible );
            oMsg.Text = ( ActiveState ? DisplayMessage: "" );
        }

        private void DisplayToastMsg ( string Message, ToastLength Duration, GravityFlags Gravity, int xOffset, int yOffset )
        {
            Toast toast = Toast.MakeText(this, Message, Duration);
            // The offsets are measured from the position that the gravity flags choose.
            toast.SetGravity( Gravity, xOffset, yOffset );
            toast.Show();
        }

        private void DisplayAlertMsg( string Title, string Message, bool ShowCancel = false )
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle(Title);
            alert.SetMessage (Message );
            // Both buttons refresh the connectivity label when pressed. Showing is posted to the
            // UI thread, so pool-thread callers such as RegisterDevice can use this method.
            alert.SetPositiveButton("Ok", (senderAlert, args) => {
                SetConnectivityFeedback( IsNetworkConnected(), IsWifiConnected() );
            });

            if ( ShowCancel )
            {
                alert.SetNegativeButton("Cancel", (senderAlert, args) => {
                    SetConnectivityFeedback( IsNetworkConnected(), IsWifiConnected() );
                });
            }

            this.RunOnUiThread(() => { alert.Show(); });
        }
        //------------------------------------------------------------------------------
        // DownloadFile
        //
        // Starts an asynchronous download of the update file.
        //
        // Variables:   sDownloadURL - URL of file download
        //              sLocalPath - Destination containing local install file to be installed
        //
        // Return: 0 = Success
        //         1 = Error - Starting the download
        //------------------------------------------------------------------------------
        private int DownloadFile( string sDownloadURL, string sLocalPath )
        {
            // Returns as soon as the download starts; progress and completion arrive through
            // ProgressChanged and Completed. 0 means the download started, and 1 means starting it
            // threw, with the reason in m_sLastError.
            var downloader = new WebClient();
            downloader.DownloadFileCompleted += Completed;
            downloader.DownloadProgressChanged += ProgressChanged;

            System.Uri download = new System.Uri(sDownloadURL);

            try
            {
                downloader.DownloadFileAsync(download, sLocalPath);
            }
            catch (System.Net.WebException e)
            {
                m_sLastError = "WebException downloading update: " + e.Message.ToString();
                return 1;
            }
            catch (System.Exception e)
            {
                m_sLastError = "Exception downloading update: " + e.Message.ToString();
                return 1;
            }

            return 0;

        }

        void ProgressChanged ( object sender, DownloadProgressChangedEventArgs e )
        {
            // When the server sends no length, TotalBytesToReceive is -1, which SizeSuffix shows
            // as "-1.0 bytes".
            this.SetProgressBar( true, "Downloaded " + SizeSuffix(e.BytesReceived) + " of " + SizeSuffix(e.TotalBytesToReceive));
        }
 
        void Completed( object sender, AsyncCompletedEventArgs e )
        {
            // A canceled download does nothing, so the progress bar and its last message stay as
            // they were.
            if ( !e.Cancelled )
            {
                if ( e.Error != null )
                {
                    m_sLastError = "Error downloading update file: " + e.Error.Message.ToString();
                    this.RunOnUiThread(() =>
                    {
                        SetProgressBar( false, "");
                        DisplayToastMsg(m_sLastError, ToastLength.Long, GravityFlags.Bottom | GravityFlags.CenterHorizontal, 0, 20);
                    });
                    return;
                }

                this.RunOnUiThread(() =>
                {

                    SetProgressBar( false, "");

                    // Installation runs only if the file exists. The stored update row is deleted
                    // first, so the next launch does not reload the old update decision.
                    if ( System.IO.File.Exists(m_sLocalInstallPath) )
                    {
                        // Clear the pending update record
                        using (var conn = new SQLiteConnection(m_sDBPath, true))
                        {
                            conn.Execute("DELETE FROM SQLApplicationUpdate");
                        }

                        // Install APK
                        var intent = new Intent(Intent.ActionView).SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(m_sLocalInstallPath)), "application/vnd.android.package-archive");
                        // NewTask lets the package installer start in its own task; this activity
                        // then finishes.
                        intent.AddFlags(ActivityFlags.NewTask);
                        StartActivity(intent);

                        //
                        // After Install intent has been launched close this one
                        //
                        Finish();
                    }

                });

            }
        }
        public static String SizeSuffix(Int64 value)
        {
            // Negative sizes are formatted from their absolute value with a minus sign. Zero
            // returns early because the logarithm of zero is negative infinity.
            if (value < 0) { return "-" + SizeSuffix(-value); }
            if (value == 0) { return "0.0 bytes"; }

            // The magnitude is the truncated base-1024 logarithm, used as both the suffix index
            // and the shift. 1536 gives 1, then 1536 / 1024 = 1.5 and "1.5 KB"; 1023 gives 0 and
            // "1,023.0 bytes" with English formatting.
            int mag = (int)Math.Log(value, 1024);
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            return String.Format("{0:n1} {1}", adjustedSize, SizeSuffixes[mag]);
        }

    }
}
