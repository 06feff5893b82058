/*
 * Starts the application by hooking process-wide exception handlers into crash reporting,
 * optionally starting logging, and opening and migrating the local database. If migration or
 * preload fails, it deletes the database and exits with code 1. It then restores the saved default
 * zone and creates the mesh service, exiting with code 2 if that fails, before starting
 * translation and showing MainPage. The static helpers reach these members through
 * Application.Current, so they only work once this App has been built with the path-taking
 * constructor.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using Syncfusion.Licensing;
using Xamarin.Forms;
using Syrivan.Zdb.Models;
using Syrivan.Zdb;
using Syrivan.Smart.Services;
using Syrivan.Smart.Views;
using Syrivan.Smart.Localization;

namespace Syrivan.Smart
{
    public partial class App : Application
    {
        public string ZdbPath { get; }
        public ZdbContext DbContext { get; private set; }
        private ZdbZone activeZone;
        public event EventHandler ActiveZoneChanged;
        public ZdbZone ActiveZone
        {
            get => activeZone;
            set
            {
                // Every assignment raises ActiveZoneChanged, including null or the same zone
                // again, so subscribers must tolerate repeated notifications.
                activeZone = value;
                ActiveZoneChanged?.Invoke(this, new EventArgs());
            }
        }
        public string ActiveZoneManagerPassword { get; set; }
        public MeshService MeshService { get; private set; }

        /// <summary>
        /// Only loads XAML: DbContext, MeshService and ActiveZone stay null, so the static getters
        /// below would return null here.
        /// </summary>
        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Uygulamanın başlangıç noktası.
        /// </summary>
        /// <param name="zdbPath"></param>
        public App(string zdbPath)
        {
            InitializeComponent();

            // Registered before any database or service work, so exceptions escaping later steps
            // through these paths still reach crash reporting.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            if (SettingsStorageService.IsLoggingEnabled)
            {
                LogStorageService.Init();
            }

            ZdbPath = zdbPath;
            DbContext = new ZdbContext(zdbPath);
            try
            {
                // The schema is migrated before Preload runs, so any failure in either step takes
                // the same delete-and-exit path below.
                DbContext.Database.Migrate();
                DbContext.Preload();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // EnsureDeleted returns false when it removes nothing, in which case the file at
                // zdbPath is deleted directly instead.
                if (!DbContext.Database.EnsureDeleted())
                {
                    try {
                        File.Delete(zdbPath);
                    }
                    catch (Exception ex2)
                    {
                        Crashes.TrackError(ex2);
                    }
                }
                // Exit code 1 marks a database failure, while exit code 2 below marks a mesh
                // service failure.
                Environment.Exit(1);
            }

            if (SettingsStorageService.DefaultZone.HasValue)
            {
                try
                {
                    // If no zone has the stored key, Find yields null and ActiveZone is set to
                    // null.
                    ActiveZone = DbContext.Zones.Find(SettingsStorageService.DefaultZone.Value); // Eğer alan veritabanında varsa
                }
                catch(Exception ex)
                {
                    Crashes.TrackError(ex); // App Center'a rapor at
                }
            }

            try
            {
                MeshService = new MeshService();
            }
            catch(Exception ex)
            {
                Crashes.TrackError(ex);
                Environment.Exit(2);
            }

            try
            {
                // A translation failure is only reported, and startup continues without it.
                Translator.Init();
            }
            catch(Exception ex)
            {
                Crashes.TrackError(ex);
            }

            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            
            Analytics.TrackEvent("App Start");
            
            // MainPage is created last, so pages built from it can already use the database, zone
            // and mesh service through the static getters.
            MainPage = new MainPage();
        }

        /// <summary>
        /// Uygulama açıldığında çalışır
        /// </summary>
        protected override void OnStart()
        {
            AppCenter.Start("android=YOUR_ANDROID_APP_SECRET;" +
                "ios=YOUR_IOS_APP_SECRET",
                typeof(Analytics), typeof(Crashes));
        }

        /// <summary>
        /// Uygulama kullanıcı tarafından arka plana alındı
        /// </summary>
        protected override void OnSleep()
        {
        }

        /// <summary>
        /// Arka plandan uygulamaya geri dönüş sağlandı
        /// </summary>
        protected override void OnResume()
        {
        }

        #region Static Methods
        public static App GetCurrent()
        {
            // Returns null if Current is not an App, and the getters that dereference it then
            // throw NullReferenceException.
            return Current as App;
        }

        public static ZdbContext GetDbContext()
        {
            return GetCurrent().DbContext;
        }

        public static MainPage GetMainPage()
        {
            // Returns null if the root page is not a MainPage.
            return Current.MainPage as MainPage;
        }

        public static void SetActiveZone(ZdbZone activeZone)
        {
            GetCurrent().ActiveZone = activeZone;
        }
        public static ZdbZone GetActiveZone()
        {
            return GetCurrent().ActiveZone;
        }

        public static MeshService GetMeshService()
        {
            return GetCurrent().MeshService;
        }
        #endregion // Static Methods

        /// <summary>
        /// AppCenter crash raporlari almak icin eklendi.
        /// uygulamada try-catch-finaly kullanilmadan close edilen hatalar icin.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Crashes.TrackError(e.Exception);
            // Marking the exception observed stops the task scheduler from escalating it after it
            // has been reported.
            e.SetObserved();
        }
        /// <summary>
        /// AppCenter crash raporlari almak icin eklendi.
        /// uygulamada try-catch-finaly kullanilmadan close edilen hatalar icin.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // If ExceptionObject is not an Exception, the cast yields null and null is passed to
            // TrackError.
            Crashes.TrackError(e.ExceptionObject as Exception);
        }
    }
}
