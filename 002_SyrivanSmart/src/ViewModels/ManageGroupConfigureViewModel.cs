/*
 * Backs a page that edits one group's stored settings: level range, idle, interim, active and
 * initial levels and times, plus motion sensor target, level and time. Each setting has an
 * "enforced" flag, and the constructor pairs each configuration template with a setter and getter
 * over its property here. OnAppearing loads the group's stored values once and records them in
 * ConfigurationInitialValues, which Undo reloads from later. Apply connects to the mesh when the
 * group has devices and sends each enforced value, sending only changed ones unless the user picks
 * enforce all. It then writes the values to the group's and devices' database rows, saves, reboots
 * the group and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Microsoft.AppCenter.Crashes;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// <see cref="ViewModelBase"/> for the <see cref="Views.ManageGroupConfigurePage"/>
    /// </summary>
    public class ManageGroupConfigureViewModel : ViewModelBase
    {
        #region Public members

        /// <summary>
        /// The <see cref="ZdbGroup"/> that is managed by this view model
        /// </summary>
        public ZdbGroup DbModel { get; set; }

        #region Control range configurations

        /// <summary>
        /// Pairs with the LevelMinimum and LevelMaximum entries. Turning it off makes
        /// Apply skip both, so the range is sent or withheld as one unit and never half-applied.
        /// </summary>
        private bool isControlRangeEnforced = true;
        /// <summary>
        /// LoadConfiguration ANDs this with the enforced state of both range entries, so it stays
        /// true only if both have a usable stored value.
        /// </summary>
        public bool IsControlRangeEnforced
        {
            get => isControlRangeEnforced;
            set => SetProperty(ref isControlRangeEnforced, value);
        }

        /// <summary>
        /// Defaults of 10 and 80 stay in place when nothing usable is stored, because
        /// LoadConfiguration writes a configuration value only when it counts as enforced.
        /// </summary>
        private byte levelMinimum = 10;
        public byte LevelMinimum
        {
            get => levelMinimum;
            set => SetProperty(ref levelMinimum, value);
        }

        private byte levelMaximum = 80;
        public byte LevelMaximum
        {
            get => levelMaximum;
            set => SetProperty(ref levelMaximum, value);
        }

        #endregion

        #region Level idle configuration

        /// <summary>
        /// When false, Apply stores null for the LevelIdle setting and sends nothing for it.
        /// </summary>
        private bool isLevelIdleEnforced = true;
        public bool IsLevelIdleEnforced
        {
            get => isLevelIdleEnforced;
            set => SetProperty(ref isLevelIdleEnforced, value);
        }

        /// <summary>
        /// Idle level, sent as the LevelIdle configuration; defaults to 0.
        /// </summary>
        private byte levelIdle = 0;
        public byte LevelIdle
        {
            get => levelIdle;
            set => SetProperty(ref levelIdle, value);
        }

        #endregion

        #region Level interim configurations

        /// <summary>
        /// One flag covers both LevelInterim and LevelInterimTime, so the level and its time are
        /// withheld or sent together.
        /// </summary>
        private bool isLevelInterimEnforced = true;
        public bool IsLevelInterimEnforced
        {
            get => isLevelInterimEnforced;
            set => SetProperty(ref isLevelInterimEnforced, value);
        }

        // Gets or sets whether changing the interim level is enabled
        public bool LevelInterimEnabled
        {
            // A time of 0 means interim is off; there is no separate backing field for this
            // switch.
            get => levelInterimTime != 0;
            set
            {
                // Enabling when the time is 0 sets it to 60, while enabling with a time of 90
                // keeps 90; so a time entered earlier survives a toggle on.
                if (value)
                {
                    // If time was previously zero (disabled), set the time to 60
                    // NOTE: Only do this if we're going from disabled to enabled.
                    if (levelInterimTime == 0)
                    {
                        levelInterimTime = 60;
                        OnPropertyChanged(nameof(LevelInterimTime));
                    }

                    OnPropertyChanged(nameof(LevelInterimEnabled));
                }
                else
                {
                    // Only LevelInterimEnabled is notified here, so a bound time field keeps
                    // showing its last nonzero value while the stored time is 0.
                    levelInterimTime = 0;
                    OnPropertyChanged(nameof(LevelInterimEnabled));
                }
            }
        }

        /// <summary>
        /// Level used for the interim period; defaults to 10.
        /// </summary>
        private byte levelInterim = 10;
        public byte LevelInterim
        {
            get => levelInterim;
            set => SetProperty(ref levelInterim, value);
        }

        /// <summary>
        /// Shares its backing field with LevelInterimEnabled; 0 switches interim off.
        /// </summary>
        private ushort levelInterimTime = 60;
        public ushort LevelInterimTime
        {
            get => levelInterimTime;
            set
            {
                levelInterimTime = value;

                // When 0 is written, LevelInterimTime is not re-notified, so the editor keeps its
                // displayed number; only the enabled state changes.
                if (value != 0)
                {
                    OnPropertyChanged(nameof(LevelInterimTime));
                }

                OnPropertyChanged(nameof(LevelInterimEnabled));
            }
        }

        #endregion

        #region Level active configuration

        /// <summary>
        /// When false, Apply stores null for the LevelActive setting and sends nothing for it.
        /// </summary>
        private bool isLevelActiveEnforced = true;
        public bool IsLevelActiveEnforced
        {
            get => isLevelActiveEnforced;
            set => SetProperty(ref isLevelActiveEnforced, value);
        }

        /// <summary>
        /// Active level, sent as the LevelActive configuration; defaults to 80.
        /// </summary>
        private byte levelActive = 80;
        public byte LevelActive
        {
            get => levelActive;
            set => SetProperty(ref levelActive, value);
        }

        #endregion

        #region Level initial configurations

        /// <summary>
        /// Governs the LevelInitial entry only; its time has a separate flag,
        /// IsLevelInitialTimeEnforced.
        /// </summary>
        private bool isLevelInitialEnforced = true;
        public bool IsLevelInitialEnforced
        {
            get => isLevelInitialEnforced;
            set => SetProperty(ref isLevelInitialEnforced, value);
        }

        /// <summary>
        /// Choice list for the initial level picker, taken from the helper so it matches the values
        /// ConvertLevelToLevelType returns.
        /// </summary>
        public IList<string> LevelInitialTypes => DeviceConfigurationHelper.LevelTypes;

        /// <summary>
        /// The getter does not return this field; it is written only by the setter.
        /// </summary>
        private byte levelInitial = (byte)BsLevel.Active;
        public byte LevelInitial
        {
            // The result comes from the selected type name; when the helper yields null for that
            // type, the separately edited discrete value is used instead.
            get => DeviceConfigurationHelper.ConvertLevelTypeToLevel(LevelInitialType) ??
                LevelInitialDiscreteValue;

            set
            {
                // The setter works in the other direction: the raw level picks a type name, and
                // for the discrete type that same number also becomes the discrete value, so the
                // getter returns it.
                SetProperty(ref levelInitial, value);
                LevelInitialType = DeviceConfigurationHelper.ConvertLevelToLevelType(value);

                if (IsLevelInitialTypeDiscrete)
                {
                    LevelInitialDiscreteValue = value;
                }
            }
        }

        /// <summary>
        /// Holds the translated type name, so comparisons with it depend on Translator returning
        /// the same string each time.
        /// </summary>
        private string levelInitialType = Translator.GetString("LevelTypeActive");
        public string LevelInitialType
        {
            get => levelInitialType;
            set
            {
                SetProperty(ref levelInitialType, value);
                OnPropertyChanged(nameof(IsLevelInitialTypeDiscrete));
            }
        }

        /// <summary>
        /// True when the picker shows the discrete entry, which tells the page to show the discrete
        /// value editor.
        /// </summary>
        public bool IsLevelInitialTypeDiscrete => levelInitialType == Translator.GetString("LevelTypeDiscrete");

        /// <summary>
        /// Fallback level returned by LevelInitial when the type does not map to a level; defaults
        /// to 100.
        /// </summary>
        private byte levelInitialDiscreteValue = 100;
        public byte LevelInitialDiscreteValue
        {
            get => levelInitialDiscreteValue;
            set => SetProperty(ref levelInitialDiscreteValue, value);
        }

        /// <summary>
        /// Separate from IsLevelInitialEnforced, so the initial level and its time can be withheld
        /// on their own.
        /// </summary>
        private bool isLevelInitialTimeEnforced = true;
        public bool IsLevelInitialTimeEnforced
        {
            get => isLevelInitialTimeEnforced;
            set => SetProperty(ref isLevelInitialTimeEnforced, value);
        }

        /// <summary>
        /// ushort.MaxValue is the "not set" marker; any other number is a real time.
        /// </summary>
        private ushort levelInitialTime = 60;
        public ushort LevelInitialTime
        {
            get => levelInitialTime;
            set
            {
                levelInitialTime = value;

                // Real times are copied into levelInitialTimeValue so they can be restored after
                // the marker has been used; the marker itself is never copied.
                if (value != ushort.MaxValue)
                {
                    LevelInitialTimeValue = value;
                }

                OnPropertyChanged(nameof(LevelInitialTimeSet));
            }
        }

        /// <summary>
        /// Toggle over the MaxValue marker. With a time of 45, clearing it stores 65535 while
        /// levelInitialTimeValue keeps 45, and setting it again restores 45.
        /// </summary>
        public bool LevelInitialTimeSet
        {
            get => levelInitialTime != ushort.MaxValue;
            set
            {
                if (!value)
                {
                    // Writes the field directly, so LevelInitialTimeValue, and with it the editor,
                    // keeps its last real time.
                    levelInitialTime = ushort.MaxValue;
                }
                else
                {
                    levelInitialTime = levelInitialTimeValue;
                }

                OnPropertyChanged(nameof(LevelInitialTimeSet));
            }
        }

        /// <summary>
        /// Last real initial time, kept while LevelInitialTime holds the MaxValue marker.
        /// </summary>
        private ushort levelInitialTimeValue = 60;
        public ushort LevelInitialTimeValue
        {
            get => levelInitialTimeValue;
            set
            {
                SetProperty(ref levelInitialTimeValue, value);
                // Also overwrites levelInitialTime, so editing the number while "not set" replaces
                // the marker with a real time in the stored value.
                levelInitialTime = value;
            }
        }

        #endregion

        #region Motion sensor target configuration

        /// <summary>
        /// Each read calls into App again; nothing is cached, so these return whatever App holds at
        /// that moment.
        /// </summary>
        private Zdb.Models.ZdbZone ActiveZone => App.GetActiveZone();
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// When false, Apply stores null for the motion sensor Target setting and sends nothing for
        /// it.
        /// </summary>
        private bool isMotionSensorTargetEnforced = true;
        public bool IsMotionSensorTargetEnforced
        {
            get => isMotionSensorTargetEnforced;
            set => SetProperty(ref isMotionSensorTargetEnforced, value);
        }

        /// <summary>
        /// The select command writes 0 for self, ushort.MaxValue for all, or a group mesh address;
        /// MaxValue (all) is the default.
        /// </summary>
        private ushort motionSensorTarget = ushort.MaxValue;
        public ushort MotionSensorTarget
        {
            get => motionSensorTarget;
            set
            {
                SetProperty(ref motionSensorTarget, value);
                OnPropertyChanged(nameof(MotionSensorTargetIcon));
                OnPropertyChanged(nameof(MotionSensorTargetName));
            }
        }

        /// <summary>
        /// Both are worked out from the current target within the active zone, so the
        /// MotionSensorTarget setter notifies them explicitly.
        /// </summary>
        public string MotionSensorTargetIcon => IconHelper.GetObjectIcon(ActiveZone, motionSensorTarget);
        public string MotionSensorTargetName => MeshHelper.GetObjectName(ActiveZone, motionSensorTarget);

        /// <summary>
        /// This field outlives the Command objects below, which the property builds anew on each
        /// read, so the single-tap guard still holds across those instances.
        /// </summary>
        SingleTapEnforcer motionSensorTargetSelectSingleTap = new SingleTapEnforcer();
        public Command MotionSensorTargetSelectCommand => new Command(async () =>
        {
            // Ignores taps while a selection is already in progress, so only one action sheet
            // opens at a time.
            if (!motionSensorTargetSelectSingleTap.TryEnter())
            {
                return;
            }

            // If the result matches none of the four choices, such as on cancel, no branch runs
            // and the target stays unchanged.
            var action = await ActionSheetService.DisplayAsync(
                Translator.GetString("ActionTitleSelectTarget"),
                Translator.GetString("ButtonCancel"),
                null,
                new string[]
                {
                    Translator.GetString("ButtonSelf"),
                    Translator.GetString("ButtonAll"),
                    Translator.GetString("ButtonGroup"),
                    Translator.GetString("ButtonThisGroup"),
                });

            try
            {
                if (action == Translator.GetString("ButtonSelf"))
                {
                    // Target 0 is written for the "self" choice.
                    MotionSensorTarget = 0;
                }
                else if (action == Translator.GetString("ButtonAll"))
                {
                    // ushort.MaxValue is written for the "all" choice, the same value as the
                    // default.
                    MotionSensorTarget = ushort.MaxValue;
                }
                else if (action == Translator.GetString("ButtonGroup"))
                {
                    // Opens a group picker and takes the chosen group's mesh address; when the
                    // picker raises TaskCanceledException, the catch below leaves the target
                    // unchanged.
                    MotionSensorTarget = (await SelectPopupHelper
                        .ShowGroupSelectAsync(new GroupSelectPopupViewModel(), true)).MeshAddress;
                }
                else if (action == Translator.GetString("ButtonThisGroup"))
                {
                    // Points the motion sensor at the group being edited.
                    MotionSensorTarget = DbModel.MeshAddress;
                }
            }
            catch (TaskCanceledException) { }

            // Releases the single-tap guard after a choice or cancel so the command can be used
            // again.
            motionSensorTargetSelectSingleTap.Leave();
        });

        #endregion

        #region Motion sensor level configurations

        /// <summary>
        /// When false, Apply stores null for the motion sensor Level setting and sends nothing for
        /// it.
        /// </summary>
        private bool isMotionSensorLevelEnforced = true;
        public bool IsMotionSensorLevelEnforced
        {
            get => isMotionSensorLevelEnforced;
            set => SetProperty(ref isMotionSensorLevelEnforced, value);
        }

        /// <summary>
        /// Same list as LevelInitialTypes, so both pickers offer the same choices.
        /// </summary>
        public IList<string> MotionSensorLevelTypes => DeviceConfigurationHelper.LevelTypes;

        /// <summary>
        /// The getter does not return this field; it is written only by the setter.
        /// </summary>
        private byte motionSensorLevel = (byte)BsLevel.Active;
        public byte MotionSensorLevel
        {
            // As with LevelInitial, the type maps to a level, falling back to the discrete value
            // when the helper returns null for the selected type.
            get => DeviceConfigurationHelper.ConvertLevelTypeToLevel(MotionSensorLevelType) ??
                MotionSensorLevelDiscreteValue;

            set
            {
                SetProperty(ref motionSensorLevel, value);
                MotionSensorLevelType = DeviceConfigurationHelper.ConvertLevelToLevelType(value);

                if (IsMotionSensorLevelTypeDiscrete)
                {
                    MotionSensorLevelDiscreteValue = value;
                }
            }
        }

        /// <summary>
        /// Setting this raises IsMotionSensorLevelTypeDiscrete so the discrete editor shows or
        /// hides with the choice.
        /// </summary>
        private string motionSensorLevelType = Translator.GetString("LevelTypeActive");
        public string MotionSensorLevelType
        {
            get => motionSensorLevelType;
            set
            {
                SetProperty(ref motionSensorLevelType, value);
                OnPropertyChanged(nameof(IsMotionSensorLevelTypeDiscrete));
            }
        }

        /// <summary>
        /// Compares with the translated discrete name, the same way IsLevelInitialTypeDiscrete
        /// does.
        /// </summary>
        public bool IsMotionSensorLevelTypeDiscrete => motionSensorLevelType == Translator.GetString("LevelTypeDiscrete");

        private byte motionSensorLevelDiscreteValue = 100;
        public byte MotionSensorLevelDiscreteValue
        {
            get => motionSensorLevelDiscreteValue;
            set => SetProperty(ref motionSensorLevelDiscreteValue, value);
        }

        #endregion

        #region Motion sensor time configurations

        /// <summary>
        /// When false, Apply stores null for the motion sensor Time setting and sends nothing for
        /// it.
        /// </summary>
        private bool isMotionSensorTimeEnforced = true;
        public bool IsMotionSensorTimeEnforced
        {
            get => isMotionSensorTimeEnforced;
            set => SetProperty(ref isMotionSensorTimeEnforced, value);
        }

        /// <summary>
        /// Time sent as the motion sensor Time configuration; defaults to 60.
        /// </summary>
        private ushort motionSensorTime = 60;
        public ushort MotionSensorTime
        {
            get => motionSensorTime;
            set => SetProperty(ref motionSensorTime, value);
        }

        #endregion

        /// <summary>
        /// Called when the view is about to be displayed
        /// </summary>
        public async Task OnAppearing()
        {
            // Loads only on the first appearance, so edits made here survive the page reappearing;
            // Undo handles later reloads.
            if (IsInitialized)
            {
                return;
            }

            // HACK: Workaround until rendering issue is resolved
            await Task.Delay(100);

            // Load configuration including initialization
            LoadConfiguration(true);

            // Set after the load, so ConfigurationInitialValues exists before Undo can read it.
            IsInitialized = true;
            return;
        }

        /// <summary>
        /// 'Undo' command
        /// </summary>
        SingleTapEnforcer undoSingleTap = new SingleTapEnforcer();
        /// <summary>
        /// Each read builds a new Command, while the single-tap guard lives in the field above.
        /// </summary>
        public Command UndoCommand => new Command(async () =>
        {
            // Drops taps while a confirmation is already open.
            if (!undoSingleTap.TryEnter())
            {
                return;
            }

            try
            {
                // Restores the values captured by the first load, not what is in the database now,
                // and only after the user confirms.
                if(!await AlertService.DisplayYesNoAsync(
                    Translator.GetString("AlertTitleConfirmation"),
                    Translator.GetString("AlertMessageConfirmUndoAllModifications")))
                {
                    return;
                }

                // Load configurations without re-initializing
                LoadConfiguration(false);
            }
            finally
            {
                // The finally releases the guard even when the user declines and the method
                // returns early.
                undoSingleTap.Leave();
            }
        });

        /// <summary>
        /// 'Apply' command
        /// </summary>
        SingleTapEnforcer applySingleTap = new SingleTapEnforcer();
        /// <summary>
        /// Each read builds a new Command, while the single-tap guard lives in the applySingleTap
        /// field.
        /// </summary>
        public Command ApplyCommand => new Command(async () =>
        {
            // Guards against a second Apply while one is running; each exit path below calls
            // Leave.
            if (!applySingleTap.TryEnter())
            {
                return;
            }

            // Check if this is an empty group
            bool isEmpty = DbModel.GroupDevices.Count() == 0;

            // Default to enforce only changed configurations
            bool isEnforceAll = false;

            // Prompt the user for the enforcement action (only if this is not an empty group)
            if (!isEmpty)
            {
                // The sheet is shown only for groups with devices; an empty group always goes on
                // with changes-only, which has no effect there because nothing is sent.
                var action = await ActionSheetService.DisplayAsync(
                    Translator.GetString("ActionTitleEnforcementAction"),
                    Translator.GetString("ButtonCancel"),
                    null,
                    new string[]
                    {
                        Translator.GetString("ButtonEnforceChangesOnly"),
                        Translator.GetString("ButtonEnforceAll"),
                    });

                // Interpret the action
                if (action == null)
                {
                    // Cancelled
                    applySingleTap.Leave();
                    // Leave is called before this return because it runs ahead of the try/finally
                    // that would otherwise release the guard.
                    return;
                }
                else
                {
                    // Get whether the user chose to enforce all configurations
                    isEnforceAll = (action == Translator.GetString("ButtonEnforceAll"));
                }
            }

            // Show the busy indicator
            var busyVm = new BusyPopupViewModel(Translator.GetString("StatusMessageApplying"));
            // Shown before connecting so the connecting and applying messages appear in it; every
            // later exit hides it again.
            await BusyPopupHelper.ShowAsync(busyVm, true);

            // Get MeshSession for this group
            MeshSession meshSession = null;

            // If we have devices in this group, a mesh connection is required...
            if (!isEmpty)
            {
                // Connecting is needed only to send values; an empty group goes straight to the
                // database writes.
                busyVm.Message = Translator.GetString("StatusMessageConnecting");

                // A null session means the connection failed within ConnectionTimeout; the user is
                // told, the popup is hidden and nothing is written.
                meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null)
                {
                    // Show connection failed dialog
                    await AlertService.DisplayOkAsync(
                        Translator.GetString("AlertTitleError"),
                        Translator.GetString("AlertMessageConnectionFailed"));
                    await BusyPopupHelper.HideAsync(true);
                    applySingleTap.Leave();
                    return;
                }
            }

            // The outer finally hides the busy popup and releases the guard on every exit from
            // here, including an early return after failed retries and a rethrown save error.
            try
            {
                // The inner finally saves database changes even when the loop ends early, so
                // settings already handled stay stored.
                try
                {
                    // Loop through the configurations
                    foreach (var configuration in Configurations)
                    {
                        // Display the current configuration that's being processed
                        busyVm.Message = Translator.GetFormattedString(
                            "StatusMessageSettingConfiguration", configuration.Name);

                        // Starts from the configuration's value, which becomes null when its
                        // enforced flag is off; null means "withhold" both for sending and for the
                        // stored group value.
                        uint? value = configuration.Value;

                        // Determine whether to enforce this configuration
                        if (configuration is DeviceBsConfiguration bsConfiguration)
                        {
                            // Flags are grouped as in LoadConfiguration: the two range entries
                            // share one flag, as do the interim level and interim time.
                            switch (bsConfiguration.NativeType)
                            {
                                case BsConfigType.LevelMinimum:
                                case BsConfigType.LevelMaximum:
                                    if (!IsControlRangeEnforced)
                                        value = null;
                                    break;

                                case BsConfigType.LevelIdle:
                                    if (!IsLevelIdleEnforced)
                                        value = null;
                                    break;

                                case BsConfigType.LevelInterim:
                                case BsConfigType.LevelInterimTime:
                                    if (!IsLevelInterimEnforced)
                                        value = null;
                                    break;

                                case BsConfigType.LevelActive:
                                    if (!IsLevelActiveEnforced)
                                        value = null;
                                    break;

                                case BsConfigType.LevelInitial:
                                    if (!IsLevelInitialEnforced)
                                        value = null;
                                    break;

                                case BsConfigType.LevelInitialTime:
                                    if (!IsLevelInitialTimeEnforced)
                                        value = null;
                                    break;
                            }
                        }
                        else if (configuration is DeviceMsConfiguration msConfiguration)
                        {
                            switch (msConfiguration.NativeType)
                            {
                                case MsConfigType.Target:
                                    if (!IsMotionSensorTargetEnforced)
                                        value = null;
                                    break;

                                case MsConfigType.Level:
                                    if (!IsMotionSensorLevelEnforced)
                                        value = null;
                                    break;

                                case MsConfigType.Time:
                                    if (!IsMotionSensorTimeEnforced)
                                        value = null;
                                    break;
                            }
                        }
                        else
                        {
                            // Each configuration added in the constructor is one of these two
                            // types; any other type ends the loop, and the inner finally still
                            // saves what came before.
                            throw new Exception("ManageGroupConfigureViewModel: Unsupported group configuration type!");
                        }

                        // If this is not an empty group, send the configuration to the group
                        if (!isEmpty && value != null)
                        {
                            // If we're set to only enforce configuration when different, and the value is different from the initial value...
                            if (isEnforceAll ||
                                value != ConfigurationInitialValues[configuration])
                            {
                                // Send and validate configuration
                                bool isSuccessful = false;
                                // Up to RetryCount tries; each try sends once and must then pass
                                // ValidateRepeatCount checks in a row. For example, a failed
                                // second check on try 1 starts try 2, and only a failure on try 5
                                // reaches the user.
                                for (int i = 0; i < RetryCount && !isSuccessful; i++)
                                {
                                    try
                                    {
                                        // Send configuration
                                        await DeviceConfigurationHelper.SetConfiguration(
                                            meshSession, DbModel.MeshAddress, configuration, false);

                                        // Validate configuration
                                        for (int j = 0; j < ValidateRepeatCount; j++)
                                        {
                                            // A false check is turned into an exception so it
                                            // counts as a failed try, like a send error.
                                            if (!await DeviceConfigurationHelper.ValidateConfiguration(meshSession,
                                                DbModel.MeshAddress, configuration))
                                            {
                                                // Not a TimeoutException, so if this happens on the
                                                // last try the user sees the unexpected response
                                                // message.
                                                throw new Exception("Unexpected response received");
                                            }
                                        }

                                        // Success!
                                        isSuccessful = true;
                                    }
                                    catch (Exception e)
                                    {
                                        // This was our last attempt...
                                        if (i == (RetryCount - 1))
                                        {
                                            // If this was a timeout, we error as such
                                            if (e is TimeoutException)
                                            {
                                                // Failures before the last try are swallowed and
                                                // retried; on the last one this alert is shown and
                                                // the method returns, which skips Close and reboot
                                                // but still runs both finally blocks.
                                                await AlertService.DisplayOkAsync(
                                                    Translator.GetString("AlertTitleError"),
                                                    Translator.GetString("AlertMessageDeviceNotResponding"));
                                            }
                                            else // Otherwise, error that we had an unexpected response...
                                            {
                                                await AlertService.DisplayOkAsync(
                                                    Translator.GetString("AlertTitleError"),
                                                    Translator.GetString("AlertMessageUnexpectedResponseReceived"));
                                            }

                                            // All done
                                            return;
                                        }
                                    }
                                }
                            }
                        }

                        // Look for matching DB model
                        var dbConfiguration = DbModel.Configurations.SingleOrDefault(x => x.Name == configuration.DbName);

                        // If a corresponding DB model doesn't exist, add it
                        if (dbConfiguration == null)
                        {
                            // The group row keeps the value even when null, which records that the
                            // setting is not enforced; LoadConfiguration reads that back as not
                            // enforced.
                            dbConfiguration = new ZdbGroupConfiguration
                            {
                                GroupId = DbModel.GroupId,
                                Name = configuration.DbName,
                                Value = value
                            };

                            // Rows are matched by DbName, and SingleOrDefault throws when two of a
                            // group's rows share a name, so names must be unique per group.
                            await DbContext.GroupConfigurations.AddAsync(dbConfiguration);
                        }
                        else // Otherwise, update it
                        {
                            // The value here is written whether or not it was sent, so unchanged
                            // values in changes-only mode are still stored.
                            dbConfiguration.Value = value;
                            DbContext.GroupConfigurations.Update(dbConfiguration);
                        }

                        // If we have a configuration value, propagate that value to devices as well
                        if (value != null)
                        {
                            // Copies an enforced value into every device in the group; a null
                            // value leaves the device rows as they are.
                            foreach (var groupDevice in DbModel.GroupDevices)
                            {
                                // Look for matching device configuration
                                var device = groupDevice.Device;
                                // Device rows are also matched by DbName, and each device must
                                // have at most one row with that name.
                                var deviceConfiguration = device.Configurations
                                    .SingleOrDefault(x => x.Name == configuration.DbName);

                                // If a corresponding DB model doesn't exist, add it
                                if (deviceConfiguration == null)
                                {
                                    deviceConfiguration = new ZdbDeviceConfiguration
                                    {
                                        DeviceId = device.DeviceId,
                                        Name = configuration.DbName,
                                        Value = value.Value
                                    };

                                    await DbContext.DeviceConfigurations.AddAsync(deviceConfiguration);
                                }
                                else  // Otherwise, update it
                                {
                                    deviceConfiguration.Value = value.Value;
                                    DbContext.DeviceConfigurations.Update(deviceConfiguration);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Save database changes
                    try
                    {
                        // Save runs in the finally, so it covers normal completion, the early
                        // return after failed retries and an exception from the loop.
                        await DbContext.SaveChangesAsync();
                        // Preload is called only after a successful save.
                        DbContext.Preload();
                    }
                    catch (Exception e)
                    {
                        // If this fails, the app is in a bad state, so we should throw/crash
                        Crashes.TrackError(e);
                        // The save error is reported to App Center and shown to the user before
                        // being rethrown; the outer finally still hides the popup.
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetFormattedString("AlertMessageFailedToSaveConfigurations", e.Message));

                        // Rethrowing skips the reboot and Close, so the page stays open after a
                        // failed save.
                        throw e;
                    }
                }

                // If this is an empty group, we're done...
                if (!isEmpty)
                {
                    // Reboot
                    busyVm.Message = Translator.GetString("StatusMessageRebooting");

                    // Send two reboot commands to make sure it goes...
                    for (int i = 0; i < RebootRepeatCount; i++)
                    {
                        // Runs RebootRepeatCount times, and each failure is ignored, so the reboot
                        // phase cannot stop Apply from closing.
                        try
                        {
                            // NOTE: Do not use cancellation token to avoid aborting/orphaning command

                            // Send reboot command
                            await meshSession.SendCommandAsync(new BsControlRequestCommand(
                                DbModel.MeshAddress, uint.MaxValue, BsControlOperation.Reboot));
                        }
                        catch
                        {
                            // If this failed, ignore.  We're rebooting all devices, so they may be responding.
                        }
                    }
                }
            }
            finally
            {
                // Hide busy indicator
                await BusyPopupHelper.HideAsync(true);

                // All done
                applySingleTap.Leave();
            }

            // Close the popup
            Close();
        });
        #endregion

        #region Private members

        /// <summary>
        /// Passed to MeshService.EnsureConnected as its timeout.
        /// </summary>
        private const int ConnectionTimeout = 3000;
        /// <summary>
        /// Number of send-and-validate tries per configuration in Apply before the user sees an
        /// error.
        /// </summary>
        private const int RetryCount = 5;
        /// <summary>
        /// Number of checks in a row that must each pass before a send counts as successful.
        /// </summary>
        private const int ValidateRepeatCount = 3;
        /// <summary>
        /// Number of reboot commands Apply sends after saving.
        /// </summary>
        private const int RebootRepeatCount = 2;
        /// <summary>
        /// Set once by OnAppearing after the first load; while true, OnAppearing does nothing more.
        /// </summary>
        public bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Filled once by the constructor; its order is the order in which Apply sends and saves,
        /// and its entries are the keys of ConfigurationInitialValues.
        /// </summary>
        List<DeviceConfiguration> Configurations = new List<DeviceConfiguration>();

        // Store of initial configuration bindings
        private Dictionary<DeviceConfiguration, uint?> ConfigurationInitialValues;

        // Initialization function
        public ManageGroupConfigureViewModel()
        {
            // Adds the template to Configurations and returns it so SetValue can be chained onto
            // the same line.
            DeviceConfiguration AddConfiguration(DeviceConfiguration configuration)
            {
                Configurations.Add(configuration);
                return configuration;
            }

            // Get configurations templates
            var bsConfigurations = DeviceConfigurationHelper.GetBsConfigurationTemplate();
            // Find returns null when a template lacks a type, and the chained SetValue would then
            // throw, so each template must contain every type used below.
            var msConfigurations = DeviceConfigurationHelper.GetMsConfigurationTemplate();

            // Populate configuration list
            AddConfiguration(bsConfigurations.Find(x => x.NativeType == BsConfigType.LevelMinimum))
                .SetValue(result => LevelMinimum = (byte)result, () => LevelMinimum);

            // Each entry gets a setter and a getter over the matching property here, with the cast
            // fitting that property's byte or ushort type.
            AddConfiguration(bsConfigurations.Find(x => x.NativeType == BsConfigType.LevelMaximum))
                .SetValue(result => LevelMaximum = (byte)result, () => LevelMaximum);

            AddConfiguration(bsConfigurations.Find(x => x.NativeType == BsConfigType.LevelIdle))
                .SetValue(result => LevelIdle = (byte)result, () => LevelIdle);

            AddConfiguration(bsConfigurations.Find(x => x.NativeType == BsConfigType.LevelInterim))
                .SetValue(result => LevelInterim = (byte)result, () => LevelInterim);

            AddConfiguration(bsConfigurations.Find(x => x.NativeType == BsConfigType.LevelInterimTime))
                .SetValue(result => LevelInterimTime = (ushort)result, () => LevelInterimTime);

            AddConfiguration(bsConfigurations.Find(x => x.NativeType == BsConfigType.LevelActive))
                .SetValue(result => LevelActive = (byte)result, () => LevelActive);

            AddConfiguration(bsConfigurations.Find(x => x.NativeType == BsConfigType.LevelInitial))
                .SetValue(result => LevelInitial = (byte)result, () => LevelInitial);

            AddConfiguration(bsConfigurations.Find(x => x.NativeType == BsConfigType.LevelInitialTime))
                .SetValue(result => LevelInitialTime = (ushort)result, () => LevelInitialTime);

            // The motion sensor entries come from the second template list and are handled by the
            // DeviceMsConfiguration branches in Apply and LoadConfiguration.
            AddConfiguration(msConfigurations.Find(x => x.NativeType == MsConfigType.Target))
                .SetValue(result => MotionSensorTarget = (ushort)result, () => MotionSensorTarget);

            AddConfiguration(msConfigurations.Find(x => x.NativeType == MsConfigType.Level))
                .SetValue(result => MotionSensorLevel = (byte)result, () => MotionSensorLevel);

            AddConfiguration(msConfigurations.Find(x => x.NativeType == MsConfigType.Time))
                .SetValue(result => MotionSensorTime = (ushort)result, () => MotionSensorTime);
        }

        /// <summary>
        /// Loads (and initializes if appropriate) the <see cref="Configurations"/>
        /// </summary>
        private void LoadConfiguration(bool initialize)
        {
            // First, clear things
            if (initialize)
            {
                // On the first load the enforced flags are not reset; they are still true from
                // their initializers, which the &= steps below rely on.
                ConfigurationInitialValues = new Dictionary<DeviceConfiguration, uint?>();
            }
            else
            {
                // On reload every flag starts at true again so the &= steps can rebuild them from
                // the recorded values alone.
                IsControlRangeEnforced =
                    IsLevelIdleEnforced =
                    IsLevelInterimEnforced =
                    IsLevelActiveEnforced =
                    IsLevelInitialEnforced =
                    IsLevelInitialTimeEnforced =
                    IsMotionSensorTargetEnforced =
                    IsMotionSensorLevelEnforced =
                    IsMotionSensorTimeEnforced = true;
            }

            // Next, loop data from the database
            foreach (var configuration in Configurations)
            {
                uint? value;
                bool isEnforced;
                if (initialize)
                {
                    // A missing row gives null here; more than one row with the same name makes
                    // SingleOrDefault throw.
                    var configurationValue = DbModel.Configurations.SingleOrDefault(x => x.Name == configuration.DbName);

                    // NOTE: A value of null or uint.MaxValue (invalid) indicates we have nothing to initialize with
                    isEnforced = configurationValue?.Value != null && configurationValue.Value != uint.MaxValue;
                    // The raw stored value is kept even when it is uint.MaxValue, so the
                    // changes-only comparison in Apply uses exactly what was read.
                    value = configurationValue?.Value;

                    // Add throws if the key is already present, so this branch may run only once
                    // for each configuration.
                    ConfigurationInitialValues.Add(configuration, value);
                }
                else
                {
                    value = ConfigurationInitialValues[configuration];
                    // Same rule as the first load: null or uint.MaxValue counts as not enforced.
                    isEnforced = value.HasValue && value.Value != uint.MaxValue;
                }

                // Set configuration object's value
                if (isEnforced)
                {
                    // Only usable values are written, so a setting with nothing stored keeps its
                    // current property value, such as LevelMinimum at 10.
                    configuration.Value = value.Value;
                }

                // Set 'IsEnforced' bindings
                if (configuration is DeviceBsConfiguration)
                {
                    switch ((configuration as DeviceBsConfiguration).NativeType)
                    {
                        case BsConfigType.LevelMinimum:
                        case BsConfigType.LevelMaximum:
                            // Both range entries fold into one flag: with LevelMinimum stored as
                            // 10 and LevelMaximum missing, true becomes true and then false, so
                            // the whole range shows as not enforced.
                            IsControlRangeEnforced &= isEnforced;
                            break;

                        case BsConfigType.LevelIdle:
                            IsLevelIdleEnforced &= isEnforced;
                            break;

                        case BsConfigType.LevelInterim:
                        case BsConfigType.LevelInterimTime:
                            IsLevelInterimEnforced &= isEnforced;
                            break;

                        case BsConfigType.LevelActive:
                            IsLevelActiveEnforced &= isEnforced;
                            break;

                        case BsConfigType.LevelInitial:
                            IsLevelInitialEnforced &= isEnforced;
                            break;

                        case BsConfigType.LevelInitialTime:
                            IsLevelInitialTimeEnforced &= isEnforced;
                            break;
                    }
                }
                else if (configuration is DeviceMsConfiguration)
                {
                    switch ((configuration as DeviceMsConfiguration).NativeType)
                    {
                        case MsConfigType.Target:
                            IsMotionSensorTargetEnforced &= isEnforced;
                            break;

                        case MsConfigType.Level:
                            IsMotionSensorLevelEnforced &= isEnforced;
                            break;

                        case MsConfigType.Time:
                            IsMotionSensorTimeEnforced &= isEnforced;
                            break;
                    }
                }
                else
                {
                    // Mirrors the check in Apply; any configuration type other than these two
                    // stops the load here.
                    throw new Exception("ManageGroupConfigureViewModel: Unsupported group configuration type!");
                }
            }
        }
        #endregion
    }
}
