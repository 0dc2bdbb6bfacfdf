using System;

using SQLite;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;

namespace CSImageUpload
{
    /// <summary>
    /// The upload history that "view uploads" opens: one line an upload, newest first, with the
    /// case label and id, the date queued, the image count and the status in words.
    /// </summary>
    [Activity(Label = "Upload Status", Icon = "@drawable/ic_dcsicon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class UploadStatus : Activity
    {
        /// <summary>Indexed by the UPLOAD_STATUS_* values in Constants.</summary>
        static readonly string[] StatusNames = { "Waiting for Files", "Queued", "Queued on Server", "Uploaded", "Verified", "Complete", "Failed - Missing Files", "Failed - Retry Limit", "Failed" };

        //----------------------------------------------------------------------
        // OnCreate
        //
        // Lists the uploads in the database named by the DB_PATH extra.
        //
        // Return: None
        //----------------------------------------------------------------------
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.UploadStatus);
            LinearLayout llUploadStatus = FindViewById<LinearLayout>(Resource.Id.llUploadStatus);

            string sCaseID_LABEL = Intent.GetStringExtra(Constants.CASE_NUMBER_LABEL);
            SQLiteConnection conn = new SQLiteConnection(Intent.GetStringExtra(Constants.DB_PATH), true);

            foreach (SQLUpload oUpload in conn.Query<SQLUpload>("SELECT * FROM SQLUpload ORDER BY UploadID DESC"))
            {
                TextView lblUpload = new TextView(this);
                lblUpload.Text = String.Format("{0}: {1}  {2}  {3} images  {4}", sCaseID_LABEL, oUpload.CaseID, oUpload.DTInserted, oUpload.ImageCount, StatusNames[oUpload.UploadStatus]);
                llUploadStatus.AddView(lblUpload);
            }
            conn.Close();

            Android.Util.Log.Debug(Constants.LOG_TAG, "UploadStatus.OnCreate - {0} uploads listed", llUploadStatus.ChildCount);
        }
    }
}
