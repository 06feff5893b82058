/*
 * Drives a device configuration screen built from one sub view model per capability of the device.
 * OnAppearing reads the profile flags for DbModel.ProfileId, creates a sub view model for each
 * supported capability, and raises ConfigurationViewAddRequested for each one. It then loads the
 * base or switch configuration over a mesh session at once; the other sub view models load only
 * through later LoadConfigurationViewModel calls. Apply validates the loaded sub view models,
 * saves the modified ones and asks the device to reboot. Copy loads whatever is still unloaded and
 * passes the collected configurations out through ShowCopyPageRequested.
 */
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Plugin.BLE.Abstractions;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureViewModel : ViewModelBase
    {
        /// <summary>
        /// Passed to MeshService.EnsureConnected by the load, apply and copy paths alike.
        /// </summary>
        private const int ConnectionTimeout = 3000;
        /// <summary>
        /// Passed to the reboot request/response process together with the value 500.
        /// </summary>
        private const int RetryCount = 10;

        private ZdbZone ActiveZone => App.GetActiveZone();
        /// <summary>
        /// Expression-bodied, so App is asked again on every access and nothing is cached here.
        /// </summary>
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// Must be set before OnAppearing: its ProfileId picks the sub view models, and its
        /// MeshAddress and DeviceId address the reboot request.
        /// </summary>
        public ZdbDevice DbModel { get; set; }
        /// <summary>
        /// Filled in flag-check order by OnAppearing; all three commands walk it in that same
        /// order.
        /// </summary>
        public List<IManageDeviceConfigureTypeViewModel> ConfigurationViewModels { get; set; }

        public event EventHandler<ConfigurationViewAddRequestedEventArgs> ConfigurationViewAddRequested;
        public event EventHandler<ManageDeviceConfigureCopyViewModel> ShowCopyPageRequested;

        /// <summary>
        /// Set only at the end of OnAppearing, so an unsupported profile leaves it false.
        /// </summary>
        public bool IsInitialized { get; private set; }

        public async Task OnAppearing()
        {
            // Returning to the page must not rebuild the list or raise the add event a second time
            // for the same views.
            if (IsInitialized) return;

            ConfigurationViewModels = new List<IManageDeviceConfigureTypeViewModel>();

            var profileInformation = ProfileInformationHelper.Get(DbModel.ProfileId);
            if (profileInformation == null)
            {
                // Unknown profile: the error is shown and the page closes before any sub view
                // model is created.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageUnsupportedDeviceType", DbModel.ProfileId));
                Close();
                return;
            }
            
            // Holds the one sub view model loaded eagerly. The switch check comes later, so a
            // profile with both controllable KmBase and KmSwitch loads the switch view model first
            // and leaves the base one for later. A KmBase profile that is not controllable gets no
            // base view model.
            IManageDeviceConfigureTypeViewModel viewModelToLoad = null;

            if (profileInformation.KmBase && profileInformation.IsControllable)
            {
                viewModelToLoad = new ManageDeviceConfigureKmBaseViewModel(DbModel);
                AddConfigurationViewModel(viewModelToLoad);
            }

            if (profileInformation.KmLight)
            {
                AddConfigurationViewModel(new ManageDeviceConfigureKmLightViewModel(DbModel));
            }

            if (profileInformation.KmLightInterface)
            {
                AddConfigurationViewModel(new ManageDeviceConfigureKmLightInterfaceViewModel(DbModel));
            }

            if (profileInformation.KmDaliLightInterface)
            {
                AddConfigurationViewModel(new ManageDeviceConfigureKmDaliLightInterfaceViewModel(DbModel));
            }

            if (profileInformation.KmSwitch)
            {
                viewModelToLoad = new ManageDeviceConfigureKmSwitchViewModel(DbModel);
                AddConfigurationViewModel(viewModelToLoad);
            }

            if (profileInformation.KmMotionSensor)
            {
                AddConfigurationViewModel(new ManageDeviceConfigureKmMotionSensorViewModel(DbModel));
            }

            if (profileInformation.KmLuminanceSensor)
            {
                AddConfigurationViewModel(new ManageDeviceConfigureKmLuminanceSensorViewModel(DbModel));
            }

            // A profile with neither base nor switch, such as a pure motion sensor, loads nothing
            // until something requests it.
            if (viewModelToLoad != null)
            {
                await LoadConfigurationViewModel(viewModelToLoad, false);
            }

            IsInitialized = true;
        }

        /// <summary>
        /// The view model is added to the list before the event is raised, so handlers already find
        /// it in ConfigurationViewModels.
        /// </summary>
        private void AddConfigurationViewModel(IManageDeviceConfigureTypeViewModel viewModel)
        {
            ConfigurationViewModels.Add(viewModel);
            ConfigurationViewAddRequested?.Invoke(this, new ConfigurationViewAddRequestedEventArgs(viewModel));
        }

        /// <summary>
        /// Connects, warns about low-power devices and queries the device through
        /// viewModel.LoadConfiguration. An already loaded view model is skipped unless reload is
        /// true. A connection failure or any exception shows an alert and closes the page. The busy
        /// popup is hidden in finally on every path, including those early returns.
        /// </summary>
        public async Task LoadConfigurationViewModel(IManageDeviceConfigureTypeViewModel viewModel, bool reload)
        {
            if (viewModel.IsLoaded && !reload)
            {
                return;
            }

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup, true);
            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    Close();
                    return;
                }

                // The alert is awaited, so for low-power profiles the query starts only after the
                // user has dismissed the wake-up prompt.
                if (ProfileInformationHelper.IsLowPower(DbModel.ProfileId))
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageWakeUpDevice"));
                }

                busyPopup.Message = Translator.GetString("StatusMessageQuerying");
                await viewModel.LoadConfiguration(meshSession);
            }
            catch (Exception ex)
            {
                // A timeout gets the message that mentions firmware; every other exception gets
                // the generic not-responding message.
                if (ex is TimeoutException)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotRespondingWithFirmwareRecommendation"));
                }
                else
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                }
                Close();
                return;
            }
            finally
            {
                await BusyPopupHelper.HideAsync(true);
            }
        }

        /// <summary>
        /// Each command has its own enforcer, so an undo can still run while an apply is in
        /// progress.
        /// </summary>
        private SingleTapEnforcer undoSingleTap = new SingleTapEnforcer();

        public Command UndoCommand
        {
            // A new Command is built on every get, but the guard still holds because the enforcer
            // lives in a field.
            get => new Command(async () =>
            {
                if (!undoSingleTap.TryEnter()) return;
                try
                {
                    if (await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmUndoAllModifications")))
                    {
                        foreach (var configurationViewModel in ConfigurationViewModels)
                        {
                            // Unloaded sub view models have nothing on screen to undo, so they are
                            // skipped.
                            if (configurationViewModel.IsLoaded)
                            {
                                configurationViewModel.UndoAllModifications();
                            }
                        }
                    }
                }
                finally
                {
                    undoSingleTap.Leave();
                }
            });
        }

        private SingleTapEnforcer applySingleTap = new SingleTapEnforcer();

        public Command ApplyCommand
        {
            get => new Command(async () =>
            {
                // Validation runs before any connection is made. The first loaded view model that
                // fails releases the guard and stops the apply, and the page stays open.
                if (!applySingleTap.TryEnter()) return;

                foreach (var configurationViewModel in ConfigurationViewModels)
                {
                    if (configurationViewModel.IsLoaded)
                    {
                        if (!(await configurationViewModel.ValidateConfiguration()))
                        {
                            applySingleTap.Leave();
                            return;
                        }
                    }
                }

                var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                await BusyPopupHelper.ShowAsync(busyPopup, true);
                try
                {
                    busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                    var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                    // Returning inside try still runs finally, which hides the popup and releases
                    // the guard; the page stays open because Close is never reached.
                    if (meshSession == null)
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                        return;
                    }

                    if (ProfileInformationHelper.IsLowPower(DbModel.ProfileId))
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageWakeUpDevice"));
                    }

                    busyPopup.Message = Translator.GetString("StatusMessageApplying");

                    // Only loaded and modified view models are saved. If none is modified, no
                    // reboot is sent, but the page still closes.
                    bool hasModifiedConfigurations = false;
                    foreach (var configurationViewModel in ConfigurationViewModels)
                    {
                        if (configurationViewModel.IsLoaded && configurationViewModel.IsModified)
                        {
                            await configurationViewModel.SaveConfiguration(meshSession);
                            hasModifiedConfigurations = true;
                        }
                    }

                    if (hasModifiedConfigurations)
                    {
                        busyPopup.Message = Translator.GetString("StatusMessageRebooting");
                        // Sends a reboot control request addressed by the device's mesh address
                        // and ID, subscribes to BsControlResponseReceived for the duration, and
                        // accepts only a response whose Operation is Reboot.
                        await new RequestResponseProcess<BsControlResponseCommand>(
                            meshSession,
                            new BsControlRequestCommand(
                                DbModel.MeshAddress,
                                DbModel.DeviceId,
                                BsControlOperation.Reboot),
                            (session, handler) => session.BsControlResponseReceived += handler,
                            (session, handler) => session.BsControlResponseReceived -= handler,
                            (response) => response.Operation == BsControlOperation.Reboot,
                            RetryCount,
                            500)
                        .NextAsync();
                    }
                }
                catch
                {
                    // Any failure while saving or rebooting shows the generic alert and returns
                    // before Close, so the page stays open.
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    return;
                }
                finally
                {
                    await BusyPopupHelper.HideAsync(true);
                    applySingleTap.Leave();
                }

                // Reached only when the try completed, after finally has already hidden the popup
                // and released the guard.
                Close();
            });
        }

        private SingleTapEnforcer copySingleTap = new SingleTapEnforcer();

        public Command CopyCommand
        {
            get => new Command(async () =>
            {
                if (!copySingleTap.TryEnter()) return;
                var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                await BusyPopupHelper.ShowAsync(busyPopup, true);
                try
                {
                    busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                    var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                    if (meshSession == null)
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                        return;
                    }

                    if (ProfileInformationHelper.IsLowPower(DbModel.ProfileId))
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageWakeUpDevice"));
                    }

                    busyPopup.Message = Translator.GetString("StatusMessageQuerying");
                    // Every sub view model must be loaded before GetConfigurations is called, so
                    // the ones not opened yet are queried here.
                    foreach (var configurationViewModel in ConfigurationViewModels)
                    {
                        if (!configurationViewModel.IsLoaded)
                        {
                            await configurationViewModel.LoadConfiguration(meshSession);
                        }
                    }
                }
                catch
                {
                    // On failure no copy page is requested; the alert is shown and finally
                    // releases the guard.
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    return;
                }
                finally
                {
                    await BusyPopupHelper.HideAsync(true);
                    copySingleTap.Leave();
                }

                // Flattens all sub view models into one item list, keeping list order and then
                // each view model's own configuration order.
                var configurations = new List<ManageDeviceConfigureCopyItemViewModel>();
                foreach (var configurationViewModel in ConfigurationViewModels)
                {
                    foreach (var configuration in configurationViewModel.GetConfigurations())
                    {
                        var viewModel = new ManageDeviceConfigureCopyItemViewModel(configuration);
                        configurations.Add(viewModel);
                    }
                }
                // Carries the same DbModel so the copy page knows which device the configurations
                // came from.
                var copyViewModel = new ManageDeviceConfigureCopyViewModel
                {
                    DbModel = DbModel,
                    Configurations = configurations
                };

                ShowCopyPageRequested?.Invoke(this, copyViewModel);
                copySingleTap.Leave();
            });
        }
    }

    /// <summary>
    /// Event data for ConfigurationViewAddRequested, holding the sub view model that was just
    /// appended.
    /// </summary>
    public class ConfigurationViewAddRequestedEventArgs : EventArgs
    {
        public IManageDeviceConfigureTypeViewModel ViewModel { get; set; }

        public ConfigurationViewAddRequestedEventArgs(IManageDeviceConfigureTypeViewModel viewModel) {
            ViewModel = viewModel;
        }
    }
}
