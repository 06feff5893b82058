/*
 * Lets the user choose one firmware type for a device and hands the choice back to whoever awaits
 * Task. OnAppearing shows a busy popup, asks DeviceService for the firmware list of the device's
 * DeviceId and turns each entry into an item view model. If that fails, it shows an error, cancels
 * the task and closes the view. A tap completes the task with the tapped item and closes the view,
 * while Cancel only cancels the task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syrivan.Cloud.Api.Models;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class DeviceFirmwareTypeSelectViewModel : ViewModelBase
    {
        #region Self-Populating Properties
        private ZdbZone ActiveZone => App.GetActiveZone();
        private ZdbContext DbContext => App.GetDbContext();
        #endregion

        #region Properties
        public ZdbDevice DbModel { get; }

        VerboseObservableCollection<DeviceFirmwareTypeSelectItemViewModel> firmwares;
        public VerboseObservableCollection<DeviceFirmwareTypeSelectItemViewModel> Firmwares
        {
            get => firmwares;
            set => SetProperty(ref firmwares, value);
        }

        /// <summary>
        /// The first TrySetResult or TrySetCanceled call decides the outcome, and any later call on
        /// this source changes nothing.
        /// </summary>
        TaskCompletionSource<DeviceFirmwareTypeSelectItemViewModel> selectTcs = new TaskCompletionSource<DeviceFirmwareTypeSelectItemViewModel>();
        #endregion

        #region Fields
        /// <summary>
        /// This class never calls Leave on it, so only the first tap gets past TryEnter.
        /// </summary>
        SingleTapEnforcer selectSingleTap = new SingleTapEnforcer();
        #endregion

        #region Constructors
        public DeviceFirmwareTypeSelectViewModel(ZdbDevice device)
        {
            DbModel = device;
        }
        #endregion

        #region Methods
        public async Task OnAppearing()
        {
            await BusyPopupHelper.ShowAsync(new BusyPopupViewModel(Translator.GetString("StatusMessageQuerying")), true);
            // Any exception from the query or from building the list lands in the catch, so a
            // failed query leaves Firmwares unset.
            try
            {
                var firmwareList = await DeviceService.QueryFirmwareList(DbModel.DeviceId);
                Firmwares = new VerboseObservableCollection<DeviceFirmwareTypeSelectItemViewModel>(
                    firmwareList.Select(f => new DeviceFirmwareTypeSelectItemViewModel(f.ManufacturerId, f.ProductId, f.ProfileId))
                    );
            }
            catch
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageUnableToRetrieveSupportedFirmwareTypes"));
                // Canceling makes an awaiting caller see a canceled task rather than wait forever
                // on a view that is about to close.
                selectTcs.TrySetCanceled();
                Close();
            }
            finally
            {
                // This runs on success and on failure; on failure it runs after Close has already
                // been called.
                await BusyPopupHelper.HideAsync(true);
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// This completes the task as canceled but does not close the view itself.
        /// </summary>
        public Command CancelCommand => new Command(() => { selectTcs.TrySetCanceled(); });

        public Command<DeviceFirmwareTypeSelectItemViewModel> TapCommand => new Command<DeviceFirmwareTypeSelectItemViewModel>((item) =>
        {
            if (!selectSingleTap.TryEnter()) { return; }
            selectTcs.TrySetResult(item);
            Close();
        });

        /// <summary>
        /// Callers await this to get the tapped item; it ends canceled after Cancel or a failed
        /// query.
        /// </summary>
        public Task<DeviceFirmwareTypeSelectItemViewModel> Task => selectTcs.Task;
        #endregion
    }
}
