using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Control - Group View Model, the abstraction layer for control group view.
    /// </summary>
    public class ControlGroupViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts true so the connecting indicator shows until a connection is reported.
        /// </summary>
        private bool isConnecting = true;
        private ZdbZone ActiveZone => App.GetActiveZone();
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();
        /// <summary>
        /// Assign through Groups rather than this field so the IsEmpty and IsConnecting notices are
        /// raised.
        /// </summary>
        public VerboseObservableCollection<ControlGroupItemViewModel> groups;

        /// <summary>
        /// Gets the list of "Group Items" in this Group Panel.
        /// </summary>
        public VerboseObservableCollection<ControlGroupItemViewModel> Groups
        {
            get
            {
                return groups;
            }
            set
            {
                SetProperty(ref groups, value);
                // IsEmpty and IsConnecting both derive from the collection, so a new collection
                // must notify them.
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsConnecting));
            }
        }

        /// <summary>
        /// Determines if the Group Panel is empty (because there's no group, or it's still loading).
        /// </summary>
        public bool IsEmpty
        {
            // Null counts as not empty, because a null count is not equal to 0.
            get { return Groups?.Count == 0; }
        }

        /// <summary>
        /// Determines if the Group Panel is connecting to gateway.
        /// </summary>
        public bool IsConnecting
        {
            get
            {
                // Hidden while the list is empty, so an empty panel does not also show the
                // connecting state.
                return (!IsEmpty) && isConnecting;
            }
            set
            {
                SetProperty(ref isConnecting, value);
            }
        }

        /// <summary>
        /// Reloads the context of "Group Items" from the database.
        /// </summary>
        public void ReloadGroups()
        {
            // Rebuilt from scratch, so item state such as IsOverride starts again from its default
            // and relies on the next status refresh.
            Groups = new VerboseObservableCollection<ControlGroupItemViewModel>(
                ActiveZone.Groups
                    .Where(x => x.IsHidden == false)
                    .Select(x => new ControlGroupItemViewModel(x)));
        }

        /// <summary>
        /// Called when this ViewModel is being displayed.
        /// </summary>
        public void OnAppearing()
        {
            // Load the group sources.
            ReloadGroups();
            // Refresh the group results.
            if (MeshService.Session != null)
                MeshService_Connected(this, new ConnectedEventArgs(MeshService.Session));
            else
                MeshService_Disconnected(this, new EventArgs());
            // Subscribe to events.
            MeshService.Connected += MeshService_Connected;
            // Handlers are added on every appearance, so OnDisappearing must remove them, or they
            // are added twice.
            MeshService.Disconnected += MeshService_Disconnected;
        }

        /// <summary>
        /// Called when this ViewModel is hidden.
        /// </summary>
        public void OnDisappearing()
        {
            // Save database first.
            try
            {
                // Saves the final on/off states that the item setters queued on the context.
                DbContext.SaveChanges();
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
            // Unsubscribe to events.
            if (MeshService.Session != null)
            {
                // Only the current session can be unsubscribed; handlers attached to a session
                // that has since been replaced stay attached to it.
                MeshService.Session.DeviceStatusResponseReceived -= Session_DeviceStatusResponseReceived;
                MeshService.Session.DeviceOnlineStatusReceived -= Session_DeviceOnlineStatusReceived;
            }
            MeshService.Connected -= MeshService_Connected;
            MeshService.Disconnected -= MeshService_Disconnected;
        }

        /// <summary>
        /// Called when MeshService is connected to gateway.
        /// </summary>
        private void MeshService_Connected(object sender, ConnectedEventArgs e)
        {
            // Called directly from OnAppearing as well as by the service event.
            IsConnecting = false;
            e.Session.DeviceStatusResponseReceived += Session_DeviceStatusResponseReceived;
            e.Session.DeviceOnlineStatusReceived += Session_DeviceOnlineStatusReceived;
            // Requests the status of every device so that the override flags are filled in.
            RefreshCommand.Execute(null);
        }

        private void MeshService_Disconnected(object sender, EventArgs e)
        {
            IsConnecting = true;
        }

        /// <summary>
        /// For refreshing the group results.
        /// </summary>
        public Command RefreshCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        // With no session the null-conditional gives a null task, and awaiting it
                        // throws; the empty catch swallows that along with send failures.
                        await MeshService.Session?.SendCommandAsync(new DeviceStatusRequestCommand(MeshAddress.Broadcast, 10));
                    }
                    catch { }
                });
            }
        }
        
        /// <summary>
        /// Received Device Online Status Report from the gateway.
        /// </summary>
        private void Session_DeviceOnlineStatusReceived(object sender, ResponseReceivedEventArgs<DeviceOnlineStatusCommand.DeviceInformation> e)
        {
            var command = e.Command;
            try
            {
                UpdateGroupItem(command.Address, command.Level, command.ActionPriority);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Received Device Status Response Report from the gateway.
        /// </summary>
        private void Session_DeviceStatusResponseReceived(object sender, ResponseReceivedEventArgs<DeviceStatusResponseCommand> e)
        {
            var command = e.Command;
            try
            {
                UpdateGroupItem(command.SourceAddress, command.Level, command.ActionPriority);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        private object updateGroupItemLock = new object();

        /// <summary>
        /// Updates the group item for a new state from the device with source address and response level.
        /// </summary>
        /// <param name="sourceAddress">The mesh address of the reporting device.</param>
        /// <param name="level">The reported level.</param>
        /// <param name="actionPriority">The reported action priority.</param>
        private void UpdateGroupItem(ushort sourceAddress, byte level, BsActionPriority actionPriority)
        {
            // Status reports can arrive at the same time, and the database context and the list
            // are shared, so the lookups run one at a time.
            lock (updateGroupItemLock)
            {
                // Lookup device id by mesh address.
                var deviceQuery = DbContext.Devices.Where(x => x.MeshAddress == sourceAddress);
                // Reports from devices not in the database are ignored.
                if (deviceQuery.Count() == 0) return;
                var deviceId = deviceQuery.First().DeviceId;

                // Lookup groups with this device.
                foreach (ZdbGroupDevice groupDevice in DbContext.GroupDevices.Where(x => x.DeviceId == deviceId))
                {
                    // Find the ViewModel with this group id.
                    var groupItemQuery = Groups.Where(x => x.DbModel.GroupId == groupDevice.GroupId);
                    // A device can belong to several groups, including hidden ones or groups of
                    // other zones that are not in the list; these are skipped.
                    if (groupItemQuery.Count() == 0) continue;
                    var groupItem = groupItemQuery.First();

                    // Reports only ever set override on; a report with autonomous priority does
                    // not clear it, so only the item commands clear it.
                    if (actionPriority != BsActionPriority.Autonomous)
                        groupItem.IsOverride = true;
                }
            }
        }

        #region Edit group
        /// <summary>
        /// Identify given group.
        /// </summary>
        public Command<ControlGroupItemViewModel> IdentifyCommand
        {
            get { return new Command<ControlGroupItemViewModel>(async (groupItem) =>
            {
                try
                {
                    // Sends the identify operation to the group's mesh address with the
                    // all-ones mask; any failure, including having no session, is ignored.
                    await MeshService.Session?.SendCommandAsync(new BsControlRequestCommand(groupItem.DbModel.MeshAddress, MeshDeviceId.Broadcast, BsControlOperation.Commission));
                }
                catch { }
            }); }
        }

        /// <summary>
        /// Remove given group from favorite.
        /// </summary>
        public Command<ControlGroupItemViewModel> RemoveFromFavoriteCommand
        {
            get
            {
                return new Command<ControlGroupItemViewModel>(async (groupItem) =>
                {
                    // The flag stays changed in memory even when saving fails.
                    groupItem.DbModel.IsFavorite = false;
                    try
                    {
                        DbContext.Groups.Update(groupItem.DbModel);
                        await DbContext.SaveChangesAsync();
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        // The user is shown the error; the flag keeps its new value in memory.
                        await AlertService.DisplayOkAsync(
                            Localization.Translator.GetString("AlertTitleError"),
                            Localization.Translator.GetFormattedString("AlertMessageZoneDatabaseUpdateFailed", e.Message));
                    }
                });
            }
        }

        /// <summary>
        /// Add given group to favorite.
        /// </summary>
        public Command<ControlGroupItemViewModel> AddToFavoriteCommand
        {
            get
            {
                return new Command<ControlGroupItemViewModel>(async (groupItem) =>
                {
                    // The flag stays changed in memory even when saving fails.
                    groupItem.DbModel.IsFavorite = true;
                    try
                    {
                        DbContext.Groups.Update(groupItem.DbModel);
                        await DbContext.SaveChangesAsync();
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        await AlertService.DisplayOkAsync(
                            Localization.Translator.GetString("AlertTitleError"),
                            Localization.Translator.GetFormattedString("AlertMessageZoneDatabaseUpdateFailed", e.Message));
                    }
                });
            }
        }
        #endregion
    }
}
