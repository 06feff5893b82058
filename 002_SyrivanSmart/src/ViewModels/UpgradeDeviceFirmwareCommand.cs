/*
 * Runs an over-the-air firmware upgrade for one mesh device as a bindable command. Execute
 * connects through MeshService, may first wake a low-power device and ask it for fast mode,
 * queries an OTA nonce, downloads an encrypted or plain image and streams it with
 * OtaUpgradeProcess. It then waits for the reboot; when the target profile is not low-power it
 * reconnects and checks the reported identity and version against the target before writing them
 * to the zone database. Status and progress go to the shared ManageFirmwareUpgradeViewModel, whose
 * AbortCts cancels the run, and SingleTapEnforcer stops a second tap from starting a parallel run.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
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
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;

namespace Syrivan.Smart.ViewModels
{
    public class UpgradeDeviceFirmwareCommand : ICommand
    {
        private const int RetryCount = 3; // 재시도 횟수 (최대 시도 횟수는 + 1)
        private const int ConnectionTimeout = 5 * 1000; // 연결 시도 시간 (ms)
        private const int ConnectGracePeriod = 10 * 1000; // 연결 유예 시간 (ms)
        private const int ResponseTimeout = 500; // 응답 대기 시간
        private const int PostUpgradeConnectionTimeout = 30 * 1000; // 펌웨어 업그레이드 직후 연결 시도 시간 (ms)

        /// <summary>
        /// Gate shared with other commands; Execute returns at once if TryEnter fails, and the exit
        /// paths call Leave so later taps can run again.
        /// </summary>
        private SingleTapEnforcer singleTap;

        public event EventHandler CanExecuteChanged;

        private ManageFirmwareUpgradeViewModel ViewModel { get; set; }
        /// <summary>
        /// These three resolve through App on every access instead of being cached, so each use
        /// sees whatever App returns at that moment.
        /// </summary>
        private ZdbZone ActiveZone => App.GetActiveZone();
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// The setter raises CanExecuteChanged so bound controls re-query CanExecute, which ignores
        /// its parameter and returns this flag.
        /// </summary>
        private bool IsEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                CanExecuteChanged?.Invoke(this, new EventArgs());
            }
        }
        private bool isEnabled = true;

        public UpgradeDeviceFirmwareCommand(ManageFirmwareUpgradeViewModel viewModel, SingleTapEnforcer singleTap)
        {
            this.ViewModel = viewModel;
            this.singleTap = singleTap;
        }

        public bool CanExecute(object parameter) => isEnabled;

        /// <summary>
        /// Being async void, the rethrow in the last catch is not returned to any awaiter; it
        /// surfaces on the caller's synchronization context.
        /// </summary>
        public async void Execute(object parameter)
        {
            if (!singleTap.TryEnter())
                return;

            IsEnabled = false;

            Exception exception = default;

            try
            {
                // A fresh source for each run; its token is passed to connecting, downloading, the
                // OTA transfer and the reboot wait, so cancelling it ends in the
                // TaskCanceledException handler, which leaves without an alert.
                ViewModel.AbortCts = new CancellationTokenSource();
                // Switched off for the whole run and switched back on in the finally block, which
                // runs on every exit including the early returns.
                MeshService.ProxyConnectionStateValidationEnabled = false;

                // A low-power device must be woken by the user before the connection attempt
                // below, so the alert is awaited first.
                if (ProfileInformationHelper.IsLowPower(ViewModel.DbModel.ProfileId))
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageWakeUpDevice"));
                }
                else
                {
                    // Nothing to Do
                }
                ViewModel.Message = Translator.GetString("StatusMessageConnecting");

                // The device is pinned as the persistent target, then EnsureConnected waits up to
                // ConnectionTimeout (5 s); a null session means no connection, and the run stops.
                await MeshService.SetPersistentDevice(ActiveZone, ViewModel.DbModel.DeviceId);
                MeshSession session = await MeshService.EnsureConnected(ConnectionTimeout, ViewModel.AbortCts.Token);
                if (session is null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    singleTap.Leave();
                    return;
                }
                try
                {
                    // Asks a low-power device to set CurrentFastMode with the value 30 * 1000,
                    // trying up to RetryCount + 1 times with ResponseTimeout (500 ms) per reply;
                    // any failure is swallowed and the upgrade carries on.
                    if (ProfileInformationHelper.IsLowPower(ViewModel.DbModel.ProfileId))
                    {
                        _ = await new RequestResponseProcess<BsPropertySetResponseCommand>(session,
                                                                                           new BsPropertySetRequestCommand(ViewModel.DbModel.MeshAddress, BsPropertyType.CurrentFastMode, 30 * 1000),
                                                                                           (session, handler) => session.BsPropertySetResponseReceived += handler,
                                                                                           (session, handler) => session.BsPropertySetResponseReceived -= handler,
                                                                                           response => response.PropertyType == BsPropertyType.CurrentFastMode,
                                                                                           RetryCount,
                                                                                           ResponseTimeout).NextAsync();
                    }
                    else
                    {
                        // Nothing to Do
                    }
                }
                catch
                {
                    // Nothing to Do
                }
                // Fixed ten-second countdown, showing 10 down to 1 at one-second steps; these
                // delays take no token, so cancelling cannot interrupt them.
                for (int retry = 10; retry > 0; retry--)
                {
                    ViewModel.Message = Translator.GetFormattedString("StatusMessageNegotiatingWithCount", retry);
                    await Task.Delay(1000);
                }
                // The user's fast-OTA setting is applied to the connection before any image block
                // is sent.
                session.Connection.OtaFastMode = SettingsStorageService.IsFastOtaFirmwareUpgradeEnabled;
                uint? nonce = default;
                ViewModel.Message = Translator.GetString("StatusMessageQueryingDeviceProperty");
                // The response filter requires both this device id and the FirmwareOtaNonce
                // property type, so replies from other devices or for other properties are
                // ignored.
                RequestResponseProcess<BsPropertyQueryResponseCommand> propertyQueryProcess = new RequestResponseProcess<BsPropertyQueryResponseCommand>(session,
                                                                                                      new BsPropertyQueryRequestCommand(ViewModel.DbModel.MeshAddress, ViewModel.DbModel.DeviceId, BsPropertyType.FirmwareOtaNonce),
                                                                                                      (session, handler) => session.BsPropertyQueryResponseReceived += handler,
                                                                                                      (session, handler) => session.BsPropertyQueryResponseReceived -= handler,
                                                                                                      response => response.DeviceId == ViewModel.DbModel.DeviceId && response.PropertyType == BsPropertyType.FirmwareOtaNonce,
                                                                                                      RetryCount,
                                                                                                      ResponseTimeout);
                try
                {
                    // If the query fails, nonce stays null, which selects the plain image
                    // download below.
                    await propertyQueryProcess.NextAsync();
                    nonce = propertyQueryProcess.ResponseCommand.PropertyValue;
                }
                catch
                {
                    // Nothing to Do
                }
                ViewModel.Message = Translator.GetString("StatusMessageDownloading");
                // Here and below retryCount is only a failure flag: 0 means success, 1 means the
                // step failed.
                int retryCount = 0;
                byte[] imageBytes = null;
                try
                {
                    // The encrypted image is requested for this device and its OTA nonce. If the
                    // nonce query failed, the nonce stays null and the plain image is downloaded
                    // instead.
                    if (nonce is not null)
                    {
                        imageBytes = await FirmwareService.DownloadEncryptedImageAsync(ViewModel.TargetManufacturerId,
                                                                                       ViewModel.TargetProductId,
                                                                                       ViewModel.TargetProfileId,
                                                                                       ViewModel.TargetVersion,
                                                                                       ViewModel.DbModel.DeviceId,
                                                                                       nonce.Value,
                                                                                       ViewModel.AbortCts.Token);
                    }
                    else
                    {
                        imageBytes = await FirmwareService.DownloadImageAsync(ViewModel.TargetManufacturerId,
                                                                              ViewModel.TargetProductId,
                                                                              ViewModel.TargetProfileId,
                                                                              ViewModel.TargetVersion,
                                                                              ViewModel.AbortCts.Token);
                    }
                }
                catch (TaskCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The exception is kept so it can be reported to App Center and the run ends
                    // after the alert.
                    retryCount = 1;
                    exception = ex;
                }
                if (retryCount == 1)
                {
                    Crashes.TrackError(exception);
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageFirmwareImageDownloadFailed"));
                    singleTap.Leave();
                    return;
                }
                else
                {
                    // Nothing to Do
                }

                // Cleared so the download error does not carry into later steps.
                exception = null;
                // Scanning is stopped before the transfer begins.
                await MeshService.AbortScan();
                ViewModel.Message = Translator.GetString("StatusMessageUpgrading");
                OtaUpgradeProcess otaProcess = new OtaUpgradeProcess(session, imageBytes);
                retryCount = 0;
                try
                {
                    while (await otaProcess.NextAsync(ViewModel.AbortCts.Token))
                    {
                        // Maps block progress onto 0 to 85 percent; for example block index 49 of
                        // 200 gives 50 / 200 * 85 = 21.25, and the last block (index 199) gives
                        // exactly 85, with Math.Min capping the value there.
                        ViewModel.Progress = Math.Min((otaProcess.BlockIndex + 1d) / otaProcess.BlockCount * 85d, 85d);
                    }
                }
                catch (TaskCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Any non-cancel failure of the transfer ends the run with an alert; unlike
                    // the download failure, it is not sent to Crashes.
                    retryCount = 1;
                }
                if (retryCount == 1)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageFirmwareUpgradeFailed"));
                    singleTap.Leave();
                    return;
                }
                else
                {
                    // Nothing to Do
                }

                ViewModel.Message = Translator.GetString("StatusMessageRebooting");
                // Twenty 500 ms waits give the device ten seconds to reboot while progress rises
                // by 0.5 each step, 10 points in all; the delays honour the token, so cancelling
                // works here.
                for (retryCount = 0; retryCount < 20; ++retryCount)
                {
                    ViewModel.Progress += 0.5;
                    await Task.Delay(ResponseTimeout, ViewModel.AbortCts.Token);
                }
                // The old session is dropped because the device is restarting.
                await MeshService.SetDisconnected();

                // Set explicitly so the bar reads 95 however far the transfer loop got.
                ViewModel.Progress = 95;

                ushort manufacturerId;
                ushort productId;
                ushort profileId;
                uint firmwareVersion;
                // Decided by the target firmware's profile, not the device's stored one, since
                // that is what the device runs after the upgrade.
                if (!ProfileInformationHelper.IsLowPower(ViewModel.TargetProfileId))
                {
                    // Each attempt waits up to PostUpgradeConnectionTimeout (30 s); the user may
                    // retry any number of times, and declining ends the run without touching the
                    // database.
                    do
                    {
                        ViewModel.Message = Translator.GetString("StatusMessageConnecting");
                        await MeshService.SetPersistentDevice(ActiveZone, ViewModel.DbModel.DeviceId);
                        session = await MeshService.EnsureConnected(PostUpgradeConnectionTimeout, ViewModel.AbortCts.Token);
                        if (session is null)
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                            if (await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleRetry"), Translator.GetString("AlertMessageWouldYouLikeToRetry")))
                            {
                                continue;
                            }
                            else
                            {
                                singleTap.Leave();
                                return;
                            }
                        }
                        else
                        {
                            break;
                        }
                    } while (true);

                    ViewModel.Progress = 97;
                    ViewModel.Message = Translator.GetString("StatusMessageQuerying");

                    retryCount = 0;
                    try
                    {
                        // The device is asked for its identity and version over the new session to
                        // confirm what firmware it now runs.
                        DeviceInformationQueryResult queryResult = await ObjectInformationService.QueryDeviceInformationAsync(session, ViewModel.DbModel.DeviceId);
                        manufacturerId = queryResult.ManufacturerId;
                        productId = queryResult.ProductId;
                        profileId = queryResult.ProfileId;
                        firmwareVersion = queryResult.FirmwareVersion;
                    }
                    catch
                    {
                        retryCount = 1;
                        // The zeros only satisfy definite assignment; the flag makes the method
                        // return before they are compared or stored.
                        manufacturerId = 0;
                        productId = 0;
                        profileId = 0;
                        firmwareVersion = 0;
                    }
                    if (retryCount == 1)
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                        singleTap.Leave();
                        return;
                    }
                    else
                    {
                        // Nothing to Do
                    }
                    ViewModel.Progress = 99;
                    // All four values must equal the target; any mismatch counts as a failed
                    // upgrade and the database keeps its old values.
                    if (manufacturerId != ViewModel.TargetManufacturerId || productId != ViewModel.TargetProductId || profileId != ViewModel.TargetProfileId || firmwareVersion != ViewModel.TargetVersion)
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageFirmwareUpgradeFailed"));
                        singleTap.Leave();
                        return;
                    }
                    else
                    {
                        // Nothing to Do
                    }
                }
                else
                {
                    // Profile Id에 관계 없이 Target Profile Id 사용
                    manufacturerId = ViewModel.TargetManufacturerId;
                    // The low-power path stores the target values without asking the device.
                    productId = ViewModel.TargetProductId;
                    profileId = ViewModel.TargetProfileId;
                    firmwareVersion = ViewModel.TargetVersion;
                }

                // Update Smart Zone
                {
                    // The do-while(false) runs the save once; break skips the failure flag, and
                    // the catch sets it.
                    retryCount = 0;

                    do
                    {
                        try
                        {
                            ViewModel.DbModel.ManufacturerId = manufacturerId;
                            ViewModel.DbModel.ProductId = productId;
                            ViewModel.DbModel.ProfileId = profileId;
                            ViewModel.DbModel.FirmwareVersion = firmwareVersion;
                            // The model's identity and firmware fields are overwritten with the
                            // verified or target values before being saved.
                            DbContext.Devices.Update(ViewModel.DbModel);
                            await DbContext.SaveChangesAsync();
                            break;
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                            retryCount = 1;
                        }
                    } while (false);
                    // A failed save is reported but does not stop the run: analytics, progress 100
                    // and the success alert still follow.
                    if (retryCount == 1)
                    {
                        Crashes.TrackError(exception);
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageZoneDatabaseUpdateFailed", exception.Message));
                    }
                    else
                    {
                        // Nothing to Do
                    }
                    exception = null;
                    // The device id is formatted as eight uppercase hex digits, so 0x1A2B becomes
                    // 00001A2B in the event name.
                    Analytics.TrackEvent("Firmware Upgraded for " + ViewModel.DbModel.DeviceId.ToString("X08"));
                }
                ViewModel.Progress = 100;
            }
            catch (TaskCanceledException)
            {
                // Cancellation leaves quietly with no alert; the finally block still resets state
                // and disconnects.
                singleTap.Leave();
                return;
            }
            catch
            {
                // Other unexpected failures release the gate and are rethrown after the finally
                // block runs.
                singleTap.Leave();
                throw;
            }
            finally
            {
                // The state reset runs on every exit, including the early returns inside the try
                // block.
                IsEnabled = true;
                ViewModel.Message = Translator.GetString("ButtonUpgradeDeviceFirmware");
                ViewModel.AbortCts = null;
                await MeshService.SetDisconnected();
                MeshService.ProxyConnectionStateValidationEnabled = true;
            }

            // Reached only when the try block finishes without an early return; the view model is
            // closed before the gate is released.
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"), Translator.GetFormattedString("AlertMessageFirmwareUpgradeSuccessful", ViewModel.Name));
            ViewModel.Close();
            singleTap.Leave();
        }
    }
}
