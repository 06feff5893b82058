using System;
using Xamarin.Forms;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// The side menu's header and items: the active zone, the mesh connection state and which
    /// items can be used.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private MeshService MeshService => App.GetMeshService();

        private ZdbZone Zone => App.GetActiveZone();

        public string ActiveZone => Zone?.Name ?? Translator.GetString("StatusMessageNoActiveZone");

        private string connectionState;
        public string ConnectionState
        {
            get => connectionState;
            set => SetProperty(ref connectionState, value);
        }

        /// <summary>
        /// Control and Manage do nothing without an active zone, so they are dimmed then.
        /// </summary>
        public double ControlMenuOpacity => Zone != null ? 1.0 : 0.4;

        public double ManageMenuOpacity => Zone != null ? 1.0 : 0.4;

        /// <summary>
        /// Nothing in the app counts Control alerts, so the menu's alert label stays empty.
        /// </summary>
        public string ControlAlertCount { get; }

        public bool IsDebugEnabled => SettingsStorageService.IsDebugEnabled;

        public MainViewModel()
        {
            App.GetCurrent().ActiveZoneChanged += App_ActiveZoneChanged;
            SettingsStorageService.IsDebugEnabledChanged += (sender, e) => OnPropertyChanged(nameof(IsDebugEnabled));

            MeshService.Scanning += (sender, e) => ConnectionState = Translator.GetString("StatusMessageConnectionScanning");
            MeshService.Connecting += (sender, e) => ConnectionState = Translator.GetFormattedString("StatusMessageConnectionConnectingTo", e.Device.Name);
            MeshService.Connected += (sender, e) => ConnectionState = Translator.GetFormattedString("StatusMessageConnectionConnectedTo", MeshHelper.GetMacAddressString(e.Session.Connection.MacAddress));
            MeshService.Disconnected += (sender, e) => ConnectionState = Translator.GetString("StatusMessageConnectionDisconnected");
            ConnectionState = Translator.GetString("StatusMessageConnectionDisconnected");
        }

        private void App_ActiveZoneChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(ActiveZone));
            OnPropertyChanged(nameof(ControlMenuOpacity));
            OnPropertyChanged(nameof(ManageMenuOpacity));
        }

        private readonly SingleTapEnforcer resetConnectionSingleTap = new SingleTapEnforcer();

        /// <summary>
        /// Drops the mesh connection and connects again to the active zone, after the user agrees.
        /// </summary>
        public Command ResetConnectionCommand => new Command(async () =>
        {
            if (!resetConnectionSingleTap.TryEnter())
            {
                return;
            }
            try
            {
                if (Zone != null && await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmConnectionReset")))
                {
                    await MeshService.SetDisconnected();
                    await MeshService.SetPersistentZone(Zone);
                }
            }
            finally
            {
                resetConnectionSingleTap.Leave();
            }
        });
    }
}
