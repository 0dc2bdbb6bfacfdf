/*
 * Row types for sqlite-net: each class maps to a table named after it and each property to a
 * column of the same name. The raw SQL in UploadService spells out these names, so renaming a
 * class or property breaks those queries. SQLUpload and SQLFile are linked only by UploadID.
 * SQLFile has no primary key, so a file row is picked by UploadID and FileID together.
 */
using SQLite;

namespace CSImageUpload
{
    /// <summary>
    /// One upload batch: a case id with its images, moved along the UPLOAD_STATUS_* states.
    /// UploadID is AUTOINCREMENT, so SQLITE_SEQUENCE holds its sequence.
    /// </summary>
    public class SQLUpload
    {
        [PrimaryKey, AutoIncrement]
        public int UploadID { get; set; }
        public string DeviceID { get; set; }
        public string CaseID { get; set; }
        public string CaseType { get; set; }
        public string UserName { get; set; }
        public string EmailReceipt { get; set; }
        public string DTInserted { get; set; }
        /// <summary>
        /// Holds a UPLOAD_STATUS_* value. UploadStatus uses it directly as an index into its
        /// StatusNames array, and UploadService works only on values from QUEUED_LOCAL to VERIFIED.
        /// </summary>
        public int UploadStatus { get; set; }
        /// <summary>
        /// Stays 0 until QueueUpload answers with a positive id; every later web service call sends
        /// this id, not UploadID.
        /// </summary>
        public int ServerUploadID { get; set; }
        public string AdditionalFields { get; set; }
        /// <summary>
        /// Stored apart from the SQLFile rows and sent to the server as given; no shown code checks
        /// it against them.
        /// </summary>
        public int ImageCount { get; set; }
    }

    /// <summary>One image of an upload, moved along the FILE_STATUS_* states.</summary>
    public class SQLFile
    {
        public int UploadID { get; set; }
        public int FileID { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Filled with the file's MD5 hex just before QueueUpload, then sent back in VerifyFile.
        /// </summary>
        public string FileHash { get; set; }
        public int FileStatus { get; set; }
    }

    /// <summary>The device's registrations; the newest row holds the current state.</summary>
    public class SQLDeviceRegistration
    {
        [PrimaryKey, AutoIncrement]
        public int RegistrationID { get; set; }
        public string DeviceID { get; set; }
        public string DTRegistered { get; set; }
        public string Site { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public string PersonName { get; set; }
        public string AgencyName { get; set; }
        public int RegistrationStatus { get; set; }
        public string DTStatus { get; set; }
        public string RegistrationMsg { get; set; }
    }

    public class SQLConfigurationOptions
    {
        public string ParameterName { get; set; }
        public string ParameterValue { get; set; }
    }

    public class SQLConfigurationFields
    {
        [PrimaryKey, AutoIncrement]
        public int ConfigFieldID { get; set; }
        public int SortOrder { get; set; }
        public string ColumnName { get; set; }
        public string Label { get; set; }
        public string DataType { get; set; }
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public bool Required { get; set; }
    }

    public class SQLConfigurationFieldAttributes
    {
        public int ConfigFieldID { get; set; }
        public string AttributeName { get; set; }
        public string AttributeValue { get; set; }
    }

    public class SQLConfigurationFieldListItems
    {
        public int ConfigFieldID { get; set; }
        public string ListItem { get; set; }
    }

    /// <summary>Uploads that may go over any network, not only Wi-Fi.</summary>
    public class SQLOverrideWifiUploadIDs
    {
        /// <summary>
        /// Only the presence of a row matters: UploadService counts the rows that carry an upload's
        /// id.
        /// </summary>
        public int UploadID { get; set; }
    }

    public class SQLApplicationUpdate
    {
        public bool UpdateRequired { get; set; }
        public int CurrentVersion { get; set; }
        public string UpdateURL { get; set; }
    }
}
