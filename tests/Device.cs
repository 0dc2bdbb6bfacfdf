using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

using Newtonsoft.Json.Linq;
using SQLite;

namespace CSImageUpload.Tests
{
    /// <summary>
    /// One device and its web service for a test: the upload web service's replacement on a free
    /// loopback port, with its data file and store in a fresh folder, and the app started as the
    /// README starts it (the example on the stand-in device) with its own home and pictures,
    /// driven by the console commands a user types.
    /// </summary>
    sealed class Device : IDisposable
    {
        static readonly string s_sBin = AppDomain.CurrentDomain.BaseDirectory;

        public readonly string Root = Path.Combine(Path.GetTempPath(), "csiu-" + Guid.NewGuid().ToString("N"));
        public readonly JObject Data = JObject.Parse(File.ReadAllText(Path.Combine(s_sBin, "data.json")));
        public string DeviceID = "test-device-01";
        public string Network = "wifi";
        public string Url;
        Process m_oServer;
        Process m_oApp;

        public Device()
        {
            Directory.CreateDirectory(Pictures);
            Directory.CreateDirectory(Home);
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)oListener.LocalEndpoint).Port + "/UploadService.svc";
            oListener.Stop();
        }

        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Pictures { get { return Path.Combine(Root, "Pictures"); } }
        public string Store { get { return Path.Combine(Root, "store"); } }

        public CSImageUploadWS.UploadService Service
        {
            get { return new CSImageUploadWS.UploadService { Url = Url }; }
        }

        /// <summary>Starts the web service with Data, as changed by the test.</summary>
        public Device StartServer()
        {
            File.WriteAllText(Path.Combine(Root, "data.json"), Data.ToString());
            File.Copy(Path.Combine(s_sBin, "update.apk"), Path.Combine(Root, "update.apk"));
            m_oServer = Mono("UploadServer.exe", new Uri(Url).Port + " \"" + Path.Combine(Root, "data.json") + "\" \"" + Store + "\"");
            m_oServer.StandardOutput.ReadLine();
            m_oServer.StandardOutput.ReadToEndAsync();
            return this;
        }

        /// <summary>Registers this device with the web service, as an approved user would.</summary>
        public Device Registered()
        {
            Service.RegisterDevice(DeviceID, "HQ", "jsmith", "secret", "jsmith@example.org");
            return this;
        }

        public string AddImage(string sName, string sContent, int iDaysOld)
        {
            string sPath = Path.Combine(Pictures, sName);
            File.WriteAllText(sPath, sContent);
            File.SetLastWriteTimeUtc(sPath, DateTime.UtcNow.AddDays(-iDaysOld));
            return sPath;
        }

        public void Option(string sParameter, string sValue)
        {
            ((JArray)Data["configurationoptions"]).Add(new JObject { ["parameter"] = sParameter, ["value"] = sValue });
        }

        /// <summary>The app's database, as the app names it.</summary>
        public SQLiteConnection Db()
        {
            var oConn = new SQLiteConnection(Path.Combine(Home, "CSImageUpload.db;PRAGMA journal_mode=WAL"), true);
            oConn.CreateTable<SQLUpload>();
            oConn.CreateTable<SQLFile>();
            oConn.CreateTable<SQLOverrideWifiUploadIDs>();
            return oConn;
        }

        /// <summary>Writes an upload with its files, as MainActivity.QueueUpload leaves it, in the given state.</summary>
        public int Upload(int iStatus, params string[] oPaths)
        {
            using (var oConn = Db())
            {
                var oUpload = new SQLUpload { DeviceID = DeviceID, CaseID = "26-100", CaseType = "", UserName = "jsmith", EmailReceipt = "", DTInserted = "2026-01-01 10:00:00", AdditionalFields = "", UploadStatus = iStatus, ImageCount = oPaths.Length };
                oConn.Insert(oUpload);
                for (int i = 0; i < oPaths.Length; i++)
                    oConn.Insert(new SQLFile { UploadID = oUpload.UploadID, FileID = i + 1, FilePath = oPaths[i], FileHash = Constants.FILE_HASH_DEFAULT, FileStatus = 0 });
                return oUpload.UploadID;
            }
        }

        /// <summary>Runs the app with the user's commands, one a line, and returns what the screen printed.</summary>
        public string Run(params string[] oCommands)
        {
            Process oApp = m_oApp = Mono("example.exe", Url, oStart =>
            {
                oStart.EnvironmentVariables["HOME"] = Home;
                oStart.EnvironmentVariables["ANDROID_ID"] = DeviceID;
                oStart.EnvironmentVariables["ANDROID_MEDIA"] = Pictures;
                oStart.EnvironmentVariables["ANDROID_STORAGE"] = Path.Combine(Root, "sdcard");
                oStart.EnvironmentVariables["ANDROID_NETWORK"] = Network;
            });
            oApp.StandardInput.WriteLine(string.Join("\n", oCommands) + "\nquit");
            string sOutput = oApp.StandardOutput.ReadToEnd();
            if (!oApp.WaitForExit(30000) || oApp.ExitCode != 0)
                throw new Exception("The app did not end well:\n" + sOutput);
            return sOutput;
        }

        /// <summary>How many handles the running app holds open on its database.</summary>
        public int DatabaseHandles()
        {
            var oFind = Process.Start(new ProcessStartInfo("find", "/proc/" + m_oApp.Id + "/fd -lname *CSImageUpload.db*") { UseShellExecute = false, RedirectStandardOutput = true });
            return oFind.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        Process Mono(string sProgram, string sArgs, Action<ProcessStartInfo> oSetup = null)
        {
            var oStart = new ProcessStartInfo("mono", "\"" + Path.Combine(s_sBin, sProgram) + "\" " + sArgs)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            oSetup?.Invoke(oStart);
            Process oProcess = Process.Start(oStart);
            oProcess.ErrorDataReceived += (sender, e) => { };
            oProcess.BeginErrorReadLine();
            return oProcess;
        }

        public static string Md5(string sPath)
        {
            using (MD5 oMD5 = MD5.Create())
                return BitConverter.ToString(oMD5.ComputeHash(File.ReadAllBytes(sPath))).Replace("-", "");
        }

        public void Dispose()
        {
            if (m_oServer != null && !m_oServer.HasExited)
                m_oServer.Kill();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
