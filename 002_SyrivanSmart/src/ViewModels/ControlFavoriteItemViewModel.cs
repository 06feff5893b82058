/*
 * Wraps one favorite mesh device or group as a bindable list item and sends control commands for
 * it. The constructor sets DbModel to either a ZdbDevice or a ZdbGroup, and every property and
 * command branches on that type. ControlCommand opens a popup seeded from static last-used values
 * that all items share. It sends priority or level requests over MeshService.Session, with up to
 * three attempts, and then stores the chosen values back. SwitchCommand reuses LastTime to toggle
 * the item, and ReleaseCommand returns it to automatic. Writing IsOn copies the state into the
 * entity's FinalState and marks it updated in the DbContext without saving.
 */
using System;
using System.Text;
using Syrivan.Smart.Localization;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Syrivan.Smart.Helpers;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Syrivan.Smart.ViewModels
{
    public class ControlFavoriteItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Calls App.GetMeshService() on each access rather than caching the result, so every send
        /// uses whatever the service holds at that moment.
        /// </summary>
        private Services.MeshService MeshService => App.GetMeshService();

        private Zdb.ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// Only the two constructors set this, and both read dbModel.FinalState, so a null argument
        /// fails there. It is therefore always a ZdbDevice or ZdbGroup, and the TypeAccessException
        /// branches in the getters below are not reached.
        /// </summary>
        public object DbModel { get; }

        public string FavoriteType
        {
            get
            {
                if (DbModel is ZdbDevice)
                {
                    return Translator.GetString("ObjectTypeDevices");
                }
                else if (DbModel is ZdbGroup)
                {
                    return Translator.GetString("ObjectTypeGroups");
                }
                else
                {
                    throw new TypeAccessException();
                }
            }
        }
        
        public string Name
        {
            get
            {
                if (DbModel is ZdbDevice)
                {
                    return (DbModel as ZdbDevice).Name;
                }
                else if (DbModel is ZdbGroup)
                {
                    return (DbModel as ZdbGroup).Name;
                }
                else
                {
                    throw new TypeAccessException();
                }
            }
        }

        /// <summary>
        /// Devices and groups use different icon lookups: a device's icon goes through
        /// GetDeviceIconResourcePath, a group's through GetPlaceIconResourcePath.
        /// </summary>
        public string Icon
        {
            get
            {
                if (DbModel is ZdbDevice)
                {
                    return IconHelper.GetDeviceIconResourcePath((DbModel as ZdbDevice).Icon);
                }
                else if (DbModel is ZdbGroup)
                {
                    return IconHelper.GetPlaceIconResourcePath((DbModel as ZdbGroup).Icon);
                }
                else
                {
                    throw new TypeAccessException();
                }
            }
        }

        private bool isOverride = false;

        public bool IsOverride
        {
            get => isOverride;

            set
            {
                SetProperty(ref isOverride, value);
                // StateIcon is computed from IsOverride and has no setter, so its change must be
                // raised here by hand or bound icons would keep the old image; this line raises it
                // even when the value is unchanged.
                OnPropertyChanged(nameof(StateIcon));
            }
        }

        /// <summary>
        /// Manual icon while a non-automatic priority is in force, automatic icon otherwise.
        /// </summary>
        public string StateIcon => IsOverride ?
            "resource://Syrivan.Smart.Resources.Manual.svg" :
            "resource://Syrivan.Smart.Resources.Automatic.svg";

        private bool isOn;

        public bool IsOn
        {
            get => isOn;

            set
            {
                SetProperty(ref isOn, value);

                // Mirrors the new state into the entity and marks it modified, without saving; a
                // later SaveChanges or SaveChangesAsync on the shared context persists it. Any
                // exception here is swallowed, so the bound value still changes even if the entity
                // update fails.
                try
                {
                    if (DbModel is ZdbDevice)
                    {
                        var d = DbModel as ZdbDevice;
                        d.FinalState = value;
                        DbContext.Devices.Update(d);
                    }
                    else if (DbModel is ZdbGroup)
                    {
                        var d = DbModel as ZdbGroup;
                        d.FinalState = value;
                        DbContext.Groups.Update(d);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Static, so the last popup choice is shared by every item for the life of the process;
        /// ControlCommand seeds the popup from these fields and writes them back, and SwitchCommand
        /// reads LastTime.
        /// </summary>
        public static BsActionPriority LastPriority = BsActionPriority.Override;

        /// <summary>
        /// Level offered the first time any popup opens.
        /// </summary>
        public static byte LastLevel = 80;

        /// <summary>
        /// Multiplied by 60 for each action request, so the default of 15 sends 900.
        /// </summary>
        public static uint LastTime = 15;

        /// <summary>
        /// One guard per item, shared by ControlCommand, SwitchCommand and ReleaseCommand, so while
        /// any of them runs on this item the others return at once.
        /// </summary>
        SingleTapEnforcer singleTap = new SingleTapEnforcer();

        public ControlFavoriteItemViewModel(ZdbDevice dbModel)
        {
            DbModel = dbModel;
            // Assigns the field directly so that construction does not run the IsOn setter, which
            // would write the value back into the DbContext.
            isOn = dbModel.FinalState;
        }

        public ControlFavoriteItemViewModel(ZdbGroup dbModel)
        {
            DbModel = dbModel;
            isOn = dbModel.FinalState;
        }

        /// <summary>
        /// Attempts per command; a send that throws is tried again, and after the last failure the
        /// command stops without reporting.
        /// </summary>
        private const int RetryCount = 3;

        /// <summary>
        /// Each read of this property builds a new Command; the single-tap guard lives on the item,
        /// so it still applies across instances.
        /// </summary>
        public Command ControlCommand => new Command(async () =>
        {
            // 중복 실행 방지
            if (!singleTap.TryEnter())
            {
                return;
            }
            try
            {
                var controlPopup = new ControlPopupViewModel
                {
                    Priority = LastPriority,
                    Level = LastLevel,
                    Time = LastTime,
                };
                // Waits for the popup to close and then uses its values; a TaskCanceledException
                // here skips the sends and the stored last values but still reaches Leave.
                await ControlPopupHelper.ShowAsync(controlPopup, showTime: true);
                // If MeshService.Session is null, ?. yields a null task and awaiting it throws
                // NullReferenceException, which the inner catch treats as a failed attempt.
                for (int retryCount = 0; retryCount < RetryCount; retryCount++)
                {
                    try
                    {
                        // For a device only commands are sent; IsOn and IsOverride stay as they
                        // are until UpdateDeviceItem in ControlFavoriteViewModel handles that
                        // device's status report.
                        if (DbModel is ZdbDevice)
                        {
                            // Returning to automatic first sets the priority. Only when
                            // IsSetActive is set does it also send SetLevelActive with level 0 for
                            // the chosen time.
                            if (controlPopup.Priority == BsActionPriority.Autonomous /* 수동제어에서 자동스케줄로 복귀 */)
                            {
                                await MeshService.Session?.SendCommandAsync(new BsPrioritySetCommand(
                                    (DbModel as ZdbDevice).MeshAddress,
                                    BsActionPriority.Autonomous));

                                // 지속설정이면
                                if (controlPopup.IsSetActive)
                                {
                                    await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                    (DbModel as ZdbDevice).MeshAddress,
                                    BsActionPriority.Autonomous,
                                    BsActionType.SetLevelActive,      // 레벨값은 의미없음
                                    0,
                                    controlPopup.Time * 60,
                                    false));
                                }
                            }
                            else if (controlPopup.Priority == BsActionPriority.Override)
                            {
                                if (controlPopup.Level == 0)
                                {
                                    await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                    (DbModel as ZdbDevice).MeshAddress,
                                    BsActionPriority.Override,
                                    BsActionType.SetLevelUser,
                                    0,
                                    controlPopup.Time * 60,
                                    false));
                                }
                                else
                                {
                                    await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                    (DbModel as ZdbDevice).MeshAddress,
                                    BsActionPriority.Override,
                                    BsActionType.SetLevelUser,
                                    controlPopup.Level,
                                    controlPopup.Time * 60,
                                    false));
                                }
                            }
                        }
                        else if (DbModel is ZdbGroup)
                        {
                            if (controlPopup.Priority == BsActionPriority.Autonomous /* 수동제어에서 자동스케줄로 복귀 */)
                            {
                                await MeshService.Session?.SendCommandAsync(new BsPrioritySetCommand(
                                    (DbModel as ZdbGroup).MeshAddress,
                                    BsActionPriority.Autonomous));

                                // 지속설정이면
                                if (controlPopup.IsSetActive)
                                {
                                    await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                        (DbModel as ZdbGroup).MeshAddress,
                                        BsActionPriority.Autonomous,
                                        BsActionType.SetLevelActive,      // 레벨값은 의미없음
                                        0,
                                        controlPopup.Time * 60,
                                        false));

                                    // The group shows on after an active-level request and off
                                    // after a plain return to automatic; either way the manual
                                    // icon is cleared below.
                                    IsOn = true;
                                }
                                else
                                {
                                    IsOn = false;
                                }

                                IsOverride = false;
                            }
                            else if (controlPopup.Priority == BsActionPriority.Override)
                            {
                                // Level 0 shows the group off and any other level shows it on, and
                                // both branches then mark it overridden; for example, Override
                                // with level 80 sends level 80 and sets IsOn true and IsOverride
                                // true.
                                if (controlPopup.Level == 0)
                                {
                                    await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                    (DbModel as ZdbGroup).MeshAddress,
                                    BsActionPriority.Override,
                                    BsActionType.SetLevelUser,
                                    0,
                                    controlPopup.Time * 60,
                                    false));

                                    IsOn = false;
                                }
                                else
                                {
                                    await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                    (DbModel as ZdbGroup).MeshAddress,
                                    BsActionPriority.Override,
                                    BsActionType.SetLevelUser,
                                    controlPopup.Level,
                                    controlPopup.Time * 60,
                                    false));

                                    IsOn = true;
                                }
                                IsOverride = true;
                            }
                        }
                        // Reached only when every await above finished without throwing, so the
                        // IsOn writes have already run.
                        break;
                    }
                    catch { }
                }

                // Stored even when all three attempts failed, so the next popup on any item opens
                // with this choice.
                LastPriority = controlPopup.Priority;
                LastLevel = controlPopup.Level;
                LastTime = controlPopup.Time;
            }
            catch (TaskCanceledException) { }
            // Releases the guard after a success, after all attempts fail, or after a cancelled
            // popup.
            singleTap.Leave();
        });

        /// <summary>
        /// Toggles without a popup, based on the displayed IsOn. An item shown on sends Override
        /// SetLevelUser with level 0, and one shown off sends SetLevelActive, both for LastTime *
        /// 60; for example, LastTime 15 gives 900.
        /// </summary>
        public Command SwitchCommand => new Command(async () =>
        {
            // 중복 실행 방지
            if (!singleTap.TryEnter())
            {
                return;
            }
            for (int retryCount = 0; retryCount < RetryCount; retryCount++)
            {
                try
                {
                    // For a device the displayed state is not changed here; only the group branch
                    // flips IsOn and sets IsOverride.
                    if (DbModel is ZdbDevice)
                    {
                        // 마지막 사용값으로 제어
                        if (IsOn)
                        {
                            await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                (DbModel as ZdbDevice).MeshAddress,
                                BsActionPriority.Override,
                                BsActionType.SetLevelUser,
                                0,
                                LastTime * 60,
                                false));
                        }
                        else
                        {
                            await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                (DbModel as ZdbDevice).MeshAddress,
                                BsActionPriority.Override,
                                BsActionType.SetLevelActive,
                                0,
                                LastTime * 60,
                                false));
                        }
                    }
                    else if (DbModel is ZdbGroup)
                    {
                        // 마지막 사용값으로 제어
                        if (IsOn)
                        {
                            await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                (DbModel as ZdbGroup).MeshAddress,
                                BsActionPriority.Override,
                                BsActionType.SetLevelUser,
                                0,
                                LastTime * 60,
                                false));

                            IsOn = false;
                        }
                        else
                        {
                            await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                (DbModel as ZdbGroup).MeshAddress,
                                BsActionPriority.Override,
                                BsActionType.SetLevelActive,
                                0,
                                LastTime * 60,
                                false));

                            IsOn = true;
                        }
                        IsOverride = true;
                    }
                    // Vibrates only after a send that did not throw, so one tap gives at most one
                    // vibration; a vibration failure is ignored so it does not lead to a retry.
                    try { Vibration.Vibrate(100); } catch { }
                }
                catch
                {
                    // A retry sends the same request again, because IsOn is flipped only after the
                    // await succeeds.
                    continue;
                }
                break;
            }
            singleTap.Leave();
        });

        /// <summary>
        /// Sets the target's priority back to automatic and sends no level request.
        /// </summary>
        public Command ReleaseCommand => new Command(async () =>
        {
            // 중복 실행 방지
            if (!singleTap.TryEnter())
            {
                return;
            }
            for (int retryCount = 0; retryCount < RetryCount; retryCount++)
            {
                try
                {
                    if (DbModel is ZdbDevice)
                    {
                        // 수동제어 해제
                        await MeshService.Session?.SendCommandAsync(new BsPrioritySetCommand(
                                (DbModel as ZdbDevice).MeshAddress,
                                BsActionPriority.Autonomous));
                    }
                    else if (DbModel is ZdbGroup)
                    {
                        // 수동제어 해제
                        await MeshService.Session?.SendCommandAsync(new BsPrioritySetCommand(
                                (DbModel as ZdbGroup).MeshAddress,
                                BsActionPriority.Autonomous));

                        // Group items show off after release; a device item keeps its IsOn until
                        // UpdateDeviceItem processes a status report for it.
                        IsOn = false;
                    }
                    // Runs for both kinds, so the manual icon is cleared for devices as well as
                    // groups.
                    IsOverride = false;
                    Vibration.Vibrate(100);
                }
                catch
                {
                    continue;
                }
                break;
            }
            singleTap.Leave();
        });
    }
}
