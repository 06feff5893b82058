using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using Plugin.Messaging;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Shows one device's statistics for RangeStart to RangeEnd (at most 60 minutes), fetched
    /// from the device one record per minute, and exports the hour to a spreadsheet.
    /// </summary>
    public class ManageStatisticsGraphHourViewModel : ViewModelBase
    {
        private MeshService MeshService
        {
            get { return App.GetMeshService(); }
        }

        public ZdbDevice Device { get; }
        public UInt16 Snapshot { get; }
        public DateTime Reference { get; }
        public DateTime RangeStart { get; }
        public DateTime RangeEnd { get; }

        const int ConnectionTimeout = 3000;
        const int RetryCount = 10;

        /// <summary>
        /// Gives each request a random one-byte id that the reply must carry back.
        /// </summary>
        Random rng = new Random();

        List<StatisticsRecord> minuteSeries;
        public List<StatisticsRecord> MinuteSeries
        {
            get { return minuteSeries; }
            set { SetProperty(ref minuteSeries, value); }
        }

        /// <summary>
        /// Set only after a full load; a failed connection or query returns first, so the next
        /// OnAppearing tries again.
        /// </summary>
        bool isInitialized;

        public ManageStatisticsGraphHourViewModel(ZdbDevice device, UInt16 snapshot, DateTime reference, DateTime rangeStart, DateTime rangeEnd)
        {
            Device = device;
            Snapshot = snapshot;
            Reference = reference;
            RangeStart = rangeStart;
            RangeEnd = rangeEnd;
        }

        public async Task OnAppearing()
        {
            if (!isInitialized)
            {
                var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                await BusyPopupHelper.ShowAsync(busyPopup, true);

                try
                {
                    var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);

                    if (meshSession == null)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageConnectionFailed"));

                        return;
                    }

                    var series = new List<StatisticsRecord>();
                    // Both ends count: 10:00 to 10:59 gives 59 + 1 = 60 records. Only used for the
                    // progress text.
                    var total = (int)(RangeEnd - RangeStart).TotalMinutes + 1;

                    try
                    {
                        for (var time = RangeStart; time <= RangeEnd; time = time.AddMinutes(1))
                        {
                            busyPopup.Message = Translator.GetFormattedString("StatusMessageQueryingStatisticsDataWithProgress", series.Count + 1, total);

                            var requestId = (byte)rng.Next();
                            // The snapshot holds one record per minute, newest first, so the
                            // index counts minutes back from Reference.
                            var index = (UInt16)(Reference - time).TotalMinutes;

                            // Each minute gets up to 10 retries, each waiting 500 ms for a reply.
                            var requestResponseProcess = new RequestResponseProcess<StGetResponseCommand>(
                                meshSession,
                                new StGetRequestCommand(Device.MeshAddress, requestId, Snapshot, index),
                                subscribeAction: (session, handler) => { session.StGetResponseReceived += handler; },
                                unsubscribeAction: (session, handler) => { session.StGetResponseReceived -= handler; },
                                responseValidator: (response) => response.RequestId == requestId,
                                retryCount: RetryCount,
                                responseTimeout: 500);

                            await requestResponseProcess.NextAsync();

                            // The record's first byte is the level of that minute.
                            series.Add(new StatisticsRecord(time, requestResponseProcess.ResponseCommand.Data[0]));
                        }
                    }
                    catch
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageDeviceNotResponding"));

                        return;
                    }

                    // The series is published once, only after every minute has been read.
                    MinuteSeries = series;
                }
                finally
                {
                    await BusyPopupHelper.HideAsync(waitForDetached: true);
                }

                isInitialized = true;
            }
        }

        SingleTapEnforcer exportSingleTap = new SingleTapEnforcer();

        /// <summary>
        /// Builds an .xlsx with Info, Data and Chart sheets in the temp folder and hands it to the
        /// mail composer.
        /// </summary>
        public Command ExportCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Ignores a second tap while an export runs; Leave in finally frees it on
                    // every path.
                    if (!exportSingleTap.TryEnter())
                        return;

                    try
                    {
                        using (ExcelEngine excelEngine = new ExcelEngine())
                        {
                            IApplication application = excelEngine.Excel;
                            application.DefaultVersion = ExcelVersion.Excel2007;

                            // Three sheets, used by index as Info, Data and Chart.
                            IWorkbook workbook = application.Workbooks.Create(3);
                            IWorksheet infoSheet = workbook.Worksheets[0];
                            IWorksheet dataSheet = workbook.Worksheets[1];
                            IWorksheet chartSheet = workbook.Worksheets[2];

                            var deviceName = Device.Name;
                            // Eight upper-case hex digits, e.g. 0x1A2B prints as 00001A2B.
                            var deviceAddress = Device.DeviceId.ToString("X08");
                            var timeString = RangeStart.ToString("yyyy-MM-dd HH:mm");
                            var rangeEnd = RangeEnd.ToString("yyyy-MM-dd HH:mm");

                            // 'Info' sheet
                            infoSheet.Name = "Info";
                            infoSheet.Range["A1"].Text = "SmartLuco Statistics Hour View Export";
                            infoSheet.Range["A1"].CellStyle.Font.Bold = true;
                            infoSheet.Range["A2"].Text = "Device";
                            infoSheet.Range["C2"].Text = $"{deviceName} ({deviceAddress})";
                            infoSheet.Range["A3"].Text = "Time Range";
                            infoSheet.Range["C3"].Text = $"{timeString} - {rangeEnd}";

                            // 'Data' sheet
                            dataSheet.Name = "Data";
                            dataSheet["A1"].Text = "Time";
                            dataSheet["B1"].Text = "Level";

                            // Data starts under the header in row 2; after the loop row - 1 is the
                            // last filled row, e.g. 60 records fill rows 2 to 61.
                            int row = 2;
                            // MinuteSeries stays null until a load finishes; iterating it then
                            // throws and ends in the export-failed alert.
                            foreach (var record in MinuteSeries)
                            {
                                dataSheet.Range[row, 1].DateTime = record.Time;
                                dataSheet.Range[row, 1].NumberFormat = "yyyy-MM-dd HH:mm";
                                dataSheet.Range[row, 2].Number = record.AverageLevel;
                                row++;
                            }

                            // The table spans the header and all data rows.
                            dataSheet.ListObjects.Create("Table", dataSheet.Range[1, 1, row - 1, 2]).BuiltInTableStyle = TableBuiltInStyles.TableStyleLight19;

                            // 'Chart' sheet
                            chartSheet.Name = "Chart";
                            var chart = chartSheet.Charts.Add();
                            chart.ChartType = ExcelChartType.Scatter_Line;
                            // The chart takes data rows only, from row 2, with time in column 1
                            // and level in column 2.
                            chart.DataRange = dataSheet.Range[2, 1, row - 1, 2];
                            chart.IsSeriesInRows = false;
                            chart.ChartTitle = $"{deviceName} @ {timeString}";
                            chart.Series[0].Name = "Level";

                            //.xlsx file
                            var rootPath = Path.Combine(Path.GetTempPath(), "exports");
                            // The same device and start time give the same file name, and a later
                            // export overwrites the earlier file.
                            var filePath = Path.Combine(rootPath, $"Export_Hour_{deviceName}_{RangeStart:yyyy-MM-dd_HH-mm}.xlsx");

                            using (var stream = new MemoryStream())
                            {
                                // The workbook is built in memory; the folder is created only if
                                // missing, before the bytes are written.
                                workbook.SaveAs(stream);

                                if (!Directory.Exists(rootPath))
                                    Directory.CreateDirectory(rootPath);

                                File.WriteAllBytes(filePath, stream.ToArray());
                            }

                            // e-mail message
                            var bodyBuilder = new StringBuilder();
                            bodyBuilder.AppendLine($"SmartLuco Statistics Hour View Export for {deviceName} @ {timeString}");
                            bodyBuilder.AppendLine();
                            bodyBuilder.AppendLine($"Device = {deviceName} ({deviceAddress})");
                            bodyBuilder.AppendLine($"Time Range = {timeString} - {rangeEnd}");

                            var emailMessage = new EmailMessageBuilder()
                                .Subject($"SmartLuco Statistics Hour View Export for {deviceName} @ {timeString}")
                                .Body(bodyBuilder.ToString())
                                .WithAttachment(filePath, "application/msexcel")
                                .Build();

                            // The attachment path is the file just written to the temp folder.
                            CrossMessaging.Current.EmailMessenger.SendEmail(emailMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, in building, writing or mailing, is tracked and reported
                        // with one alert.
                        Crashes.TrackError(ex);

                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageStatisticsExportFailed"));
                    }
                    finally
                    {
                        exportSingleTap.Leave();
                    }
                });
            }
        }
    }
}
