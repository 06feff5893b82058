/*
 * Runs a page that lists the active zone's controllable devices and keeps each item's on/off and
 * override state in step with the mesh network session. OnAppearing rebuilds the list, replays the
 * current connection state and subscribes to connect and disconnect events. On connect, the view
 * model hooks the session's two status events and broadcasts a status request. Replies flow
 * through UpdateDeviceItem into the matching item. OnDisappearing saves the database context and
 * removes the handlers, so it should be paired with each OnAppearing call.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
    public class ControlDeviceViewModel : ViewModelBase
    {
        #region Private Fields

        /// <summary>
        /// Backing field for Devices; assigning it directly skips the change notifications raised
        /// by the property setter.
        /// </summary>
        public VerboseObservableCollection<ControlDeviceItemViewModel> devices;
        /// <summary>
        /// Starts true, so the page shows the connecting state until a connect is seen or replayed.
        /// </summary>
        private bool isConnecting = true;
        private VerboseObservableCollection<FilterGroupViewModel> filterGroupSource;
        private ObservableCollection<object> filterSelectedGroups = new ObservableCollection<object>();
        /// <summary>
        /// Serialises UpdateDeviceItem calls coming from both session status handlers.
        /// </summary>
        private readonly object updateDeviceItemLock = new object();

        #endregion

        #region Accessors

        private ZdbZone ActiveZone => App.GetActiveZone();
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        public VerboseObservableCollection<ControlDeviceItemViewModel> Devices
        {
            get => devices;
            set
            {
                SetProperty(ref devices, value);
                // These three properties derive from Devices, so they are re-notified whenever the
                // collection is replaced; adding or removing items does not notify them.
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsNotEmpty));
                OnPropertyChanged(nameof(IsConnecting));
            }
        }

        /// <summary>
        /// While Devices is null, the null-conditional Count yields null, so IsEmpty is false (null
        /// == 0) and IsNotEmpty is true (null != 0).
        /// </summary>
        public bool IsEmpty => Devices?.Count == 0;
        public bool IsNotEmpty => Devices?.Count != 0;

        public bool IsConnecting
        {
            // An empty list never shows the connecting state, even while disconnected.
            get => !IsEmpty && isConnecting;
            set => SetProperty(ref isConnecting, value);
        }

        public VerboseObservableCollection<FilterGroupViewModel> FilterGroupSource
        {
            get => filterGroupSource;
            set => SetProperty(ref filterGroupSource, value);
        }

        public ObservableCollection<object> FilterSelectedGroups
        {
            get => filterSelectedGroups;
            set => SetProperty(ref filterSelectedGroups, value);
        }
        
        #endregion

        #region Constructors

        public ControlDeviceViewModel()
        {
            // Filter groups are built once, from the zone's groups at construction time;
            // FilterSelectedGroups starts empty.
            FilterGroupSource = new VerboseObservableCollection<FilterGroupViewModel>(ActiveZone.Groups.Select(x => new FilterGroupViewModel(x)));
        }

        #endregion

        #region Public Methods

        public void ReloadDevices()
        {
            // Replaces the whole collection, so states shown earlier are lost until new status
            // replies arrive.
            Devices = new VerboseObservableCollection<ControlDeviceItemViewModel>(ActiveZone.Devices.Where(x => ProfileInformationHelper.IsControllable(x.ProfileId)).Select(x => new ControlDeviceItemViewModel(x)));
        }

        public void OnAppearing()
        {
            ReloadDevices();

            // Replays the current state before subscribing, so the page is correct even if the
            // session connected earlier.
            if (MeshService.Session != null)
            {
                MeshService_Connected(this, new ConnectedEventArgs(MeshService.Session));
            }
            else
            {
                MeshService_Disconnected(this, new EventArgs());
            }

            MeshService.Connected += MeshService_Connected;
            MeshService.Disconnected += MeshService_Disconnected;
        }

        public void OnDisappearing()
        {
            try
            {
                // A save failure is logged and not rethrown, so the unsubscribing below still
                // runs.
                DbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            if (MeshService.Session != null)
            {
                // Removes the handlers from whichever session is current now.
                MeshService.Session.DeviceStatusResponseReceived -= Session_DeviceStatusResponseReceived;
                MeshService.Session.DeviceOnlineStatusReceived -= Session_DeviceOnlineStatusReceived;
            }

            MeshService.Connected -= MeshService_Connected;
            MeshService.Disconnected -= MeshService_Disconnected;
        }

        #endregion

        #region Event Handlers

        private void MeshService_Connected(object sender, ConnectedEventArgs e)
        {
            IsConnecting = false;

            e.Session.DeviceStatusResponseReceived += Session_DeviceStatusResponseReceived;
            e.Session.DeviceOnlineStatusReceived += Session_DeviceOnlineStatusReceived;

            // Broadcasts a status request at once so the list fills without user action.
            RefreshCommand.Execute(null);
        }

        private void MeshService_Disconnected(object sender, EventArgs e)
        {
            IsConnecting = true;
        }

        /// <summary>
        /// A new Command is created on every read. With no session it awaits a completed task and
        /// sends nothing; send failures are swallowed.
        /// </summary>
        public Command RefreshCommand => new Command(async () =>
        {
            try
            {
                await (MeshService.Session?.SendCommandAsync(new DeviceStatusRequestCommand(MeshAddress.Broadcast, 10)) ?? Task.CompletedTask);
            }
            catch { }
        });

        private void Session_DeviceOnlineStatusReceived(object sender, ResponseReceivedEventArgs<DeviceOnlineStatusCommand.DeviceInformation> e)
        {
            var command = e.Command;

            try
            {
                // Online-status packets are mapped the same way as status responses, through the
                // shared UpdateDeviceItem.
                UpdateDeviceItem(command.Address, command.Level, command.ActionPriority);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        private void Session_DeviceStatusResponseReceived(object sender, ResponseReceivedEventArgs<DeviceStatusResponseCommand> e)
        {
            var command = e.Command;

            try
            {
                UpdateDeviceItem(command.SourceAddress, command.Level, command.ActionPriority);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        private void UpdateDeviceItem(ushort sourceAddress, byte level, BsActionPriority actionPriority)
        {
            lock (updateDeviceItemLock)
            {
                // Matches on mesh address. Unknown addresses are ignored, and if several items
                // share an address only the first is updated.
                var items = Devices.Where(x => x.DbModel.MeshAddress == sourceAddress);

                if (items.Count() != 0)
                {
                    var target = items.First();
                    // Any priority other than Autonomous marks the device as overridden.
                    target.IsOverride = (actionPriority != BsActionPriority.Autonomous);

                    // Only level 0 means off; any other level, e.g. 0x01 or 0xFE, shows the device
                    // as on.
                    if (level == 0x00)
                    {
                        target.IsOn = false;
                    }
                    else
                    {
                        target.IsOn = true;
                    }
                }
            }
        }

        public Command<ControlDeviceItemViewModel> IdentifyCommand => new Command<ControlDeviceItemViewModel>(async (ControlDeviceItemViewModel deviceItem) =>
        {
            try
            {
                // Sends a Commission operation to the device's address and id; with no session
                // nothing is sent.
                await (MeshService.Session?.SendCommandAsync(new BsControlRequestCommand(deviceItem.DbModel.MeshAddress, deviceItem.DbModel.DeviceId, BsControlOperation.Commission)) ?? Task.CompletedTask);
            }
            catch { }
        });

        public Command<ControlDeviceItemViewModel> RemoveFromFavoriteCommand => new Command<ControlDeviceItemViewModel>(async (ControlDeviceItemViewModel deviceItem) =>
        {
            // The flag is changed in memory before saving, so if the save fails the model keeps
            // the new value while the error alert is shown.
            deviceItem.DbModel.IsFavorite = false;

            try
            {
                DbContext.Devices.Update(deviceItem.DbModel);
                await DbContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageZoneDatabaseUpdateFailed", ex.Message));
            }
        });

        public Command<ControlDeviceItemViewModel> AddToFavoriteCommand => new Command<ControlDeviceItemViewModel>(async (ControlDeviceItemViewModel deviceItem) =>
        {
            // Mirrors RemoveFromFavoriteCommand with the flag set to true; failures are tracked
            // and shown with the same alert.
            deviceItem.DbModel.IsFavorite = true;

            try
            {
                DbContext.Devices.Update(deviceItem.DbModel);
                await DbContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageZoneDatabaseUpdateFailed", ex.Message));
            }
        });
      
        #endregion
    }
}
