// Stand-in for Xamarin.Essentials (the phone's part): records what the app asks of the phone, for tests to read.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static string VersionString { get; } = "1.0";
    }

    public static class Clipboard
    {
        public static string Text { get; private set; }

        public static Task SetTextAsync(string text)
        {
            Text = text;
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        /// <summary>Every URI the app asked the phone to open, oldest first.</summary>
        public static List<Uri> OpenedUris { get; } = new List<Uri>();

        public static Task OpenAsync(Uri uri)
        {
            OpenedUris.Add(uri);
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Title { get; set; }

        public string Text { get; set; }
    }

    public static class Share
    {
        /// <summary>Every share sheet the app opened, oldest first.</summary>
        public static List<ShareTextRequest> Requests { get; } = new List<ShareTextRequest>();

        public static Task RequestAsync(ShareTextRequest request)
        {
            Requests.Add(request);
            return Task.CompletedTask;
        }
    }

    public static class Vibration
    {
        public static void Vibrate(double duration)
        {
        }
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
    }
}
