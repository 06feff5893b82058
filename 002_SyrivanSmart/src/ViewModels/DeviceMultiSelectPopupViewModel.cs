/*
 * Lets the user pick several devices of the active zone and returns them through Task.
 * ReloadDevices rebuilds the whole list from ActiveZone.Devices, keeping only devices that pass
 * Filter when it is set and that are not in Exclusions. SelectCommand completes the task with the
 * models behind the chosen items and closes the popup, while CancelCommand only cancels the task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class DeviceMultiSelectPopupViewModel : ViewModelBase
    {
        #region Self-Populating Properties
        private ZdbZone ActiveZone => App.GetActiveZone();
        private ZdbContext DbContext => App.GetDbContext();
        #endregion

        #region Properties
        /// <summary>
        /// When this is null, no filter is applied and only Exclusions limits the list.
        /// </summary>
        public Func<ZdbDevice, bool> Filter { get; set; }
        /// <summary>
        /// This must be set, even to an empty sequence, for any device to show. When it is null,
        /// Contains yields null, the negation stays null and ?? false drops the device.
        /// </summary>
        public IEnumerable<ZdbDevice> Exclusions { get; set; }

        VerboseObservableCollection<DeviceMultiSelectPopupItemViewModel> devices;
        public VerboseObservableCollection<DeviceMultiSelectPopupItemViewModel> Devices
        {
            get => devices;
            set => SetProperty(ref devices, value);
        }
        #endregion

        #region Methods
        /// <summary>
        /// A new collection replaces the old one on each call, so changes to Filter or Exclusions
        /// take effect only when this runs again.
        /// </summary>
        public void ReloadDevices()
        {
            if (Filter != null)
            {
                Devices = new VerboseObservableCollection<DeviceMultiSelectPopupItemViewModel>(
                    ActiveZone.Devices
                        .Where(x => Filter(x))
                        .Where(x => !Exclusions?.Contains(x) ?? false)
                        .Select(x => new DeviceMultiSelectPopupItemViewModel(x))
                    );
            }
            else
            {
                Devices = new VerboseObservableCollection<DeviceMultiSelectPopupItemViewModel>(
                    ActiveZone.Devices
                        .Where(x => !Exclusions?.Contains(x) ?? false)
                        .Select(x => new DeviceMultiSelectPopupItemViewModel(x))
                    );
            }
        }

        public void OnAppearing()
        {
            ReloadDevices();
        }
        #endregion

        #region Fields
        /// <summary>
        /// The first of select or cancel decides the result, and any later call is ignored.
        /// </summary>
        TaskCompletionSource<IEnumerable<ZdbDevice>> selectTcs = new TaskCompletionSource<IEnumerable<ZdbDevice>>();
        #endregion

        #region Commands
        /// <summary>
        /// This cancels the task but does not close the popup.
        /// </summary>
        public Command CancelCommand => new Command(() => { selectTcs.TrySetCanceled(); });

        /// <summary>
        /// This class never calls Leave on it, so only the first select gets past TryEnter.
        /// </summary>
        SingleTapEnforcer selectSingleTap = new SingleTapEnforcer();
        public Command<IEnumerable<DeviceMultiSelectPopupItemViewModel>> SelectCommand => new Command<IEnumerable<DeviceMultiSelectPopupItemViewModel>>((items) =>
        {
            // Prevent double event handlings.
            if (!selectSingleTap.TryEnter()) { return; }

            // The result is a deferred projection over the items passed in; it is evaluated when
            // the caller enumerates it.
            selectTcs.TrySetResult(items.Select(x => x.DbModel));
            Close();
        });
        public Task<IEnumerable<ZdbDevice>> Task => selectTcs.Task;
        #endregion
    }
}
