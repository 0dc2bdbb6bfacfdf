/*
 * Shared numeric codes and string keys for the upload app: status codes for registration, uploads
 * and files, request and notification numbers, service addresses, and names for intent extras and
 * web-service responses. Gallery reads its launch data with the extra keys here, returns its
 * result under the INTENT_RESULT keys and logs with LOG_TAG. A key only works if the sending and
 * receiving screens use the same field, so a value changed here changes both sides at once.
 */
namespace CSImageUpload
{
    /// <summary>
    /// No access modifier, so it is internal: only code in this assembly can use these members.
    /// </summary>
    class Constants
    {
        /// <summary>
        /// Registration states run 0 to 5. The numbering restarts in each group below, so 2 means
        /// APPROVED here but QUEUED_SERVER for an upload. A stored number can only be read
        /// correctly together with the group it came from.
        /// </summary>
        public const int REG_STATUS_UNREGISTERED		= 0;
        public const int REG_STATUS_PENDING			    = 1;
        public const int REG_STATUS_APPROVED			= 2;
        public const int REG_STATUS_NOT_APPROVED		= 3;
        public const int REG_STATUS_DISABLED			= 4;
        public const int REG_STATUS_FAILED			    = 5;

        /// <summary>
        /// Upload states run 0 to 8. The three failure states sit at the end, 6 to 8, after the
        /// success chain that ends with COMPLETE at 5.
        /// </summary>
        public const int UPLOAD_STATUS_WAITING_FOR_FILES= 0;
        public const int UPLOAD_STATUS_QUEUED_LOCAL	    = 1;
        public const int UPLOAD_STATUS_QUEUED_SERVER	= 2;
        public const int UPLOAD_STATUS_UPLOADED		    = 3;
        public const int UPLOAD_STATUS_VERIFIED		    = 4;
        public const int UPLOAD_STATUS_COMPLETE		    = 5;
        public const int UPLOAD_STATUS_FAILED_MISSINGFILES = 6;
        public const int UPLOAD_STATUS_FAILED_RETRYLIMIT= 7;
        public const int UPLOAD_STATUS_FAILED		    = 8;

        /// <summary>
        /// File-level states, 0 to 4. They differ from the upload codes: uploaded is 2 here but 3
        /// for an upload.
        /// </summary>
        public const int FILE_STATUS_QUEUED_LOCAL		= 0;
        public const int FILE_STATUS_QUEUED_SERVER		= 1;
        public const int FILE_STATUS_UPLOADED			= 2;
        public const int FILE_STATUS_VERIFIED			= 3;
        public const int FILE_STATUS_MISSING			= 4;

        /// <summary>
        /// Request codes start at 1 and differ from each other, so a result can be matched to the
        /// screen that was launched. The notification identifier is a separate number and only
        /// shares this block.
        /// </summary>
        public const int ACTIVITY_REQUEST_Register		= 1;
        public const int ACTIVITY_REQUEST_Gallery		= 2;
        public const int ACTIVITY_REQUEST_UpdateApplication = 3;
        public const int NOTIFICATION_ID_PERSISTENT     = 7;

        /// <summary>
        /// From here on the members are static fields, not const or readonly. They can be
        /// reassigned at run time, and because they are not compile-time constants they cannot be
        /// used as case labels or attribute arguments.
        /// </summary>
        public static string APPLICATION_NAME            = "Android.CSImageUpload";
        public static int APPLICATION_VERSION           = 2;
        public static string URL_UPLOAD                  = "https://demo.example/CSImageUploadWS/UploadService.svc";
        public static string URL_UPDATE                  = "https://demo.example/mu/mu.asmx";
        public static string APP_UPDATE_TITLE            = "Update Available";
        public static string APP_UPDATE_MSG              = "CrimeScene Mobile is out of date. Important improvements and new features are available in the latest version. Please update your application now.";

        /// <summary>
        /// Keys for the extras that carry whether an update is required, its version and where to
        /// fetch it.
        /// </summary>
        public static string APP_UPDATE_REQUIRED           = "com.calnenex.droid.CSImageUpload.APP_UPDATE_REQUIRED";
        public static string APP_UPDATE_VERSION            = "com.calnenex.droid.CSImageUpload.APP_UPDATE_VERSION";
        public static string APP_UPDATE_URL                = "com.calnenex.droid.CSImageUpload.APP_UPDATE_URL";

