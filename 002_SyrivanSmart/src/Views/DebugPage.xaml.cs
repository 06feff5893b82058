using System;
using System.Linq;

using Syrivan.Smart.Services;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    /// <summary>
    /// Lists the mesh service's log records, newest first, each time the page appears.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DebugPage : ContentPage
    {
        public DebugPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                LogListView.ItemsSource = LogStorageService.GetLogRecords(LogType.MeshService).Reverse().ToList();
            }
            catch (NullReferenceException)
            {
                // The log is kept only when logging was on when the app started.
                LogListView.ItemsSource = null;
            }
        }
    }
}
