/*
 * Builds the favorites list for the active zone and keeps each item's on and manual-override
 * display in line with status reports from the mesh session. OnAppearing loads the items, applies
 * the current connection state and subscribes to the service's Connected and Disconnected events.
 * A connection hooks the session's status events and broadcasts a status request. Each report is
 * matched to a device item by mesh address and to group items through the group membership table.
 * OnDisappearing saves pending DbContext changes, including the items' FinalState writes, and
 * removes the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Syrivan.Smart.Common;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.BradeFen;
using Microsoft.EntityFrameworkCore;
using Microsoft.AppCenter.Crashes;
using Syrivan.BradeFen.Command;

namespace Syrivan.Smart.ViewModels
{
    public class ControlFavoriteViewModel : ViewModelBase
    {
        private ZdbZone ActiveZone => App.GetActiveZone();

        private MeshService MeshService => App.GetMeshService();

        private ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// Starts true so that a populated list shows the connecting state until a session is seen.
        /// </summary>
        private bool isConnecting = true;

        /// <summary>
        /// Backing field; assigning it directly skips the IsEmpty and IsConnecting notifications
        /// that the property raises.
        /// </summary>
        public VerboseObservableCollection<ControlFavoriteItemViewModel> favorites;
        public VerboseObservableCollection<ControlFavoriteItemViewModel> Favorites
        {
            get => favorites;
            set
            {
                SetProperty(ref favorites, value);
                // Both values depend on the list, so they are raised whenever the list is
                // replaced.
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsConnecting));
            }
        }

        /// <summary>
        /// Before the first ReloadFavorites the field is null, and null == 0 is false, so the view
        /// is not reported empty before loading.
        /// </summary>
        public bool IsEmpty => favorites?.Count == 0;

        public bool IsConnecting
        {
            // True only over a non-empty list; for example, with no favorites it stays false even
            // while disconnected.
            get => !IsEmpty && isConnecting;
            set => SetProperty(ref isConnecting, value);
        }


        public void ReloadFavorites()
        {
            // Deferred queries, run once when the collection is built, with devices first and then
            // groups. A device must be a favorite with a controllable profile, and a group must be
            // a favorite that is not hidden; each reload creates new item view models with new tap
            // guards.
            IEnumerable<ControlFavoriteItemViewModel> deviceEnum =
               ActiveZone.Devices.Where(x =>
               ProfileInformationHelper.IsControllable(x.ProfileId) &&
               x.IsFavorite).Select(x => new ControlFavoriteItemViewModel(x));

            IEnumerable<ControlFavoriteItemViewModel> groupEnum =
                ActiveZone.Groups.Where(x => x.IsFavorite && !x.IsHidden).Select(x => new ControlFavoriteItemViewModel(x));

            Favorites = new VerboseObservableCollection<ControlFavoriteItemViewModel>(deviceEnum.Concat(groupEnum));
        }

        public void OnAppearing()
        {
            ReloadFavorites();

            // Mesh연결 확인, 연결됨 이벤트 처리
            if (MeshService.Session != null)
            {
                // Handlers are called directly first to apply the current state; the Connected
                // handler also hooks the session's status events and sends a refresh.
                MeshService_Connected(this, new ConnectedEventArgs(MeshService.Session));
            }
            else
            {
                MeshService_Disconnected(this, new System.EventArgs());
            }

            MeshService.Connected += MeshService_Connected;
            MeshService.Disconnected += MeshService_Disconnected;
        }

        public void OnDisappearing()
        {
            // DB에 저장
            try
            {
                // Persists the FinalState values that item IsOn setters only marked as updated; a
                // failure is sent to crash tracking and does not stop the unsubscribing below.
                DbContext.SaveChanges();
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }

            // 연결 이벤트 해제
            if (MeshService.Session != null)
            {
                // Unhooks only from the session held at this moment.
                MeshService.Session.DeviceStatusResponseReceived -= Session_DeviceStatusResponseReceived; // += 연결 시 이벤트
                MeshService.Session.DeviceOnlineStatusReceived -= Session_DeviceOnlineStatusReceived;
            }

            MeshService.Connected -= MeshService_Connected; // += 연결 시 이벤트
            MeshService.Disconnected -= MeshService_Disconnected;
        }

        private void MeshService_Connected(object sender, ConnectedEventArgs e)
        {
            IsConnecting = false;

            e.Session.DeviceStatusResponseReceived += Session_DeviceStatusResponseReceived;
            e.Session.DeviceOnlineStatusReceived += Session_DeviceOnlineStatusReceived;
            // Asks for status right after connecting so the list reflects the devices.
            RefreshCommand.Execute(null);
        }

        private void MeshService_Disconnected(object sender, System.EventArgs e)
        {
            IsConnecting = true;
        }

        public Command RefreshCommand => new Command(async () =>
        {
            try
            {
                // 연결 확인
                await MeshService.Session?.SendCommandAsync(new DeviceStatusRequestCommand(MeshAddress.Broadcast, 10));
            }
            catch { }
        });

        private void Session_DeviceOnlineStatusReceived(object sender, ResponseReceivedEventArgs<DeviceOnlineStatusCommand.DeviceInformation> e)
        {
            var d = e.Command;

            // Device and group updates each have their own try, so a failure in one still lets the
            // other run.
            try
            {
                UpdateDeviceItem(d.Address, d.Level, d.ActionPriority);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception);
            }

            try
            {
                UpdateGroupItem(d.Address, d.Level, d.ActionPriority);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception);
            }
        }

        private void Session_DeviceStatusResponseReceived(object sender, ResponseReceivedEventArgs<DeviceStatusResponseCommand> e)
        {
            var d = e.Command;

            try
            {
                UpdateDeviceItem(d.SourceAddress, d.Level, d.ActionPriority);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception);
            }

            try
            {
                UpdateGroupItem(d.SourceAddress, d.Level, d.ActionPriority);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception);
            }

        }

        /// <summary>
        /// Separate locks serialize device updates among themselves and group updates among
        /// themselves, but a device update and a group update can run at the same time.
        /// </summary>
        private object updateDeviceItemLock = new object();
        private object updateGroupItemLock = new object();

        private void UpdateDeviceItem(ushort sourceAddress, byte level, BsActionPriority actionPriority)
        {
            lock (updateDeviceItemLock)
            {
                // 해당 항목만 업데이트
                var uiTargetEnumerable = Favorites.Where(x => (x.DbModel as ZdbDevice)?.MeshAddress == sourceAddress);
                // Only the first favorite with this mesh address is updated. A non-automatic
                // priority shows manual, level 0 shows off and any other level shows on, and the
                // IsOn setter also writes FinalState; for example, level 0 with Override gives
                // IsOverride true and IsOn false.
                if (uiTargetEnumerable.Count() > 0)
                {
                    var uiTarget = uiTargetEnumerable.First();
                    uiTarget.IsOverride = actionPriority != BsActionPriority.Autonomous;
                    if (level == 0)
                    {
                        uiTarget.IsOn = false;
                    }
                    else
                    {
                        uiTarget.IsOn = true;
                    }
                }
            }
        }

        private void UpdateGroupItem(ushort sourceAddress, byte level, BsActionPriority actionPriority)
        {
            // 그룹 조각 기기인 경우

            lock (updateGroupItemLock)
            {
                // Looks up the reporting device in the database; a report from an address with no
                // device row leaves every group untouched.
                var devices = DbContext.Devices.Where(x => x.MeshAddress == sourceAddress);
                if (devices.Count() == 0)
                {
                    return; // 앱에서 제어요청한 기기에 대한 응답이 아니면 넘어감
                }
                var deviceId = devices.First().DeviceId;
                var groupDevices = DbContext.GroupDevices.Where(x => x.DeviceId == deviceId); // 일부기기로 제어된 그룹메쉬와 기기메쉬는 다를 수 있으므로 devices의 DeviceId로 참조
                foreach (var groupDevice in groupDevices)
                {
                    // 해당 항목만 업데이트
                    var uiTargetEnumerable = Favorites.Where(x => (x.DbModel as ZdbGroup)?.GroupId == groupDevice.GroupId);
                    if (uiTargetEnumerable.Count() > 0)
                    {
                        var uiTarget = uiTargetEnumerable.First();
                        // Here a group item can only be switched to manual: a report with
                        // automatic priority does not clear it, and IsOn is not touched.
                        if (actionPriority != BsActionPriority.Autonomous)
                        {
                            uiTarget.IsOverride = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a Commission control request, either to the device's own address and id or to the
        /// group address with the broadcast device id. Send failures are ignored, and no tap guard
        /// applies.
        /// </summary>
        public Command<ControlFavoriteItemViewModel> IdentifyCommand => new Command<ControlFavoriteItemViewModel>(async (favoriteItem) =>
        {
            var dbModel = favoriteItem.DbModel;
            if (dbModel is ZdbDevice)
            {
                // 기기 Identify
                var device = dbModel as ZdbDevice;
                try
                {
                    await MeshService.Session?.SendCommandAsync(new BsControlRequestCommand(device.MeshAddress, device.DeviceId, BsControlOperation.Commission));
                }
                catch { }
            }
            else if (dbModel is ZdbGroup)
            {
                // 그룹 Identify
                var group = dbModel as ZdbGroup;
                try
                {
                    await MeshService.Session?.SendCommandAsync(new BsControlRequestCommand(group.MeshAddress, MeshDeviceId.Broadcast, BsControlOperation.Commission));
                }
                catch { }
            }
        });

        /// <summary>
        /// Clears IsFavorite and saves at once; SaveChangesAsync also persists any other pending
        /// changes in the context, such as items' FinalState writes. On failure the error is
        /// tracked and shown in an alert.
        /// </summary>
        public Command<ControlFavoriteItemViewModel> RemoveFromFavoriteCommand => new Command<ControlFavoriteItemViewModel>(async (favoriteItem) =>
        {
            try
            {
                if (favoriteItem.DbModel is ZdbDevice)
                {
                    var device = favoriteItem.DbModel as ZdbDevice;
                    device.IsFavorite = false; // 즐겨찾기 제외시키기
                    DbContext.Devices.Update(device);
                    await DbContext.SaveChangesAsync();
                }
                else if (favoriteItem.DbModel is ZdbGroup)
                {
                    var group = favoriteItem.DbModel as ZdbGroup;
                    group.IsFavorite = false; // 즐겨찾기 제외시키기
                    DbContext.Groups.Update(group);
                    await DbContext.SaveChangesAsync();
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                await AlertService.DisplayOkAsync(Localization.Translator.GetString("AlertTitleError"),
                    Localization.Translator.GetFormattedString("AlertMessageZoneDatabaseUpdateFailed", e.Message));
            }
            // Runs after success or failure and rebuilds the list from the zone data.
            ReloadFavorites();
        });
    }
}
