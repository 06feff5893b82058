using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syrivan.BradeFen;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    // AutoConnect Command
    public class ControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Milliseconds the scan runs before results are read; shorter values may miss zones whose
        /// devices advertise slowly.
        /// </summary>
        private const int AutoConnectScanTime = 3000;
        private SingleTapEnforcer autoConnectSingleTap = new SingleTapEnforcer();

        private ZdbZone ActiveZone => App.GetActiveZone();
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// A new Command is built on each property read, but the tap guard is a field, so repeated
        /// taps are still rejected.
        /// </summary>
        public Command AutoConnectCommand => new Command(async () =>
        {
            // Ensures that this does not run when user taps multiple times.
            if (!autoConnectSingleTap.TryEnter())
                return;

            // Show 'Connecting' Indicator
            await BusyPopupHelper.ShowAsync(new BusyPopupViewModel(Translator.GetString("StatusMessageScanning")), true);

            // Every exit below, including the early returns, passes through the finally block,
            // which hides the indicator, resets the session and releases the tap guard.
            try
            {
                // Start Scanning.
                try
                {
                    // Missing permission or a cancelled scan ends the command quietly; the finally
                    // block still runs.
                    await MeshService.SetScan(true);
                }
                catch (UnauthorizedAccessException) { return; }
                catch (TaskCanceledException) { return; }

                // Wait for awhile until finding devices in closed Zone.
                await Task.Delay(AutoConnectScanTime);

                // Get all Zones which are not currently active.
                var availableZones = MeshService.GetScanDevices()
                    .GroupBy(d => d.Advertisement.Name)
                    .OrderByDescending(g => g.Average(d => d.Device.Rssi));

                // Test whether Zone exists in database first.
                var matchingZoneGroup = availableZones.Where(g => DbContext.Zones.SingleOrDefault(z => z.MeshName == g.Key) != null).FirstOrDefault();
                // No advertised mesh name matches a stored zone, so there is nothing to connect
                // to.
                if (matchingZoneGroup == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageAutoConnectZoneNotFound"));
                    return;
                }

                // Single is safe here only because the group was chosen by a SingleOrDefault match
                // on the same name; a duplicate MeshName in the database would throw in the filter
                // above.
                var matchingZone = DbContext.Zones.Single(z => z.MeshName == matchingZoneGroup.Key);
                // Reference comparison: this relies on the context handing back the same tracked
                // instance as the active zone.
                if (matchingZone == ActiveZone)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetFormattedString("AlertMessageAlreadyConnectedToTheNearestZone", matchingZone.Name));
                    return;
                }

                // Show confirm popup.
                if (await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetFormattedString("AlertMessageConfirmAutoConnect", matchingZone.Name)))
                {
                    // After this call ActiveZone returns the new zone, so the finally block
                    // re-binds the mesh session to it.
                    App.SetActiveZone(matchingZone);

                    // Wait for 100ms to refresh the UI.
                    await Task.Delay(100);

                    if (matchingZone.Devices.Count() > 0)
                    {
                        // If devices exist, show 'Control' and 'Manage' Tabs.
                        NavigationService.SetDetailPage(NavigationTarget.ControlPage);
                    }
                    else
                    {
                        // If no devices exist, show only 'Manage' Tab.
                        NavigationService.SetDetailPage(NavigationTarget.ManagePage);
                    }
                };
            }
            finally
            {
                // Hide 'Connecting' Indicator
                await BusyPopupHelper.HideAsync(true);

                // Reset the Mesh session using the current Zone.
                await MeshService.SetPersistentZone(ActiveZone);

                // Must stay last so a second tap cannot start while the previous run is still
                // cleaning up.
                autoConnectSingleTap.Leave();
            }
        });
    }
}
