/*
 * Holds the member list of a scene or a schedule and the commands that change it. Subclasses
 * supply the members, the configuration slot, the preview level, new database rows and the level
 * popup, while this class does the mesh traffic and the saving. Each change runs through
 * SendAsync, which shows a busy popup, connects and runs the writes. Only when that returns true
 * does SaveAsync apply the change to the zone database, save and reload, so the database changes
 * only after the writes went out. Enforce and preview reach every device through the broadcast
 * address.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// What the scene and the schedule member items have in common.
    /// </summary>
    public interface IManageSceneScheduleConfigureItem
    {
        string Name { get; }
        ushort MeshAddress { get; }
        byte Level { get; }
        /// <summary>
        /// Typed as object because scene and schedule rows differ. ConfigurationSetCommand sets a
        /// property named Level on it through the context, so every such row type needs one.
        /// </summary>
        object DbModel { get; }
    }

    /// <summary>
    /// Configures the members of a scene or a schedule: each member device or group keeps its
    /// level in the scene's or schedule's configuration slot, written over the mesh first and then
    /// into the zone database.
    /// </summary>
    public abstract class ManageSceneScheduleConfigureViewModel : ViewModelBase
    {
        private const int ConnectionTimeout = 3000; // ms
        /// <summary>
        /// It follows every send in SetSlotAsync, the last one included, so one slot write takes at
        /// least 5 × 500 = 2500 ms.
        /// </summary>
        private const int RepeatInterval = 500; // ms
        /// <summary>
        /// Each configuration write is sent 5 times, 500 ms apart, as no reply is awaited.
        /// </summary>
        private const int RepeatCount = 5;
        /// <summary>
        /// Slot value of a device that takes no part.
        /// </summary>
        private const uint NotUsedMemberConfig = 240;
        /// <summary>
        /// Level a new member starts with in the level popup.
        /// </summary>
        private const byte InitialLevel = 100;

        /// <summary>
        /// Starts at -1 so the first OnAppearing always loads.
        /// </summary>
        private int currentSaveCount = -1;

        /// <summary>
        /// Both are read from App on each access rather than stored.
        /// </summary>
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// Raised just before and after Configurations is replaced in ReloadConfigurations.
        /// </summary>
        public event EventHandler ItemsSourceChanging;
        public event EventHandler ItemsSourceChanged;

        private VerboseObservableCollection<IManageSceneScheduleConfigureItem> configurations;
        public VerboseObservableCollection<IManageSceneScheduleConfigureItem> Configurations
        {
            get => configurations;
            set
            {
                SetProperty(ref configurations, value);
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// Before the first load, configurations is null and the comparison null == 0 is false, so
        /// IsEmpty stays false.
        /// </summary>
        public bool IsEmpty => configurations?.Count == 0;

        /// <summary>
        /// Groups come first, so enforcing all members lets a device's own level win over its
        /// group's.
        /// </summary>
        protected abstract IEnumerable<IManageSceneScheduleConfigureItem> GetConfigurations();
        protected abstract IEnumerable<ZdbDevice> MemberDevices { get; }
        /// <summary>
        /// The one slot that every SetSlotAsync call writes, for member levels and for the not-used
        /// value alike.
        /// </summary>
        protected abstract BsConfigType Slot { get; }
        /// <summary>
        /// The level that PreviewCommand broadcasts to all devices.
        /// </summary>
        protected abstract byte PreviewLevel { get; }
        /// <summary>
        /// Builds the database row for a new device or group member; AddCommand passes it to
        /// DbContext.Add.
        /// </summary>
        protected abstract object NewMember(ZdbDevice device, byte level);
        protected abstract object NewMember(ZdbGroup group, byte level);
        /// <summary>
        /// The level the user sets; throws TaskCanceledException when the popup is cancelled.
        /// </summary>
        protected abstract Task<byte> ShowLevelPopupAsync(byte level);

        public void ReloadConfigurations()
        {
            ItemsSourceChanging?.Invoke(this, new EventArgs());
            Configurations = new VerboseObservableCollection<IManageSceneScheduleConfigureItem>(GetConfigurations());
            ItemsSourceChanged?.Invoke(this, new EventArgs());
        }

        public void OnAppearing()
        {
            if (currentSaveCount < DbContext.SaveCount)
            {
                ReloadConfigurations();
                currentSaveCount = DbContext.SaveCount;
            }
        }

        /// <summary>
        /// Shows the busy popup, connects and runs the sends; false once a failure has been shown.
        /// </summary>
        private async Task<bool> SendAsync(Func<MeshSession, BusyPopupViewModel, Task> send)
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup, true);
            try
            {
                // The catch below covers the connect and the whole send delegate. An exception at
                // any step of a multi-step send ends it there, and writes already made stay made.
                var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(
                        Translator.GetString("AlertTitleError"),
                        Translator.GetString("AlertMessageConnectionFailed"));
                    return false;
                }

                // This generic message is set once connected; EnforceAsync replaces it per item.
                busyPopup.Message = Translator.GetString("StatusMessageSettingSceneConfiguration");
                await send(meshSession, busyPopup);
                return true;
            }
            catch (Exception e)
            {
                await AlertService.DisplayOkAsync(
                    Translator.GetString("AlertTitleError"),
                    Translator.GetFormattedString("AlertMessageDeviceCommunicationError", e.Message));
                return false;
            }
            finally
            {
                // The popup is hidden only after any alert in the catch has been dismissed.
                await BusyPopupHelper.HideAsync(true);
            }
        }

        /// <summary>
        /// One call writes the same value to one address; a group or broadcast address reaches
        /// several devices with a single write.
        /// </summary>
        private async Task SetSlotAsync(MeshSession meshSession, ushort meshAddress, uint value)
        {
            // With RepeatCount 5, the loop sends five times and waits after each send.
            for (int count = 0; count < RepeatCount; count++)
            {
                await meshSession.SendCommandAsync(new BsConfigSetRequestCommand(meshAddress, Slot, value, false));
                await Task.Delay(RepeatInterval);
            }
        }

        private async Task EnforceAsync(MeshSession meshSession, BusyPopupViewModel busyPopup, IManageSceneScheduleConfigureItem item)
        {
            busyPopup.Message = Translator.GetFormattedString("StatusMessageSettingSceneConfigurationFor", item.Name);
            // Writes the level already stored on the item, not a newly chosen one.
            await SetSlotAsync(meshSession, item.MeshAddress, item.Level);
        }

        /// <summary>
        /// Applies one change to the database, saves it and reloads the list.
        /// </summary>
        private async Task SaveAsync(Action change)
        {
            try
            {
                // change runs inside the try, so a failure in the change itself is reported just
                // like a failed save.
                change();
                await DbContext.SaveChangesAsync();
                DbContext.Preload();
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                await AlertService.DisplayOkAsync(
                    Translator.GetString("AlertTitleError"),
                    Translator.GetString("AlertMessageSceneConfigurationSaveFailed"));
            }
            // The list is reloaded after success and failure alike.
            ReloadConfigurations();
        }

        public Command AddCommand => new Command(async () =>
        {
            var action = await ActionSheetService.DisplayAsync(
                Translator.GetString("ActionTitleSceneConfigurationType"),
                Translator.GetString("ButtonCancel"),
                null,
                Translator.GetString("ButtonDevice"),
                Translator.GetString("ButtonGroup"));
            // Cancelling a picker or the level popup ends the add with nothing sent.
            try
            {
                // Any other answer, such as the cancel button, matches neither branch, and the
                // command ends.
                if (action == Translator.GetString("ButtonDevice"))
                {
                    // Current member devices are left out of the device picker; the group picker
                    // below is given no exclusions.
                    var device = await SelectPopupHelper.ShowDeviceSelectAsync(new DeviceSelectPopupViewModel { Exclusions = MemberDevices.ToList() });
                    var level = await ShowLevelPopupAsync(InitialLevel);
                    // The level is chosen before anything is sent, and the row is added only when
                    // the write returned true.
                    if (await SendAsync((meshSession, busyPopup) => SetSlotAsync(meshSession, device.MeshAddress, level)))
                    {
                        await SaveAsync(() => DbContext.Add(NewMember(device, level)));
                    }
                }
                else if (action == Translator.GetString("ButtonGroup"))
                {
                    ZdbGroup group = await SelectPopupHelper.ShowGroupSelectAsync(new GroupSelectPopupViewModel());
                    var level = await ShowLevelPopupAsync(InitialLevel);
                    if (await SendAsync((meshSession, busyPopup) => SetSlotAsync(meshSession, group.MeshAddress, level)))
                    {
                        await SaveAsync(() => DbContext.Add(NewMember(group, level)));
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
        });

        public Command<IManageSceneScheduleConfigureItem> ConfigurationSetCommand => new Command<IManageSceneScheduleConfigureItem>(async item =>
        {
            byte level;
            try
            {
                // The popup opens at the member's current level.
                level = await ShowLevelPopupAsync(item.Level);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            if (await SendAsync((meshSession, busyPopup) => SetSlotAsync(meshSession, item.MeshAddress, level)))
            {
                // The Level property is found by name on whatever row type DbModel holds, and it
                // is changed only after the mesh write succeeded.
                await SaveAsync(() => DbContext.Entry(item.DbModel).Property(nameof(item.Level)).CurrentValue = level);
            }
        });

        public Command<IManageSceneScheduleConfigureItem> ConfigurationRemoveCommand => new Command<IManageSceneScheduleConfigureItem>(async item =>
        {
            if (!await AlertService.DisplayYesNoAsync(
                Translator.GetString("AlertTitleConfirmation"),
                Translator.GetString("AlertMessageConfirmSceneConfigurationRemoval"))) return;

            // Writing NotUsedMemberConfig to the member's address clears its slot before its row
            // is removed.
            if (await SendAsync((meshSession, busyPopup) => SetSlotAsync(meshSession, item.MeshAddress, NotUsedMemberConfig)))
            {
                await SaveAsync(() => DbContext.Remove(item.DbModel));
            }
        });

        public Command<IManageSceneScheduleConfigureItem> ConfigurationEnforceCommand => new Command<IManageSceneScheduleConfigureItem>(async item =>
        {
            // Rewrites one member's stored level over the mesh; the database is not touched.
            await SendAsync((meshSession, busyPopup) => EnforceAsync(meshSession, busyPopup, item));
        });

        public Command<IManageSceneScheduleConfigureItem> ConfigurationIdentifyCommand => new Command<IManageSceneScheduleConfigureItem>(async item =>
        {
            // Only sends a commission request to the member's address; nothing is saved.
            await SendAsync((meshSession, busyPopup) => meshSession.SendCommandAsync(
                new BsControlRequestCommand(item.MeshAddress, uint.MaxValue, BsControlOperation.Commission)));
        });

        /// <summary>
        /// Clears the slot on every device, then writes each member's level again.
        /// </summary>
        public Command EnforceCommand => new Command(async () =>
        {
            if (!await AlertService.DisplayYesNoAsync(
                Translator.GetString("AlertTitleConfirmation"),
                Translator.GetString("AlertMessageConfirmSceneConfigurationEnforcement"))) return;

            if (await SendAsync(async (meshSession, busyPopup) =>
            {
                // The broadcast clear comes first so that devices no longer listed lose their
                // level, and the member writes then restore theirs. With three members that is
                // four slot writes, at least 4 × 2500 = 10000 ms.
                await SetSlotAsync(meshSession, MeshAddress.Broadcast, NotUsedMemberConfig);
                // Uses Configurations as last loaded, not a fresh read of the database.
                foreach (var item in Configurations)
                {
                    await EnforceAsync(meshSession, busyPopup, item);
                }
            }))
            {
                // Shown only when the clear and every member write finished without an exception.
                await AlertService.DisplayOkAsync(
                    Translator.GetString("AlertTitleSuccess"),
                    Translator.GetString("StatusMessageSceneConfigurationEnforcementSuccess"));
            }
        });

        /// <summary>
        /// Sets every device to its level of this scene or schedule until the user presses OK,
        /// then hands them back to their automatic control.
        /// </summary>
        public Command PreviewCommand => new Command(async () =>
        {
            if (!await AlertService.DisplayYesNoAsync(
                Translator.GetString("AlertTitleConfirmation"),
                Translator.GetString("AlertMessageConfirmPreviewingScene"))) return;

            // Sets every device to PreviewLevel at override priority; the alert that follows then
            // waits for OK.
            if (await SendAsync((meshSession, busyPopup) => meshSession.SendCommandAsync(new BsActionRequestCommand(
                MeshAddress.Broadcast, BsActionPriority.Override, BsActionType.SetLevelUser, PreviewLevel, 0, false))))
            {
                await AlertService.DisplayOkAsync(
                    Translator.GetString("AlertTitleInformation"),
                    Translator.GetString("AlertMessagePressOkToFinishPreview"));
                // The restore is sent only if the preview went out. A failed restore shows its own
                // alert, and the command ends either way.
                await SendAsync((meshSession, busyPopup) => meshSession.SendCommandAsync(
                    new BsPrioritySetCommand(MeshAddress.Broadcast, BsActionPriority.Autonomous)));
            }
        });
    }
}