        /// <summary>
        /// LOG_TAG is the tag Gallery passes to Android's Log calls. The other keys name the extras
        /// Gallery reads from its launching intent, such as the database path and the case number
        /// and type with their labels.
        /// </summary>
        public static string LOG_TAG                     = "com.calnenex.droid.CSImageUpload";
        public static string DEVICE_ID                   = "com.calnenex.droid.CSImageUpload.DEVICE_ID";
        public static string CASE_NUMBER                 = "com.calnenex.droid.CSImageUpload.CASE_NUMBER";
        public static string CASE_NUMBER_LABEL           = "com.calnenex.droid.CSImageUpload.CASE_NUMBER_LABEL";
        public static string CASE_TYPE                   = "com.calnenex.droid.CSImageUpload.CASE_TYPE";
        public static string CASE_TYPE_LABEL             = "com.calnenex.droid.CSImageUpload.CASE_TYPE_LABEL";
        public static string DB_PATH                     = "com.calnenex.droid.CSImageUpload.DB_PATH";
        public static string WEB_SERVICE_PATH            = "com.calnenex.droid.CSImageUpload.WEB_SERVICE_PATH";
        public static string UPLOAD_ID                   = "com.calnenex.droid.CSImageUpload.UPLOAD_ID";

        /// <summary>
        /// Gallery reads this extra as a string list and tests each file's extension against it in
        /// upper case without the dot. Entries must therefore look like "JPG", not ".jpg".
        /// </summary>
        public static string VALID_EXTENSIONS            = "com.calnenex.droid.CSImageUpload.VALID_EXTENSIONS";
        public static string FILE_HASH_DEFAULT           = "B44ED0A9713A407CA787B672BF6FA432";

        //Activity Result Intent Values
        /// <summary>
        /// Keys for result values that screens return to their caller through SetResult.
        /// </summary>
        public static string INTENT_RESULT_ImageList        = "com.calnenex.droid.CSImageUpload.IMAGE_LIST";
        public static string INTENT_RESULT_DEV_REG_Username = "com.calnenex.droid.CSImageUpload.DEVREG.USERNAME";
        public static string INTENT_RESULT_DEV_REG_Password = "com.calnenex.droid.CSImageUpload.DEVREG.PASSWORD";
        public static string INTENT_RESULT_DEV_REG_Email    = "com.calnenex.droid.CSImageUpload.DEVREG.EMAIL";
        /// <summary>
        /// Gallery returns the field names and field values as two string lists that line up index
        /// by index. The selected image paths go under the IMAGE_LIST key.
        /// </summary>
        public static string INTENT_RESULT_AdditionalFieldName = "com.calnenex.droid.CSImageUpload.ADDITIONAL_FIELD_NAME";
        public static string INTENT_RESULT_AdditionalFieldValue = "com.calnenex.droid.CSImageUpload.ADDITIONAL_FIELD_VALUE";
        public static string INTENT_RESULT_UpdateApplication = "com.calnenex.droid.CSImageUpload.UPDATE_APPLICATION";

        //Web Service Return Values
        /// <summary>
        /// Tags that identify which web-service call a response belongs to.
        /// </summary>
        public static string WS_RESPONSE_TYPE_SiteCodes             = "com.calnenex.droid.CSImageUpload.WSRESP.SiteCodes";
        public static string WS_RESPONSE_TYPE_Registration           = "com.calnenex.droid.CSImageUpload.WSRESP.Registration";
        public static string WS_RESPONSE_TYPE_ServerRegistration     = "com.calnenex.droid.CSImageUpload.WSRESP.ServerRegistration";
        public static string WS_RESPONSE_TYPE_Verification           = "com.calnenex.droid.CSImageUpload.WSRESP.Verification";
        public static string WS_RESPONSE_TYPE_QueueUpload            = "com.calnenex.droid.CSImageUpload.WSRESP.QueueUpload";
        public static string WS_RESPONSE_TYPE_VerifyFile             = "com.calnenex.droid.CSImageUpload.WSRESP.VerifyFile";
        public static string WS_RESPONSE_TYPE_ReTransferFileList	 = "com.calnenex.droid.CSImageUpload.WSRESP.ReTransferFileList";
        public static string WS_RESPONSE_TYPE_ConfigurationOptions	 = "com.calnenex.droid.CSImageUpload.WSRESP.ConfigurationOptions";
        public static string WS_RESPONSE_TYPE_ConfigurationFields    = "com.calnenex.droid.CSImageUpload.WSRESP.ConfigurationFields";
        public static string WS_RESPONSE_TYPE_QueueUploadsForImport  = "com.calnenex.droid.CSImageUpload.WSRESP.QueueUploadsForImport";
        public static string WS_RESPONSE_TYPE_ProcessFailedUpload    = "com.calnenex.droid.CSImageUpload.WSRESP.ProcessFailedUpload";
        public static string WS_RESPONSE_TYPE_VersionCheck           = "com.calnenex.droid.CSImageUpload.WSRESP.VersionCheck";
        /// <summary>
        /// Unlike the response tags above, this value is just its own name, with no package-style
        /// prefix.
        /// </summary>
        public static string RETURN_MESSAGE_ReQueueUpload            = "RETURN_MESSAGE_ReQueueUpload";
    }
}
