using System;

using Android.App;

namespace CSImageUpload
{
    /// <summary>
    /// The start: does the host's part and no more. It points the app at the upload web service
    /// named on the command line and hands MainActivity to the stand-in device, which reads the
    /// user's commands from standard input.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 0)
                Constants.URL_UPLOAD = args[0];

            return Device.Run(typeof(MainActivity));
        }
    }
}
