/*
 * Holds the control popup's choices (priority, a level that is either a discrete value or a scene,
 * and a switch time) and hands them back to the code awaiting Task. Paired boolean properties give
 * radio-button style bindings over one enum field each: IsPriorityAutonomous/IsPriorityOverride,
 * IsLevelDiscrete/IsLevelScene, and the three IsTime flags. Level and Time fold those choices into
 * the single byte level and minute count that the caller sends. Their setters unfold an earlier
 * value back into the selections. A caller fills Priority, Level and Time, shows the popup and
 * awaits Task, which SetCommand completes with true and CancelCommand cancels.
 */
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;
using System;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.EntityFrameworkCore;
using Syrivan.Smart.Views;
using Syrivan.Smart.Services;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Control Popup View Model, the abstraction layer for control popup view.
    /// </summary>
    public class ControlPopupViewModel : ViewModelBase
    {
        /// <summary>
        /// The list of Switch Time.
        /// </summary>
        public enum TimeSelection
        {
            /// <summary>
            /// The Time getter maps each member to minutes itself, so Custom's value of 0 is never
            /// used as a duration; Custom reads CustomTime instead.
            /// </summary>
            FifteenMinutes = 15,
            OneHour = 60,
            Custom = 0,
        }

        /// <summary>
        /// Created once per instance and never replaced, so each popup view model can deliver only
        /// one result; showing the popup again needs a new instance.
        /// </summary>
        private TaskCompletionSource<bool> setTcs = new TaskCompletionSource<bool>();

        private bool isSetActive;
        private BsActionPriority priority = BsActionPriority.Override;
        private LevelType levelType;
        private byte discreteLevel = 100;
        private byte sceneNumber = 1;
        private TimeSelection selectedTime = TimeSelection.FifteenMinutes;
        /// <summary>
        /// Starting value for the custom duration, in minutes, shown when Custom is picked without
        /// an earlier value being loaded through Time.
        /// </summary>
        private uint customTime = 120;

        private ZdbZone ActiveZone => App.GetActiveZone();

        public ControlPopupViewModel()
        {
            // With no scenes in the active zone, SceneNumber keeps its default of 1; otherwise it
            // starts at the first scene's number so scene mode points at an existing scene.
            if (IsScenePresent)
            {
                SceneNumber = ActiveZone.Scenes.First().SceneNumber;
            }
        }

        public BsActionPriority Priority
        {
            get => priority;
            // Raises change notifications only for the two radio flags that are derived from the
            // priority.
            set
            {
                priority = value;
                OnPropertyChanged(nameof(IsPriorityAutonomous));
                OnPropertyChanged(nameof(IsPriorityOverride));
            }
        }

        public bool IsPriorityAutonomous
        {
            get => priority == BsActionPriority.Autonomous;
            set
            {
                if (value)
                {
                    priority = BsActionPriority.Autonomous;
                    OnPropertyChanged(nameof(IsPriorityAutonomous));
                    OnPropertyChanged(nameof(IsPriorityOverride));
                }
            }
        }

        public bool IsPriorityOverride
        {
            // Any priority other than Autonomous counts as override here, but setting this to true
            // always stores Override.
            get => priority != BsActionPriority.Autonomous;
            set
            {
                if (value)
                {
                    priority = BsActionPriority.Override;
                    OnPropertyChanged(nameof(IsPriorityAutonomous));
                    OnPropertyChanged(nameof(IsPriorityOverride));
                }
            }
        }

        public bool IsSetActive
        {
            get { return isSetActive; }
            set
            {
                SetProperty(ref isSetActive, value);
            }
        }

        public byte Level
        {
            get
            {
                switch (LevelType)
                {
                    case LevelType.Discrete:
                        return DiscreteLevel;
                    case LevelType.Scene:
                        // Scene numbers start at 1, so scene 1 maps to BsLevel.SceneIndexMin and
                        // scene 3 to SceneIndexMin + 2.
                        return (byte)(BsLevel.SceneIndexMin + SceneNumber - 1); // Level 201~255 is reserved for scenes.
                }
                return DiscreteLevel;
            }
            set
            {
                // A discrete value switches to discrete mode. A scene value is the inverse of the
                // getter, so SceneIndexMin + 2 gives scene 3. When the zone has no scenes, a scene
                // value is dropped and the previous level stays.
                switch (LevelHelper.GetLevelType(value))
                {
                    case LevelType.Discrete:
                        LevelType = LevelType.Discrete;
                        DiscreteLevel = value;
                        break;
                    case LevelType.Scene:
                        if (IsScenePresent)
                        {
                            LevelType = LevelType.Scene;
                            SceneNumber = (byte)(value - (byte)BsLevel.SceneIndexMin + 1);
                        }
                        break;
                }
            }
        }

        public LevelType LevelType {
            get => levelType;
            set
            {
                levelType = value;
                OnPropertyChanged(nameof(IsLevelDiscrete));
                OnPropertyChanged(nameof(IsLevelScene));
            }
        }

        public bool IsLevelDiscrete
        {
            get => LevelType == LevelType.Discrete;
            set
            {
                if (value) levelType = LevelType.Discrete;
                OnPropertyChanged(nameof(IsLevelDiscrete));
            }
        }

        public bool IsScenePresent
        {
            // Read on every access, so it follows scenes added to or removed from the active zone.
            get { return ActiveZone.Scenes.Count() > 0; }
        }

        public bool IsLevelScene
        {
            get => LevelType == LevelType.Scene;
            set
            {
                if (value) levelType = LevelType.Scene;
                OnPropertyChanged(nameof(IsLevelScene));
            }
        }

        public byte DiscreteLevel
        {
            get { return discreteLevel; }
            set
            {
                SetProperty(ref discreteLevel, value);
            }
        }

        public byte SceneNumber
        {
            get { return sceneNumber; }
            set
            {
                SetProperty(ref sceneNumber, value);
                OnPropertyChanged(nameof(SceneIcon));
                OnPropertyChanged(nameof(SceneName));
            }
        }

        public ZdbScene SceneObject
        {
            get
            {
                // Null when no scene in the active zone has the current number. SingleOrDefault
                // throws if two scenes share that number.
                return ActiveZone.Scenes.SingleOrDefault(s => s.SceneNumber == SceneNumber);
            }
        }

        public string SceneIcon
        {
            get
            {
                // Without a matching scene there is no icon, so null is returned rather than a
                // resource path.
                if (SceneObject == null) return null;
                return IconHelper.GetPlaceIconResourcePath(SceneObject.Icon);
            }
        }

        public string SceneName
        {
            get
            {
                return SceneObject?.Name;
            }
        }

        public uint Time
        {
            get
            {
                // An unlisted enum value falls back to 15 minutes. The caller multiplies the
                // result by 60 before sending it.
                switch (SelectedTime)
                {
                    case TimeSelection.FifteenMinutes:
                        return 15;
                    case TimeSelection.OneHour:
                        return 60;
                    case TimeSelection.Custom:
                        return CustomTime;
                }
                return 15;
            }
            set
            {
                // Only 15 and 60 match a preset. Any other value, for example 120 or 0, selects
                // Custom and is stored as CustomTime.
                switch (value)
                {
                    case 15:
                        SelectedTime = TimeSelection.FifteenMinutes; break;
                    case 60:
                        SelectedTime = TimeSelection.OneHour; break;
                    default:
                        SelectedTime = TimeSelection.Custom;
                        CustomTime = value;
                        break;
                }
            }
        }

        public TimeSelection SelectedTime
        {
            get => selectedTime;
            set
            {
                selectedTime = value;
                OnPropertyChanged(nameof(IsTimeFifteenMinutes));
                OnPropertyChanged(nameof(IsTimeOneHour));
                OnPropertyChanged(nameof(IsTimeCustom));
            }
        }

        public bool IsTimeFifteenMinutes
        {
            get => SelectedTime == TimeSelection.FifteenMinutes;
            set
            {
                if (value) selectedTime = TimeSelection.FifteenMinutes;
                OnPropertyChanged(nameof(IsTimeFifteenMinutes));
            }
        }

        public bool IsTimeOneHour
        {
            get => SelectedTime == TimeSelection.OneHour;
            set
            {
                if (value) selectedTime = TimeSelection.OneHour;
                OnPropertyChanged(nameof(IsTimeOneHour));
            }
        }

        public bool IsTimeCustom
        {
            get => SelectedTime == TimeSelection.Custom;
            set
            {
                if (value) selectedTime = TimeSelection.Custom;
                OnPropertyChanged(nameof(IsTimeCustom));
            }
        }

        public uint CustomTime
        {
            get { return customTime; }
            set
            {
                SetProperty(ref customTime, value);
            }
        }

        SingleTapEnforcer sceneSelectSingleTap = new SingleTapEnforcer();

        public Command SceneSelectCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (!sceneSelectSingleTap.TryEnter()) return;

                    try
                    {
                        // A cancelled scene selection ends in TaskCanceledException, which leaves
                        // SceneNumber unchanged.
                        SceneNumber = (await SelectPopupHelper.ShowSceneSelectAsync(new SceneSelectPopupViewModel())).SceneNumber;
                    }
                    catch (TaskCanceledException) { }
                    // Reached after success or cancellation, so the next tap can open the scene
                    // selector again.
                    sceneSelectSingleTap.Leave();
                });
            }
        }

        public Command CancelCommand
        {
            get
            {
                // TrySetCanceled makes the awaiting caller see TaskCanceledException; the Try form
                // keeps repeated taps from throwing once a result is already set.
                return new Command(() =>
                {
                    // Just set result
                    setTcs.TrySetCanceled();
                });
            }
        }

        public Command SetCommand
        {
            get
            {
                // The result is set before closing, so the awaiting caller resumes with the values
                // held at this moment.
                return new Command(() =>
                {
                    // Just set result
                    setTcs.TrySetResult(true);
                    Close();
                });
            }
        }

        public Task<bool> Task
        {
            // Completes with true on Set and is cancelled on Cancel, so callers must handle
            // TaskCanceledException.
            get { return setTcs.Task; }
        }
    }
}
