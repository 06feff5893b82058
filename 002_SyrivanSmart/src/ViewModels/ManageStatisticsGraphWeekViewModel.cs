/*
 * Loads per-day statistics for one device over a range that can span several days, and lets the
 * user open one day or export all days. On first appearance it connects to the mesh and splits
 * RangeStart..RangeEnd into calendar-day windows clipped to the range. It then sends one compute
 * request per window through Query and stores the results in DaySeries only if every request
 * succeeds. DayViewCommand and ExportCommand both read DaySeries. The first turns one record's
 * window into a day view model raised through DayViewRequested; the second writes all records to a
 * workbook and attaches it to an email.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
using Microsoft.AppCenter.Crashes;
using Plugin.Messaging;
using Syncfusion.XlsIO;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageStatisticsGraphWeekViewModel : ViewModelBase
    {
        /// <summary>
        /// Passed to MeshService.EnsureConnected when OnAppearing opens the session.
        /// </summary>
        private const int ConnectionTimeout = 3000;
        /// <summary>
        /// Passed to every RequestResponseProcess that Query creates for a day window.
        /// </summary>
        private const int RetryCount = 10;

        /// <summary>
        /// Holds one record per calendar day of the range, in day order; stays null until a load
        /// completes, and both commands read it.
        /// </summary>
        private List<StatisticsRecord> daySeries;

        /// <summary>
        /// Set only after a complete successful load, so a failed connection or query leaves it
        /// false and the next OnAppearing retries the whole load.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Fetched from App on every access rather than cached here.
        /// </summary>
        private MeshService MeshService => App.GetMeshService();

        private ZdbZone ActiveZone => App.GetActiveZone();

        private ZdbContext DbContext => App.GetDbContext();

        public ZdbDevice Device { get; }

        public ushort Snapshot { get; }

        /// <summary>
        /// Query measures each window's offset in minutes back from this point, and any day view
        /// model receives it unchanged.
        /// </summary>
        public DateTime Reference { get; }

        public DateTime RangeStart { get; }

        public DateTime RangeEnd { get; }

        public List<StatisticsRecord> DaySeries
        {
            get => daySeries;
            set => SetProperty(ref daySeries, value);
        }

        /// <summary>
        /// Stores the parameters only; no device communication happens until OnAppearing.
        /// </summary>
        public ManageStatisticsGraphWeekViewModel(ZdbDevice device, ushort snapshot, DateTime reference, DateTime rangeStart, DateTime rangeEnd)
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

                await BusyPopupHelper.ShowAsync(busyPopup, animate: true);

                try
                {
                    busyPopup.Message = Translator.GetString("StatusMessageConnecting");

                    var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);

                    // A null session means connecting failed; returning from inside the try still
                    // runs the finally that hides the popup, and isInitialized stays false.
                    if (meshSession == null)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageConnectionFailed"));

                        return;
                    }

                    busyPopup.Message = Translator.GetString("StatusMessageQueryingStatisticsData");

                    var series = new List<StatisticsRecord>();

                    // Truncates RangeStart to midnight of the same day, so a start of 14:35:20
                    // gives 00:00:00 on that day.
                    var beginTime = RangeStart.Date;

                    var endTime = RangeEnd.Date;

                    // Collapses any failure within the day loop into one alert; 1 is the only
                    // value checked below.
                    var error = 0;

                    try
                    {
                        // Walks whole days from the midnight of RangeStart through the midnight of
                        // RangeEnd inclusive, so a range touching three dates issues three
                        // queries.
                        for (var time = beginTime; time <= endTime; time = time.AddDays(1))
                        {
                            DateTime start;
                            DateTime end;

                            // The first day is clipped at RangeStart, the last at RangeEnd, and
                            // any other day ends at 23:59. With RangeStart Mon 14:35 and RangeEnd
                            // Wed 09:00: Mon gives 14:35–23:59, Tue gives 00:00–23:59, Wed gives
                            // 00:00–09:00. A range within one day takes the first branch, which
                            // clips both ends.
                            if (time < RangeStart)
                            {
                                start = RangeStart;
                                end = time.AddHours(23).AddMinutes(59) > RangeEnd ? RangeEnd : time.AddHours(23).AddMinutes(59);
                            }
                            else if (time.AddHours(23).AddMinutes(59) > RangeEnd)
                            {
                                start = time;
                                end = RangeEnd;
                            }
                            else
                            {
                                start = time;
                                end = time.AddHours(23).AddMinutes(59);
                            }

                            // Queries run one at a time, each starting only after the previous
                            // day's response.
                            var values = await Query(meshSession, start, end);

                            // Keeps the calendar date as Time alongside the clipped window and
                            // passes the first four response bytes in order; a shorter response
                            // throws here and is handled like a failed query.
                            series.Add(new StatisticsRecord(time, start, end, values[0], values[1], values[2], values[3]));
                        }
                    }
                    catch
                    {
                        // Any exception, from the query or from reading the response bytes,
                        // discards the partial series.
                        error = 1;
                    }

                    switch (error)
                    {
                        case 1:
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageDeviceNotResponding"));

                            // Returning here leaves DaySeries unchanged and isInitialized false.
                            return;
                    }

                    // Assigned only once every day has succeeded, so listeners see the complete
                    // series in a single change.
                    DaySeries = series;
                }
                finally
                {
                    await BusyPopupHelper.HideAsync(animate: true);
                }

                isInitialized = true;
            }
        }

        /// <summary>
        /// Requests average, minimum, maximum and duty values for one window and returns the raw
        /// payload. offsetMinutes is the distance from the window end forward to Reference (end Wed
        /// 09:00, Reference Thu 00:00 gives 900), and rangeMinutes counts inclusively, so
        /// 00:00–23:59 gives 1439 + 1 = 1440. The ushort casts drop fractional minutes.
        /// </summary>
        private async Task<byte[]> Query(MeshSession meshSession, DateTime rangeStart, DateTime rangeEnd)
        {
            // A random byte tags the request; the filter below lets only a response carrying the
            // same tag complete this process.
            var requestId = (byte)rng.Next();

            var offsetMinutes = (ushort)(Reference - rangeEnd).TotalMinutes;

            var rangeMinutes = (ushort)((rangeEnd - rangeStart).TotalMinutes + 1);

            var requestCommand = new StComputeRequestCommand(Device.MeshAddress, requestId, Snapshot, offsetMinutes, rangeMinutes, StComputeType.AvgMinMaxDty);

            var requestResponseProcess = new RequestResponseProcess<StComputeResponseCommand>(
                meshSession,
                requestCommand,
                (session, handler) => session.StComputeResponseReceived += handler,
                (session, handler) => session.StComputeResponseReceived -= handler,
                response => response.RequestId == requestId,
                RetryCount,
                500);

            // An exception here or on the next line propagates to the day loop in OnAppearing and
            // aborts the whole load.
            await requestResponseProcess.NextAsync();

            return requestResponseProcess.ResponseCommand.Value;
        }

        /// <summary>
        /// Shared by all Query calls to pick request tags.
        /// </summary>
        private Random rng = new Random();

        /// <summary>
        /// Kept as a field because the getter builds a new Command on each read; the enforcer is
        /// what stops a second confirmation while one is open.
        /// </summary>
        private SingleTapEnforcer dayViewSingleTap = new SingleTapEnforcer();

        /// <summary>
        /// Gets the command by which the detailed day view of a series item can be requested.
        /// </summary>
        public Command<int> DayViewCommand
        {
            get
            {
                return new Command<int>(async seriesIndex =>
                {
                    if (!dayViewSingleTap.TryEnter())
                    {
                        return;
                    }

                    // seriesIndex comes from the view and indexes DaySeries directly, so the
                    // series must already be loaded.
                    var record = DaySeries[seriesIndex];

                    if (!await AlertService.DisplayYesNoAsync(
                        Translator.GetString("AlertTitleConfirmation"),
                        Translator.GetFormattedString("AlertMessageWouldYouLikeToViewDetailedGraphFor", record.Time.ToString("yyyy-MM-dd"))))
                    {
                        // Released on the decline path here and after raising the event below, so
                        // the next tap is accepted either way.
                        dayViewSingleTap.Leave();

                        return;
                    }

                    // The day view receives this record's clipped window, not the whole calendar
                    // day, with the same device, snapshot and Reference.
                    DayViewRequested?.Invoke(this, new ManageStatisticsGraphDayViewModel(Device, Snapshot, Reference, record.RangeStart, record.RangeEnd));

                    dayViewSingleTap.Leave();
                });
            }
        }

        /// <summary>
        /// Separate from the day-view enforcer, so an export and a day view request do not block
        /// each other.
        /// </summary>
        private SingleTapEnforcer exportSingleTap = new SingleTapEnforcer();

        /// <summary>
        /// Gets the command by which data can be exported.
        /// </summary>
        public Command ExportCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (!exportSingleTap.TryEnter())
                    {
                        return;
                    }

                    try
                    {
                        using (var engine = new ExcelEngine())
                        {
                            var application = engine.Excel;

                            application.DefaultVersion = ExcelVersion.Excel2007;

                            // Three sheets are created up front and then named Info, Data and
                            // Chart in turn.
                            var workbook = application.Workbooks.Create(3);

                            var infoSheet = workbook.Worksheets[0];

                            var dataSheet = workbook.Worksheets[1];

                            var chartSheet = workbook.Worksheets[2];

                            var deviceName = Device.Name;

                            // Eight upper-case hex digits with leading zeros, e.g. 0x1A2B gives
                            // 00001A2B.
                            var deviceAddress = Device.DeviceId.ToString("X08");

                            var beginDate = RangeStart.ToString("yyyy-MM-dd");

                            var endDate = RangeEnd.ToString("yyyy-MM-dd");

                            var beginTime = RangeStart.ToString("yyyy-MM-dd HH:mm");

                            var endTime = RangeEnd.ToString("yyyy-MM-dd HH:mm");

                            infoSheet.Name = "Info";

                            // The Info sheet uses merged cells: a title across A–I, then labels in
                            // A–B with their values in C–I.
                            infoSheet.Range["A1:I1"].Merge();

                            infoSheet.Range["A1:I1"].Text = "SmartLuco Statistics Week View Export";

                            infoSheet.Range["A1:I1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                            infoSheet.Range["A1:I1"].CellStyle.Font.Bold = true;

                            infoSheet.Range["A1:I1"].CellStyle.Font.Size = 18;

                            infoSheet.Range["A2:B2"].Merge();

                            infoSheet.Range["A2:B2"].Text = "Device";

                            infoSheet.Range["A2:B2"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                            infoSheet.Range["A2:B2"].CellStyle.Font.Bold = true;

                            infoSheet.Range["C2:I2"].Merge();

                            infoSheet.Range["C2:I2"].Text = deviceName + " (" + deviceAddress + ")";

                            infoSheet.Range["C2:I2"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                            infoSheet.Range["A3:B3"].Merge();

                            infoSheet.Range["A3:B3"].Text = "Time Range";

                            infoSheet.Range["A3:B3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                            infoSheet.Range["A3:B3"].CellStyle.Font.Bold = true;

                            infoSheet.Range["C3:I3"].Merge();

                            infoSheet.Range["C3:I3"].Text = beginTime + " - " + endTime;

                            infoSheet.Range["C3:I3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                            dataSheet.Name = "Data";

                            dataSheet["A1"].Text = "Time";

                            dataSheet["B1"].Text = "Avg. Level";

                            dataSheet["C1"].Text = "Min. Level";

                            dataSheet["D1"].Text = "Max. Level";

                            dataSheet["E1"].Text = "Duty Ratio";

                            // Row 1 holds headers, so records start at row 2 and rowIndex ends one
                            // past the last data row; with seven records it ends at 9 and the
                            // table covers A1:E8.
                            var rowIndex = 2;

                            // A null DaySeries, as when no load has completed, throws here and is
                            // reported through the catch below.
                            foreach (var record in DaySeries)
                            {
                                dataSheet.Range[rowIndex, 1].DateTime = record.Time;

                                dataSheet.Range[rowIndex, 1].NumberFormat = "yyyy-MM-dd";

                                dataSheet.Range[rowIndex, 2].Number = record.AverageLevel;

                                dataSheet.Range[rowIndex, 3].Number = record.MinimumLevel;

                                dataSheet.Range[rowIndex, 4].Number = record.MaximumLevel;

                                dataSheet.Range[rowIndex, 5].Number = record.DutyRatio;

                                rowIndex++;
                            }

                            dataSheet.ListObjects.Create("Table", dataSheet.Range[1, 1, rowIndex - 1, 5]).BuiltInTableStyle = TableBuiltInStyles.TableStyleLight19;

                            chartSheet.Name = "Chart";

                            var chart = chartSheet.Charts.Add();

                            chart.ChartType = ExcelChartType.Scatter_Line;

                            // The chart reads the data rows only, columns A–E without the header,
                            // so its four series are named explicitly below.
                            chart.DataRange = dataSheet.Range[2, 1, rowIndex - 1, 5];

                            chart.IsSeriesInRows = false;

                            chart.ChartTitle = deviceName + " @ " + beginDate + " - " + endDate;

                            chart.Series[0].Name = "Avg. Level";

                            chart.Series[1].Name = "Min. Level";

                            chart.Series[2].Name = "Max. Level";

                            chart.Series[3].Name = "Duty Ratio";

                            // A later export with the same device name and dates writes to the
                            // same path and replaces the earlier file.
                            var rootPath = Path.Combine(Path.GetTempPath(), "exports");

                            var filePath = Path.Combine(rootPath, $"Export_Week_{deviceName}_{beginDate}_{endDate}.xlsx");

                            // The workbook is saved to memory first, then written to disk in one
                            // call once the folder exists.
                            using (var stream = new MemoryStream())
                            {
                                workbook.SaveAs(stream);

                                if (!Directory.Exists(rootPath))
                                {
                                    Directory.CreateDirectory(rootPath);
                                }

                                File.WriteAllBytes(filePath, stream.ToArray());
                            }

                            var body = new StringBuilder();

                            // The subject repeats this first line; the lines below add the device
                            // address and the range with minutes.
                            body.AppendLine($"SmartLuco Statistics Week View Export for {deviceName} @ {beginDate} - {endDate}");

                            body.AppendLine();

                            body.AppendLine($"Device = {deviceName} ({deviceAddress})");

                            body.AppendLine($"Time Range = {beginTime} - {endTime}");

                            var email = new EmailMessageBuilder()
                                .Subject($"SmartLuco Statistics Week View Export for {deviceName} @ {beginDate} - {endDate}")
                                .Body(body.ToString()).WithAttachment(filePath, "application/msexcel")
                                .Build();

                            CrossMessaging.Current.EmailMessenger.SendEmail(email);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while building, saving or sending is recorded with App
                        // Center and shown to the user; the finally releases the enforcer in every
                        // case.
                        Crashes.TrackError(e);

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

        /// <summary>
        /// Occurs when the user invokes the day view command.
        /// </summary>
        public event EventHandler<ManageStatisticsGraphDayViewModel> DayViewRequested;
    }
}
