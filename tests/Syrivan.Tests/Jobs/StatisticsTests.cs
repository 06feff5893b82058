using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Plugin.BLE.Simulation;
using Plugin.Messaging;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Xunit;

namespace Syrivan.Tests.Jobs
{
    /// <summary>
    /// Statistics of one lamp whose per-minute level history the test gives (oldest first).
    /// </summary>
    [Collection("SimulatedMeshRadio")]
    public class StatisticsTests
    {
        private static async Task<(AppSession App, ManageStatisticsListPage Page)> OpenStatisticsAsync(List<byte> levels)
        {
            var lamp = new SimulatedDeviceSpec { DeviceId = 0x00300001, Kind = "Lamp", MeshName = "Stats Mesh", MeshPassword = "statspw", MeshAddress = 1, StatisticsLevels = levels };
            var app = await AppSession.StartAsync(new[] { lamp });
            await app.AddZoneAsync("Stats Mesh", "statspw", new ZdbDevice { DeviceId = lamp.DeviceId, Name = "Lamp", Icon = "Lamp", MeshAddress = 1, ProfileId = 0x1000 });
            await app.TapAsync(app.Host.App.MainPage, "MenuManage_Tapped");
            var manage = await app.CurrentPageAsync();
            await app.TapAsync(manage, "MenuStatistics_Tapped");
            await app.WaitUntilAsync(() => (manage.Navigation.NavigationStack.Last() as ManageStatisticsListPage)?.ViewModel.Devices?.Count == 1);
            return (app, (ManageStatisticsListPage)await app.CurrentPageAsync());
        }

        /// <summary>
        /// Average, minimum, maximum and duty of the history's minutes from start to end, as the device computes them.
        /// </summary>
        private static int[] Aggregate(List<byte> levels, DateTime reference, DateTime start, DateTime end)
        {
            var range = Enumerable.Range(0, levels.Count)
                .Where(i => reference.AddMinutes(-i) >= start && reference.AddMinutes(-i) <= end)
                .Select(i => levels[levels.Count - 1 - i]).ToList();
            return new[] { (int)(byte)range.Average(x => x), range.Min(), range.Max(), range.Count(x => x > 0) * 100 / range.Count };
        }

        private static int[] Values(StatisticsRecord record) => new[] { record.AverageLevel, record.MinimumLevel, record.MaximumLevel, record.DutyRatio };

        [Fact]
        public async Task SummaryShowsTheCountAverageMinimumMaximumAndDutyOfAllRecords()
        {
            // The oldest minute alone is at full level; then 59 minutes off and 30 at half.
            var levels = new[] { (byte)100 }.Concat(Enumerable.Repeat((byte)0, 59)).Concat(Enumerable.Repeat((byte)50, 30)).ToList();
            var (app, page) = await OpenStatisticsAsync(levels);
            await using (app)
            {
                await app.RunAsync(() => { page.ViewModel.SummaryCommand.Execute(page.ViewModel.Devices[0]); return Task.CompletedTask; });

                var message = await app.AnswerAlertAsync(true);

                Assert.Equal(new[] { "Records: 90", "Average: 17", "Minimum: 0", "Maximum: 100", "Duty ratio: 34" }, message.Split('\n').Select(x => x.Trim()));
            }
        }

        [Fact]
        public async Task SummaryOfADeviceWithNoRecordsSaysSo()
        {
            var (app, page) = await OpenStatisticsAsync(new List<byte>());
            await using (app)
            {
                await app.RunAsync(() => { page.ViewModel.SummaryCommand.Execute(page.ViewModel.Devices[0]); return Task.CompletedTask; });

                Assert.Equal(Translator.GetString("AlertMessageNoStatisticsDataRecordsExistForDevice"), await app.AnswerAlertAsync(true));
            }
        }

        [Fact]
        public async Task DayGraphHasOnePointPerClockHourWithTheDeviceRecordsOfThatHour()
        {
            var levels = Enumerable.Range(0, 150).Select(i => (byte)(i * 7 % 101)).ToList();
            var (app, page) = await OpenStatisticsAsync(levels);
            await using (app)
            {
                await app.RunAsync(() => { page.ViewModel.GraphCommand.Execute(page.ViewModel.Devices[0]); return Task.CompletedTask; });
                await app.WaitUntilAsync(() => (page.Navigation.NavigationStack.Last() as ManageStatisticsGraphDayPage)?.ViewModel.HourSeries != null);
                var day = ((ManageStatisticsGraphDayPage)await app.CurrentPageAsync()).ViewModel;

                Assert.Equal(day.RangeEnd.AddMinutes(-149), day.RangeStart);
                Assert.Equal(day.RangeStart, day.HourSeries.First().RangeStart);
                Assert.Equal(day.RangeEnd, day.HourSeries.Last().RangeEnd);
                for (var i = 0; i < day.HourSeries.Count; i++)
                {
                    var point = day.HourSeries[i];
                    Assert.Equal(0, point.Time.Minute);
                    Assert.True(i == 0 || point.RangeStart == day.HourSeries[i - 1].RangeEnd.AddMinutes(1));
                    Assert.Equal(Aggregate(levels, day.Reference, point.RangeStart, point.RangeEnd), Values(point));
                }
            }
        }

        [Fact]
        public async Task WeekExportWritesTheDailyRecordsToAWorkbookAndMailsIt()
        {
            var levels = Enumerable.Range(0, 2000).Select(i => (byte)(i / 100 * 5)).ToList();
            var (app, page) = await OpenStatisticsAsync(levels);
            await using (app)
            {
                await app.RunAsync(() => { page.ViewModel.GraphCommand.Execute(page.ViewModel.Devices[0]); return Task.CompletedTask; });
                await app.WaitUntilAsync(() => (page.Navigation.NavigationStack.Last() as ManageStatisticsGraphWeekPage)?.ViewModel.DaySeries != null);
                var week = ((ManageStatisticsGraphWeekPage)await app.CurrentPageAsync()).ViewModel;
                var sent = CrossMessaging.SentEmails.Count;

                await app.RunAsync(() => { week.ExportCommand.Execute(null); return Task.CompletedTask; });
                await app.WaitUntilAsync(() => CrossMessaging.SentEmails.Count > sent);

                var email = CrossMessaging.SentEmails.Last();
                Assert.Contains("Week View Export for Lamp", email.Subject);
                using (var workbook = new XLWorkbook(email.Attachments.Single().FilePath))
                {
                    var data = workbook.Worksheet("Data");
                    Assert.Equal(week.DaySeries.Count + 1, data.LastRowUsed().RowNumber());
                    for (var i = 0; i < week.DaySeries.Count; i++)
                    {
                        var record = week.DaySeries[i];
                        Assert.Equal(Aggregate(levels, week.Reference, record.RangeStart, record.RangeEnd), Values(record));
                        Assert.Equal(Values(record), Enumerable.Range(2, 4).Select(column => (int)data.Cell(i + 2, column).GetDouble()));
                    }
                }
            }
        }
    }
}
