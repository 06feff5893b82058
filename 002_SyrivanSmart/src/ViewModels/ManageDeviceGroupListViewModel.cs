/*
 * Lets the user choose which groups of the active zone one device (DbModel) belongs to, then
 * applies that choice to the device, the zone database and, if needed, the device's configuration.
 * OnAppearing builds the group list once and tells the view which rows to select through the two
 * events, so the selection itself lives in the view. ApplyCommand receives the selected rows and
 * works in a fixed order. First it checks the selection. Then, for groupable profiles, it clears
 * the device's groups over the mesh and adds each selected one. Next it rewrites the GroupDevices
 * rows. If the configuration group changed and the user agrees, it pushes that group's stored
 * settings and reboots the group. A busy popup covers the whole run, and applySingleTap keeps
 * overlapping taps out.
 */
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
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceGroupListViewModel : ViewModelBase
    {
        /// <summary>
        /// Configuration group the device belonged to when the screen opened, or Guid.Empty if it
        /// had none; the enforcement prompt appears only when the new configuration group differs
        /// from this one.
        /// </summary>
        private Guid initialConfigurationGroupId = Guid.Empty;
        /// <summary>
        /// Shared by every ApplyCommand instance: the property builds a new Command on each get, so
        /// this gate, not the command object, is what blocks overlapping runs.
        /// </summary>
        private SingleTapEnforcer applySingleTap =
            new SingleTapEnforcer();

        /// <summary>
        /// Makes OnAppearing's setup run once per view model, so coming back to the screen keeps
        /// the groups and selection already shown instead of reloading them.
        /// </summary>
        private bool isInitialized;
        public VerboseObservableCollection<ManageDeviceGroupListItemViewModel> groups;

        /// <summary>
        /// Passed to MeshService.EnsureConnected in both connection steps of ApplyCommand.
        /// </summary>
        public const int ConnectionTimeout = 3000;
        /// <summary>
        /// Number of attempts made for each configuration value; failures in every attempt but the
        /// last are swallowed.
        /// </summary>
        private const int RetryCount = 6;
        /// <summary>
        /// Used in two ways: as the repeat argument of each group request, and as how many
        /// set-and-validate rounds one configuration attempt must pass.
        /// </summary>
        private const int ValidateRepeatCount = 3;
        /// <summary>
        /// The reboot command is sent this many times, with no reply awaited and errors ignored.
        /// </summary>
        private const int RebootRepeatCount = 2;

        /// <summary>
        /// These properties read App on every access, so they always reflect the current zone, mesh
        /// service and context.
        /// </summary>
        private ZdbZone ActiveZone =>
            App.GetActiveZone();

        private MeshService MeshService =>
            App.GetMeshService();

        private ZdbContext DbContext =>
            App.GetDbContext();

        /// <summary>
        /// The view model keeps no selection state: it raises Clear once and then Add once for each
        /// existing membership, and the view applies them.
        /// </summary>
        public event EventHandler<EventArgs> SelectClearRequested;
        public event EventHandler<ManageDeviceGroupListItemViewModel>
            SelectAddRequested;

        public VerboseObservableCollection<ManageDeviceGroupListItemViewModel> Groups
        {
            get =>
                groups;
            set =>
                SetProperty(ref groups, value);
        }

        public ZdbDevice DbModel { get; set; }

        public void OnAppearing()
        {
            if (!isInitialized)
            {
                // Raised before any Add so that the restored selection starts from empty.
                SelectClearRequested?.Invoke(this, new EventArgs());

                // Setup list of groups
                Groups = new VerboseObservableCollection<ManageDeviceGroupListItemViewModel>(
                    DbContext.Groups.Where(x => x.Zone == ActiveZone).ToListAsync().Result
                        .Select(x => new ManageDeviceGroupListItemViewModel(x)));

                // Setup group selection state
                foreach (var deviceGroup in DbContext.GroupDevices.Where(x => x.Device.DeviceId == DbModel.DeviceId))
                {
                    // First throws InvalidOperationException if a membership refers to a group not
                    // in the active zone's list, because only the list is filtered by zone.
                    var groupVm = Groups.Where(x => x.DbModel.GroupId == deviceGroup.GroupId).First();
                    SelectAddRequested?.Invoke(this, groupVm);

                    // If more than one membership is a configuration group, the last one visited
                    // is kept.
                    if (deviceGroup.Group.IsConfigurationGroup)
                    {
                        initialConfigurationGroupId = deviceGroup.GroupId;
                    }
                }

                // Initialize done
                isInitialized = true;
            }
        }

        /// <summary>
        /// Applies the selected groups: device first, then the database, then optionally the
        /// configuration push and reboot. Each early exit must call Leave, or later taps are
        /// ignored; the success path does not call it, as it closes the screen.
        /// </summary>
        public Command<IEnumerable<ManageDeviceGroupListItemViewModel>> ApplyCommand =>
            new Command<IEnumerable<ManageDeviceGroupListItemViewModel>>(
                async groupVms =>
            {
                // TryEnter fails while an earlier run has not yet called Leave, so the tap is
                // dropped.
                if (!applySingleTap.TryEnter())
                {
                    return;
                }

                // Check selected configuration group
                if (groupVms.Count(x => x.DbModel.IsConfigurationGroup) > 1)
                {
                    // Zero or one configuration group is allowed; with two or more, nothing is
                    // sent to the device or the database.
                    await AlertService.DisplayOkAsync(
                        Translator.GetString("AlertTitleInvalidSelection"),
                        Translator.GetString("AlertMessageMoreThanOneConfigurationGroupSelected"));

                    applySingleTap.Leave();
                    return;
                }

                var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                // The popup is shown before the try, so the finally hides it on every path, early
                // returns included.
                await BusyPopupHelper.ShowAsync(busyPopup);

                try
                {
                    // Stays Empty when the profile is not groupable or no configuration group is
                    // selected, and in both cases the enforcement step is skipped.
                    var newConfigurationGroupId = Guid.Empty;

                    // Non-groupable profiles skip all mesh traffic, and only the database
                    // membership is changed.
                    if (ProfileInformationHelper.IsGroupable(DbModel.ProfileId))
                    {
                        // Connect
                        busyPopup.Message = Translator.GetString("StatusMessageConnecting");

                        var meshSession =
                            await MeshService.EnsureConnected(ConnectionTimeout);
                        // A null session means the connection failed, so nothing has been changed
                        // yet.
                        if (meshSession == null)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageConnectionFailed"));

                            applySingleTap.Leave();
                            return;
                        }

                        // Remove all existing groups from device
                        busyPopup.Message = Translator.GetString("StatusMessageUpdatingDeviceGroupMembership");

                        // Clearing with address 0 before adding means the device ends up holding
                        // exactly the selected set, whatever it held before.
                        var requestCommand = new BsGroupConfigRequestCommand(
                                    DbModel.MeshAddress,
                                    BsGroupConfigOperation.Clear,
                                    0);
                        // The process attaches and detaches its own response handler and accepts
                        // only a response whose operation is Clear.
                        var process = new RequestResponseProcess<BsGroupConfigResponseCommand>(
                            meshSession,
                            requestCommand,
                            (session, handler) => session.BsGroupConfigResponseReceived += handler,
                            (session, handler) => session.BsGroupConfigResponseReceived -= handler,
                            response => response.Operation == BsGroupConfigOperation.Clear,
                            ValidateRepeatCount,
                            500);

                        // Any exception from NextAsync, whatever its type, is reported as the
                        // device not responding.
                        var error = 0;
                        try
                        {
                            await process.NextAsync();
                        }
                        catch
                        {
                            error = 1;
                        }

                        switch (error)
                        {
                            case 1:
                                await AlertService.DisplayOkAsync(
                                    Translator.GetString("AlertTitleError"),
                                    Translator.GetString("AlertMessageDeviceNotResponding"));

                                applySingleTap.Leave();
                                return;
                        }

                        // Add each of new groups to device
                        foreach (var groupVm in groupVms)
                        {
                            // One Add is sent per selected group, in the order given. If one fails
                            // mid-loop, the device keeps the groups added so far and the database
                            // is left untouched.
                            requestCommand = new BsGroupConfigRequestCommand(
                                        DbModel.MeshAddress,
                                        BsGroupConfigOperation.Add,
                                        groupVm.DbModel.MeshAddress);
                            process = new RequestResponseProcess<BsGroupConfigResponseCommand>(
                                meshSession,
                                requestCommand,
                                (session, handler) => session.BsGroupConfigResponseReceived += handler,
                                (session, handler) => session.BsGroupConfigResponseReceived -= handler,
                                response => response.Operation == BsGroupConfigOperation.Add,
                                ValidateRepeatCount,
                                500);

                            error = 0;
                            try
                            {
                                await process.NextAsync();
                            }
                            catch
                            {
                                error = 1;
                            }

                            switch (error)
                            {
                                case 1:
                                    await AlertService.DisplayOkAsync(
                                        Translator.GetString("AlertTitleError"),
                                        Translator.GetString("AlertMessageDeviceNotResponding"));

                                    applySingleTap.Leave();
                                    return;
                            }

                            // Because two or more configuration groups were rejected above, at
                            // most one id can be set here.
                            if (groupVm.DbModel.IsConfigurationGroup)
                            {
                                newConfigurationGroupId = groupVm.DbModel.GroupId;
                            }
                        }
                    }

                    // Update group membership
                    busyPopup.Message = Translator.GetString("StatusMessageUpdatingZoneDatabase");

                    // Any exception from either save is captured and then logged to App Center,
                    // and its message is shown in the alert.
                    var exception = default(Exception);
                    try
                    {
                        // Remove existing group memberships
                        if (DbModel.GroupDevices != null)
                        {
                            // Old rows are removed and saved before the new ones are added. If the
                            // second save fails, the old memberships are already gone from the
                            // database.
                            DbContext.GroupDevices.RemoveRange(DbModel.GroupDevices);
                        }

                        // Save all changes
                        await DbContext.SaveChangesAsync();

                        // Reload entity with navigation properties
                        DbContext.Preload();

                        // Add each of new groups
                        foreach (var groupVm in groupVms)
                        {
                            // One join row is added per selected group, so an empty selection
                            // leaves the device with no memberships.
                            var entity = new ZdbGroupDevice
                            {
                                DeviceId = DbModel.DeviceId,
                                GroupId = groupVm.DbModel.GroupId
                            };

                            DbContext.GroupDevices.Add(entity);
                        }

                        // Save all changes
                        await DbContext.SaveChangesAsync();

                        // Reload entity with navigation properties
                        DbContext.Preload();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }

                    // Maps the captured exception to case 1 and success to 0, so only a failure
                    // leads to the alert and return.
                    switch (exception == default(Exception) ? 0 : 1)
                    {
                        case 1:
                            Crashes.TrackError(exception);

                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetFormattedString("AlertMessageGroupMembershipUpdateFailed", exception.Message));

                            applySingleTap.Leave();
                            return;
                    }

                    // Check if configuration group changed
                    if (newConfigurationGroupId != Guid.Empty && newConfigurationGroupId != initialConfigurationGroupId)
                    {
                        // Example: the device started in configuration group A. Choosing A again
                        // or choosing none gives no prompt, and choosing B asks. If the user
                        // answers No, the screen closes with the memberships saved.
                        if (await AlertService.DisplayYesNoAsync(
                            Translator.GetString("AlertTitleConfirmation"),
                            Translator.GetString("AlertMessageConfirmConfigurationEnforcement")))
                        {
                            // Connect
                            busyPopup.Message = Translator.GetString("StatusMessageConnecting");

                            // Connects again here, because the session from the membership step is
                            // scoped to that block.
                            var meshSession =
                                await MeshService.EnsureConnected(ConnectionTimeout);
                            if (meshSession == null)
                            {
                                await AlertService.DisplayOkAsync(
                                    Translator.GetString("AlertTitleError"),
                                    Translator.GetString("AlertMessageConnectionFailed"));

                                applySingleTap.Leave();
                                return;
                            }

                            // Apply currently configured values of new configuration group on to the device
                            var configurationGroup = ActiveZone.Groups.Single(x => x.GroupId == newConfigurationGroupId);
                            // Only settings with a stored value are pushed; the getter below reads
                            // the nullable's Value.
                            var dbConfigurations = configurationGroup.Configurations.Where(x => x.Value != null);

                            foreach (var dbConfiguration in dbConfigurations)
                            {
                                // Each Getter captures its own dbConfiguration, since a foreach
                                // variable is fresh on every iteration.
                                var configuration = DeviceConfigurationHelper.GetDeviceConfigurationFromDbName(dbConfiguration.Name);
                                configuration.Getter = () => dbConfiguration.Value.Value;

                                busyPopup.Message = Translator.GetFormattedString("StatusMessageSettingConfiguration", configuration.Name);

                                var error = 0;
                                try
                                {
                                    // Each attempt sets and validates ValidateRepeatCount times,
                                    // and the first attempt that passes all rounds breaks out.
                                    // With 6 attempts and 3 rounds, that is at most 18
                                    // set-and-validate pairs per setting.
                                    for (var retryCount = 0; retryCount < RetryCount; ++retryCount)
                                    {
                                        try
                                        {
                                            for (var repeatCount = 0; repeatCount < ValidateRepeatCount; ++repeatCount)
                                            {
                                                await DeviceConfigurationHelper.SetConfiguration(
                                                    meshSession,
                                                    configurationGroup.MeshAddress,
                                                    configuration,
                                                    false);

                                                // Values are written to and checked against the
                                                // configuration group's mesh address, not the
                                                // device's own address. A failed check throws, which
                                                // counts as a failed attempt.
                                                if (!await DeviceConfigurationHelper.ValidateConfiguration(
                                                    meshSession,
                                                    configurationGroup.MeshAddress,
                                                    configuration))
                                                {
                                                    throw new Exception("Unexpected response received");
                                                }
                                            }

                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            if (retryCount == RetryCount - 1)
                                            {
                                                // Only the final attempt's exception escapes, so
                                                // that the outer catches can classify it.
                                                throw ex;
                                            }
                                        }
                                    }
                                }
                                catch (TimeoutException)
                                {
                                    // A timeout is reported as the device not responding, and any
                                    // other error as an unexpected response.
                                    error = 1;
                                }
                                catch
                                {
                                    error = 2;
                                }

                                switch (error)
                                {
                                    case 1:
                                        await AlertService.DisplayOkAsync(
                                            Translator.GetString("AlertTitleError"),
                                            Translator.GetString("AlertMessageDeviceNotResponding"));

                                        applySingleTap.Leave();
                                        return;

                                    case 2:
                                        await AlertService.DisplayOkAsync(
                                            Translator.GetString("AlertTitleError"),
                                            Translator.GetString("AlertMessageUnexpectedResponseReceived"));

                                        applySingleTap.Leave();
                                        return;
                                }
                            }

                            // Reboot target group
                            busyPopup.Message = Translator.GetString("StatusMessageRebooting");

                            // The reboot targets the configuration group's address with the
                            // broadcast id. Failures here do not stop the screen from closing.
                            for (var repeatCount = 0; repeatCount < RebootRepeatCount; ++repeatCount)
                            {
                                try
                                {
                                    await meshSession.SendCommandAsync(
                                        new BsControlRequestCommand(
                                            configurationGroup.MeshAddress,
                                            MeshDeviceId.Broadcast,
                                            BsControlOperation.Reboot));
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every exit, including the early returns and any exception that was
                    // not caught.
                    await BusyPopupHelper.HideAsync();
                }

                // Reached only on success or a declined prompt. Every early return calls Leave and
                // skips this line.
                Close();
            });
    }
}
