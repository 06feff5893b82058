/*
 * Backs the settings screen. Most properties read and write SettingsStorageService directly, and
 * OnDisappearing calls its Commit. Only Language raises a change notification.
 * InitializeDatabaseCommand rebuilds the zone database: it asks for confirmation, deletes the
 * database, applies migrations, reports the result and ends the process.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// A new collection is built on every read, so changes made to a returned list are not
        /// kept.
        /// </summary>
        public ObservableCollection<string> Languages
        {
            get
            {
                return new ObservableCollection<string>
                {
                    "(Default)",
                    "Deutsch",
                    "English",
                    "Français",
                    "Italiano",
                    "한국어",
                };
            }
        }

        public string Language
        {
            get => SettingsStorageService.Language;
            set
            {
                SettingsStorageService.Language = value;
				// Raised after the value is stored, so bindings read back the value the service
				// now holds.
				OnPropertyChanged(nameof(Language));
			}
        }

        /// <summary>
        /// This and the following settings pass straight through to SettingsStorageService and
        /// raise no PropertyChanged.
        /// </summary>
        public bool IsAdvancedMode
        {
            get => SettingsStorageService.IsAdvancedMode;
            set => SettingsStorageService.IsAdvancedMode = value;
		}

		public bool IsLoggingEnabled
		{
			get => SettingsStorageService.IsLoggingEnabled;
			set => SettingsStorageService.IsLoggingEnabled = value;
		}

		public bool IsDebugEnabled
        {
            get => SettingsStorageService.IsDebugEnabled;
            set => SettingsStorageService.IsDebugEnabled = value;
		}

		public bool IsProxyConnectionStateValidationEnabled
		{
			get => SettingsStorageService.IsProxyConnectionStateValidationEnabled;
			set => SettingsStorageService.IsProxyConnectionStateValidationEnabled = value;
		}

		public bool IsFastOtaFirmwareUpgradeEnabled
		{
			get => SettingsStorageService.IsFastOtaFirmwareUpgradeEnabled;
			set => SettingsStorageService.IsFastOtaFirmwareUpgradeEnabled = value;
		}

		public bool IsUseBluetooth5IfAvailableEnabled
		{
			get => SettingsStorageService.IsUseBluetooth5IfAvailableEnabled;
			set => SettingsStorageService.IsUseBluetooth5IfAvailableEnabled = value;
		}

		SingleTapEnforcer initializeDatabaseSingleTap = new SingleTapEnforcer();

		public Command InitializeDatabaseCommand
        {
            get
            {
                return new Command(async () =>
                {
					// Every early return below calls Leave. The success path ends the process
					// instead.
					if (!initializeDatabaseSingleTap.TryEnter()) return;

					// Declining releases the guard so the command can be tried again.
					if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleWarning"), Translator.GetString("AlertMessageConfirmZoneDatabaseInitialization")))
                    {
                        initializeDatabaseSingleTap.Leave();
                        return;
                    }

                    var context = App.GetDbContext();
					try
					{
						// EF Core's EnsureDeleted returns false when no database existed. That
						// case is turned into an exception so it takes the same error path as a
						// real failure.
						if (!context.Database.EnsureDeleted()) throw new System.Exception("EnsureDeleted returned false.");
					}
					catch (System.Exception ex)
					{
						// Reports the exception to App Center before the user sees the error.
						Crashes.TrackError(ex);
						await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleZoneDatabase"), Translator.GetFormattedString("AlertMessageZoneDatabaseInitializationFailed", ex.Message));
						initializeDatabaseSingleTap.Leave();
						return;
					}

					try
					{
                        // Runs only after a successful delete, so Migrate creates the database and
                        // applies every migration from empty.
                        context.Database.Migrate();
					}
					catch (System.Exception ex)
					{
						Crashes.TrackError(ex);
						await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleZoneDatabase"), Translator.GetFormattedString("AlertMessageZoneDatabaseInitializationFailed", ex.Message));
						initializeDatabaseSingleTap.Leave();
						return;
					}

					await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleZoneDatabase"), Translator.GetString("AlertMessageZoneDatabaseInitializationCompleted"));

                    // Ends the process with exit code 0 once the completion alert is dismissed;
                    // the guard is never released on this path.
                    System.Environment.Exit(0);
                });
            }
        }

        /// <summary>
        /// async void, so the caller cannot await the commit or observe an exception from it.
        /// </summary>
        public async void OnDisappearing()
        {
			await SettingsStorageService.Commit();
		}
	}
}
