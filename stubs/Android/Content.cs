// Stand-in for the Android framework (see README): Android.Content, Android.Database and
// Android.Provider, with the media store over the device's pictures folder (ANDROID_MEDIA)
// and the device id (ANDROID_ID).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Android.App;
using Android.Database;
using Android.Graphics;
using Android.Net;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public object GetSystemService(string name)
        {
            // Any name but connectivity gives null here, unlike Android, which returns the
            // matching system service.
            return name == ConnectivityService ? new ConnectivityManager() : null;
        }

        public void StartActivity(Intent intent)
        {
            Device.StartActivity(this as Activity, intent, -1);
        }

        public void StartService(Intent service)
        {
            Device.StartService(service);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    /// <summary>Extras come back from the getters; Extras is null until one is put.</summary>
    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        internal readonly Type Component;
        internal readonly string Action;
        internal Android.Net.Uri Data;

        public Intent() { }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Bundle Extras { get; private set; }

        object Extra(string sName)
        {
            object oValue = null;
            Extras?.Values.TryGetValue(sName, out oValue);
            return oValue;
        }

        Intent Put(string sName, object oValue)
        {
            if (Extras == null)
                Extras = new Bundle();
            Extras.Values[sName] = oValue;
            return this;
        }

        public Intent PutExtra(string name, string value) { return Put(name, value); }
        public Intent PutExtra(string name, bool value) { return Put(name, value); }
        public Intent PutExtra(string name, int value) { return Put(name, value); }

        public Intent PutStringArrayListExtra(string name, IList<string> value)
        {
            return Put(name, value == null ? null : new List<string>(value));
        }

        public string GetStringExtra(string name) { return (string)Extra(name); }
        public bool GetBooleanExtra(string name, bool defaultValue) { return (bool)(Extra(name) ?? defaultValue); }
        public int GetIntExtra(string name, int defaultValue) { return (int)(Extra(name) ?? defaultValue); }
        public IList<string> GetStringArrayListExtra(string name) { return (IList<string>)Extra(name); }

        /// <summary>
        /// The type argument is dropped in this stub, unlike Android, which stores it on the
        /// intent.
        /// </summary>
        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            return this;
        }

        /// <summary>
        /// The flags are ignored here, unlike Android, which adds them to the intent.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags)
        {
            return this;
        }
    }

    /// <summary>Answers the media store's image query over the device's pictures folder.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        static readonly string[] s_oImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

        internal static string PicturesFolder
        {
            get { return Device.Setting("ANDROID_MEDIA", System.IO.Path.Combine(Android.OS.Environment.StorageRoot, "Pictures")); }
        }

        /// <summary>The device's images, each with its id (its place in path order, from 1).</summary>
        internal static List<Tuple<int, string>> Images()
        {
            if (!Directory.Exists(PicturesFolder))
                return new List<Tuple<int, string>>();
            return Directory.GetFiles(PicturesFolder, "*", SearchOption.AllDirectories)
                .Where(f => s_oImageExtensions.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select((f, i) => Tuple.Create(i + 1, f)).ToList();
        }

        /// <summary>
        /// The uri, selection and selectionArgs are ignored, so every image comes back, and
        /// sortOrder is read only as a column name with an optional DESC, unlike Android, which
        /// applies them as query clauses.
        /// </summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var oRows = Images().Select(t => new object[] { t.Item1, t.Item2, (long)(File.GetLastWriteTimeUtc(t.Item2) - new DateTime(1970, 1, 1)).TotalSeconds }).ToList();
            string[] oColumns = { "_id", "_data", "date_modified" };
            string[] oOrder = (sortOrder ?? "").Split(' ');
            int iSort = Array.IndexOf(oColumns, oOrder[0]);
            if (iSort >= 0)
            {
                oRows = oRows.OrderBy(r => r[iSort]).ToList();
                if (oOrder.Length > 1 && oOrder[1].ToUpperInvariant() == "DESC")
                    oRows.Reverse();
            }
            projection = projection ?? oColumns;
            return new Cursor(projection, oRows.Select(r => projection.Select(c => r[Array.IndexOf(oColumns, c)]).ToArray()).ToList());
        }

        class Cursor : Java.Lang.Object, ICursor
        {
            readonly string[] m_oColumns;
            readonly List<object[]> m_oRows;
            int m_iPosition = -1;

            public Cursor(string[] oColumns, List<object[]> oRows)
            {
                m_oColumns = oColumns;
                m_oRows = oRows;
            }

            public int Count { get { return m_oRows.Count; } }
            public int GetColumnIndex(string columnName) { return Array.IndexOf(m_oColumns, columnName); }
            public int GetInt(int columnIndex) { return Convert.ToInt32(m_oRows[m_iPosition][columnIndex]); }
            public string GetString(int columnIndex) { return Convert.ToString(m_oRows[m_iPosition][columnIndex]); }

            public bool MoveToPosition(int position)
            {
                m_iPosition = position;
                return position >= 0 && position < m_oRows.Count;
            }

            public void Close()
            {
                m_oRows.Clear();
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Unspecified = -1,
        Portrait = 1,
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        int Count { get; }
        int GetColumnIndex(string columnName);
        bool MoveToPosition(int position);
        int GetInt(int columnIndex);
        string GetString(int columnIndex);
        void Close();
    }
}

namespace Android.Provider
{
    using Android.Content;

    public enum ThumbnailKind
    {
        MiniKind = 1,
        MicroKind = 3,
    }

    public static class MediaStore
    {
        public static class Images
        {
            public static class ImageColumns
            {
                public const string Data = "_data";
                public const string Id = "_id";
            }

            public static class Media
            {
                public static readonly Android.Net.Uri ExternalContentUri = Android.Net.Uri.Parse("content://media/external/images/media");

                public static class InterfaceConsts
                {
                    public const string Data = "_data";
                    public const string DateModified = "date_modified";
                }
            }

            public static class Thumbnails
            {
                /// <summary>The image of that id, as a bitmap of its file; null when there is none.</summary>
                public static Bitmap GetThumbnail(ContentResolver cr, long origId, ThumbnailKind kind, object options)
                {
                    // kind and options are ignored and the whole image file is loaded, unlike
                    // Android, which returns a scaled-down thumbnail.
                    var oImage = ContentResolver.Images().FirstOrDefault(t => t.Item1 == origId);
                    return oImage == null ? null : new Bitmap(oImage.Item2);
                }
            }
        }
    }

    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(ContentResolver resolver, string name)
            {
                // Any name but android_id gives null here, unlike Android, which looks the name up
                // among its secure settings.
                return name == AndroidId ? Device.Setting("ANDROID_ID", "9774d56d682e549c") : null;
            }
        }
    }
}
