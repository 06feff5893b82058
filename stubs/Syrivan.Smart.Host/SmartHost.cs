// Stands in for the phone's host (Android/iOS): starts the app headless and does the renderer's part of showing pages.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.Host
{
    /// <summary>
    /// Installs the headless platform, creates <c>new App(zdbPath)</c> on the main thread, starts it and sends
    /// Appearing/Disappearing as pages come on and off the screen.
    /// </summary>
    public sealed class SmartHost
    {
        private readonly HashSet<Page> watched = new HashSet<Page>();

        public HeadlessMainThread MainThread { get; } = new HeadlessMainThread();

        public App App { get; private set; }

        public event EventHandler<Page> PageAppeared;

        public static async Task<SmartHost> StartAsync(string zdbPath, Action<SmartHost> beforeStart = null)
        {
            var host = new SmartHost();
            Device.PlatformServices = new HeadlessPlatformServices(host.MainThread);
            Device.Info = new HeadlessDeviceInfo();
            DependencyService.Register<HeadlessSystemResources>();
            DependencyService.Register<HeadlessPropertiesStore>();
            HeadlessPropertiesStore.FilePath = zdbPath + ".properties";
            beforeStart?.Invoke(host);
            await host.MainThread.InvokeAsync(() =>
            {
                host.App = new App(zdbPath);
                host.App.SendStart();
                host.Watch(host.App);
                host.Show(host.App.MainPage);
                return Task.CompletedTask;
            });
            return host;
        }

        /// <summary>
        /// Runs an action on the main thread, as a user's tap would.
        /// </summary>
        public Task RunAsync(Func<Task> action) => MainThread.InvokeAsync(action);

        public Task<T> RunAsync<T>(Func<Task<T>> function) => MainThread.InvokeAsync(function);

        /// <summary>
        /// Saves Application.Properties and sends Sleep, as the phone does when the app is closed.
        /// </summary>
        public Task StopAsync() => MainThread.InvokeAsync(async () =>
        {
            App.SendSleep();
            await App.SavePropertiesAsync();
        });

        private void Watch(Element element)
        {
            if (element is Page page && !watched.Add(page))
            {
                return;
            }
            element.PropertyChanging += (sender, e) =>
            {
                if (IsShownPage(e.PropertyName))
                {
                    Hide(ShownChild(sender));
                }
            };
            element.PropertyChanged += (sender, e) =>
            {
                if (IsShownPage(e.PropertyName))
                {
                    Show(ShownChild(sender));
                }
            };
        }

        private static bool IsShownPage(string propertyName) => propertyName == "MainPage" || propertyName == "Detail" || propertyName == "CurrentPage";

        private static Page ShownChild(object parent)
        {
            switch (parent)
            {
                case Application application: return application.MainPage;
                case MasterDetailPage masterDetail: return masterDetail.Detail;
                case NavigationPage navigation: return navigation.CurrentPage;
                case TabbedPage tabbed: return tabbed.CurrentPage;
                default: return null;
            }
        }

        private void Show(Page page)
        {
            if (page == null)
            {
                return;
            }
            Watch(page);
            // The renderer enables a page it shows; only then does it ask for action sheets and alerts.
            page.IsPlatformEnabled = true;
            page.SendAppearing();
            PageAppeared?.Invoke(this, page);
            Show(ShownChild(page));
        }

        private void Hide(Page page)
        {
            if (page == null)
            {
                return;
            }
            Hide(ShownChild(page));
            page.SendDisappearing();
        }
    }
}
