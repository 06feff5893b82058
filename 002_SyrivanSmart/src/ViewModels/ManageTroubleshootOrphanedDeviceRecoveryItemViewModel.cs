/*
 * Row model holding one mesh address, shown with the fixed Unknown icon and a hex address label.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using Rg.Plugins.Popup.Services;

namespace Syrivan.Smart.ViewModels
{
	public class ManageTroubleshootOrphanedDeviceRecoveryItemViewModel : ViewModelBase
	{
		public string IconResource => IconHelper.GetIconResourcePath("Unknown");

		public ushort MeshAddress { get; }
		/// <summary>
		/// X04 formats the address as four uppercase hex digits, e.g. 26 gives "Address 001A".
		/// </summary>
		public string MeshAddressString => $"Address {MeshAddress:X04}";

		public ManageTroubleshootOrphanedDeviceRecoveryItemViewModel(ushort meshAddress)
		{
			MeshAddress = meshAddress;
		}
	}
}
