// Replacement for the agency's upload web service (see README), which can't be had here. A
// console program on HttpListener, bound to 127.0.0.1, that answers the app's SOAP 1.1 calls
// with the JSON answers the app reads, doing the work from a data file (sites, users, disabled
// devices, configuration, versions) and a store folder (registrations and uploads, kept across
// restarts). It also serves the update package for download under /update/.
//
// Usage: UploadServer.exe PORT [DATA_FILE] [STORE_FOLDER]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UploadServer
{
    static class Program
    {
        static readonly XNamespace s_oSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace s_oService = "http://tempuri.org/";

        static JObject s_oData;
        static string s_sDataFolder;
        static string s_sStore;
        static JObject s_oState;
        static string s_sPrefix;

        static int Main(string[] args)
        {
            int iPort;
            if (args.Length < 1 || !int.TryParse(args[0], out iPort))
            {
                Console.Error.WriteLine("usage: UploadServer.exe PORT [DATA_FILE] [STORE_FOLDER]");
                return 2;
            }
            string sDataFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            s_oData = JObject.Parse(File.ReadAllText(sDataFile));
            s_sDataFolder = Path.GetDirectoryName(sDataFile);
            s_sStore = Path.GetFullPath(args.Length > 2 ? args[2] : "upload-store");
            Directory.CreateDirectory(s_sStore);
            string sStateFile = Path.Combine(s_sStore, "state.json");
            s_oState = File.Exists(sStateFile) ? JObject.Parse(File.ReadAllText(sStateFile)) : new JObject { ["registrations"] = new JObject(), ["uploads"] = new JArray() };

            s_sPrefix = "http://127.0.0.1:" + iPort + "/";
            HttpListener oListener = new HttpListener();
            oListener.Prefixes.Add(s_sPrefix);
            oListener.Start();
            Console.WriteLine("Upload web service on " + s_sPrefix + " (data " + sDataFile + ", store " + s_sStore + ")");

            while (true)
            {
                HttpListenerContext oContext = oListener.GetContext();
                try
                {
                    if (oContext.Request.HttpMethod == "GET")
                        ServePackage(oContext);
                    else
                        Answer(oContext);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.Message);
                    oContext.Response.StatusCode = 500;
                }
                oContext.Response.Close();
            }
        }

        //----------------------------------------------------------------------
        // Answer
        //
        // Reads a SOAP call (the body's first element names the method, its children the
        // parameters) and writes <MethodResponse><MethodResult>, or a fault.
        //----------------------------------------------------------------------
        static void Answer(HttpListenerContext oContext)
        {
            XElement oCall = XDocument.Load(oContext.Request.InputStream).Root.Element(s_oSoap + "Body").Elements().First();
            string sMethod = oCall.Name.LocalName;
            Dictionary<string, string> oArgs = oCall.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            Console.WriteLine(sMethod + "(" + string.Join(", ", oArgs.Where(a => a.Key != "FileData" && a.Key != "Password").Select(a => a.Key + "=" + a.Value)) + ")");

            string sResult = Call(sMethod, key => oArgs.ContainsKey(key) ? oArgs[key] : "");
            XElement oBody = sResult == null
                ? new XElement(s_oSoap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", "Unknown method " + sMethod))
                : new XElement(s_oService + (sMethod + "Response"), new XElement(s_oService + (sMethod + "Result"), sResult));
            if (sResult == null)
                oContext.Response.StatusCode = 500;

            var oEnvelope = new XElement(s_oSoap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", s_oSoap), new XElement(s_oSoap + "Body", oBody));
            byte[] oBytes = new UTF8Encoding(false).GetBytes(oEnvelope.ToString(SaveOptions.DisableFormatting));
            oContext.Response.ContentType = "text/xml; charset=utf-8";
            oContext.Response.OutputStream.Write(oBytes, 0, oBytes.Length);
        }

        static void ServePackage(HttpListenerContext oContext)
        {
            string sName = Path.GetFileName(oContext.Request.Url.AbsolutePath);
            bool bKnown = oContext.Request.Url.AbsolutePath.StartsWith("/update/") &&
                          s_oData["versions"].Values().Any(v => (string)v["package"] == sName);
            if (!bKnown)
            {
                oContext.Response.StatusCode = 404;
                return;
            }
            byte[] oBytes = File.ReadAllBytes(Path.Combine(s_sDataFolder, sName));
            Console.WriteLine("GET " + oContext.Request.Url.AbsolutePath + " (" + oBytes.Length + " bytes)");
            oContext.Response.ContentType = "application/vnd.android.package-archive";
            oContext.Response.ContentLength64 = oBytes.Length;
            oContext.Response.OutputStream.Write(oBytes, 0, oBytes.Length);
        }

        //----------------------------------------------------------------------
        // Call
        //
        // Return: the method's JSON answer (UploadFile: "true" or "false"), or null for an
        //         unknown method
        //----------------------------------------------------------------------
        static string Call(string sMethod, Func<string, string> Arg)
        {
            string sDeviceID = Arg("DeviceID");
            JObject oDisabled = (JObject)s_oData["disableddevices"]?.FirstOrDefault(d => (string)d["deviceid"] == sDeviceID);
            JObject oRegistration = (JObject)s_oState["registrations"][sDeviceID];

            switch (sMethod)
            {
                case "VersionCheck":
                    JToken oVersion = s_oData["versions"]?[Arg("ApplicationName")];
                    if (oVersion == null)
                        return Error(sMethod, "SQLRetrieve", "Unknown application " + Arg("ApplicationName"));
                    return Result("versioncheck", new JObject
                    {
                        ["currentversion"] = oVersion["currentversion"],
                        ["requiredversion"] = oVersion["requiredversion"],
                        ["updateurl"] = s_sPrefix + "update/" + oVersion["package"],
                        ["updatetitle"] = oVersion["updatetitle"],
                        ["updatemsg"] = oVersion["updatemsg"],
                    });

                case "GetSiteCodes":
                    return Result("sitecodelist", s_oData["sites"].Select(s => new JObject { ["code"] = s["code"], ["description"] = s["description"] }).ToArray());

                case "RegisterDevice":
                    return Result("registration", Register(sDeviceID, Arg("Site"), Arg("UserName"), Arg("Password"), Arg("Email"), oDisabled));

                case "GetRegistrationInfo":
                    JObject oInfo = new JObject { ["site"] = "", ["username"] = "", ["email"] = "", ["agencyname"] = "", ["personname"] = "", ["status"] = "UNREGISTERED", ["msg"] = "" };
                    if (oRegistration != null)
                        oInfo.Merge(oRegistration);
                    if (oDisabled != null)
                    {
                        oInfo["status"] = "DISABLED";
                        oInfo["msg"] = oDisabled["msg"];
                    }
                    return Result("registrationinfo", oInfo);

                case "VerifyDevice":
                    string sVerification = oDisabled != null ? "0" : oRegistration != null ? "1" : "-1";
                    return Result("verification", new JObject { ["status"] = sVerification, ["msg"] = oDisabled?["msg"] ?? "" });

                case "GetConfigurationOptions":
                    var oOptions = s_oData["configurationoptions"].Select(o => (JObject)o.DeepClone()).ToList();
                    var oSent = Uploads(sDeviceID).Select(u => (int)u["uploadid"]).ToList();
                    if (oSent.Count > 0)
                        oOptions.Add(new JObject { ["parameter"] = "LastLocalUploadID", ["value"] = oSent.Max().ToString() });
                    return Result("configurationoptions", oOptions.ToArray());

                case "GetConfigurationFields":
                    return Result("configurationfields", s_oData["configurationfields"].Cast<JObject>().ToArray());

                case "QueueUpload":
                    return Result("queueupload", new JObject { ["serveruploadid"] = QueueUpload(sDeviceID, Arg) });

                case "UploadFile":
                    return StoreFile(Upload(sDeviceID, Arg("ServerUploadID")), Arg("FileID"), Arg("FileName"), Convert.FromBase64String(Arg("FileData"))) ? "true" : "false";

                case "VerifyFile":
                    return Result("verifyfile", new JObject { ["status"] = VerifyFile(Upload(sDeviceID, Arg("ServerUploadID")), Arg("FileID"), Arg("FileHash")) ? "1" : "0" });

                case "QueueUploadsForImport":
                    JObject oUpload = Upload(sDeviceID, Arg("ServerUploadID"));
                    int iVerified = oUpload == null ? 0 : oUpload["files"].Values().Count(f => (bool)f["verified"]);
                    if (oUpload == null || iVerified < (int)oUpload["imagecount"])
                        return Result("queueuploadsforimport", new JObject { ["status"] = "0", ["msg"] = iVerified + " files verified" });
                    oUpload["status"] = "QUEUED_FOR_IMPORT";
                    Save();
                    return Result("queueuploadsforimport", new JObject { ["status"] = "1", ["msg"] = "" });
            }
            return null;
        }

        //----------------------------------------------------------------------
        // Register
        //
        // A disabled device is DISABLED; a known user with the right password is APPROVED,
        // with a wrong one REJECTED; an unknown user is PENDING. The registration is kept.
        //----------------------------------------------------------------------
        static JObject Register(string sDeviceID, string sSite, string sUserName, string sPassword, string sEmail, JObject oDisabled)
        {
            JToken oUser = s_oData["users"].FirstOrDefault(u => (string)u["username"] == sUserName);
            JToken oSite = s_oData["sites"].FirstOrDefault(s => (string)s["code"] == sSite);
            string sStatus = "PENDING";
            string sMsg = "Registration is waiting for approval";
            if (oDisabled != null)
            {
                sStatus = "DISABLED";
                sMsg = (string)oDisabled["msg"];
            }
            else if (oUser != null && (string)oUser["password"] != sPassword)
            {
                sStatus = "REJECTED";
                sMsg = "The password for " + sUserName + " is not correct";
            }
            else if (oUser != null)
            {
                sStatus = "APPROVED";
                sMsg = "";
            }
            var oRegistration = new JObject
            {
                ["site"] = sSite,
                ["username"] = sUserName,
                ["email"] = sEmail,
                ["agencyname"] = sStatus == "APPROVED" ? (string)oSite?["agency"] ?? "" : "",
                ["personname"] = sStatus == "APPROVED" ? (string)oUser["personname"] : "",
                ["status"] = sStatus,
                ["msg"] = sMsg,
            };
            s_oState["registrations"][sDeviceID] = oRegistration;
            Save();
            return new JObject { ["agencyname"] = oRegistration["agencyname"], ["personname"] = oRegistration["personname"], ["status"] = sStatus, ["msg"] = sMsg };
        }

        /// <summary>The same device and local upload id always get the same server upload id.</summary>
        static int QueueUpload(string sDeviceID, Func<string, string> Arg)
        {
            JObject oUpload = Uploads(sDeviceID).FirstOrDefault(u => (string)u["uploadid"] == Arg("UploadID"));
            if (oUpload == null)
            {
                oUpload = new JObject { ["serveruploadid"] = s_oState["uploads"].Count() + 1, ["deviceid"] = sDeviceID, ["status"] = "QUEUED", ["files"] = new JObject() };
                foreach (string sKey in new[] { "UploadID", "CaseID", "CaseType", "UserName", "EmailReceipt", "DTInserted", "ImageCount", "AdditionalFields" })
                    oUpload[sKey.ToLowerInvariant()] = sKey == "UploadID" || sKey == "ImageCount" ? (JToken)int.Parse(Arg(sKey)) : Arg(sKey);
                ((JArray)s_oState["uploads"]).Add(oUpload);
                Save();
            }
            return (int)oUpload["serveruploadid"];
        }

        static bool StoreFile(JObject oUpload, string sFileID, string sFileName, byte[] oData)
        {
            if (oUpload == null)
                return false;
            string sFolder = Path.Combine(s_sStore, "files", (string)oUpload["serveruploadid"]);
            Directory.CreateDirectory(sFolder);
            string sName = sFileID + "_" + Path.GetFileName(sFileName);
            File.WriteAllBytes(Path.Combine(sFolder, sName), oData);
            oUpload["files"][sFileID] = new JObject { ["filename"] = sName, ["verified"] = false };
            Save();
            return true;
        }

        static bool VerifyFile(JObject oUpload, string sFileID, string sFileHash)
        {
            JToken oFile = oUpload?["files"][sFileID];
            if (oFile == null)
                return false;
            string sPath = Path.Combine(s_sStore, "files", (string)oUpload["serveruploadid"], (string)oFile["filename"]);
            using (MD5 oMD5 = MD5.Create())
                oFile["verified"] = BitConverter.ToString(oMD5.ComputeHash(File.ReadAllBytes(sPath))).Replace("-", "") == sFileHash.ToUpperInvariant();
            Save();
            return (bool)oFile["verified"];
        }

        static IEnumerable<JObject> Uploads(string sDeviceID)
        {
            return s_oState["uploads"].Cast<JObject>().Where(u => (string)u["deviceid"] == sDeviceID);
        }

        static JObject Upload(string sDeviceID, string sServerUploadID)
        {
            return Uploads(sDeviceID).FirstOrDefault(u => (string)u["serveruploadid"] == sServerUploadID);
        }

        static void Save()
        {
            File.WriteAllText(Path.Combine(s_sStore, "state.json"), s_oState.ToString());
        }

        /// <summary>The answer's shape: an array whose first object holds the call's key.</summary>
        static string Result(string sKey, params JObject[] oItems)
        {
            return new JArray(new JObject { [sKey] = new JArray(oItems) }).ToString(Formatting.None);
        }

        static string Error(string sFunction, string sPoint, string sMsg)
        {
            return Result("error", new JObject { ["function"] = sFunction, ["point"] = sPoint, ["msg"] = sMsg });
        }
    }
}
