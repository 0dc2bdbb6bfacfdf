// Stand-in for the Android framework (see README): Android.Views. Views are objects with
// state; nothing is drawn. LayoutInflater builds them from the app's layout files.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        CenterHorizontal = 1,
        Center = 17,
        Top = 48,
        Bottom = 80,
    }

    public enum SoftInput
    {
        StateAlwaysVisible = 5,
    }

    public class Window : Java.Lang.Object
    {
        public void SetSoftInputMode(SoftInput mode) { }
    }

    public class View : Java.Lang.Object
    {
        string m_sIdName;

        public View(Context context) { }

        public int Id { get; set; }
        public bool Enabled { get; set; } = true;
        public ViewStates Visibility { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public event EventHandler Click;

        /// <summary>The id's name in the app's Resource.Id (or one the stand-in gave it).</summary>
        internal string IdName
        {
            get { return m_sIdName ?? Device.ResourceName("Id", Id); }
            set { m_sIdName = value; }
        }

        public void SetPadding(int left, int top, int right, int bottom) { }
        public void SetBackgroundColor(Color color) { }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)Find(id);
        }

        internal virtual View Find(int iId)
        {
            return Id == iId ? this : null;
        }

        internal virtual void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>One line of the screen: type, id name, state.</summary>
        internal virtual string Describe()
        {
            return GetType().Name + (IdName == null ? "" : " " + IdName) + (Enabled ? "" : " (disabled)");
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> m_oChildren = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount
        {
            get { return m_oChildren.Count; }
        }

        public View GetChildAt(int index)
        {
            return m_oChildren[index];
        }

        public void AddView(View child)
        {
            // Android throws if the child already has a parent; this stub adds it anyway.
            m_oChildren.Add(child);
        }

        public void AddView(View child, int index)
        {
            if (index < 0 || index > m_oChildren.Count)
                throw new IndexOutOfRangeException("index=" + index + " count=" + m_oChildren.Count);
            m_oChildren.Insert(index, child);
        }

        internal override View Find(int iId)
        {
            View oFound = base.Find(iId);
            for (int i = 0; oFound == null && i < m_oChildren.Count; i++)
                oFound = m_oChildren[i].Find(iId);
            return oFound;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height) { }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace s_oAndroid = "http://schemas.android.com/apk/res/android";
        readonly Context m_oContext;

        internal LayoutInflater(Context oContext)
        {
            m_oContext = oContext;
        }

        public View Inflate(int resource, ViewGroup root)
        {
            View oView = Build(Device.LoadXml("layout/" + Device.ResourceName("Layout", resource) + ".xml"));
            // When a root is given, Android's Inflate returns the root; this stub always returns
            // the inflated view.
            root?.AddView(oView);
            return oView;
        }

        View Build(XElement oElement)
        {
            Type oType = typeof(View).Assembly.GetType("Android.Widget." + oElement.Name.LocalName)
                      ?? typeof(View).Assembly.GetType("Android.Views." + oElement.Name.LocalName);
            View oView = (View)Activator.CreateInstance(oType, m_oContext);
            string sId = (string)oElement.Attribute(s_oAndroid + "id");
            if (sId != null)
                oView.Id = Device.ResourceId("Id", sId.Substring(sId.IndexOf('/') + 1));
            if (oView is TextView oText)
            {
                oText.Text = (string)oElement.Attribute(s_oAndroid + "text") ?? "";
                oText.Hint = (string)oElement.Attribute(s_oAndroid + "hint");
            }
            foreach (XElement oChild in oElement.Elements())
                ((ViewGroup)oView).AddView(Build(oChild));
            return oView;
        }
    }
}
