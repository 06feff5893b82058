/*
 * Drives the group management list for the active zone and the actions offered on each row.
 * OnAppearing rebuilds the item list only when the database context has saved since the last load,
 * and events are raised around the swap. Identify and reboot send one control request to the
 * group's mesh address. Delete first removes the group from each groupable member device over the
 * mesh, then deletes the record. Every mesh action connects through MeshService under a busy popup
 * that a finally block hides.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Smart.Views;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageGroupListViewModel : ViewModelBase
    {
        /// <summary>
        /// Passed to EnsureConnected by each mesh command below.
        /// </summary>
        public const int ConnectionTimeout = 3000;
        /// <summary>
        /// Passed, together with 500, to each group removal request process in GroupDeleteCommand.
        /// </summary>
        public const int RetryCount = 6;
        ZdbZone ActiveZone => App.GetActiveZone();
        MeshService MeshService => App.GetMeshService();
        ZdbContext DbContext => App.GetDbContext();

        VerboseObservableCollection<ManageGroupListItemViewModel> groups;
        /// <summary>
        /// Starts at -1 so the first OnAppearing reloads whenever SaveCount is zero or more; after
        /// that it holds the SaveCount the current list reflects.
        /// </summary>
        int currentSaveCount = -1;

        public event EventHandler ItemsSourceChanging;
        public event EventHandler ItemsSourceChanged;

        public VerboseObservableCollection<ManageGroupListItemViewModel> Groups
        {
            get => groups;
            set
            {
                SetProperty(ref groups, value);
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
        /// <summary>
        /// False while groups is null, because null compared with 0 is false; true only for a
        /// loaded, empty list.
        /// </summary>
        public bool IsEmpty => groups?.Count == 0;

        public void ReloadGroups()
        {
            // Listeners hear ItemsSourceChanging before Groups is replaced and ItemsSourceChanged
            // after, so they can bracket the swap.
            ItemsSourceChanging?.Invoke(this, new EventArgs());
            Groups = new VerboseObservableCollection<ManageGroupListItemViewModel>(ActiveZone.Groups.Select(x => new ManageGroupListItemViewModel(x)));
            ItemsSourceChanged?.Invoke(this, new EventArgs());
        }

        public void OnAppearing()
        {
            // Example: with SaveCount 5 and currentSaveCount 5 the reload is skipped. After an
            // edit saves and SaveCount becomes 6, the next appearance reloads and stores 6.
            if (currentSaveCount < DbContext.SaveCount)
            {
                ReloadGroups();
                currentSaveCount = DbContext.SaveCount;
            }
        }

        public Command<ManageGroupListItemViewModel> GroupIdentifyCommand => new Command<ManageGroupListItemViewModel>(async (groupItem) =>
        {
            BusyPopupViewModel busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup, true);

            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                MeshSession meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                // A null session means no connection; returning here still hides the popup in
                // finally.
                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                try
                {
                    // Commission is addressed to the group's MeshAddress. Send errors are shown to
                    // the user, not rethrown.
                    await meshSession.SendCommandAsync(new BsControlRequestCommand(groupItem.DbModel.MeshAddress, uint.MaxValue, BsControlOperation.Commission));
                }
                catch (Exception exception)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", exception.Message));
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync(true);
            }
        });

        public Command<ManageGroupListItemViewModel> GroupInformationCommand => new Command<ManageGroupListItemViewModel>(async (groupItem) =>
        {
            await ObjectInformationService.DisplayGroupInformationAsync(groupItem.DbModel);
        });

        public Command<ManageGroupListItemViewModel> GroupDeleteCommand => new Command<ManageGroupListItemViewModel>(async (groupItem) =>
        {
            if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetFormattedString("AlertMessageConfirmGroupDeletion", groupItem.Name)))
                return;

            BusyPopupViewModel busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup, true);

            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                MeshSession meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                // Each member device must drop the group before the record is deleted.
                var devices = groupItem.DbModel.GroupDevices.Select(x => x.Device);

                // The Count gives the progress total. With three devices, the message arguments
                // run 1,3 then 2,3 then 3,3.
                for (int i = 0; i < devices.Count(); ++i)
                {
                    ZdbDevice device = devices.ElementAt(i);
                    busyPopup.Message = Translator.GetFormattedString("StatusMessageUpdatingDeviceGroupMembershipWithProgress", i + 1, devices.Count());
                    // A device whose profile is not groupable gets no request but still counts in
                    // the progress.
                    if (!ProfileInformationHelper.IsGroupable(device.ProfileId))
                        continue;

                    // Loops until the device answers. Declining a retry returns from the whole
                    // command, which leaves the database and the list as they were and skips
                    // ReloadGroups; devices already handled keep their removal.
                    while (true)
                    {
                        // The process subscribes to BsGroupConfigResponseReceived, sends a Delete
                        // for this group's address and accepts only a response whose Operation is
                        // Delete, with RetryCount and 500 passed in.
                        RequestResponseProcess<BsGroupConfigResponseCommand> process = new RequestResponseProcess<BsGroupConfigResponseCommand>(meshSession,
                            new BsGroupConfigRequestCommand(device.MeshAddress, BsGroupConfigOperation.Delete, groupItem.DbModel.MeshAddress),
                            (session, handler) => session.BsGroupConfigResponseReceived += handler,
                            (session, handler) => session.BsGroupConfigResponseReceived -= handler,
                            response => response.Operation == BsGroupConfigOperation.Delete,
                            RetryCount, 500);
                        try
                        {
                            await process.NextAsync();
                            break;
                        }
                        catch
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                            if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleRetry"), Translator.GetString("AlertMessageWouldYouLikeToRetry")))
                            {
                                return;
                            }
                        }
                    }
                }

                try
                {
                    // Runs only after every groupable device has answered, and Preload follows
                    // only a successful save.
                    DbContext.Remove(groupItem.DbModel);
                    await DbContext.SaveChangesAsync();
                    DbContext.Preload();
                }
                catch (Exception exception)
                {
                    Crashes.TrackError(exception);
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageGroupDeletionFailed", exception.Message));
                    return;
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync(true);
            }

            // Reached only when the deletion saved, since every failure path returns inside the
            // try.
            ReloadGroups();
        });

        public Command<ManageGroupListItemViewModel> GroupRebootCommand => new Command<ManageGroupListItemViewModel>(async (groupItem) =>
        {
            if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetFormattedString("AlertMessageConfirmGroupReboot", groupItem.Name)))
                return;

            BusyPopupViewModel busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup, true);

            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                MeshSession meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                try
                {
                    // Same flow as identify, but sends Reboot to the group's mesh address after
                    // the user confirms.
                    await meshSession.SendCommandAsync(new BsControlRequestCommand(groupItem.DbModel.MeshAddress, uint.MaxValue, BsControlOperation.Reboot));
                }
                catch (Exception exception)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", exception.Message));
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync(true);
            }
        });
    }
}
