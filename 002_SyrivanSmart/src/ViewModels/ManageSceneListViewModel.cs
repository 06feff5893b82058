/*
 * Shows the active zone's scenes and schedules as two lists and deletes either kind from both the
 * mesh network and the database. ReloadScenesSchedules rebuilds both collections from ActiveZone,
 * between the ItemsSourceChanging and ItemsSourceChanged events. OnAppearing calls it only when
 * the context's SaveCount has grown past the count seen at the last reload. Both delete commands
 * keep one order: ask for confirmation, show a busy popup, connect, broadcast a clear of the
 * matching level slot, then remove the row and save. A failure at any step shows an alert and
 * skips the later steps.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.EntityFrameworkCore;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageSceneListViewModel : Common.ViewModelBase
    {
        // Connection timeout in milliseconds
        const int ConnectionTimeout = 3000;

        const int RetryCount = 6;

        // Repeat interval for requests, in milliseconds
        const int RepeatInterval = 500;
        // Repeat count for requests
        const int RepeatCount = 5;

        /// <summary>
        /// Starts at -1 so the first OnAppearing reloads whenever SaveCount is 0 or more.
        /// </summary>
        int currentSaveCount = -1;

        /// <summary>
        /// Read from App on every access, so these follow whichever zone, mesh service and context
        /// App holds at that moment.
        /// </summary>
        ZdbZone ActiveZone => App.GetActiveZone();
        MeshService MeshService => App.GetMeshService();
        ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// Raised just before and just after both collections are replaced, so the view can prepare
        /// for and finish the swap.
        /// </summary>
        public event EventHandler ItemsSourceChanging;
        public event EventHandler ItemsSourceChanged;

        VerboseObservableCollection<ManageSceneListItemViewModel> scenes;
        public VerboseObservableCollection<ManageSceneListItemViewModel> Scenes
        {
            get => scenes;
            set
            {
                // IsEmpty depends on both collections, so each setter raises its change.
                SetProperty(ref scenes, value);
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        VerboseObservableCollection<ManageScheduleListItemViewModel> schedules;
        public VerboseObservableCollection<ManageScheduleListItemViewModel> Schedules
        {
            get => schedules;
            set
            {
                SetProperty(ref schedules, value);
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// True only when both collections exist and are empty; while either is still null, as
        /// before the first reload, the null-conditional comparison yields false.
        /// </summary>
        public bool IsEmpty => scenes?.Count == 0 && schedules?.Count == 0;

        public void ReloadScenesSchedules()
        {
            ItemsSourceChanging?.Invoke(this, new EventArgs());
            // Replaces the collections instead of editing them; each item wraps the zone's own
            // entity, so the lists show the entities as they are now.
            Scenes = new VerboseObservableCollection<ManageSceneListItemViewModel>(ActiveZone.Scenes.Select(x => new ManageSceneListItemViewModel(x)));
            Schedules = new VerboseObservableCollection<ManageScheduleListItemViewModel>(ActiveZone.Schedules.Select(x => new ManageScheduleListItemViewModel(x)));
            ItemsSourceChanged?.Invoke(this, new EventArgs());
        }

        public void OnAppearing()
        {
            // Example: after a reload at SaveCount 4, appearing again at 4 keeps the lists, while
            // appearing at 5 rebuilds them and stores 5.
            if (currentSaveCount < DbContext.SaveCount)
            {
                ReloadScenesSchedules();
                currentSaveCount = DbContext.SaveCount;
            }
        }

        public Command<ManageSceneListItemViewModel> SceneInformationCommand => new Command<ManageSceneListItemViewModel>(async (ManageSceneListItemViewModel sceneItem) =>
        {
            // Passes the wrapped entity itself, not the list item.
            await ObjectInformationService.DisplaySceneInformationAsync(sceneItem.sceneDbModel);
        });

        public Command<ManageScheduleListItemViewModel> ScheduleInformationCommand => new Command<ManageScheduleListItemViewModel>(async (ManageScheduleListItemViewModel scheduleItem) =>
        {
            await ObjectInformationService.DisplayScheduleInformationAsync(scheduleItem.scheduleDbModel);
        });

        public Command<ManageSceneListItemViewModel> SceneDeleteCommand => new Command<ManageSceneListItemViewModel>(async (ManageSceneListItemViewModel sceneItem) =>
        {
            // A "no" answer returns before any popup is shown or anything is sent.
            if (!await AlertService.DisplayYesNoAsync(
                Translator.GetString(TranslationKeys.AlertTitleConfirmation),
                Translator.GetFormattedString(TranslationKeys.AlertMessageConfirmSceneDeletion, sceneItem.sceneName)
            )) return;

            var busyPopup = new BusyPopupViewModel(Translator.GetString(TranslationKeys.StatusMessageConnecting));
            await BusyPopupHelper.ShowAsync(busyPopup, true);
            // Once the popup is shown, the finally block below hides it on every exit, including
            // the early returns.
            try
            {
                busyPopup.Message = Translator.GetString(TranslationKeys.StatusMessageConnecting);
                // Waits up to ConnectionTimeout (3000 ms); a null session means no connection, and
                // the command ends before anything is sent or deleted.
                var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(
                        Translator.GetString(TranslationKeys.AlertTitleError),
                        Translator.GetString(TranslationKeys.AlertMessageConnectionFailed)
                    );
                    return;
                }

                busyPopup.Message = Translator.GetString(TranslationKeys.StatusMessageDeletingSceneConfiguration);
                try
                {
                    // Sends the same request RepeatCount (5) times and waits RepeatInterval (500
                    // ms) after each send, so the clear takes at least about 2.5 seconds; an
                    // exception from any send ends the loop and the whole command.
                    for (int count = 0; count < RepeatCount; ++count)
                    {
                        // Address 0xffff is the broadcast address, so every node clears the slot.
                        // The slot is offset from the first scene slot: scene number 1 maps to
                        // SceneLevelMin, 3 to SceneLevelMin + 2.
                        await meshSession.SendCommandAsync(
                            new BsConfigSetRequestCommand(
                                MeshAddress.Broadcast,
                                BsConfigType.SceneLevelMin + sceneItem.sceneDbModel.SceneNumber - 1,
                                (uint)BsLevel.Ignore,
                                false)
                        );
                        await Task.Delay(RepeatInterval);
                    }
                }
                catch (Exception ex)
                {
                    await AlertService.DisplayOkAsync(
                        Translator.GetString(TranslationKeys.AlertTitleError),
                        Translator.GetFormattedString(TranslationKeys.AlertMessageDeviceCommunicationError, ex.Message)
                    );
                    // Returning here leaves the scene in the database and in the list.
                    return;
                }

                // Reached only after every broadcast went out, so the row is removed only once the
                // nodes were told to clear the slot.
                try
                {
                    DbContext.Remove(sceneItem.sceneDbModel);
                    await DbContext.SaveChangesAsync();
                    // Runs after the save and before the lists are rebuilt from ActiveZone.
                    DbContext.Preload();
                }
                catch (Exception ex)
                {
                    // Only database failures are sent to AppCenter crash tracking; device errors
                    // above only show an alert.
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                    await AlertService.DisplayOkAsync(
                        Translator.GetString(TranslationKeys.AlertTitleError),
                        Translator.GetFormattedString(TranslationKeys.AlertMessageSceneDeletionFailed, ex.Message)
                    );
                    return;
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync(true);
            }
            // Reached only when neither step returned early, meaning both the device clear and the
            // database delete succeeded.
            ReloadScenesSchedules();
        });

        /// <summary>
        /// Same flow as the scene delete but for schedules; for example, schedule number 2 clears
        /// slot ScheduleLevelMin + 1.
        /// </summary>
        public Command<ManageScheduleListItemViewModel> ScheduleDeleteCommand => new Command<ManageScheduleListItemViewModel>(async (ManageScheduleListItemViewModel scheduleItem) =>
        {
            if (!await AlertService.DisplayYesNoAsync(
                Translator.GetString(TranslationKeys.AlertTitleConfirmation),
                Translator.GetFormattedString(TranslationKeys.AlertMessageConfirmSceneDeletion, scheduleItem.scheduleName)
            )) return;

            var busyPopup = new BusyPopupViewModel(Translator.GetString(TranslationKeys.StatusMessageConnecting));
            await BusyPopupHelper.ShowAsync(busyPopup, true);
            try
            {
                busyPopup.Message = Translator.GetString(TranslationKeys.StatusMessageConnecting);
                var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(
                        Translator.GetString(TranslationKeys.AlertTitleError),
                        Translator.GetString(TranslationKeys.AlertMessageConnectionFailed)
                    );
                    return;
                }

                busyPopup.Message = Translator.GetString(TranslationKeys.StatusMessageDeletingSceneConfiguration);
                try
                {
                    for (int count = 0; count < RepeatCount; ++count)
                    {
                        // Same broadcast clear as for scenes, offset from ScheduleLevelMin by the
                        // schedule number minus one.
                        await meshSession.SendCommandAsync(
                            new BsConfigSetRequestCommand(
                                MeshAddress.Broadcast,
                                BsConfigType.ScheduleLevelMin + scheduleItem.scheduleDbModel.ScheduleNumber - 1,
                                (uint)BsLevel.Ignore,
                                false)
                        );
                        await Task.Delay(RepeatInterval);
                    }
                }
                catch (Exception ex)
                {
                    await AlertService.DisplayOkAsync(
                        Translator.GetString(TranslationKeys.AlertTitleError),
                        Translator.GetFormattedString(TranslationKeys.AlertMessageDeviceCommunicationError, ex.Message)
                    );
                    return;
                }

                try
                {
                    // Removal is skipped whenever the broadcast loop above failed.
                    DbContext.Remove(scheduleItem.scheduleDbModel);
                    await DbContext.SaveChangesAsync();
                    DbContext.Preload();
                }
                catch (Exception ex)
                {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                    await AlertService.DisplayOkAsync(
                        Translator.GetString(TranslationKeys.AlertTitleError),
                        Translator.GetFormattedString(TranslationKeys.AlertMessageSceneDeletionFailed, ex.Message)
                    );
                    return;
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync(true);
            }
            // Runs only after both the clear and the delete succeeded.
            ReloadScenesSchedules();
        });
    }
}
