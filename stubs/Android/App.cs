// Stand-in for the Android framework (see README): Android.App, the activities, services and
// dialogs that the stand-in device (Device.cs) runs.
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        internal View ContentView;
        internal Activity Caller;
        internal int RequestCode;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;

        public Intent Intent { get; set; }

        public LayoutInflater LayoutInflater
        {
            get { return new LayoutInflater(this); }
        }

        internal string Title
        {
            get
            {
                var oAttribute = (ActivityAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ActivityAttribute));
                return Device.ResolveString(oAttribute?.Label) ?? GetType().Name;
            }
        }

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnRestart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public void SetContentView(int layoutResID)
        {
            ContentView = LayoutInflater.Inflate(layoutResID, null);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return ContentView.FindViewById<T>(id);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Device.StartActivity(this, intent, requestCode);
        }

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public void Finish()
        {
            Device.FinishActivity(this);
        }

        public void RunOnUiThread(Action action)
        {
            Device.RunOnUiThread(action);
        }
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
        public abstract IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public void StopSelf()
        {
            Device.StopService(this);
        }
    }

    public class Dialog : Java.Lang.Object
    {
        internal readonly Context Owner;
        internal View ContentView;
        string m_sTitle = "";

        public Dialog(Context context)
        {
            Owner = context;
        }

        public Window Window { get; } = new Window();

        internal virtual string Describe()
        {
            return m_sTitle;
        }

        public void SetContentView(int layoutResID)
        {
            ContentView = new LayoutInflater(Owner).Inflate(layoutResID, null);
        }

        public void SetTitle(string title)
        {
            m_sTitle = title;
        }

        public View FindViewById(int id)
        {
            return ContentView.FindViewById<View>(id);
        }

        public void Show()
        {
            Device.ShowWindow(this);
        }

        public void Dismiss()
        {
            Device.CloseWindow(this);
        }
    }

    /// <summary>An alert: its message, then its buttons, button1 (positive) and button2 (negative).</summary>
    public class AlertDialog : Dialog
    {
        readonly string m_sTitle;
        readonly string m_sMessage;

        AlertDialog(Builder oBuilder) : base(oBuilder.Context)
        {
            m_sTitle = oBuilder.Title;
            m_sMessage = oBuilder.Message;
            var oLayout = new LinearLayout(Owner);
            oLayout.AddView(new TextView(Owner) { Text = m_sMessage });
            foreach (var oButton in oBuilder.Buttons)
            {
                var btnChoice = new Button(Owner) { Text = oButton.Item2, IdName = oButton.Item1 };
                var oHandler = oButton.Item3;
                // This stub dismisses the dialog before calling the button's handler, unlike
                // Android, which runs the handler first and then dismisses.
                btnChoice.Click += (sender, e) =>
                {
                    Dismiss();
                    oHandler(this, new DialogClickEventArgs());
                };
                oLayout.AddView(btnChoice);
            }
            ContentView = oLayout;
        }

        internal override string Describe()
        {
            return m_sTitle + ": " + m_sMessage;
        }

        public class Builder
        {
            internal readonly Context Context;
            internal string Title = "";
            internal string Message = "";
            internal readonly List<Tuple<string, string, EventHandler<DialogClickEventArgs>>> Buttons = new List<Tuple<string, string, EventHandler<DialogClickEventArgs>>>();

            public Builder(Context context)
            {
                Context = context;
            }

            public Builder SetTitle(string title)
            {
                Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                Message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                // Each call here adds another button, unlike Android, where a second positive
                // button replaces the first.
                Buttons.Insert(0, Tuple.Create("button1", text, handler));
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                // A second call adds a further button, unlike Android, which keeps only the last
                // negative button.
                Buttons.Add(Tuple.Create("button2", text, handler));
                return this;
            }

            public AlertDialog Show()
            {
                var oDialog = new AlertDialog(this);
                oDialog.Show();
                return oDialog;
            }
        }
    }
}
