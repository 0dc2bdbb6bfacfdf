// Stand-in for the Android framework (see README): Android.Widget. Widgets keep their state
// and describe it for the console's screen command; toasts print as they show.
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        readonly string m_sText;

        Toast(string sText)
        {
            m_sText = sText;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // The duration is ignored here, and Show prints the text at once; Android shows a
            // toast for a short or long time.
            return new Toast(text);
        }

        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }

        public void Show()
        {
            Device.Print("Toast: " + m_sText);
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class TextView : View
    {
        string m_sText = "";

        public TextView(Context context) : base(context) { }

        public string Text
        {
            get { return m_sText; }
            set { m_sText = value ?? ""; }
        }

        public string Hint { get; set; }
        public Color TextColors { get; private set; }

        public void SetTextColor(Color color)
        {
            TextColors = color;
        }

        public void SetTextSize(ComplexUnitType unit, float size) { }
        public void SetTypeface(Typeface tf, TypefaceStyle style) { }

        internal override string Describe()
        {
            return base.Describe() + (Text.Length > 0 || Hint == null ? " \"" + Text + "\"" : " hint \"" + Hint + "\"");
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class CheckBox : Button
    {
        bool m_bChecked;

        public CheckBox(Context context) : base(context) { }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get { return m_bChecked; }
            set
            {
                if (m_bChecked == value)
                    return;
                m_bChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        internal override void PerformClick()
        {
            Checked = !Checked;
            base.PerformClick();
        }

        internal override string Describe()
        {
            return (Checked ? "[x] " : "[ ] ") + base.Describe();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        Bitmap m_oBitmap;

        public ImageView(Context context) : base(context) { }

        public void SetImageBitmap(Bitmap bm)
        {
            m_oBitmap = bm;
        }

        internal override string Describe()
        {
            return base.Describe() + " " + (m_oBitmap == null ? "(no image)" : System.IO.Path.GetFileName(m_oBitmap.Path));
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }

        public BaseAdapter Adapter { get; set; }

        /// <summary>The console's select command: position N chosen by the user.</summary>
        internal abstract void Select(int iPosition);

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }
    }

    public class GridView : AdapterView
    {
        public GridView(Context context) : base(context) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public void SetNumColumns(int numColumns) { }
        public void SetGravity(GravityFlags gravity) { }
        public void SetVerticalSpacing(int verticalSpacing) { }

        internal override void Select(int iPosition)
        {
            if (Adapter != null && iPosition >= 0 && iPosition < Adapter.Count)
                ItemClick?.Invoke(this, new ItemClickEventArgs(iPosition));
        }

        /// <summary>The grid and, a line each, the views that the adapter gives its items.</summary>
        internal override string Describe()
        {
            string sText = base.Describe();
            for (int i = 0; Adapter != null && i < Adapter.Count; i++)
            {
                View oItem = Adapter.GetView(i, null, this);
                var oParts = oItem is ViewGroup oGroup ? Enumerable.Range(0, oGroup.ChildCount).Select(c => oGroup.GetChildAt(c).Describe()) : new[] { oItem.Describe() };
                sText += System.Environment.NewLine + "      item " + i + ": " + string.Join(", ", oParts);
            }
            return sText;
        }
    }

    public class Spinner : AdapterView
    {
        int m_iSelected;

        public Spinner(Context context) : base(context) { }

        public int SelectedItemPosition
        {
            get { return Adapter == null || Adapter.Count == 0 ? -1 : m_iSelected; }
        }

        public Java.Lang.Object GetItemAtPosition(int position)
        {
            // Android returns the adapter's item itself; this stub returns a new Java string of
            // its text.
            return position < 0 ? null : new Java.Lang.String(Adapter.ItemAt(position).ToString());
        }

        internal override void Select(int iPosition)
        {
            if (Adapter != null && iPosition >= 0 && iPosition < Adapter.Count)
                m_iSelected = iPosition;
        }

        internal override string Describe()
        {
            var oItems = Enumerable.Range(0, Adapter?.Count ?? 0).Select(i => (i == m_iSelected ? "*" : "") + Adapter.ItemAt(i));
            return base.Describe() + " [" + string.Join(", ", oItems) + "]";
        }
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);

        internal abstract object ItemAt(int iPosition);

        /// <summary>
        /// Empty here; in Android this tells the adapter's observers, such as its view, that the
        /// data changed.
        /// </summary>
        public void NotifyDataSetChanged() { }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }

        internal override object ItemAt(int iPosition)
        {
            return this[iPosition];
        }
    }

    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context m_oContext;
        readonly List<T> m_oItems;

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
        {
            m_oContext = context;
            m_oItems = new List<T>(objects);
        }

        public override T this[int position] { get { return m_oItems[position]; } }
        public override int Count { get { return m_oItems.Count; } }
        public override long GetItemId(int position) { return position; }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // The layout id given to the constructor is ignored and convertView is never reused;
            // Android's ArrayAdapter inflates that layout for each item.
            return new TextView(m_oContext) { Text = m_oItems[position].ToString() };
        }
    }
}
