// Stand-in for the Android framework (see README): Android.OS, Android.Util, Android.Graphics,
// Android.Net (connectivity from ANDROID_NETWORK), Android.Runtime, and the Java.Lang and
// Java.IO types that the app calls.
using System;
using System.Collections.Generic;
using System.IO;

using Android.App;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    }

    public interface IBinder
    {
    }

    public static class Environment
    {
        public static readonly string DirectoryDownloads = "Download";

        /// <summary>The external storage root: ANDROID_STORAGE, or sdcard in the home folder.</summary>
        internal static string StorageRoot
        {
            get { return Device.Setting("ANDROID_STORAGE", Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "sdcard")); }
        }

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            string sFolder = Path.Combine(StorageRoot, type);
            // Android only returns this path and leaves creating the folder to the caller; this
            // stub creates it.
            Directory.CreateDirectory(sFolder);
            return new Java.IO.File(sFolder);
        }
    }
}

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Px = 0,
        Sp = 2,
    }

    /// <summary>Logcat: printed to standard error.</summary>
    public static class Log
    {
        static int Write(string sLevel, string sTag, string sFormat, object[] oArgs)
        {
            Console.Error.WriteLine(sLevel + "/" + sTag + ": " + (oArgs.Length == 0 ? sFormat : string.Format(sFormat, oArgs)));
            // Android's Log methods return the number of bytes written; this stub always returns
            // 0.
            return 0;
        }

        public static int Debug(string tag, string format, params object[] args) { return Write("D", tag, format, args); }
        public static int Info(string tag, string format, params object[] args) { return Write("I", tag, format, args); }
        public static int Warn(string tag, string format, params object[] args) { return Write("W", tag, format, args); }
        public static int Error(string tag, string format, params object[] args) { return Write("E", tag, format, args); }
    }
}

namespace Android.Graphics
{
    /// <summary>A thumbnail: the image file it was made from.</summary>
    public class Bitmap : Java.Lang.Object
    {
        internal readonly string Path;

        internal Bitmap(string sPath)
        {
            Path = sPath;
        }

        public int ByteCount
        {
            // This is the size of the image file on disk, not Android's count of the bytes that
            // hold the bitmap's pixels.
            get { return (int)new FileInfo(Path).Length; }
        }
    }

    public struct Color
    {
        readonly uint m_iArgb;

        public Color(uint iArgb)
        {
            m_iArgb = iArgb;
        }

        public static Color Gray { get { return new Color(0xFF808080); } }
        public static Color Green { get { return new Color(0xFF008000); } }
        public static Color Orange { get { return new Color(0xFFFFA500); } }
        public static Color Red { get { return new Color(0xFFFF0000); } }
        public static Color Yellow { get { return new Color(0xFFFFFF00); } }
    }

    public enum TypefaceStyle
    {
        Normal = 0,
    }

    public class Typeface : Java.Lang.Object
    {
        public static readonly Typeface Default = new Typeface();
    }
}

namespace Android.Net
{
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
    }

    public class Uri : Java.Lang.Object
    {
        readonly string m_sUri;

        Uri(string sUri)
        {
            m_sUri = sUri;
        }

        internal string Path
        {
            get { return m_sUri.StartsWith("file://") ? m_sUri.Substring(7) : m_sUri; }
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + file);
        }

        public override string ToString()
        {
            return m_sUri;
        }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo(bool bConnected)
        {
            IsConnected = bConnected;
        }

        public bool IsConnected { get; }
    }

    /// <summary>The device's network: none, mobile or wifi (ANDROID_NETWORK, or the network command).</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo
        {
            get { return Device.Network == "none" ? null : new NetworkInfo(true); }
        }

        public NetworkInfo GetNetworkInfo(ConnectivityType networkType)
        {
            return new NetworkInfo(Device.Network == (networkType == ConnectivityType.Wifi ? "wifi" : "mobile"));
        }
    }
}

namespace Android.Runtime
{
    /// <summary>Names the app's Resource class, through which the device finds its layouts.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}

// The app names these namespaces in using lines only; they hold nothing that it calls.
namespace Android.Locations
{
    static class NamespaceAnchor { }
}

namespace Android.Telephony
{
    static class NamespaceAnchor { }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Empty here; in Xamarin.Android, Dispose releases the object's Java peer.
        /// </summary>
        public void Dispose() { }
    }

    public class String : Object
    {
        readonly string m_sValue;

        public String(string value)
        {
            m_sValue = value;
        }

        public override string ToString()
        {
            return m_sValue;
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string m_sPath;

        public File(string pathname)
        {
            m_sPath = pathname;
        }

        public override string ToString()
        {
            return m_sPath;
        }
    }
}
