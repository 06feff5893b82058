/*
 * Builds the zone troubleshooting menu and runs the zone-wide reboot. The constructor fills
 * TroubleshootItems with three entries that all share one SingleTapEnforcer instance. The reboot
 * entry works on its own. It asks for confirmation, shows a busy popup, connects through
 * MeshService and sends one broadcast reboot command. The orphaned-device entry does no work
 * itself: it hands a PushType to NavigationPushRequested, which the owning page must set before
 * the item is tapped.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageTroubleshootViewModel : ViewModelBase
    {
        public enum PushType
        {
            RecoverOrphanedDevices,
        }

        /// <summary>
        /// Passed to MeshService.EnsureConnected as its timeout argument when the reboot connects.
        /// </summary>
        const int ConnectionTimeout = 5000;

        /// <summary>
        /// Fetched from App on every access rather than held in a field.
        /// </summary>
        MeshService MeshService => App.GetMeshService();

        public VerboseObservableCollection<ManageTroubleshootItemViewModel> TroubleshootItems { get; } = new VerboseObservableCollection<ManageTroubleshootItemViewModel>();

        /// <summary>
        /// Public delegate set by the page that owns this view model. The recover item invokes it
        /// with PushType.RecoverOrphanedDevices and awaits the returned Task.
        /// </summary>
        public Func<PushType, Task> NavigationPushRequested = null;

        /// <summary>
        /// One instance is passed to every item, so all menu entries share the same tap guard.
        /// </summary>
        SingleTapEnforcer singleTapEnforcer;

        public ManageTroubleshootViewModel()
        {
            singleTapEnforcer = new SingleTapEnforcer();
			TroubleshootItems.Add(new ManageTroubleshootItemViewModel(
				name: Translator.GetString("MenuTroubleshootRebootAllDevicesInZoneName"),
				description: Translator.GetString("MenuTroubleshootRebootAllDevicesInZoneDescription"),
				action: async () => { await RebootAllDevicesInZone(); },
				singleTapEnforcer: singleTapEnforcer
			));
            TroubleshootItems.Add(new ManageTroubleshootItemViewModel(
                name: Translator.GetString("MenuTroubleshootRecoverOrphanedDevicesName"),
                description: Translator.GetString("MenuTroubleshootRecoverOrphanedDevicesDescription"),
				action: async () => { await NavigationPushRequested?.Invoke(PushType.RecoverOrphanedDevices); },
                singleTapEnforcer: singleTapEnforcer
            ));
			TroubleshootItems.Add(new ManageTroubleshootItemViewModel(
				name: Translator.GetString("MenuTroubleshootPerformFactoryResetOnAllDevicesName"),
				description: Translator.GetString("MenuTroubleshootPerformFactoryResetOnAllDevicesDescription"),
				action: async () => { await AlertService.DisplayOkAsync("Not Implemented", "Not Implemented"); },
				singleTapEnforcer: singleTapEnforcer
			));
		}

        async Task RebootAllDevicesInZone()
        {
            // If the user declines, the method returns before the busy popup is shown, so there is
            // nothing to hide.
            if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmZoneReboot"))) return;

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            // The popup is shown before the try so that the finally below always has a shown popup
            // to hide.
            await BusyPopupHelper.ShowAsync(busyPopup);

            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                var session = await MeshService.EnsureConnected(ConnectionTimeout);
                // A null session means EnsureConnected did not produce a connection within
                // ConnectionTimeout. The error is shown and the finally still hides the popup.
                if (session == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                try
                {
                    // One command goes to the broadcast address rather than to each device in
                    // turn.
                    await session.SendCommandAsync(new BsControlRequestCommand(MeshAddress.Broadcast, uint.MaxValue, BsControlOperation.Reboot));
                }
                catch (Exception ex)
                {
                    // Send failures are reported with the exception's message. The return sits
                    // inside the outer try, so the popup is still hidden.
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
                    return;
                }
            }
            finally
            {
                // Runs on every exit: normal completion, the null-session return and the
                // send-failure return.
                await BusyPopupHelper.HideAsync();
            }
        }
    }
}
