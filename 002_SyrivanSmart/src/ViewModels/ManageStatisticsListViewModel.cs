/*
 * Backs the statistics list screen. It builds device rows and filter groups from the active zone,
 * and exposes commands that talk to one device over the mesh session. OnAppearing pins the active
 * zone in the mesh service and reloads rows only when the database save count has moved;
 * ItemsSourceChanging and ItemsSourceChanged bracket each reload. The summary and graph commands
 * both request a snapshot and then a record count, and each request is matched to its reply by a
 * one-byte request ID. The summary then adds a compute request and shows an alert, while the graph
 * picks an hour, day or week view and hands it out through StatisticsViewRequested.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
	public class ManageStatisticsListViewModel : ViewModelBase
	{
		/// <summary>
		/// Passed to every EnsureConnected call in the three commands below; a null session back
		/// means the connection attempt failed and the command stops with an alert.
		/// </summary>
		private const int ConnectionTimeout = 3000;

		public VerboseObservableCollection<ManageStatisticsListItemViewModel> devices;
		private VerboseObservableCollection<FilterGroupViewModel> filterGroupSource;

		public event EventHandler ItemsSourceChanging;
		public event EventHandler ItemsSourceChanged;
		public event EventHandler<StatisticsViewRequestedEventArgs> StatisticsViewRequested;

		private MeshService MeshService => App.GetMeshService();
		private ZdbZone ActiveZone => App.GetActiveZone();
		private ZdbContext DbContext => App.GetDbContext();

		public VerboseObservableCollection<ManageStatisticsListItemViewModel> Devices
		{
			get => devices;
			set
			{
				SetProperty(ref devices, value);
				// IsEmpty is computed from devices, so it has to be re-announced whenever the
				// collection instance is replaced.
				OnPropertyChanged(nameof(IsEmpty));
			}
		}

		/// <summary>
		/// Before the first reload devices is null, and null == 0 is false, so IsEmpty reads false
		/// rather than true until a collection has been assigned.
		/// </summary>
		public bool IsEmpty => devices?.Count == 0;

		public VerboseObservableCollection<FilterGroupViewModel> FilterGroupSource
		{
			get => filterGroupSource;
			set { SetProperty(ref filterGroupSource, value); }
		}

		public ObservableCollection<object> FilterSelectedGroups
		{
			get => filterSelectedGroups;
			set { SetProperty(ref filterSelectedGroups, value); }
		}

		/// <summary>
		/// Last DbContext.SaveCount seen by OnAppearing; starting at -1 makes the first appearance
		/// reload for any non-negative save count.
		/// </summary>
		private int currentSaveCount = -1;
		private ObservableCollection<object> filterSelectedGroups = new ObservableCollection<object>();
		/// <summary>
		/// Supplies the starting one-byte request ID for each summary or graph run.
		/// </summary>
		private Random rng = new Random();

		/// <summary>
		/// Filter groups are built once here from the zone active at construction; ReloadDevices
		/// rebuilds only Devices, not this list.
		/// </summary>
		public ManageStatisticsListViewModel()
		{
			FilterGroupSource = new VerboseObservableCollection<FilterGroupViewModel>(ActiveZone.Groups.Select(x => {
				return new FilterGroupViewModel(x);
			}));
		}


		/// <summary>
		/// Replaces the whole collection rather than editing it, so a listener sees the old
		/// collection in ItemsSourceChanging and the new one in ItemsSourceChanged.
		/// </summary>
		public void ReloadDevices()
		{
			ItemsSourceChanging?.Invoke(this, new EventArgs());

			Devices = new VerboseObservableCollection<ManageStatisticsListItemViewModel>(
				ActiveZone.Devices.Select(x => new ManageStatisticsListItemViewModel(x))
			);

			ItemsSourceChanged?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// The persistent zone is set on every appearance, before the save-count check; the reload
		/// runs only when DbContext.SaveCount has risen since the last reload, e.g. stored 4 and
		/// now 5 reloads, 5 and 5 does not.
		/// </summary>
		public async Task OnAppearing()
		{
			await MeshService.SetPersistentZone(ActiveZone);

			if (currentSaveCount < DbContext.SaveCount)
			{
				// Zone was modified, reload devices
				ReloadDevices();
				currentSaveCount = DbContext.SaveCount;
			}
		}

		/// <summary>
		/// Each get returns a new Command. The handler connects, then sends one
		/// BsControlRequestCommand with the Commission operation to the item's mesh address; a
		/// connection failure or a send exception ends it with an error alert, and the finally
		/// hides the busy popup in every case.
		/// </summary>
		public Command<ManageStatisticsListItemViewModel> IdentifyCommand
		{
			get
			{
				return new Command<ManageStatisticsListItemViewModel>(async (deviceItem) => {
					var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
					await BusyPopupHelper.ShowAsync(busyPopup, true);

					try
					{
						busyPopup.Message = Translator.GetString("StatusMessageConnecting");

						MeshSession meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
						if (meshSession == null)
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetString("AlertMessageConnectionFailed"));
							return;
						}

						try
						{
							// Send command to identify device
							await meshSession.SendCommandAsync(new BsControlRequestCommand(deviceItem.DbModel.MeshAddress, MeshDeviceId.Broadcast, BsControlOperation.Commission));
						}
						catch (Exception ex)
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
							return;
						}
					}
					finally
					{
						await BusyPopupHelper.HideAsync(true);
					}
				});
			}
		}

		/// <summary>
		/// Runs snapshot, record count and one AvgMinMaxDty compute request in that order, each
		/// awaiting its matching reply before the next; a step that throws, or an Invalid snapshot,
		/// ends with an alert instead of the summary.
		/// </summary>
		public Command<ManageStatisticsListItemViewModel> SummaryCommand
		{
			get
			{
				return new Command<ManageStatisticsListItemViewModel>(async (deviceItem) => {
					// The cast keeps only the low eight bits of the random int. After each
					// answered request the ID is incremented, wrapping from 255 to 0, e.g. a start
					// of 254 gives snapshot 254, count 255, compute 0.
					byte requestId = (byte)rng.Next();
					MeshSession meshSession;
					ushort snapshot;
					ushort count;
					byte average, minimum, maximum, duty;

					// Local function capturing meshSession, snapshot and count; it may only be
					// called after all three are assigned, which holds because it is called after
					// the count reply. It returns the reply's Value bytes and advances requestId.
					async Task<byte[]> ComputeAsync(StComputeType type)
					{
						var computeProcess = new RequestResponseProcess<StComputeResponseCommand>(
							meshSession,
							new StComputeRequestCommand(deviceItem.DbModel.MeshAddress, requestId, snapshot, 0, count, type),
							(session, handler) => session.StComputeResponseReceived += handler,
							(session, handler) => session.StComputeResponseReceived -= handler,
							(response) => response.RequestId == requestId
						);

						// The filter given above accepts only a reply carrying the current
						// requestId.
						await computeProcess.NextAsync();
						requestId++;
						return computeProcess.ResponseCommand.Value;
					}

					var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
					await BusyPopupHelper.ShowAsync(busyPopup, true);

					try
					{
						busyPopup.Message = Translator.GetString("StatusMessageConnecting");

						meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
						if (meshSession == null)
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetString("AlertMessageConnectionFailed"));
							return;
						}

						busyPopup.Message = Translator.GetString("StatusMessageAcquiringSnapshot");

						// Get snapshot
						var snapshotProcess = new RequestResponseProcess<StSnapshotResponseCommand>(
							meshSession,
							new StSnapshotRequestCommand(deviceItem.DbModel.MeshAddress, requestId),
							(session, handler) => session.StSnapshotResponseReceived += handler,
							(session, handler) => session.StSnapshotResponseReceived -= handler,
							(response) => response.RequestId == requestId
						);

						try
						{
							await snapshotProcess.NextAsync();
							requestId++;
						}
						catch
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetString("AlertMessageDeviceNotRespondingWithFirmwareRecommendation"));
							return;
						}

						snapshot = snapshotProcess.ResponseCommand.Snapshot;

						// An Invalid snapshot ends the run with the no-records warning before any
						// count request is sent.
						if (snapshot == StSnapshotResponseCommand.Invalid)
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleWarning"),
								Translator.GetString("AlertMessageNoStatisticsDataRecordsExistForDevice"));
							return;
						}

						busyPopup.Message = Translator.GetString("StatusMessageQueryingStatisticsData");

						// Get record count
						var countProcess = new RequestResponseProcess<StCountResponseCommand>(
							meshSession,
							new StCountRequestCommand(deviceItem.DbModel.MeshAddress, requestId, snapshot),
							(session, handler) => session.StCountResponseReceived += handler,
							(session, handler) => session.StCountResponseReceived -= handler,
							(response) => response.RequestId == requestId
						);

						try
						{
							await countProcess.NextAsync();
							requestId++;
						}
						catch
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetString("AlertMessageDeviceNotRespondingWithFirmwareRecommendation"));
							return;
						}

						count = countProcess.ResponseCommand.Count;

						try
						{
							// Basic
							byte[] results = await ComputeAsync(StComputeType.AvgMinMaxDty);
							// The first four bytes of the compute reply are read as average,
							// minimum, maximum, duty; a shorter array throws, and the catch below
							// reports it like a missing reply.
							average = results[0];
							minimum = results[1];
							maximum = results[2];
							duty = results[3];
						}
						catch
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetString("AlertMessageDeviceNotRespondingWithFirmwareRecommendation"));
							return;
						}

						// Full results
						await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleStatisticsSummary"),
							Translator.GetFormattedString("AlertMessageStatisticsSummaryContent", count, average, minimum, maximum, duty));
					}
					finally
					{
						await BusyPopupHelper.HideAsync(true);
					}
				});
			}
		}

		/// <summary>
		/// Same snapshot and count requests as SummaryCommand but no compute request: the record
		/// count alone decides which graph view model is raised through StatisticsViewRequested.
		/// </summary>
		public Command<ManageStatisticsListItemViewModel> GraphCommand
		{
			get
			{
				return new Command<ManageStatisticsListItemViewModel>(async (deviceItem) => {
					byte requestId = (byte)rng.Next();

					var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
					await BusyPopupHelper.ShowAsync(busyPopup, true);

					try
					{
						busyPopup.Message = Translator.GetString("StatusMessageConnecting");

						MeshSession meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
						if (meshSession == null)
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetString("AlertMessageConnectionFailed"));
							return;
						}

						busyPopup.Message = Translator.GetString("StatusMessageAcquiringSnapshot");

						// Get snapshot
						var snapshotProcess = new RequestResponseProcess<StSnapshotResponseCommand>(
							meshSession,
							new StSnapshotRequestCommand(deviceItem.DbModel.MeshAddress, requestId),
							(session, handler) => session.StSnapshotResponseReceived += handler,
							(session, handler) => session.StSnapshotResponseReceived -= handler,
							(response) => response.RequestId == requestId
						);

						try
						{
							await snapshotProcess.NextAsync();
							requestId++;
						}
						catch
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetString("AlertMessageDeviceNotRespondingWithFirmwareRecommendation"));
							return;
						}

						var snapshot = snapshotProcess.ResponseCommand.Snapshot;

						busyPopup.Message = Translator.GetString("StatusMessageQueryingStatisticsData");

						// Get record count
						var countProcess = new RequestResponseProcess<StCountResponseCommand>(
							meshSession,
							new StCountRequestCommand(deviceItem.DbModel.MeshAddress, requestId, snapshot),
							(session, handler) => session.StCountResponseReceived += handler,
							(session, handler) => session.StCountResponseReceived -= handler,
							(response) => response.RequestId == requestId
						);

						try
						{
							await countProcess.NextAsync();
							requestId++;
						}
						catch
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
								Translator.GetString("AlertMessageDeviceNotRespondingWithFirmwareRecommendation"));
							return;
						}

						ushort count = countProcess.ResponseCommand.Count;

						// Local time; the next line drops the ticks past the whole minute, e.g.
						// 14:37:45 becomes 14:37:00.
						var endTime = DateTime.Now;
						endTime = endTime.AddTicks(-(endTime.Ticks % TimeSpan.TicksPerMinute)); // truncate to minute
						// Start lies count - 1 minutes before endTime, so the window holds count
						// one-minute slots, e.g. endTime 14:37 and count 60 give 13:38. With count
						// 0 it lands one minute after endTime, but that case returns below before
						// use.
						var startTime = endTime.AddMinutes(-count + 1);

						// Thresholds in minutes: up to 60 gives the hour view, up to 1440 (24 ×
						// 60) the day view, anything larger the week view; e.g. count 90 selects
						// the day view.
						if (count == 0)
						{
							await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleWarning"),
								Translator.GetString("AlertMessageNoStatisticsDataRecordsExistForDevice"));
							return;
						}
						else if (count <= 60)
						{
							// Show statistics view (hour)
							StatisticsViewRequested?.Invoke(this,
								new StatisticsViewRequestedEventArgs(StatisticsViewType.Hour,
									new ManageStatisticsGraphHourViewModel(deviceItem.DbModel, snapshot, endTime, startTime, endTime)));
						}
						else if (count <= 1440)
						{
							// Show statistics view (day)
							StatisticsViewRequested?.Invoke(this,
								new StatisticsViewRequestedEventArgs(StatisticsViewType.Day,
									new ManageStatisticsGraphDayViewModel(deviceItem.DbModel, snapshot, endTime, startTime, endTime)));
						}
						else
						{
							// Show statistics view (week)
							StatisticsViewRequested?.Invoke(this,
								new StatisticsViewRequestedEventArgs(StatisticsViewType.Week,
									new ManageStatisticsGraphWeekViewModel(deviceItem.DbModel, snapshot, endTime, startTime, endTime)));
						}
					}
					finally
					{
						await BusyPopupHelper.HideAsync(true);
					}
				});
			}
		}
	}

	/// <summary>
	/// Pairs the chosen view type with the view model built for it, so the StatisticsViewRequested
	/// subscriber receives both in one argument.
	/// </summary>
	public class StatisticsViewRequestedEventArgs : EventArgs
	{
		public StatisticsViewType ViewType { get; }
		public ViewModelBase ViewModel { get; }

		public StatisticsViewRequestedEventArgs(StatisticsViewType viewType, ViewModelBase viewModel)
		{
			ViewType = viewType;
			ViewModel = viewModel;
		}
	}
}
