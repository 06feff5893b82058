using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Smart.Views;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Control - Group Item View Model, the abstraction layer for control group item.
    /// </summary>
    public class ControlGroupItemViewModel : ViewModelBase
    {
        /// <summary>
        /// The maximum time of resending command messages.
        /// </summary>
        private const int RetryCount = 3;

        /// <summary>
        /// Backing fields are written only through the property setters, except isOn, which the
        /// constructor seeds from the stored final state so no database update happens during
        /// construction.
        /// </summary>
        private bool isOverride;
        private bool isOn;

        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// The database model of this control group.
        /// </summary>
        public ZdbGroup DbModel { get; }

        /// <summary>
        /// Gets the display name of this control group.
        /// </summary>
        public string Name
        {
            get { return DbModel.Name; }
        }

        /// <summary>
        /// Gets the display icon of this control group.
        /// </summary>
        public string Icon
        {
            get { return IconHelper.GetPlaceIconResourcePath(DbModel.Icon); }
        }

        /// <summary>
        /// Determines if this group is on manual override, otherwise autonomous.
        /// </summary>
        public bool IsOverride
        {
            get
            {
                return isOverride;
            }
            set
            {
                SetProperty(ref isOverride, value);
                // StateIcon derives from IsOverride, so a change notice for it must follow every
                // override change.
                OnPropertyChanged(nameof(StateIcon));
            }
        }

        /// <summary>
        /// Gets the "state" icon of this group.
        /// </summary>
        public string StateIcon
        {
            get
            {
                return IsOverride ? "resource://Syrivan.Smart.Resources.Manual.svg" : "resource://Syrivan.Smart.Resources.Automatic.svg";
            }
        }

        /// <summary>
        /// Determines if this group is on.
        /// </summary>
        public bool IsOn
        {
            get
            {
                return isOn;
            }
            set
            {
                SetProperty(ref isOn, value);
                try
                {
                    // The setter also updates the tracked group row; the row is only written when
                    // the context is saved, for example when the group panel disappears.
                    DbModel.FinalState = value;
                    DbContext.Groups.Update(DbModel);
                }
                catch
                {
                    // Ignore Exception
                }
            }
        }

        /// <summary>
        /// Shared by the control, switch and release commands, so only one of them runs at a time
        /// for this group; a tap while one is running is dropped.
        /// </summary>
        SingleTapEnforcer singleTap = new SingleTapEnforcer();

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlGroupItemViewModel"/> class.
        /// </summary>
        /// <param name="dbModel">The database model of this control group.</param>
        public ControlGroupItemViewModel(ZdbGroup dbModel)
        {
            DbModel = dbModel;
            // Assigns the field directly so no change notice or database update is raised while
            // constructing.
            isOn = dbModel.FinalState;
        }

        /// <summary>
        /// Gets the command for "Control" command.
        /// </summary>
        public Command ControlCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Leave is reached only on the normal path or after a cancelled popup; any
                    // other exception escaping this block skips it and later taps return here
                    // early.
                    if (!singleTap.TryEnter()) return;

                    try
                    {
                        // Create the controlPopup view model and populate with previous value.
                        var controlPopup = new ControlPopupViewModel();
                        // The popup starts from the last settings, which are static and therefore
                        // shared by every group item.
                        controlPopup.Priority = LastPriority;
                        controlPopup.Level = LastLevel;
                        controlPopup.Time = LastTime;
                        // Show the popup and await result.
                        await ControlPopupHelper.ShowAsync(controlPopup);
                        // Do the mesh communication.
                        for (int retryCount = 0; retryCount < RetryCount; retryCount++)
                        {
                            try
                            {
                                // Autonomous releases manual control; every other priority is
                                // treated as an override.
                                if (controlPopup.Priority == BsActionPriority.Autonomous)
                                {
                                    // For "Release Control" command.
                                    await MeshService.Session?.SendCommandAsync(new BsPrioritySetCommand(DbModel.MeshAddress, BsActionPriority.Autonomous));
                                    if (controlPopup.IsSetActive)
                                    {
                                        // Send immediate switch command when "Set Active" is checked.
                                        await MeshService.Session?.SendCommandAsync(
                                            new BsActionRequestCommand(DbModel.MeshAddress, BsActionPriority.Autonomous, BsActionType.SetLevelActive, 0, controlPopup.Time * 60, false));
                                        IsOn = true;
                                    }
                                    else
                                    {
                                        IsOn = false;
                                    }
                                    IsOverride = false;
                                    // Leaves the retry loop once the release has been sent.
                                    break;
                                }
                                else if (controlPopup.Priority == BsActionPriority.Override)
                                {
                                    if (controlPopup.Level == 0)
                                    {
                                        await MeshService.Session?.SendCommandAsync(
                                            new BsActionRequestCommand(DbModel.MeshAddress, BsActionPriority.Override, BsActionType.SetLevelUser, 0, controlPopup.Time * 60, false));
                                        IsOn = false;
                                    }
                                    else
                                    {
                                        await MeshService.Session?.SendCommandAsync(
                                            new BsActionRequestCommand(DbModel.MeshAddress, BsActionPriority.Override, BsActionType.SetLevelUser, controlPopup.Level, controlPopup.Time * 60, false));
                                        IsOn = true;
                                    }
                                    IsOverride = true;
                                }
                                // Also reached for a priority other than Autonomous or Override, in
                                // which case nothing is sent and the state is left as it was.
                                break;
                            }
                            catch { continue; }
                        }

                        // Save as last time settings.
                        LastPriority = controlPopup.Priority;
                        LastLevel = controlPopup.Level;
                        LastTime = controlPopup.Time;
                    }
                    catch (TaskCanceledException) { }
                    // Reached only after a normal finish or a cancelled popup.
                    singleTap.Leave();
                });
            }
        }

        /// <summary>
        /// Gets the command for "Switch On/Off" command.
        /// </summary>
        public Command SwitchCommand
        {
            get
            {
                return new Command(async () => 
                { 
                    if (!singleTap.TryEnter()) return;

                    for (int retryCount = 0; retryCount < RetryCount; retryCount++)
                    {
                        try
                        {
                            // Toggles according to the local state, which can differ from the real
                            // device state when it was changed elsewhere.
                            if (IsOn)
                            {
                                // Turn off this group immediately using NORMAL PRIORITY with the last used time.
                                await MeshService.Session?.SendCommandAsync(
                                    new BsActionRequestCommand(DbModel.MeshAddress, BsActionPriority.Override, BsActionType.SetLevelUser, 0, LastTime * 60, false));
                                IsOn = false;
                            }
                            else
                            {
                                // Turn on this group immediately using NORMAL PRIORITY with the last used time.
                                await MeshService.Session?.SendCommandAsync(
                                    new BsActionRequestCommand(DbModel.MeshAddress, BsActionPriority.Override, BsActionType.SetLevelActive, 0, LastTime * 60, false));
                                IsOn = true;
                            }
                            IsOverride = true;
                            // The vibration runs only after a successful send; a vibration
                            // failure is ignored so it does not lead to a retry.
                            try { Vibration.Vibrate(100); } catch { }
                        }
                        catch { continue; }
                        // Reached only when the send succeeded, because a failure jumps to
                        // continue.
                        break;
                    }

                    singleTap.Leave();
                });
            }
        }

        /// <summary>
        /// Gets the command for "Release" command.
        /// </summary>
        public Command ReleaseCommand
        {
            get
            {
                return new Command(async () => 
                { 
                    if (!singleTap.TryEnter()) return;

                    for (int retryCount = 0; retryCount < RetryCount; retryCount++)
                    {
                        try
                        {
                            // Setting Autonomous priority releases the manual override; the local
                            // state then shows the group as off and automatic.
                            await MeshService.Session?.SendCommandAsync(
                                new BsPrioritySetCommand(DbModel.MeshAddress, BsActionPriority.Autonomous));
                            IsOn = false;
                            IsOverride = false;
                            Vibration.Vibrate(100);
                        }
                        catch { continue; }
                        break;
                    }

                    singleTap.Leave();
                });
            }
        }

        /// <summary>
        /// The last used BsActionPriority.
        /// </summary>
        public static BsActionPriority LastPriority = BsActionPriority.Override;

        /// <summary>
        /// The last used BS Action Level.
        /// </summary>
        public static byte LastLevel = 80;

        /// <summary>
        /// The last used BS Action Time.
        /// </summary>
        public static uint LastTime = 15; // default 15 minutes
    }
}
