/*
 * Binds a switch's settings to bindable properties by splitting each packed 32-bit device word
 * into its items and packing them again for saving. The constructor wires each template entry with
 * an unpack step and a pack step, and the base class does loading, saving and undo through them.
 * Two commands pick the first and second targets through the motion sensor panel's shared picker,
 * with one guard between them.
 */
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Models;
using Syrivan.Zdb.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Switch settings of one device. The device packs them into words: two 16-bit targets in
    /// Targets, four level bytes each in Levels1 and Levels2, four scene numbers in Scenes, the
    /// first item in the low bits.
    /// </summary>
    public class ManageDeviceConfigureKmSwitchViewModel : ManageDeviceConfigurePanelViewModel<DeviceSwConfiguration>
    {
        /// <summary>
        /// Shared by both target commands, so only one selection sheet can be open at a time.
        /// </summary>
        private SingleTapEnforcer targetSelectSingleTap = new SingleTapEnforcer();

        private ushort target1;
        public ushort Target1
        {
            get => target1;
            set
            {
                SetProperty(ref target1, value);
                OnPropertyChanged(nameof(Target1Icon));
                OnPropertyChanged(nameof(Target1Name));
            }
        }

        private ushort target2;
        public ushort Target2
        {
            get => target2;
            set
            {
                SetProperty(ref target2, value);
                OnPropertyChanged(nameof(Target2Icon));
                OnPropertyChanged(nameof(Target2Name));
            }
        }

        public string Target1Icon => IconHelper.GetObjectIcon(App.GetActiveZone(), target1);
        public string Target1Name => MeshHelper.GetObjectName(App.GetActiveZone(), target1);
        public string Target2Icon => IconHelper.GetObjectIcon(App.GetActiveZone(), target2);
        public string Target2Name => MeshHelper.GetObjectName(App.GetActiveZone(), target2);

        private byte level1, level2, level3, level4, level5, level6, level7, level8;
        public byte Level1 { get => level1; set => SetProperty(ref level1, value); }
        public byte Level2 { get => level2; set => SetProperty(ref level2, value); }
        public byte Level3 { get => level3; set => SetProperty(ref level3, value); }
        public byte Level4 { get => level4; set => SetProperty(ref level4, value); }
        public byte Level5 { get => level5; set => SetProperty(ref level5, value); }
        public byte Level6 { get => level6; set => SetProperty(ref level6, value); }
        public byte Level7 { get => level7; set => SetProperty(ref level7, value); }
        public byte Level8 { get => level8; set => SetProperty(ref level8, value); }

        private byte scene1, scene2, scene3, scene4;
        public byte Scene1 { get => scene1; set => SetProperty(ref scene1, value); }
        public byte Scene2 { get => scene2; set => SetProperty(ref scene2, value); }
        public byte Scene3 { get => scene3; set => SetProperty(ref scene3, value); }
        public byte Scene4 { get => scene4; set => SetProperty(ref scene4, value); }

        private uint time;
        public uint Time
        {
            get => time;
            set => SetProperty(ref time, value);
        }

        public ManageDeviceConfigureKmSwitchViewModel(ZdbDevice dbModel)
            : base(dbModel, DeviceConfigurationHelper.GetSwConfigurationTemplate())
        {
            DeviceSwConfiguration findConfiguration(SwConfigType type) => Configurations.Find((x) => x.NativeType == type);
            // A word of 0x00020001 gives Target1 = 1 and Target2 = 2; packing returns 1 | 2 << 16
            // = 0x00020001.
            findConfiguration(SwConfigType.Targets).SetValue((result) =>
            {
                Target1 = (ushort)result;
                Target2 = (ushort)(result >> 16);
            }, () => Target1 | (uint)Target2 << 16);
            // A word of 0x64320A00 unpacks to Level1 = 0, Level2 = 10, Level3 = 50 and Level4 =
            // 100, and packing shifts each byte back to the same place.
            findConfiguration(SwConfigType.Levels1).SetValue((result) =>
            {
                Level1 = (byte)result;
                Level2 = (byte)(result >> 8);
                Level3 = (byte)(result >> 16);
                Level4 = (byte)(result >> 24);
            }, () => Level1 | (uint)Level2 << 8 | (uint)Level3 << 16 | (uint)Level4 << 24);
            // Same layout as Levels1, carrying Level5 in the low byte up to Level8 in the high
            // byte.
            findConfiguration(SwConfigType.Levels2).SetValue((result) =>
            {
                Level5 = (byte)result;
                Level6 = (byte)(result >> 8);
                Level7 = (byte)(result >> 16);
                Level8 = (byte)(result >> 24);
            }, () => Level5 | (uint)Level6 << 8 | (uint)Level7 << 16 | (uint)Level8 << 24);
            // Scenes use the same byte layout, Scene1 in the low byte and Scene4 in the high byte.
            findConfiguration(SwConfigType.Scenes).SetValue((result) =>
            {
                Scene1 = (byte)result;
                Scene2 = (byte)(result >> 8);
                Scene3 = (byte)(result >> 16);
                Scene4 = (byte)(result >> 24);
            }, () => Scene1 | (uint)Scene2 << 8 | (uint)Scene3 << 16 | (uint)Scene4 << 24);
            // Time is the whole word with no packing.
            findConfiguration(SwConfigType.Time).SetValue((result) => Time = result, () => Time);
        }

        public Command Target1SelectCommand => new Command(async () =>
        {
            // A tap while either target sheet is open is ignored.
            if (targetSelectSingleTap.TryEnter())
            {
                Target1 = await ManageDeviceConfigureKmMotionSensorViewModel.SelectTargetAsync(Target1);
                targetSelectSingleTap.Leave();
            }
        });

        public Command Target2SelectCommand => new Command(async () =>
        {
            if (targetSelectSingleTap.TryEnter())
            {
                Target2 = await ManageDeviceConfigureKmMotionSensorViewModel.SelectTargetAsync(Target2);
                targetSelectSingleTap.Leave();
            }
        });
    }
}
