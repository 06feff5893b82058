/*
 * Copies a chosen set of configuration values from the device in DbModel to other devices that
 * share its ProfileId, then records the values in the database and reboots the targets.
 * ApplyCommand drives the interaction: it connects, asks whether the target is single devices, a
 * group or all devices, and asks for confirmation. It then hands off to CopyToDevices, which works
 * device by device and waits for each reboot reply. The other path is CopyToGroup, which sends
 * once to a group or broadcast address, checks the result and reboots without waiting for a reply.
 * Both paths save to the shared DbContext, call Preload, and call Close only when they finish
 * without aborting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureCopyViewModel : ViewModelBase
    {
        /// <summary>
        /// ConnectionTimeout is passed to every EnsureConnected call. RetryCount limits both the
        /// reboot request/response attempts and the set-and-validate attempts per configuration in
        /// CopyToGroup.
        /// </summary>
        private const int ConnectionTimeout = 3000;
        private const int RetryCount = 10;
        private const int ValidateRepeatCount = 3;
        private const int RebootRepeatCount = 2;

        /// <summary>
        /// ActiveZone, MeshService and DbContext are read from App on every access rather than
        /// cached, so each use sees whatever App currently returns.
        /// </summary>
        private ZdbZone ActiveZone
        {
            get
            {
                return App.GetActiveZone();
            }
        }

        private MeshService MeshService
        {
            get
            {
                return App.GetMeshService();
            }
        }

        private ZdbContext DbContext
        {
            get
            {
                return App.GetDbContext();
            }
        }

        /// <summary>
        /// DbModel is the source device. Its ProfileId decides which devices count as targets, and
        /// in the device picker it is listed as an exclusion.
        /// </summary>
        public ZdbDevice DbModel { get; set; }

        private List<ManageDeviceConfigureCopyItemViewModel> configurations;
        public List<ManageDeviceConfigureCopyItemViewModel> Configurations
        {
            get
            {
                return configurations;
            }

            set
            {
                SetProperty(ref configurations, value);
            }
        }

        /// <summary>
        /// A new Command is built on each get. Repeated taps are kept out by applySingleTap, whose
        /// Leave must run on every exit path.
        /// </summary>
        public Xamarin.Forms.Command ApplyCommand
        {
            get
            {
                return new Xamarin.Forms.Command(async () =>
                {
                    if (!applySingleTap.TryEnter())
                    {
                        return;
                    }

                    // Deferred query: the Selected flags are read again each time the sequence is
                    // enumerated, both here and inside the copy methods.
                    var selectedConfigurations = Configurations.Where(x => x.Selected).Select(y => y.Model);
                    if (selectedConfigurations.Count() == 0)
                    {
                        // This early exit happens before the try block, so the guard has to be
                        // released by hand; later returns rely on the finally block.
                        applySingleTap.Leave();
                        return;
                    }

                    var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));

                    await BusyPopupHelper.ShowAsync(busyPopup, true);

                    try
                    {
                        busyPopup.Message = Translator.GetString("StatusMessageConnecting");

                        // A null session means the connection failed; the return still runs the
                        // finally block, which hides the popup and releases the guard.
                        if (await MeshService.EnsureConnected(ConnectionTimeout) == null)
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                            return;
                        }

                        // The busy popup is hidden so the action sheet and the selection popups
                        // can be used. Each branch shows it again only after the user confirms.
                        await BusyPopupHelper.HideAsync(true);

                        // Choosing Cancel, or any answer that matches none of the three labels,
                        // falls through every branch, so the command ends with nothing sent.
                        var action = await ActionSheetService.DisplayAsync(Translator.GetString("ActionTitleSelectTarget"), Translator.GetString("ButtonCancel"), null, Translator.GetString("ButtonDevice"), Translator.GetString("ButtonGroup"), Translator.GetString("ButtonAll"));

                        try
                        {
                            if (action == Translator.GetString("ButtonDevice"))
                            {
                                // The picker only offers devices with the source's ProfileId and
                                // leaves out the source itself. The confirmation shows how many
                                // devices were picked.
                                var devices = await SelectPopupHelper.ShowDeviceMultiSelectAsync(new DeviceMultiSelectPopupViewModel
                                {
                                    Filter = (ZdbDevice device) => { return device.ProfileId == DbModel.ProfileId; },
                                    Exclusions = new List<ZdbDevice> { DbModel },
                                }, true);

                                if (await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetFormattedString("AlertMessageConfirmConfigurationCopyToDevice", devices.Count())) == false)
                                {
                                    return;
                                }

                                await BusyPopupHelper.ShowAsync(busyPopup, true);

                                await CopyToDevices(busyPopup, devices, selectedConfigurations);
                            }
                            else if (action == Translator.GetString("ButtonGroup"))
                            {
                                var group = await SelectPopupHelper.ShowGroupSelectAsync(new GroupSelectPopupViewModel(), true);

                                if (await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetFormattedString("AlertMessageConfirmConfigurationCopyToGroup", group.Name)) == false)
                                {
                                    return;
                                }

                                await BusyPopupHelper.ShowAsync(busyPopup, true);

                                // Only group members with the source's ProfileId get database
                                // records. The mesh command still goes to the whole group address.
                                var devices = group.GroupDevices.Select(x => x.Device).Where(x => x.ProfileId == DbModel.ProfileId);

                                await CopyToGroup(busyPopup, group.MeshAddress, devices, selectedConfigurations);
                            }
                            else if (action == Translator.GetString("ButtonAll"))
                            {
                                if (await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleCaution"), Translator.GetString("AlertMessageConfirmConfigurationCopyToAll")) == true)
                                {
                                    await BusyPopupHelper.ShowAsync(busyPopup, true);

                                    // The "All" path writes to every device with a matching
                                    // profile in the active zone and sends to
                                    // MeshAddress.Broadcast.
                                    var devices = ActiveZone.Devices.Where(x => x.ProfileId == DbModel.ProfileId);

                                    await CopyToGroup(busyPopup, MeshAddress.Broadcast, devices, selectedConfigurations);
                                }
                            }
                        }
                        catch (TaskCanceledException)
                        {
                        }
                    }
                    catch
                    {
                        // Any other exception that escapes, including one thrown while showing a
                        // popup, is reported as the device not responding.
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    }
                    finally
                    {
                        await BusyPopupHelper.HideAsync(true);

                        applySingleTap.Leave();
                    }
                });
            }
        }

        /// <summary>
        /// Each device is handled in turn with its own try block. A failure on one device asks the
        /// user whether to carry on, and answering no returns without the success alert or Close.
        /// </summary>
        private async Task CopyToDevices(BusyPopupViewModel busyPopup, IEnumerable<ZdbDevice> devices, IEnumerable<DeviceConfiguration> configurations)
        {
            foreach (var device in devices)
            {
                // The session is re-checked for each device, so a dropped connection can recover
                // between devices. A null session is turned into an exception, which leads to the
                // continue prompt.
                busyPopup.Message = Translator.GetFormattedString("StatusMessageCopyingDeviceConfigurationsTo", device.Name);

                try
                {
                    var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);

                    if (meshSession == null)
                    {
                        throw new TimeoutException();
                    }

                    try
                    {
                        foreach (var configuration in configurations)
                        {
                            // The source gives no way to verify here: each configuration is sent
                            // with SetConfiguration, passing true as its last argument. If it
                            // throws, the remaining configurations are skipped and the device
                            // counts as failed.
                            await DeviceConfigurationHelper.SetConfiguration(meshSession, device.MeshAddress, configuration, true);

                            try
                            {
                                // Entries with a null DbName are sent to the device but not
                                // stored. Otherwise the existing row for this device and name is
                                // updated, or a new one is added if none exists.
                                if (configuration.DbName != null)
                                {
                                    var savedConfigurations = DbContext.DeviceConfigurations.Where(x => (x.DeviceId == device.DeviceId) && (x.Name == configuration.DbName));

                                    if (savedConfigurations.Count() == 0)
                                    {
                                        var newConfiguration = new ZdbDeviceConfiguration { DeviceId = device.DeviceId, Name = configuration.DbName, Value = configuration.Value };
                                        await DbContext.DeviceConfigurations.AddAsync(newConfiguration);
                                    }
                                    else
                                    {
                                        var savedConfiguration = savedConfigurations.First();
                                        savedConfiguration.Value = configuration.Value;
                                        DbContext.DeviceConfigurations.Update(savedConfiguration);
                                    }
                                }
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                    finally
                    {
                        // This runs even when a send failed, so values already recorded for
                        // earlier configurations are saved. Preload comes after the save.
                        await DbContext.SaveChangesAsync();
                        DbContext.Preload();
                    }

                    // The reset waits for a BsControl response with this device's id and the Reboot
                    // operation, retrying up to RetryCount (10) times, with 500 as the last
                    // argument.
                    var rebootProcess = new RequestResponseProcess<BsControlResponseCommand>(meshSession,
                        new BsControlRequestCommand(device.MeshAddress, device.DeviceId, BsControlOperation.Reboot),
                        (session, handler) => session.BsControlResponseReceived += handler,
                        (session, handler) => session.BsControlResponseReceived -= handler,
                        response => (response.DeviceId == device.DeviceId) && (response.Operation == BsControlOperation.Reboot), RetryCount, 500);

                    // The reboot is sent only after the configuration loop and the save. If no
                    // matching reply arrives, the exception goes to the per-device continue
                    // prompt.
                    await rebootProcess.NextAsync();
                }
                catch
                {
                    if (await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceConfigurationCopyFailedConfirmContinue", device.Name)) == false)
                    {
                        return;
                    }
                }
            }

            // The success alert is shown even if some devices failed and the user chose to
            // continue.
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"), Translator.GetString("AlertMessageDeviceConfigurationCopyCompletedSuccessfully"));

            Close();
        }

        /// <summary>
        /// The whole group is handled in one try block. A TimeoutException, which is also what a
        /// null session becomes, shows the not-responding alert. Any other exception shows the
        /// unexpected-response alert. Both return without Close.
        /// </summary>
        private async Task CopyToGroup(BusyPopupViewModel busyPopup, ushort groupAddress, IEnumerable<ZdbDevice> devices, IEnumerable<DeviceConfiguration> configurations)
        {
            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");

                var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);

                if (meshSession == null)
                {
                    throw new TimeoutException();
                }

                try
                {
                    foreach (var configuration in configurations)
                    {
                        busyPopup.Message = Translator.GetFormattedString("StatusMessageSettingConfiguration", configuration.Name);

                        // Outer loop, up to RetryCount (10) attempts. Each attempt sends and
                        // validates ValidateRepeatCount (3) times, and one failed validation
                        // restarts the attempt from its first send. For example, if the second
                        // validation fails in attempt 1, attempt 2 starts again at send 0. At most
                        // 30 sends happen per configuration.
                        for (var set = 0; set < RetryCount; set++)
                        {
                            try
                            {
                                for (var send = 0; send < ValidateRepeatCount; send++)
                                {
                                    await DeviceConfigurationHelper.SetConfiguration(meshSession, groupAddress, configuration, false);

                                    if (await DeviceConfigurationHelper.ValidateConfiguration(meshSession, groupAddress, configuration) == false)
                                    {
                                        throw new Exception("Unexpected response received");
                                    }
                                }

                                // Reached only after three validations in a row succeed, so the
                                // remaining retries are skipped.
                                break;
                            }
                            catch (Exception exception)
                            {
                                // Errors are swallowed until the last attempt, whose exception is
                                // rethrown and aborts all later configurations.
                                if (set + 1 == RetryCount)
                                {
                                    throw exception;
                                }
                            }
                        }

                        // Records are written only after the group has accepted this
                        // configuration, for each same-profile device passed in. Per-device
                        // database errors are ignored, as in CopyToDevices.
                        if (configuration.DbName != null)
                        {
                            foreach (var device in devices)
                            {
                                try
                                {
                                    var savedConfigurations = DbContext.DeviceConfigurations.Where(x => (x.DeviceId == device.DeviceId) && (x.Name == configuration.DbName));

                                    if (savedConfigurations.Count() == 0)
                                    {
                                        var 
                                            newConfiguration = new ZdbDeviceConfiguration { DeviceId = device.DeviceId, Name = configuration.DbName, Value = configuration.Value };
                                        await DbContext.DeviceConfigurations.AddAsync(newConfiguration);
                                    }
                                    else
                                    {
                                        var savedConfiguration = savedConfigurations.First();
                                        savedConfiguration.Value = configuration.Value;
                                        DbContext.DeviceConfigurations.Update(savedConfiguration);
                                    }
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Runs even after an aborting exception, so configurations that finished
                    // before the failure stay saved.
                    await DbContext.SaveChangesAsync();

                    DbContext.Preload();
                }

                busyPopup.Message = Translator.GetString("StatusMessageRebooting");

                // The reboot is sent RebootRepeatCount (2) times to the group address with
                // uint.MaxValue as the device id. No reply is awaited, so only a send failure can
                // stop this step.
                for (var send = 0; send < RebootRepeatCount; send++)
                {
                    await meshSession.SendCommandAsync(new BsControlRequestCommand(groupAddress, uint.MaxValue, BsControlOperation.Reboot));
                }
            }
            catch (TimeoutException)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                return;
            }
            catch
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageUnexpectedResponseReceived"));
                return;
            }

            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"), Translator.GetString("AlertMessageConfigurationCopyCompletedSuccessfully"));

            Close();
        }

        /// <summary>
        /// Shared by all Command instances returned from ApplyCommand, so only one apply run can be
        /// in progress at a time.
        /// </summary>
        SingleTapEnforcer applySingleTap = new SingleTapEnforcer();
    }
}
