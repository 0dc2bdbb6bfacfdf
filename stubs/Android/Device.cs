// Stand-in for the Android device (see README): the host that runs the app's activities and
// services on one UI thread, builds their views from the app's layouts, and is the device's
// screen and touch as a console. Nothing is drawn; views are objects with state.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public static class Device
    {
        static readonly BlockingCollection<Action> s_oQueue = new BlockingCollection<Action>();
        static readonly List<object> s_oWindows = new List<object>();
        static readonly Dictionary<Type, Service> s_oServices = new Dictionary<Type, Service>();
        static readonly object s_oPrintLock = new object();
        static List<View> s_oLastScreen = new List<View>();
        static Thread s_tUiThread;
        static bool s_bRunning;
        static int s_iStartId;
        static Type s_oResource;

        /// <summary>none, mobile or wifi: ANDROID_NETWORK at start, then the network command.</summary>
        internal static string Network = Setting("ANDROID_NETWORK", "wifi");

        //----------------------------------------------------------------------
        // Run
        //
        // Launches the activity and runs the UI thread's loop until the last activity
        // finishes or the input says quit (or ends).
        //
        // Return: the process exit code
        //----------------------------------------------------------------------
        public static int Run(Type oLauncher)
        {
            s_tUiThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            s_bRunning = true;
            StartActivity(null, new Intent(Application.Context, oLauncher), -1);
            new Thread(ReadCommands) { IsBackground = true }.Start();

            while (s_bRunning)
                s_oQueue.Take()();

            return 0;
        }

        internal static string Setting(string sName, string sDefault)
        {
            string sValue = System.Environment.GetEnvironmentVariable(sName);
            return string.IsNullOrEmpty(sValue) ? sDefault : sValue;
        }

        internal static void Post(Action oWork)
        {
            s_oQueue.Add(oWork);
        }

        internal static void RunOnUiThread(Action oWork)
        {
            if (Thread.CurrentThread == s_tUiThread)
                oWork();
            else
                Post(oWork);
        }

        internal static void Print(string sText)
        {
            lock (s_oPrintLock)
                Console.Out.WriteLine(sText);
        }

        //----------------------------------------------------------------------
        // Activities, dialogs and services
        //----------------------------------------------------------------------
        internal static void StartActivity(Activity oCaller, Intent oIntent, int iRequestCode)
        {
            Post(() =>
            {
                // A view intent starts no activity in this stub and leaves the caller's lifecycle
                // untouched; it only prints the data path, whereas Android hands the intent to
                // whichever activity handles it.
                if (oIntent.Action == Intent.ActionView)
                {
                    Print("Package installer: installing " + oIntent.Data.Path);
                    return;
                }
                Activity oActivity = (Activity)Activator.CreateInstance(oIntent.Component);
                oActivity.Intent = oIntent;
                oActivity.Caller = oCaller;
                oActivity.RequestCode = iRequestCode;
                oCaller?.OnPause();
                s_oWindows.Add(oActivity);
                Print("Activity: " + oActivity.Title);
                oActivity.OnCreate(null);
                oActivity.OnStart();
                oActivity.OnResume();
                oCaller?.OnStop();
            });
        }

        internal static void FinishActivity(Activity oActivity)
        {
            Post(() =>
            {
                if (!s_oWindows.Contains(oActivity))
                    return;
                s_oWindows.RemoveAll(w => w == oActivity || (w is Dialog d && d.Owner == oActivity));
                // The finished activity gets OnPause and OnStop but never OnDestroy here, unlike
                // Android, which destroys a finished activity; it is also stopped before the
                // activity below it resumes, where Android stops it afterwards.
                oActivity.OnPause();
                oActivity.OnStop();
                Activity oTop = (Activity)s_oWindows.LastOrDefault(w => w is Activity);
                if (oTop == null)
                {
                    Print("App closed");
                    s_bRunning = false;
                    return;
                }
                if (oActivity.RequestCode >= 0 && oActivity.Caller != null)
                    oActivity.Caller.OnActivityResult(oActivity.RequestCode, oActivity.ResultCode, oActivity.ResultData);
                oTop.OnRestart();
                oTop.OnStart();
                oTop.OnResume();
            });
        }

        internal static void ShowWindow(Dialog oDialog)
        {
            RunOnUiThread(() =>
            {
                s_oWindows.Add(oDialog);
                Print((oDialog is AlertDialog ? "Alert: " : "Dialog: ") + oDialog.Describe());
            });
        }

        internal static void CloseWindow(Dialog oDialog)
        {
            RunOnUiThread(() => s_oWindows.Remove(oDialog));
        }

        internal static void StartService(Intent oIntent)
        {
            Post(() =>
            {
                Service oService;
                if (!s_oServices.TryGetValue(oIntent.Component, out oService))
                {
                    oService = (Service)Activator.CreateInstance(oIntent.Component);
                    s_oServices[oIntent.Component] = oService;
                    oService.OnCreate();
                }
                oService.OnStartCommand(oIntent, 0, ++s_iStartId);
            });
        }

        internal static void StopService(Service oService)
        {
            Post(() =>
            {
                if (s_oServices.Remove(oService.GetType()))
                    oService.OnDestroy();
            });
        }

        //----------------------------------------------------------------------
        // Resources: the app's Resource class (named by its ResourceDesigner attribute) and
        // the layout and values files that travel inside its assembly.
        //----------------------------------------------------------------------
        static Type Resource
        {
            get
            {
                if (s_oResource == null)
                {
                    foreach (Assembly oAssembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var oDesigner = oAssembly.GetCustomAttribute<ResourceDesignerAttribute>();
                        if (oDesigner != null && oDesigner.IsApplication)
                            s_oResource = oAssembly.GetType(oDesigner.FullName);
                    }
                }
                return s_oResource;
            }
        }

        internal static string ResourceName(string sKind, int iId)
        {
            FieldInfo oField = Resource.GetNestedType(sKind)?.GetFields().FirstOrDefault(f => (int)f.GetValue(null) == iId);
            return oField?.Name;
        }

        internal static int ResourceId(string sKind, string sName)
        {
            return (int)Resource.GetNestedType(sKind).GetField(sName).GetValue(null);
        }

        internal static XElement LoadXml(string sPath)
        {
            using (Stream oStream = Resource.Assembly.GetManifestResourceStream(sPath.Replace('/', Path.DirectorySeparatorChar)))
                return XElement.Load(oStream);
        }

        /// <summary>Resolves "@string/Name" from values/Strings.xml; any other text is kept.</summary>
        internal static string ResolveString(string sText)
        {
            if (sText == null || !sText.StartsWith("@string/"))
                return sText;
            return (string)LoadXml("values/Strings.xml").Elements("string").First(e => (string)e.Attribute("name") == sText.Substring(8));
        }

        //----------------------------------------------------------------------
        // The console: reads the user's commands, one a line, and runs each on the UI
        // thread, waiting until it and what it posted have run.
        //----------------------------------------------------------------------
        static void ReadCommands()
        {
            string sLine;
            while ((sLine = Console.In.ReadLine()) != null)
            {
                string[] oWords = sLine.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (oWords.Length == 0)
                    continue;
                if (oWords[0] == "quit")
                    break;
                double dSeconds;
                if (oWords[0] == "wait" && oWords.Length > 1 && double.TryParse(oWords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dSeconds))
                {
                    Thread.Sleep((int)(dSeconds * 1000));
                    continue;
                }
                var oDone = new ManualResetEventSlim();
                Post(() => { Command(oWords); Post(oDone.Set); });
                oDone.Wait();
            }
            Post(() => s_bRunning = false);
        }

        static void Command(string[] oWords)
        {
            Print("> " + string.Join(" ", oWords));
            if (oWords[0] == "screen")
            {
                PrintScreen();
                return;
            }
            if (oWords[0] == "back")
            {
                object oTop = s_oWindows.LastOrDefault();
                if (oTop is Dialog oDialog)
                    oDialog.Dismiss();
                else
                    ((Activity)oTop)?.Finish();
                return;
            }
            if (oWords[0] == "network" && oWords.Length > 1)
            {
                Network = oWords[1];
                return;
            }
            View oView = oWords.Length > 1 ? FindView(oWords[1]) : null;
            if (oView == null || (oWords[0] != "tap" && oWords[0] != "type" && oWords[0] != "select"))
            {
                Print("? " + (oWords.Length > 1 ? "no view " + oWords[1] : "commands: screen, tap V, type V TEXT, select V N, back, network none|mobile|wifi, wait SECONDS, quit"));
                return;
            }
            if (!oView.Enabled)
            {
                Print("(disabled)");
                return;
            }
            if (oWords[0] == "tap")
                oView.PerformClick();
            else if (oWords[0] == "type" && oView is EditText oEdit)
                oEdit.Text = oWords.Length > 2 ? oWords[2] : "";
            else if (oWords[0] == "select" && oView is AdapterView oList && oWords.Length > 2 && int.TryParse(oWords[2], out int iPosition))
                oList.Select(iPosition);
            else
                Print("? " + oWords[0] + " does not fit " + oView.GetType().Name);
        }

        static View FindView(string sView)
        {
            int iNumber;
            if (int.TryParse(sView, out iNumber))
                return iNumber >= 1 && iNumber <= s_oLastScreen.Count ? s_oLastScreen[iNumber - 1] : null;
            View oRoot = TopView();
            return oRoot == null ? null : Flatten(oRoot).FirstOrDefault(v => v.IdName == sView);
        }

        static View TopView()
        {
            object oTop = s_oWindows.LastOrDefault();
            return oTop is Dialog oDialog ? oDialog.ContentView : (oTop as Activity)?.ContentView;
        }

        static IEnumerable<View> Flatten(View oView)
        {
            if (oView.Visibility != ViewStates.Visible)
                yield break;
            yield return oView;
            if (oView is ViewGroup oGroup)
                for (int i = 0; i < oGroup.ChildCount; i++)
                    foreach (View oChild in Flatten(oGroup.GetChildAt(i)))
                        yield return oChild;
        }

        static void PrintScreen()
        {
            object oTop = s_oWindows.LastOrDefault();
            View oRoot = TopView();
            Print("[" + (oTop is Dialog oDialog ? oDialog.Describe() : (oTop as Activity)?.Title) + "]");
            s_oLastScreen = oRoot == null ? new List<View>() : Flatten(oRoot).ToList();
            for (int i = 0; i < s_oLastScreen.Count; i++)
                Print(string.Format("{0,3} {1}", i + 1, s_oLastScreen[i].Describe()));
        }
    }

    /// <summary>Posts the UI thread's asynchronous callbacks (a download's progress) to its loop.</summary>
    class UiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback oCallback, object oState)
        {
            Device.Post(() => oCallback(oState));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
