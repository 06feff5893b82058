/*
 * Loads one day of hourly statistics for a device snapshot and lets the user open one hour in
 * detail or export the day to a spreadsheet sent by e-mail. On first appearance it connects to the
 * mesh, splits RangeStart..RangeEnd into clock-hour slices, sends one compute request per slice
 * and stores the records in HourSeries. HourViewCommand turns a tapped record into a new hour view
 * model and raises HourViewRequested with it. ExportCommand reads HourSeries, so it only has data
 * once loading has succeeded.
 */
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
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
    public class ManageStatisticsGraphDayViewModel : ViewModelBase
    {
        private MeshService MeshService
        {
            get { return App.GetMeshService(); }
        }

        private ZdbZone ActiveZone
        {
            get { return App.GetActiveZone(); }
        }

        private ZdbContext DbContext
        {
            get { return App.GetDbContext(); }
        }

        /// <summary>
        /// Raised with a ready hour view model; when no handler is attached, the confirmation still
        /// runs but nothing follows.
        /// </summary>
        public event EventHandler<ManageStatisticsGraphHourViewModel> HourViewRequested = null;

        /// <summary>
        /// Reference is the point that request offsets are measured back from, and RangeStart and
        /// RangeEnd bound the day being queried.
        /// </summary>
        public ZdbDevice Device { get; }
        public UInt16 Snapshot { get; }
        public DateTime Reference { get; }
        public DateTime RangeStart { get; }
        public DateTime RangeEnd { get; }

        /// <summary>
        /// ConnectionTimeout is passed to EnsureConnected, and RetryCount is passed to every
        /// compute request process.
        /// </summary>
        const int ConnectionTimeout = 3000;
        const int RetryCount = 10;

        Random rng = new Random();

        List<StatisticsRecord> hourSeries;
        public List<StatisticsRecord> HourSeries
        {
            get { return hourSeries; }
            set { SetProperty(ref hourSeries, value); }
        }

        /// <summary>
        /// Set only after the query loop finishes and HourSeries is assigned; every early return
        /// skips it, so a failed load is tried again on the next appearance.
        /// </summary>
        bool isInitialized;

        public ManageStatisticsGraphDayViewModel(ZdbDevice device, UInt16 snapshot, DateTime reference, DateTime rangeStart, DateTime rangeEnd)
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
                // The busy popup is shown before connecting and hidden in the finally block on
                // every path, including the early returns.
                await BusyPopupHelper.ShowAsync(busyPopup, true);

                try
                {
                    busyPopup.Message = Translator.GetString("StatusMessageConnecting");

                    var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);

                    // A null session means EnsureConnected did not connect; the user is told and
                    // loading stops.
                    if (meshSession == null)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageConnectionFailed"));

                        return;
                    }

                    // start process
                    {
                        // Filled one hour at a time and published to HourSeries only after every
                        // hour has succeeded, so a partial result is never shown.
                        var series = new List<StatisticsRecord>();

                        // Requests one aggregated statistics value for rangeStart..rangeEnd from
                        // the device and returns the raw response bytes; the work happens in the
                        // inner async function, and the outer one just returns its task.
                        Task<byte[]> RequestRangeDataAsync(DateTime rangeStart, DateTime rangeEnd)
                        {
                            async Task<byte[]> call()
                            {
                                // request id
                                var requestId = (byte)rng.Next();

                                // request parameters
                                var offset = (UInt16)(Reference - rangeEnd).TotalMinutes;
                                // Offset counts the minutes from rangeEnd back to Reference, and
                                // count is the inclusive minute span, both cast to UInt16. For
                                // 10:00..10:59 with Reference 12:00, offset is 61 and count is 60.
                                // The request id above is the low byte of a random int.
                                var count = (UInt16)((rangeEnd - rangeStart).TotalMinutes + 1);
                                var type = StComputeType.AvgMinMaxDty;

                                // enqueue
                                var requestResponseProcess = new Syrivan.BradeFen.Process.RequestResponseProcess<StComputeResponseCommand>(
                                    meshSession,
                                    new StComputeRequestCommand(Device.MeshAddress, requestId, Snapshot, offset, count, type),
                                    subscribeAction: (session, handler) => { session.StComputeResponseReceived += handler; },
                                    unsubscribeAction: (session, handler) => { session.StComputeResponseReceived -= handler; },
                                    responseValidator: (response) =>
                                    {
                                        // Responses are matched by request id, so a reply meant
                                        // for another request on the same session is not taken for
                                        // this one.
                                        return response.RequestId == requestId;
                                    },
                                    retryCount: RetryCount,
                                    responseTimeout: 500);

                                // Sends the request and waits for a matching response, using
                                // RetryCount and a response timeout of 500; any exception thrown
                                // here propagates to the loop's catch.
                                await requestResponseProcess.NextAsync();

                                // reply with value
                                return requestResponseProcess.ResponseCommand.Value;
                            }
                            return call();
                        }

                        void AppendResult(DateTime time, DateTime rangeStart, DateTime rangeEnd, byte[] value)
                        {
                            // The response value is read as at least four bytes: average level,
                            // minimum level, maximum level and duty ratio, in that order.
                            var record = new StatisticsRecord(
                                time: time,
                                rangeStart: rangeStart,
                                rangeEnd: rangeEnd,
                                averageLevel: value[0],
                                minimumLevel: value[1],
                                maximumLevel: value[2],
                                dutyRatio: value[3]);
                            series.Add(record);
                        }

                        busyPopup.Message = Translator.GetString("StatusMessageQueryingStatisticsData");

                        var startTime = RangeStart;
                        // Both ends are moved back to the start of their hour by subtracting the
                        // minute count, and seconds are kept. RangeStart 09:20 and RangeEnd 11:40
                        // give time 09:00 and normEnd 11:00, so three hour slices are queried.
                        var time = startTime.AddMinutes(-startTime.Minute);

                        var endTime = RangeEnd;
                        var normEnd = endTime.AddMinutes(-endTime.Minute);

                        int result = 0;

                        try
                        {
                            while (time <= normEnd)
                            {
                                DateTime rangeStart, rangeEnd;

                                // Each slice is one clock hour clipped to the requested range. In
                                // the example the slices are 09:20..09:59, 10:00..10:59 and
                                // 11:00..11:40, and each record keeps the unclipped hour start as
                                // its time.
                                if (time < RangeStart)
                                {
                                    rangeStart = RangeStart;
                                    rangeEnd = time.AddMinutes(59);
                                }
                                else if (time.AddMinutes(59) > RangeEnd)
                                {
                                    rangeStart = time;
                                    rangeEnd = RangeEnd;
                                }
                                else
                                {
                                    rangeStart = time;
                                    rangeEnd = time.AddMinutes(59);
                                }

                                // Requests go out one at a time, and each is awaited before the
                                // next hour is requested.
                                var value = await RequestRangeDataAsync(rangeStart, rangeEnd);

                                AppendResult(time, rangeStart, rangeEnd, value);

                                time = time.AddHours(1);
                            }
                        }
                        catch
                        {
                            // An exception in any hour abandons the whole series, and whatever was
                            // collected is discarded.
                            result = 1;
                        }

                        if (result == 1)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageDeviceNotResponding"));

                            return;
                        }

                        HourSeries = series;
                    }
                }
                finally
                {
                    await BusyPopupHelper.HideAsync(waitForDetached: true);
                }

                isInitialized = true;
            }
        }

        /// <summary>
        /// Each command has its own guard, so an open hour-view confirmation does not block an
        /// export and an export does not block an hour view; each command leaves its guard once it
        /// finishes.
        /// </summary>
        SingleTapEnforcer hourViewSingleTap = new SingleTapEnforcer();
        SingleTapEnforcer exportSingleTap = new SingleTapEnforcer();

        public Command<int> HourViewCommand
        {
            get
            {
                return new Command<int>(async (seriesIndex) =>
                {
                    // single-tap check
                    if (!hourViewSingleTap.TryEnter())
                        return;

                    // confirm
                    var record = HourSeries[seriesIndex];

                    // seriesIndex is the position in HourSeries passed in by the binding. Only
                    // after the user confirms, using the record's hour start, is an hour view
                    // model created over that record's clipped range with the same device,
                    // snapshot and reference.
                    if (!await AlertService.DisplayYesNoAsync(
                        Translator.GetString("AlertTitleConfirmation"),
                        Translator.GetFormattedString("AlertMessageWouldYouLikeToViewDetailedGraphFor", record.Time.ToString("yyyy-MM-dd HH:mm"))))
                    {
                        hourViewSingleTap.Leave();
                        return;
                    }

                    // request view change
                    HourViewRequested?.Invoke(this, new ManageStatisticsGraphHourViewModel(Device, Snapshot, Reference, record.RangeStart, record.RangeEnd));

                    // restore UI to normal
                    hourViewSingleTap.Leave();
                });
            }
        }

        public Command ExportCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // single-tap check
                    if (!exportSingleTap.TryEnter())
                        return;

                    // start process
                    try
                    {
                        // Builds the workbook in memory with Syncfusion XlsIO; the engine is
                        // disposed when this block ends, after the file is written and the e-mail
                        // has been passed to the messenger.
                        using (ExcelEngine excelEngine = new ExcelEngine())
                        {
                            IApplication application = excelEngine.Excel;
                            application.DefaultVersion = ExcelVersion.Excel2007;

                            // Three worksheets are created and used, in order, as Info, Data and
                            // Chart.
                            IWorkbook workbook = application.Workbooks.Create(3);
                            IWorksheet infoSheet = workbook.Worksheets[0];
                            IWorksheet dataSheet = workbook.Worksheets[1];
                            IWorksheet chartSheet = workbook.Worksheets[2];

                            var deviceName = Device.Name;
                            // The device id is shown as eight zero-padded uppercase hex digits.
                            var deviceAddress = Device.DeviceId.ToString("X08");
                            var dateString = RangeStart.ToString("yyyy-MM-dd");
                            var rangeStart = RangeStart.ToString("yyyy-MM-dd HH:mm");
                            var rangeEnd = RangeEnd.ToString("yyyy-MM-dd HH:mm");

                            // 'Info' sheet
                            {
                                infoSheet.Name = "Info";

                                // Rows 1 to 3 are merged across columns A to I, so the title,
                                // device and time range each span the sheet's width.
                                infoSheet.Range["A1:I1"].Merge();
                                infoSheet.Range["A1:I1"].Text = "SmartLuco Statistics Day View Export";
                                infoSheet.Range["A1:I1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                                infoSheet.Range["A1:I1"].CellStyle.Font.Bold = true;
                                infoSheet.Range["A1:I1"].CellStyle.Font.Size = 18;

                                infoSheet.Range["A2:B2"].Merge();
                                infoSheet.Range["A2:B2"].Text = "Device";
                                infoSheet.Range["A2:B2"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                                infoSheet.Range["A2:B2"].CellStyle.Font.Bold = true;

                                infoSheet.Range["C2:I2"].Merge();
                                infoSheet.Range["C2:I2"].Text = $"{deviceName} ({deviceAddress})";
                                infoSheet.Range["C2:I2"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                                infoSheet.Range["A3:B3"].Merge();
                                infoSheet.Range["A3:B3"].Text = "Time Range";
                                infoSheet.Range["A3:B3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                                infoSheet.Range["A3:B3"].CellStyle.Font.Bold = true;

                                infoSheet.Range["C3:I3"].Merge();
                                infoSheet.Range["C3:I3"].Text = $"{rangeStart} - {rangeEnd}";
                                infoSheet.Range["C3:I3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                            }

                            int row;

                            // 'Data' sheet
                            {
                                dataSheet.Name = "Data";

                                dataSheet["A1"].Text = "Time";
                                dataSheet["B1"].Text = "Avg. Level";
                                dataSheet["C1"].Text = "Min. Level";
                                dataSheet["D1"].Text = "Max. Level";
                                dataSheet["E1"].Text = "Duty Ratio";

                                // Data rows start at row 2, under the header. After the loop, row
                                // is one past the last record, so three records fill rows 2 to 4
                                // and leave row at 5.
                                row = 2;
                                // HourSeries is null until loading succeeds; in that case this
                                // foreach throws, and the catch shows the export-failed alert.
                                foreach (var record in HourSeries)
                                {
                                    dataSheet.Range[row, 1].DateTime = record.Time;
                                    dataSheet.Range[row, 1].NumberFormat = "yyyy-MM-dd HH:mm";

                                    dataSheet.Range[row, 2].Number = record.AverageLevel;
                                    dataSheet.Range[row, 3].Number = record.MinimumLevel;
                                    dataSheet.Range[row, 4].Number = record.MaximumLevel;
                                    dataSheet.Range[row, 5].Number = record.DutyRatio;

                                    row++;
                                }

                                // The table covers the header plus every data row, from A1 to
                                // column E of row-1.
                                var dataTable = dataSheet.ListObjects.Create("Table", dataSheet.Range[1, 1, row - 1, 5]);
                                dataTable.BuiltInTableStyle = TableBuiltInStyles.TableStyleLight19;
                            }

                            // 'Chart' sheet
                            {
                                chartSheet.Name = "Chart";

                                var chart = chartSheet.Charts.Add();
                                chart.ChartType = ExcelChartType.Scatter_Line;
                                // The chart reads the same data rows without the header, with
                                // series taken from columns; the series are named below in the
                                // order of the Data sheet's value columns.
                                chart.DataRange = dataSheet.Range[2, 1, row - 1, 5];
                                chart.IsSeriesInRows = false;
                                chart.ChartTitle = $"{deviceName} @ {dateString}";
                                chart.Series[0].Name = "Avg. Level";
                                chart.Series[1].Name = "Min. Level";
                                chart.Series[2].Name = "Max. Level";
                                chart.Series[3].Name = "Duty Ratio";
                            }

                            //.xlsx file
                            var rootPath = Path.Combine(Path.GetTempPath(), "exports");
                            // The file goes into an exports folder under the temp path and is
                            // named by device and date, so exporting the same device and day again
                            // overwrites it.
                            var filePath = Path.Combine(rootPath, $"Export_Day_{deviceName}_{dateString}.xlsx");

                            using (var stream = new MemoryStream())
                            {
                                // .. save content
                                workbook.SaveAs(stream);

                                // .. ensure folder
                                if (!Directory.Exists(rootPath))
                                    Directory.CreateDirectory(rootPath);

                                // .. write to file
                                File.WriteAllBytes(filePath, stream.ToArray());
                            }

                            // e-mail message
                            {
                                var bodyBuilder = new StringBuilder();
                                bodyBuilder.AppendLine($"SmartLuco Statistics Day View Export for {deviceName} @ {dateString}");
                                bodyBuilder.AppendLine();
                                bodyBuilder.AppendLine($"Device = {deviceName} ({deviceAddress})");
                                bodyBuilder.AppendLine($"Time Range = {rangeStart} - {rangeEnd}");

                                var emailMessage = new EmailMessageBuilder()
                                    .Subject($"SmartLuco Statistics Day View Export for {deviceName} @ {dateString}")
                                    .Body(bodyBuilder.ToString())
                                    .WithAttachment(filePath, "application/msexcel")
                                    .Build();

                                // The e-mail carries the saved file as an attachment and repeats
                                // the device and time range in its body.
                                CrossMessaging.Current.EmailMessenger.SendEmail(emailMessage);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building, writing or sending is tracked and reported
                        // with a generic message, and the guard is released in the finally block
                        // either way.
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
