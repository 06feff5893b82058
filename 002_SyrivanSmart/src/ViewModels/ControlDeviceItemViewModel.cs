/*
 * Represents one mesh device in a control list and sends its level and priority commands over the
 * mesh session. Three commands, for the control popup, a quick on/off switch and a release to
 * autonomous priority, share one single-tap gate so only one runs at a time per item. Each retries
 * its sends up to three times, stopping at the first attempt that does not throw. The popup's last
 * priority, level and time live in static fields shared by every item, so they prefill the next
 * popup and set the duration of quick switches.
 */
using System;
using System.Threading.Tasks;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ControlDeviceItemViewModel : ViewModelBase
    {
        private const int RetryCount = 3;

        /// <summary>
        /// Static, so a choice made on one device becomes the default for every device.
        /// </summary>
        public static BsActionPriority LastPriority = BsActionPriority.Override;
        public static byte LastLevel = 80;
        public static uint LastTime = 15;

        private bool isOverride = false;
        private bool isOn = false;

        /// <summary>
        /// Looked up from App on each use rather than held by the item.
        /// </summary>
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// Each item has its own enforcer, so the gate only serialises this item's three commands.
        /// </summary>
        private SingleTapEnforcer singleTap = new SingleTapEnforcer();

        public ZdbDevice DbModel { get; }

        public ControlDeviceItemViewModel(ZdbDevice dbModel)
        {
            DbModel = dbModel;
            // Starts from the stored FinalState; nothing here reads the state back from the
            // device.
            isOn = dbModel.FinalState;
        }

        public string Name => DbModel.Name;
        public string Icon => IconHelper.GetDeviceIconResourcePath(DbModel.Icon);
        public bool IsOverride
        {
            get => isOverride;
            set
            {
                SetProperty(ref isOverride, value);
                OnPropertyChanged(nameof(StateIcon));
            }
        }
        public string StateIcon
        {
            get
            {
                if (!IsOverride)
                {
                    return "resource://Syrivan.Smart.Resources.Automatic.svg";
                }
                else
                {
                    return "resource://Syrivan.Smart.Resources.Manual.svg";
                }
            }
        }
        public bool IsOn
        {
            get => isOn;
            set
            {
                SetProperty(ref isOn, value);
                // Persists the new state to the database; any failure is swallowed, leaving the
                // in-memory value changed anyway.
                try
                {
                    DbModel.FinalState = value;
                    DbContext.Devices.Update(DbModel);
                }
                catch
                {

                }
            }
        }

        public Command ControlCommand => new Command(async () =>
        {
            // A tap that arrives while another command of this item is still running is dropped.
            if (!singleTap.TryEnter())
            {
                return;
            }

            try
            {
                var controlPopup = new ControlPopupViewModel();
                controlPopup.Priority = LastPriority;
                controlPopup.Level = LastLevel;
                controlPopup.Time = LastTime;

                // If this throws TaskCanceledException, the catch below skips both sending and
                // saving the Last values.
                await ControlPopupHelper.ShowAsync(controlPopup, true);

                for (int retryCount = 0; retryCount < RetryCount; retryCount++)
                {
                    try
                    {
                        // Autonomous first resets the priority, then, if IsSetActive, requests the
                        // active level for the chosen time. Time is scaled by 60, so the default
                        // 15 becomes 900.
                        if (controlPopup.Priority == BsActionPriority.Autonomous)
                        {
                            await MeshService.Session?.SendCommandAsync(new BsPrioritySetCommand(DbModel.MeshAddress, BsActionPriority.Autonomous));
                            if (controlPopup.IsSetActive)
                            {
                                await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                    DbModel.MeshAddress,
                                    BsActionPriority.Autonomous,
                                    BsActionType.SetLevelActive,
                                    0,
                                    controlPopup.Time * 60,
                                    false));
                            }
                        }
                        else if (controlPopup.Priority == BsActionPriority.Override)
                        {
                            // Override sends a user-level request; with Level 80 and Time 15 it
                            // carries level 80 and 900.
                            if (controlPopup.Level == 0)
                            {
                                await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                    DbModel.MeshAddress,
                                    BsActionPriority.Override,
                                    BsActionType.SetLevelUser,
                                    0,
                                    controlPopup.Time * 60,
                                    false));
                            }
                            else
                            {
                                await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                    DbModel.MeshAddress,
                                    BsActionPriority.Override,
                                    BsActionType.SetLevelUser,
                                    controlPopup.Level,
                                    controlPopup.Time * 60,
                                    false));
                            }
                        }

                        // Reached only when every send of this attempt finished without throwing;
                        // an exception restarts the whole sequence, and after three failures the
                        // loop ends without reporting anything.
                        break;
                    }
                    catch
                    {

                    }
                }

                // save values for later
                LastPriority = controlPopup.Priority;
                LastLevel = controlPopup.Level;
                LastTime = controlPopup.Time;
            }
            catch (TaskCanceledException)
            {
                // do nothing
            }

            singleTap.Leave();
        });

        public Command SwitchCommand => new Command(async () =>
        {
            if (!singleTap.TryEnter())
            {
                return;
            }

            for (int retryCount = 0; retryCount < RetryCount; retryCount++)
            {
                try
                {
                    // Toggles from the local IsOn: on sends user level 0, off requests the active
                    // level, both at Override priority for LastTime times 60; IsOn itself is not
                    // changed here.
                    if (IsOn)
                    {
                        await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                                DbModel.MeshAddress,
                                BsActionPriority.Override,
                                BsActionType.SetLevelUser,
                                0,
                                LastTime * 60u,
                                false));
                    }
                    else
                    {
                        await MeshService.Session?.SendCommandAsync(new BsActionRequestCommand(
                            DbModel.MeshAddress,
                            BsActionPriority.Override,
                            BsActionType.SetLevelActive,
                            0,
                            LastTime * 60u,
                            false));

                    }
                    // Vibration marks a successful send; a failure moves to the next attempt
                    // without feedback.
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

        public Command ReleaseCommand => new Command(async () =>
        {
            if (!singleTap.TryEnter())
            {
                return;
            }

            for (int retryCount = 0; retryCount < RetryCount; retryCount++)
            {
                try
                {
                    // Sets the device back to autonomous priority.
                    await MeshService.Session?.SendCommandAsync(new BsPrioritySetCommand(DbModel.MeshAddress, BsActionPriority.Autonomous));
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
