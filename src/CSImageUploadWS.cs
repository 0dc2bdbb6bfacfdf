/*
 * A SOAP client for the image upload web service: each method packs its arguments, in parameter
 * order, into an object array and passes it with the operation name to
 * SoapHttpClientProtocol.Invoke. Invoke builds the document/literal request from this method's
 * signature and attribute, posts it to Url and returns the reply's values, of which element 0 is
 * the return value. No constructor sets Url, so the caller sets it before any call, as
 * UploadService does from its intent. QueueUpload yields the server upload id that UploadFile,
 * VerifyFile and QueueUploadsForImport then take.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

namespace CSImageUpload.CSImageUploadWS
{
    /// <summary>
    /// The web reference's proxy to the agency's upload web service (SOAP 1.1, document/literal).
    /// Every call returns the server's JSON answer, but UploadFile, which says whether the bytes
    /// were stored.
    /// </summary>
    [WebServiceBinding(Name = "UploadService", Namespace = "http://tempuri.org/")]
    public class UploadService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Invoke finds this method by the name passed to it, so the C# method name and parameter
        /// names become the XML element names, and renaming either changes the message the server
        /// receives.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/VersionCheck")]
        public string VersionCheck(string ApplicationName, int ApplicationVersion, string DeviceID)
        {
            return (string)Invoke("VersionCheck", new object[] { ApplicationName, ApplicationVersion, DeviceID })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetRegistrationInfo")]
        public string GetRegistrationInfo(string DeviceID)
        {
            return (string)Invoke("GetRegistrationInfo", new object[] { DeviceID })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetSiteCodes")]
        public string GetSiteCodes(string DeviceID)
        {
            return (string)Invoke("GetSiteCodes", new object[] { DeviceID })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/RegisterDevice")]
        public string RegisterDevice(string DeviceID, string Site, string UserName, string Password, string Email)
        {
            return (string)Invoke("RegisterDevice", new object[] { DeviceID, Site, UserName, Password, Email })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetConfigurationOptions")]
        public string GetConfigurationOptions(string DeviceID, string UserName)
        {
            return (string)Invoke("GetConfigurationOptions", new object[] { DeviceID, UserName })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetConfigurationFields")]
        public string GetConfigurationFields(string DeviceID, string UserName)
        {
            return (string)Invoke("GetConfigurationFields", new object[] { DeviceID, UserName })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/VerifyDevice")]
        public string VerifyDevice(string DeviceID)
        {
            return (string)Invoke("VerifyDevice", new object[] { DeviceID })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/QueueUpload")]
        public string QueueUpload(string DeviceID, int UploadID, string CaseID, string CaseType, string UserName, string EmailReceipt, string DTInserted, int ImageCount, string AdditionalFields)
        {
            // UploadID is the local SQLite id, and DTInserted goes as the stored string, unparsed;
            // UploadService reads the server's own id from the serveruploadid field of the JSON
            // reply.
            return (string)Invoke("QueueUpload", new object[] { DeviceID, UploadID, CaseID, CaseType, UserName, EmailReceipt, DTInserted, ImageCount, AdditionalFields })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/UploadFile")]
        public bool UploadFile(string DeviceID, int ServerUploadID, int FileID, string FileName, byte[] FileData)
        {
            // The bytes go as one base64 element. UploadService treats a false reply as a reason
            // to send that file again.
            return (bool)Invoke("UploadFile", new object[] { DeviceID, ServerUploadID, FileID, FileName, FileData })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/VerifyFile")]
        public string VerifyFile(string DeviceID, int ServerUploadID, int FileID, string FileHash)
        {
            return (string)Invoke("VerifyFile", new object[] { DeviceID, ServerUploadID, FileID, FileHash })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/QueueUploadsForImport")]
        public string QueueUploadsForImport(string DeviceID, int ServerUploadID)
        {
            return (string)Invoke("QueueUploadsForImport", new object[] { DeviceID, ServerUploadID })[0];
        }
    }
}
