/*
 * Backs the page that creates a scene or a schedule in the active zone. Each command checks the
 * name, then either checks the user's number or picks the first free one from 1 to 16. It then
 * connects to the mesh and broadcasts a configuration write several times. Only after that does it
 * insert the database row and close the page. The mesh service, zone and database context are
 * fetched from App on every access. A busy popup covers the work from connecting until the finally
 * block hides it. The device write comes before the insert, so a failed insert leaves devices
 * already configured with no matching row.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageSceneAddViewModel : ViewModelBase
    {
        /// <summary>
        /// Passed to EnsureConnected as its timeout in milliseconds.
        /// </summary>
        private const int ConnectionTimeout = 3000; // ms
        private const int RetryCount = 6; 
        /// <summary>
        /// Together with RepeatCount, this sends each broadcast config write 5 times with a 500 ms
        /// pause after every send, the last included, so the send phase takes at least 2.5 s.
        /// </summary>
        private const int RepeatInterval = 500; // ms
        private const int RepeatCount = 5; 
        /// <summary>
        /// Written as-is as the config value for both scenes and schedules.
        /// </summary>
        private const uint NotUsedMemberConfig = 240;

        /// <summary>
        /// Read from settings on each access. When true, the user's SceneNumber or ScheduleNumber
        /// is checked for clashes; otherwise the commands pick the first free number themselves.
        /// </summary>
        public bool IsAdvancedMode => SettingsStorageService.IsAdvancedMode;

        /// <summary>
        /// These are looked up on App at each use rather than cached, so a command sees whichever
        /// zone, mesh service and context App returns at that moment.
        /// </summary>
        private ZdbZone ActiveZone => App.GetActiveZone();
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        private string icon = IconHelper.GetPlaceIcons().First();
        public string Icon
        {
            get => icon;
            set
            {
                SetProperty(ref icon, value);
                // IconResource has no backing field and is computed from Icon, so its change must
                // be raised here or bound images keep the old path.
                OnPropertyChanged(nameof(IconResource));
            }
        }
        public string IconResource => IconHelper.GetPlaceIconResourcePath(Icon);

        private string name;
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }
        /// <summary>
        /// Plain auto property with no change notification, so values only flow from the view into
        /// it.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Typed by the user in advanced mode, otherwise overwritten by the commands. Because it
        /// raises no change notification, the view does not show the auto-picked number.
        /// </summary>
        public byte SceneNumber { get; set; }
        public byte ScheduleNumber { get; set; }
        public DateTime AlarmDate { get; set; }
        public TimeSpan AlarmTime { get; set; }
        /// <summary>
        /// Copied unchanged into the schedule row's ScheduleTime; nothing here checks its range.
        /// </summary>
        public ushort Time { get; set; }

        /// <summary>
        /// Each command has its own guard, so a running scene add does not block a schedule add.
        /// The scene command releases its guard on every exit path, early returns included.
        /// </summary>
        private SingleTapEnforcer addSceneSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer addScheduleSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer setAlarmSingleTap = new SingleTapEnforcer();

        public ManageSceneAddViewModel()
        {
            // Both numbers start at 1, the lowest value the commands look for and the base of the
            // config-type offset.
            SceneNumber = 1;
            ScheduleNumber = 1;
        }

        public Command AddSceneCommand
        {
            // A new Command is built on each get, so all state the command needs lives in this
            // view model's fields.
            get => new Command(async () =>
            {
                // A tap arriving while an earlier add is still running returns here and does
                // nothing.
                if (!addSceneSingleTap.TryEnter()) return;
                if (string.IsNullOrWhiteSpace(Name))
                {
                    await AlertService.DisplayOkAsync(
                        Translator.GetString("AlertTitleMissingInput"),
                        Translator.GetFormattedString(
                            "AlertMessageCannotBeBlank",
                            Translator.GetString("FieldName")));
                    addSceneSingleTap.Leave();
                    return;
                }

                if (IsAdvancedMode)
                {
                    // Any scene in the active zone that already has this number blocks the add;
                    // nothing is sent or saved.
                    if (ActiveZone.Scenes.Count(scene => scene.SceneNumber == SceneNumber) > 0)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageSceneNumberAlreadyInUse"));
                        addSceneSingleTap.Leave();
                        return;
                    }
                }
                else
                {
                    var unusedSceneNumber = (byte?)null;
                    // Finds the lowest free number. With scenes 1, 2 and 4 in use it stops at 3.
                    // If all of 1 to 16 are taken, the loop ends at 17 and the value stays null.
                    for (byte number = 1; number <= 16; number++)
                    {
                        if (ActiveZone.Scenes.Count(scene => scene.SceneNumber == number) == 0)
                        {
                            unusedSceneNumber = number;
                            break;
                        }
                    }
                    if (unusedSceneNumber == null)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageMaximumSceneCountReached"));
                        addSceneSingleTap.Leave();
                        return;
                    }
                    SceneNumber = unusedSceneNumber.Value;
                }

                // The popup is shown before connecting and hidden only in the finally below.
                // Because of that, each return inside the try still removes it and releases the
                // guard.
                var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                await BusyPopupHelper.ShowAsync(busyPopup, ignoreBackgroundClick: true);

                try
                { 
                    // Send commands.
                    busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                    // A null session means no connection within ConnectionTimeout. Returning here
                    // skips the sends, the insert and Close, so the page stays open for another
                    // try.
                    var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);

                    if (meshSession == null)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageConnectionFailed"));
                        return;
                    }

                    busyPopup.Message = Translator.GetString("StatusMessageSettingSceneConfiguration");
                    try
                    {
                        // The same broadcast write goes out RepeatCount times; a failure on any
                        // send ends the loop through the catch below.
                        for (int count = 0; count < RepeatCount; count++)
                        {
                            // Scene 1 maps to SceneLevelMin and scene 3 to SceneLevelMin + 2;
                            // the number must stay at least 1 for this offset.
                            await meshSession.SendCommandAsync(new BsConfigSetRequestCommand(
                                MeshAddress.Broadcast,
                                BsConfigType.SceneLevelMin + SceneNumber - 1,
                                NotUsedMemberConfig,
                                false));

                            await Task.Delay(RepeatInterval);
                        }
                    }
                    catch (Exception e)
                    {
                        // A send failure stops before the insert. Unlike the database failure
                        // below, it is not reported to Crashes.
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetFormattedString(
                                "AlertMessageDeviceCommunicationError",
                                e.Message));
                        return;
                    }

                    // Add to database.
                    busyPopup.Message = Translator.GetString("StatusMessageUpdatingZoneDatabase");
                    try
                    {
                        // Built only after every broadcast send finished. SceneNumber here is
                        // either the checked user value or the auto-picked one.
                        var scene = new ZdbScene
                        {
                            SceneId = Guid.NewGuid(),
                            Name = Name,
                            Description = Description,
                            Icon = Icon,
                            SceneNumber = SceneNumber,
                            Zone = ActiveZone,
                        };

                        await DbContext.Scenes.AddAsync(scene);
                        await DbContext.SaveChangesAsync();
                        // Preload runs only after SaveChangesAsync returned without error.
                        DbContext.Preload();
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetFormattedString(
                                "AlertMessageAddNewSceneFailed",
                                e.Message));
                        return;
                    }

                    Analytics.TrackEvent("Scene Created");
                    // The success alert is awaited inside the try, so the popup stays up until the
                    // user dismisses it.
                    await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleSuccess"),
                            Translator.GetFormattedString(
                                "AlertMessageAddNewSceneSuccessful",
                                Name));
                }
                finally
                {
                    await BusyPopupHelper.HideAsync(ignoreBackgroundClick: true);
                    // The guard is released after the popup is hidden, so a new tap cannot start a
                    // second add while it is still closing.
                    addSceneSingleTap.Leave();
                }
                // Reached only when the try ran to its end. Every failure returns inside it, so
                // Close runs only after a saved scene.
                Close();
            });
        }
        public Command AddScheduleCommand
        {
            get => new Command(async () =>
            {
                try
                {
                    if (DateTime.Compare(AlarmDate,DateTime.Today) < 0)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageScheduleDateCheck"));
                        addScheduleSingleTap.Leave();
                        return;
                    }

                    // An alarm time of exactly midnight counts as not set and is rejected.
                    if(AlarmTime == TimeSpan.Zero)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageScheduleTimeCheck"));
                        addScheduleSingleTap.Leave();
                        return;
                    }
                }

                catch
                {

                }
               
                if (!addScheduleSingleTap.TryEnter()) return;
                if (string.IsNullOrWhiteSpace(Name))
                {
                    await AlertService.DisplayOkAsync(
                        Translator.GetString("AlertTitleMissingInput"),
                        Translator.GetFormattedString(
                            "AlertMessageCannotBeBlank",
                            Translator.GetString("FieldName")));
                    addScheduleSingleTap.Leave();
                    return;
                }

                if (IsAdvancedMode)
                {
                    // Same clash rule as for scenes, checked against the zone's schedules.
                    if (ActiveZone.Schedules.Count(schedule => schedule.ScheduleNumber == ScheduleNumber) > 0)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageScheduleNumberAlreadyInUse"));
                        addScheduleSingleTap.Leave();
                        return;
                    }
                }
                else
                {
                    var unusedScheduleNumber = (byte?)null;
                    // Same lowest-free search as for scenes, over schedule numbers 1 to 16.
                    for (byte number = 1; number <= 16; number++)
                    {
                        if (ActiveZone.Schedules.Count(schedule => schedule.ScheduleNumber == number) == 0)
                        {
                            unusedScheduleNumber = number;
                            break;
                        }
                    }
                    if (unusedScheduleNumber == null)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageMaximumSceneCountReached"));
                        addScheduleSingleTap.Leave();
                        return;
                    }
                    ScheduleNumber = unusedScheduleNumber.Value;
                }

                var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                await BusyPopupHelper.ShowAsync(busyPopup, ignoreBackgroundClick: true);

                try
                {
                    // Send commands.
                    busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                    // Same connection step as for scenes; a null session returns and leaves the
                    // page open.
                    var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);

                    if (meshSession == null)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageConnectionFailed"));
                        return;
                    }

                    busyPopup.Message = Translator.GetString("StatusMessageSettingScheduleConfiguration");
                    try
                    {
                        // Five broadcast writes with the schedule's config type, paced by
                        // RepeatInterval like the scene sends.
                        for (int count = 0; count < RepeatCount; count++)
                        {
                            // Schedule 1 maps to ScheduleLevelMin; the same NotUsedMemberConfig
                            // value is written as for scenes.
                            await meshSession.SendCommandAsync(new BsConfigSetRequestCommand(
                                MeshAddress.Broadcast,
                                BsConfigType.ScheduleLevelMin + ScheduleNumber - 1,
                                NotUsedMemberConfig,
                                false));

                            await Task.Delay(RepeatInterval);
                        }
                    }
                    catch (Exception e)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetFormattedString(
                                "AlertMessageDeviceCommunicationError",
                                e.Message));
                        return;
                    }

                    // Add to database.
                    busyPopup.Message = Translator.GetString("StatusMessageUpdatingZoneDatabase");
                    try
                    {
                        // The alarm date, alarm time and Time are only stored in the row. The
                        // broadcast above sends none of them.
                        var schedule = new ZdbSchedule
                        {
                            ScheduleId = Guid.NewGuid(),
                            Name = Name,
                            Description = Description,
                            Icon = Icon,                         
                            ScheduleNumber = ScheduleNumber,
                            ScheduleAlarmDate = AlarmDate,
                            ScheduleAlarmTime = AlarmTime,
                            ScheduleTime = Time,

                            Zone = ActiveZone,
                        };

                        await DbContext.Schedules.AddAsync(schedule);
                        await DbContext.SaveChangesAsync();
                        // As for scenes, Preload runs only after a successful save.
                        DbContext.Preload();
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetFormattedString(
                                "AlertMessageAddNewScheduleFailed",
                                e.Message));
                        return;
                    }

                    Analytics.TrackEvent("Scene Created");
                    await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleSuccess"),
                            Translator.GetFormattedString(
                                "AlertMessageAddNewScheduleSuccessful",
                                Name));
                }
                finally
                {
                    await BusyPopupHelper.HideAsync(ignoreBackgroundClick: true);
                    addScheduleSingleTap.Leave();
                }
                // As for scenes, reached only after the schedule was saved.
                Close();
            });
        }
    }
}
