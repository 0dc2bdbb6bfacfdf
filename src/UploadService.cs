/*
 * Sends queued image uploads to the web service on a thread-pool thread, with a static flag that
 * lets only one run go at a time. Each start reads the device id, database path and service URL
 * from the intent. ProcessUploads then opens the database, checks the network once and hands each
 * unfinished upload, in upload id order, to ProcessUpload. ProcessUpload steps that upload through
 * its states and saves the status after every step. A run that leaves any upload unfinished,
 * skipped ones included, arms a one-shot retry timer; otherwise the service stops itself.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;

using SQLite;
using Newtonsoft.Json.Linq;

namespace CSImageUpload
{
    /// <summary>
    /// Sends the queued uploads to the upload web service on a worker thread, one run at a time:
    /// each upload moves from QUEUED_LOCAL through QUEUED_SERVER, UPLOADED and VERIFIED to
    /// COMPLETE. Uploads go over Wi-Fi only, unless their id is in SQLOverrideWifiUploadIDs.
    /// While any remain unsent, it tries again every 10 seconds; then it stops itself.
    /// </summary>
    [Service]
    public class UploadService : Service
    {
        /// <summary>
        /// In milliseconds: 10000 ms gives 10 seconds between runs.
        /// </summary>
        private const int                               RETRY_INTERVAL = 10000;

        /// <summary>
        /// Static so that every instance and thread sees it: 0 means idle and 1 means a run is
        /// going. StartProcessing sets it atomically, and ProcessUploads clears it in its finally
        /// block.
        /// </summary>
        private static int                              s_iProcessing;

        private string                                  m_sDeviceID = "";
        private string                                  m_sDBPath = "";
        private string                                  m_sWebServiceURL = "";
        private System.Threading.Timer                  m_tRetry;

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        //----------------------------------------------------------------------
        // OnStartCommand
        //
        // Takes the device id, database path and web service URL from the intent and starts
        // a processing run unless one is already going.
        //
        // Return: Sticky
        //----------------------------------------------------------------------
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            m_sDeviceID = intent.GetStringExtra(Constants.DEVICE_ID);
            m_sDBPath = intent.GetStringExtra(Constants.DB_PATH);
            m_sWebServiceURL = intent.GetStringExtra(Constants.URL_UPLOAD);

            Android.Util.Log.Debug(Constants.LOG_TAG, "UploadService.OnStartCommand");

            StartProcessing();
            return StartCommandResult.Sticky;
        }

        private void StartProcessing()
        {
            // CompareExchange writes 1 only while the flag is 0 and returns the old value, so only
            // the first caller queues a run. A start during a run gets 1 back and does nothing.
            // Uploads that the running query missed still count in that run's final tally, so its
            // retry timer picks them up.
            if (Interlocked.CompareExchange(ref s_iProcessing, 1, 0) == 0)
                ThreadPool.QueueUserWorkItem(o => ProcessUploads());
        }

        //----------------------------------------------------------------------
        // ProcessUploads
        //
        // Takes each unsent upload, by upload id, as far along as it goes, then retries
        // later while any remain unsent, or stops the service when none do.
        //
        // Return: None
        //----------------------------------------------------------------------
        private void ProcessUploads()
        {
            // Starts at 1 so that if opening the database or a query throws, a retry is still
            // scheduled instead of the service stopping.
            int iRemaining = 1;
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(m_sDBPath, true))
                {
                    CSImageUpload.CSImageUploadWS.UploadService oWebSvc = new CSImageUpload.CSImageUploadWS.UploadService();
                    oWebSvc.Url = m_sWebServiceURL;

                    ConnectivityManager cm = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
                    NetworkInfo oNetwork = cm.ActiveNetworkInfo;
                    bool bNetwork = (oNetwork != null && oNetwork.IsConnected);
                    bool bWifi = cm.GetNetworkInfo(ConnectivityType.Wifi).IsConnected;

                    // BETWEEN is inclusive, so this takes QUEUED_LOCAL, VERIFIED and every status
                    // value in between. It relies on the states still to be worked on lying in
                    // that range.
                    var oUploads = conn.Query<SQLUpload>("SELECT * FROM SQLUpload WHERE UploadStatus BETWEEN ? AND ? ORDER BY UploadID", Constants.UPLOAD_STATUS_QUEUED_LOCAL, Constants.UPLOAD_STATUS_VERIFIED);
                    foreach (SQLUpload oUpload in oUploads)
                    {
                        // With no network every upload is skipped. On Wi-Fi all uploads go. On
                        // another network only uploads with a row in SQLOverrideWifiUploadIDs go.
                        // Skipped uploads still count as remaining, so the retries go on every 10
                        // seconds until they are sent.
                        if (!bNetwork || (!bWifi && conn.ExecuteScalar<int>("SELECT COUNT(*) FROM SQLOverrideWifiUploadIDs WHERE UploadID = ?", oUpload.UploadID) == 0))
                            continue;

                        // A per-upload catch means one failure, such as a dropped connection or a
                        // file gone before ReadAllBytes, leaves that upload at its last saved
                        // status while the loop moves on to the next.
                        try
                        {
                            ProcessUpload(conn, oWebSvc, oUpload);
                        }
                        catch (System.Exception e)
                        {
                            Android.Util.Log.Error(Constants.LOG_TAG, "UploadService.ProcessUploads - UploadID {0}: {1}", oUpload.UploadID, e.Message);
                        }
                    }

                    iRemaining = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM SQLUpload WHERE UploadStatus BETWEEN ? AND ?", Constants.UPLOAD_STATUS_QUEUED_LOCAL, Constants.UPLOAD_STATUS_VERIFIED);
                }
            }
            catch (System.Exception e)
            {
                Android.Util.Log.Error(Constants.LOG_TAG, "UploadService.ProcessUploads - Exception: {0}", e.Message);
            }
            finally
            {
                s_iProcessing = 0;
            }

            Android.Util.Log.Debug(Constants.LOG_TAG, "UploadService.ProcessUploads - {0} uploads remain", iRemaining);

            if (iRemaining > 0)
                m_tRetry = new System.Threading.Timer(o => StartProcessing(), null, RETRY_INTERVAL, Timeout.Infinite);
            else
                StopSelf();
        }

        //----------------------------------------------------------------------
        // ProcessUpload
        //
        // Moves one upload forward, state by state, for as long as it advances. A file
        // that fails verification sends the upload back to QUEUED_SERVER, to be sent again
        // on the next run.
        //
        // Return: None
        //----------------------------------------------------------------------
        private void ProcessUpload(SQLiteConnection conn, CSImageUpload.CSImageUploadWS.UploadService oWebSvc, SQLUpload oUpload)
        {
            // With iLastStatus at -1, the first pass runs for any non-negative status below
            // COMPLETE. After that a pass follows only if the previous one raised the status, so a
            // step that stays put or goes back ends the loop until the next run.
            int iStatus = oUpload.UploadStatus;
            int iLastStatus = -1;

            while (iStatus > iLastStatus && iStatus < Constants.UPLOAD_STATUS_COMPLETE)
            {
                iLastStatus = iStatus;
                // Re-read on every pass because SetFileStatus writes only to the database; the
                // rows from the previous pass still hold the old FileStatus.
                var oFiles = conn.Query<SQLFile>("SELECT * FROM SQLFile WHERE UploadID = ? ORDER BY FileID", oUpload.UploadID);

                switch (iStatus)
                {
                    case Constants.UPLOAD_STATUS_QUEUED_LOCAL:
                        // Every file is checked before the upload fails, so all missing files are
                        // marked, not only the first.
                        bool bMissing = false;
                        foreach (SQLFile oFile in oFiles)
                        {
                            if (!File.Exists(oFile.FilePath))
                            {
                                Android.Util.Log.Warn(Constants.LOG_TAG, "UploadService.ProcessUpload - Missing file: {0}", oFile.FilePath);
                                SetFileStatus(conn, oFile, Constants.FILE_STATUS_MISSING);
                                bMissing = true;
                            }
                        }
                        if (bMissing)
                        {
                            iStatus = Constants.UPLOAD_STATUS_FAILED_MISSINGFILES;
                            break;
                        }

                        // The hashes are stored before the server is told of the upload, so that
                        // VerifyFile can send them later. If queuing fails, they are computed
                        // again on the next run.
                        foreach (SQLFile oFile in oFiles)
                            conn.Execute("UPDATE SQLFile SET FileHash = ? WHERE UploadID = ? AND FileID = ?", GetFileHash(oFile.FilePath), oFile.UploadID, oFile.FileID);

                        JToken oQueued = ParseResult(oWebSvc.QueueUpload(m_sDeviceID, oUpload.UploadID, oUpload.CaseID, oUpload.CaseType, oUpload.UserName, oUpload.EmailReceipt, oUpload.DTInserted, oUpload.ImageCount, oUpload.AdditionalFields), "queueupload");
                        int iServerUploadID;
                        // The reply must hold a positive integer serveruploadid. For
                        // [{"queueupload":[{"serveruploadid":"42"}]}] the upload gets server id 42
                        // and moves on. An error, a missing key or 0 leaves it at QUEUED_LOCAL,
                        // which ends the loop.
                        if (oQueued != null && int.TryParse((string)oQueued["serveruploadid"], out iServerUploadID) && iServerUploadID > 0)
                        {
                            // Also set on the object, because later passes read oUpload, which is
                            // not reloaded.
                            oUpload.ServerUploadID = iServerUploadID;
                            conn.Execute("UPDATE SQLUpload SET ServerUploadID = ? WHERE UploadID = ?", iServerUploadID, oUpload.UploadID);
                            conn.Execute("UPDATE SQLFile SET FileStatus = ? WHERE UploadID = ?", Constants.FILE_STATUS_QUEUED_SERVER, oUpload.UploadID);
                            iStatus = Constants.UPLOAD_STATUS_QUEUED_SERVER;
                        }
                        break;

                    case Constants.UPLOAD_STATUS_QUEUED_SERVER:
                        // The pass assumes success and falls back to QUEUED_SERVER on any false
                        // reply. With three files where the second fails, files 1 and 3 become
                        // UPLOADED and the upload stays QUEUED_SERVER. The loop then ends, and the
                        // next run sends only file 2.
                        iStatus = Constants.UPLOAD_STATUS_UPLOADED;
                        foreach (SQLFile oFile in oFiles)
                        {
                            if (oFile.FileStatus != Constants.FILE_STATUS_QUEUED_SERVER)
                                continue;
                            if (oWebSvc.UploadFile(m_sDeviceID, oUpload.ServerUploadID, oFile.FileID, Path.GetFileName(oFile.FilePath), File.ReadAllBytes(oFile.FilePath)))
                                SetFileStatus(conn, oFile, Constants.FILE_STATUS_UPLOADED);
                            else
                                iStatus = Constants.UPLOAD_STATUS_QUEUED_SERVER;
                        }
                        break;

                    case Constants.UPLOAD_STATUS_UPLOADED:
                        // Same pattern: a file the server does not confirm goes back to
                        // QUEUED_SERVER, and so does the upload. The next run sends only that file
                        // again and then verifies only it, since verified files are skipped.
                        iStatus = Constants.UPLOAD_STATUS_VERIFIED;
                        foreach (SQLFile oFile in oFiles)
                        {
                            if (oFile.FileStatus != Constants.FILE_STATUS_UPLOADED)
                                continue;
                            JToken oVerified = ParseResult(oWebSvc.VerifyFile(m_sDeviceID, oUpload.ServerUploadID, oFile.FileID, oFile.FileHash), "verifyfile");
                            if (oVerified != null && (string)oVerified["status"] == "1")
                            {
                                SetFileStatus(conn, oFile, Constants.FILE_STATUS_VERIFIED);
                            }
                            else
                            {
                                Android.Util.Log.Warn(Constants.LOG_TAG, "UploadService.ProcessUpload - File {0} of upload {1} failed verification and is sent again", oFile.FileID, oUpload.UploadID);
                                SetFileStatus(conn, oFile, Constants.FILE_STATUS_QUEUED_SERVER);
                                iStatus = Constants.UPLOAD_STATUS_QUEUED_SERVER;
                            }
                        }
                        break;

                    case Constants.UPLOAD_STATUS_VERIFIED:
                        JToken oImport = ParseResult(oWebSvc.QueueUploadsForImport(m_sDeviceID, oUpload.ServerUploadID), "queueuploadsforimport");
                        if (oImport != null && (string)oImport["status"] == "1")
                            iStatus = Constants.UPLOAD_STATUS_COMPLETE;
                        break;
                }

                Android.Util.Log.Debug(Constants.LOG_TAG, "UploadService.ProcessUpload - UPDATE SQLUpload SET UploadStatus = {0} WHERE UploadID = {1}", iStatus, oUpload.UploadID);
                // Saved after every pass, even when unchanged, so an exception in a later pass
                // leaves the upload at its last completed step.
                conn.Execute("UPDATE SQLUpload SET UploadStatus = ? WHERE UploadID = ?", iStatus, oUpload.UploadID);
            }
        }

        private void SetFileStatus(SQLiteConnection conn, SQLFile oFile, int iFileStatus)
        {
            conn.Execute("UPDATE SQLFile SET FileStatus = ? WHERE UploadID = ? AND FileID = ?", iFileStatus, oFile.UploadID, oFile.FileID);
        }

        //----------------------------------------------------------------------
        // GetFileHash
        //
        // Return: the file's MD5 as 32 upper-case hex digits, the form of FILE_HASH_DEFAULT
        //----------------------------------------------------------------------
        private string GetFileHash(string sFilePath)
        {
            // BitConverter gives upper-case byte pairs joined by dashes: bytes 0x0A, 0xFF give
            // "0A-FF", and dropping the dashes gives "0AFF". A 16-byte MD5 thus becomes 32
            // characters.
            using (MD5 oMD5 = MD5.Create())
            using (FileStream oStream = File.OpenRead(sFilePath))
                return BitConverter.ToString(oMD5.ComputeHash(oStream)).Replace("-", "");
        }

        //----------------------------------------------------------------------
        // ParseResult
        //
        // Reads the first object of the server's JSON answer.
        //
        // Return: the first entry under sKey, or null when the server answered an error
        //----------------------------------------------------------------------
        private JToken ParseResult(string sResponse, string sKey)
        {
            // The reply must be a JSON array whose first element is an object. Any other shape
            // throws here, and the per-upload catch in ProcessUploads logs it.
            JObject body = (JObject)JToken.Parse(sResponse).First;
            if (body["error"] != null)
            {
                foreach (JToken t in body["error"])
                {
                    Android.Util.Log.Warn(Constants.LOG_TAG, "UploadService.ParseResult - {0} : {1} : {2}", (string)t["function"], (string)t["point"], (string)t["msg"]);
                    break;
                }
                return null;
            }
            // For [{"verifyfile":[{"status":"1"}]}] with key verifyfile, this returns
            // {"status":"1"}. A missing key gives null, the same as an error.
            return body[sKey]?.First;
        }
    }
}
