/*
 * Backs the zone list page. It loads zones from the database into item view models and starts the
 * mesh scan when the page appears, and two seconds later it fills each item's signal strength from
 * scan results. RefreshSignalStrength allows one run at a time through a shared cancellation
 * source, which OnDisappearing cancels. The commands select a zone (save it as default, make it
 * active, then open the control or manage page), delete one after confirmation, or show its
 * information.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ZoneListViewModel : ViewModelBase
    {
        private object refreshCtsLock = new object();
        private CancellationTokenSource refreshCts;
        private SingleTapEnforcer zoneSelectSingleTap = new SingleTapEnforcer();

        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        private VerboseObservableCollection<ZoneListItemViewModel> zones;
        public VerboseObservableCollection<ZoneListItemViewModel> Zones
        {
            get { return zones; }
            set
            {
                SetProperty(ref zones, value);
                // IsEmpty is computed from the collection, so it needs its own change notice
                // whenever Zones is replaced.
                OnPropertyChanged(nameof(IsEmpty));
            }

        }

        /// <summary>
        /// A null collection gives false, not true, because null == 0 is false for int?.
        /// </summary>
        public bool IsEmpty => zones?.Count == 0;

        public void ReloadZones()
        {
            // Waits synchronously on the async query through Result, then wraps each zone,
            // replacing the whole collection rather than updating items.
            Zones = new VerboseObservableCollection<ZoneListItemViewModel>(DbContext.Zones.ToListAsync().Result.Select(x => new ZoneListItemViewModel(x)));
        }

        public async Task OnAppearing()
        {
            try
            {
                // If scanning is refused or cancelled, the list is not loaded and the method
                // returns quietly.
                await MeshService.SetScan(true);
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            catch (TaskCanceledException)
            {
                return;
            }

            ReloadZones();

            try
            {
                // Any failure is ignored here, including the OperationCanceledException thrown
                // when a refresh is already running.
                await RefreshSignalStrength();
            }
            catch
            {
            }
        }

        public void OnDisappearing()
        {
            lock (refreshCtsLock)
            {
                refreshCts?.Cancel();
            }
        }

        public async Task RefreshSignalStrength()
        {
            lock (refreshCtsLock)
            {
                // A run already in progress makes this call throw instead of starting a second
                // delay.
                if (refreshCts != null)
                    throw new OperationCanceledException();
            }

            lock (refreshCtsLock)
            {
                refreshCts = new CancellationTokenSource();
            }

            // Cancelling during the two-second delay throws TaskCanceledException, which skips the
            // RSSI update and ForceRefresh.
            try
            {
                // Delay
                await Task.Delay(2000, refreshCts.Token);

                // Refresh
                foreach (var zone in Zones)
                {
                    var rssi = MeshService.GetScanZoneMaxRssi(zone.DbModel);
                    // The value -1 is shown as -100; any other value, including 0, is kept as it
                    // is.
                    zone.Rssi = rssi != -1 ? rssi : -100;
                }
            }
            finally
            {
                // Cleared in finally so that a cancelled or failed run does not make every later
                // refresh throw.
                lock (refreshCtsLock)
                {
                    refreshCts = null;
                }
            }

            // Reached only when the loop finished without throwing.
            Zones.ForceRefresh();
        }

        public Command<ZoneListItemViewModel> ZoneSelectCommand
        {
            get
            {
                return new Command<ZoneListItemViewModel>(async zoneItem =>
                {
                    // When TryEnter returns false, the tap is ignored.
                    if (!zoneSelectSingleTap.TryEnter())
                        return;

                    // Clears the stored zone manager password before switching zones.
                    App.GetCurrent().ActiveZoneManagerPassword = null;

                    SettingsStorageService.DefaultZone = zoneItem.DbModel.ZoneId;
                    // The default zone is committed to settings before the zone becomes active.
                    await SettingsStorageService.Commit();
                    App.SetActiveZone(zoneItem.DbModel);

                    await Task.Delay(100);

                    // A zone with at least one device opens the control page, and an empty zone
                    // opens the manage page.
                    if (zoneItem.DbModel.Devices.Count() > 0)
                        NavigationService.SetDetailPage(NavigationTarget.ControlPage);
                    else
                        NavigationService.SetDetailPage(NavigationTarget.ManagePage);
                });
            }
        }

        public Command<ZoneListItemViewModel> ZoneDeleteCommand
        {
            get
            {
                return new Command<ZoneListItemViewModel>(async zoneItem =>
                {
                    if (!await AlertService.DisplayYesNoAsync(
                        Translator.GetString("AlertTitleConfirmation"),
                        Translator.GetFormattedString("AlertMessageConfirmZoneDeletion", zoneItem.Name)))
                        return;

                    try
                    {
                        // A failed delete is tracked and shown to the user, and the list is still
                        // reloaded afterwards.
                        DbContext.Remove(zoneItem.DbModel);
                        await DbContext.SaveChangesAsync();
                        DbContext.Preload();
                    }
                    catch (Exception x)
                    {
                        Crashes.TrackError(x);

                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetFormattedString("AlertMessageZoneDeletionFailed", x.Message));
                    }

                    ReloadZones();

                    try
                    {
                        await RefreshSignalStrength();
                    }
                    catch
                    {
                    }

                    // Clear active zone
                    if (App.GetActiveZone() == zoneItem.DbModel)
                        App.SetActiveZone(null);
                });
            }
        }

        public Command<ZoneListItemViewModel> ZoneInformationCommand
        {
            get
            {
                return new Command<ZoneListItemViewModel>(async zoneItem =>
                {
                    await ObjectInformationService.DisplayZoneInformationAsync(zoneItem.DbModel);
                });
            }
        }
    }
}
